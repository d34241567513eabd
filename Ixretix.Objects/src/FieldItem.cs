using System.Collections.Generic;

namespace Ixretix.Objects
{
    /// <summary>
    /// The value of one field of a document: VAL, and MVAL for the values of a multi-value field.
    /// </summary>
    public class FieldItem
    {
        public FieldItem()
        {
            this.MVAL = new List<string>();
        }

        public int ID { get; set; }
        public string VAL { get; set; }
        public List<string> MVAL { get; set; }
    }

    /// <summary>
    /// The index values sent with a document.
    /// </summary>
    public class Fields
    {
        public List<FieldItem> IndexFields { get; set; }
    }
}
