using System;

namespace Ixretix.Workflows.Objects.Audit
{
    /// <summary>
    /// One line of a process's history: which node wrote what, with the process status and
    /// queue at that time.
    /// </summary>
    public class AuditRecord
    {
        /// <summary>
        /// An empty record.
        /// </summary>
        public AuditRecord()
        {
        }

        /// <summary>
        /// A record written now by the node titled title.
        /// </summary>
        public AuditRecord(string title, string category, string message, int status, string group)
        {
            Title = title;
            Category = category;
            Message = message;
            Status = status;
            Group = group;
            Timestamp = DateTime.Now;
        }

        public string Title { get; set; }
        public string Category { get; set; }
        public string Message { get; set; }
        public int Status { get; set; }
        /// <summary>
        /// Queue (group) the process was in.
        /// </summary>
        public string Group { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
