using Ixretix.Workflows.Objects.Graph;

namespace Ixretix.Workflows.Objects.Nodes
{
    /// <summary>
    /// Holds the process for Duration minutes.
    /// </summary>
    public class Wait : WorkflowNode
    {
        /// <summary>
        /// A node with no key.
        /// </summary>
        public Wait()
        {
        }

        /// <summary>
        /// A node with the given key.
        /// </summary>
        public Wait(string Key) : base(Key)
        {
        }

        /// <summary>
        /// Minutes to wait.
        /// </summary>
        public int Duration { get; set; }
    }
}
