using System.Collections.Generic;

namespace Ixretix.ApiConnector.Models
{
    /// <summary>
    /// The body of an indexing request: the uploaded files and the field values they are indexed with.
    /// </summary>
    public class Indexer
    {
        public List<@file> files { get; set; } = new List<@file>();

        public List<field> fields { get; set; } = new List<field>();
    }

    /// <summary>
    /// An uploaded file, named as the upload returned it.
    /// </summary>
    public class @file
    {
        public string name { get; set; }

        public @file(string name)
        {
            this.name = name;
        }
    }

    /// <summary>
    /// One field value: the field id and its value as text.
    /// </summary>
    public class field
    {
        public string id { get; set; }

        public string value { get; set; }

        public field(string id, string value)
        {
            this.id = id;
            this.value = value;
        }
    }
}
