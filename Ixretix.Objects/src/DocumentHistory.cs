using System;
using System.Collections.Generic;

namespace Ixretix.Objects
{
    /// <summary>
    /// A page of the audit history of a document.
    /// </summary>
    public class DocumentHistory
    {
        public List<History> Items { get; set; }
        public Response Info { get; set; }
        public int Total { get; set; }
    }

    /// <summary>
    /// One audit entry of a document.
    /// </summary>
    public class History
    {
        public DateTime Date { get; set; }
        public string Action { get; set; }
        public string UserName { get; set; }
        public int Document_ID { get; set; }
        public int Archive_ID { get; set; }
    }

    /// <summary>
    /// One revision of a document.
    /// </summary>
    public class Revision
    {
        public int DocId { get; set; }
        public int Version { get; set; }
    }
}
