namespace Ixretix.Workflows.Objects.Properties
{
    /// <summary>
    /// Where a condition reads its property: the repository document, the process's own
    /// (global) properties, or a saved search.
    /// </summary>
    public enum PropertyLocation
    {
        Document = 0,
        Global = 1,
        Search = 2
    }

    /// <summary>
    /// Which property list a post operation property belongs to.
    /// </summary>
    public enum PropertyLocationType
    {
        Document = 0,
        Global = 1,
        System = 2
    }

    /// <summary>
    /// IDs of the system properties every process carries.
    /// </summary>
    public enum PropertyEditType
    {
        FullDocumentPath = -1,
        Filename = -4,
        GetPreviousEdge = -5
    }

    /// <summary>
    /// IDs of the system properties under their short names.
    /// </summary>
    public enum PropertyKeys
    {
        File = PropertyEditType.FullDocumentPath
    }

    /// <summary>
    /// How a property query compares the stored value.
    /// </summary>
    public enum PropertyQueryType
    {
        Equal,
        Contains,
        NotEqual,
        Exists
    }

    /// <summary>
    /// One property condition of a process search.
    /// </summary>
    public class PropertySearch
    {
        /// <summary>
        /// One of PropertyQueryType, as its number.
        /// </summary>
        public int ConditionalType { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// ID of the property searched.
        /// </summary>
        public int PID { get; set; }
        public int DBID { get; set; }
        public int FieldID { get; set; }
    }
}
