namespace Ixretix.Objects
{
    /// <summary>
    /// A document stored in an archive.
    /// </summary>
    public class Document
    {
        public int Id { get; set; }
        /// <summary>
        /// The id of the archive the document is stored in.
        /// </summary>
        public int Archive { get; set; }
        public string ArchiveName { get; set; }
        public Field[] Fields { get; set; }
    }
}
