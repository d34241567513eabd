namespace Ixretix.Objects
{
    /// <summary>
    /// An archive of a database: its id, name, parent and property flags.
    /// </summary>
    public class Archive
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Parent { get; set; }
        /// <summary>
        /// Built flags: 0x1 workflow enabled, 0x2 has children.
        /// </summary>
        public int Properties { get; set; }
        /// <summary>
        /// The raw Properties value of the database row.
        /// </summary>
        public int DBProperties { get; set; }
        public int ArchiveProperties { get; set; }
        public int Permissions { get; set; }
        public string BasePath { get; set; }
        public string FullTextPath { get; set; }
    }
}
