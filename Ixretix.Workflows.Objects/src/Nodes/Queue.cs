using System.Collections.Generic;
using Ixretix.Workflows.Objects.Graph;

namespace Ixretix.Workflows.Objects.Nodes
{
    /// <summary>
    /// Holds the process in a queue until one of UsersAndGroups takes an action.
    /// </summary>
    public class Queue : WorkflowNode
    {
        /// <summary>
        /// A node with no key.
        /// </summary>
        public Queue()
        {
        }

        /// <summary>
        /// A node with the given key.
        /// </summary>
        public Queue(string Key) : base(Key)
        {
        }

        /// <summary>
        /// Users and groups who may act on the queued document.
        /// </summary>
        public List<string> UsersAndGroups { get; set; }
    }
}
