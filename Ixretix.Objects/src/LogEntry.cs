using System;

namespace Ixretix.Objects
{
    /// <summary>
    /// One entry of the audit log of a document.
    /// </summary>
    public class LogEntry
    {
        /// <summary>
        /// The connection string of the database the entry is written to.
        /// </summary>
        public string ConnectionsString { get; set; }
        public int DatabaseID { get; set; }
        public int OldArchiveID { get; set; }
        public int OldDocID { get; set; }
        public int DocumentID { get; set; }
        public int ArchiveID { get; set; }
        public string Message { get; set; }
        public string UserName { get; set; }
        public DateTime Time { get; set; }
    }
}
