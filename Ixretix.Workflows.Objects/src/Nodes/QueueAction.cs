using Ixretix.Workflows.Objects.Graph;

namespace Ixretix.Workflows.Objects.Nodes
{
    /// <summary>
    /// A user action offered by a queue; system actions are taken by the engine.
    /// </summary>
    public class QueueAction : WorkflowNode
    {
        /// <summary>
        /// A node with no key.
        /// </summary>
        public QueueAction()
        {
        }

        /// <summary>
        /// A node with the given key.
        /// </summary>
        public QueueAction(string Key) : base(Key)
        {
        }

        public ActionType Type { get; set; }
    }
}
