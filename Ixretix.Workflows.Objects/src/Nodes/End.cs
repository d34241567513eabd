using Ixretix.Workflows.Objects.Graph;

namespace Ixretix.Workflows.Objects.Nodes
{
    /// <summary>
    /// Ends the process.
    /// </summary>
    public class End : WorkflowNode
    {
        /// <summary>
        /// A node with no key.
        /// </summary>
        public End()
        {
        }

        /// <summary>
        /// A node with the given key.
        /// </summary>
        public End(string Key) : base(Key)
        {
        }
    }
}
