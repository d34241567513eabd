namespace Ixretix.Objects
{
    /// <summary>
    /// One document row of a result list, with its field values.
    /// </summary>
    public class Doc
    {
        public int Id { get; set; }
        /// <summary>
        /// The tracking id of the document.
        /// </summary>
        public int TID { get; set; }
        public string FileType { get; set; }
        public int RootVersionID { get; set; }
        public int Version { get; set; }
        /// <summary>
        /// RevisionOptions bits of the document.
        /// </summary>
        public int RevisionOptions { get; set; }
        public string User_Name { get; set; }
        public FieldItem[] Fields { get; set; }
        /// <summary>
        /// Content-search hits in the document.
        /// </summary>
        public int Hits { get; set; }
        public int Permissions { get; set; }
        /// <summary>
        /// The security hash the API hands out with the document.
        /// </summary>
        public string Hash { get; set; }
    }
}
