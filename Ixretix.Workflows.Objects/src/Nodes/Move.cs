using Ixretix.Workflows.Objects.Graph;

namespace Ixretix.Workflows.Objects.Nodes
{
    /// <summary>
    /// Moves the document to archive ID.
    /// </summary>
    public class Move : WorkflowNode
    {
        /// <summary>
        /// A node with no key.
        /// </summary>
        public Move()
        {
        }

        /// <summary>
        /// A node with the given key.
        /// </summary>
        public Move(string Key) : base(Key)
        {
        }

        /// <summary>
        /// Archive the document moves to.
        /// </summary>
        public int ID { get; set; }
    }
}
