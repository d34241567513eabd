using System.Collections.Generic;

namespace Ixretix.Workflows.Objects
{
    /// <summary>
    /// What a post operation may change once its step is done: property values by list and ID.
    /// </summary>
    public class PostOperation
    {
        public List<PostProperty> Properties { get; set; }
    }

    /// <summary>
    /// A property a post operation may set: ID in the list PropertyID names
    /// (Properties.PropertyLocationType).
    /// </summary>
    public class PostProperty
    {
        public int PropertyID { get; set; }
        public int ID { get; set; }
        public string Value { get; set; }
    }
}
