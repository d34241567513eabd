using System;

namespace Ixretix.Workflows.Objects.Graph
{
    /// <summary>
    /// One history line a node reports while it runs.
    /// </summary>
    public class AuditArgs : EventArgs
    {
        /// <summary>
        /// A history line for the node titled Title, for process ID in the queue named Queue.
        /// </summary>
        public AuditArgs(string Title, string Category, string Message, int Status, int ID, string Queue, bool errorOccurred = false)
        {
            this.Title = Title;
            this.Category = Category;
            this.Message = Message;
            this.Status = Status;
            this.ID = ID;
            this.Queue = Queue;
            ErrorOccurred = errorOccurred;
        }

        public string Title { get; }
        public string Category { get; }
        public string Message { get; }
        public int Status { get; }
        public int ID { get; }
        public string Queue { get; }
        public bool ErrorOccurred { get; }
    }
}
