using Ixretix.Workflows.Objects.Graph;

namespace Ixretix.Workflows.Objects.Nodes
{
    /// <summary>
    /// Releases the process's file into an inbox of a repository instance.
    /// </summary>
    public class ReleaseToInbox : WorkflowNode
    {
        /// <summary>
        /// A node with no key.
        /// </summary>
        public ReleaseToInbox()
        {
        }

        /// <summary>
        /// A node with the given key.
        /// </summary>
        public ReleaseToInbox(string Key) : base(Key)
        {
        }

        public int InstanceId { get; set; }
        public int InboxId { get; set; }
        /// <summary>
        /// Delete the process's files after the release.
        /// </summary>
        public bool DeleteFiles { get; set; }
    }
}
