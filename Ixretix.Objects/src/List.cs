using System.Collections.Generic;

namespace Ixretix.Objects
{
    /// <summary>
    /// A pick list and its values.
    /// </summary>
    public class List
    {
        public List()
        {
            this.Items = new Values();
        }

        public int ID { get; set; }
        public string Name { get; set; }
        public Values Items { get; set; }
    }

    /// <summary>
    /// The values of a pick list.
    /// </summary>
    public class Values : List<string>
    {
        public Values() : base()
        {
        }

        /// <summary>
        /// Starts with a copy of the given values.
        /// </summary>
        public Values(IEnumerable<string> values) : base(values)
        {
        }
    }

    /// <summary>
    /// The pick list of a field with its filter fields and the mapping of filter values to lists.
    /// </summary>
    public class PickList
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public int ListID { get; set; }
        public int Filter1ID { get; set; }
        public int Filter2ID { get; set; }
        public List<ListMapping> Mapping { get; set; }
    }

    /// <summary>
    /// Maps a pair of filter values to the list shown for them.
    /// </summary>
    public class ListMapping
    {
        public int ParentID { get; set; }
        public string Filter1Value { get; set; }
        public string Filter2Value { get; set; }
        public int ListID { get; set; }
    }
}
