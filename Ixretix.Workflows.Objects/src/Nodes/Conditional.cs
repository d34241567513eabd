using System.Collections.Generic;
using Ixretix.Workflows.Objects.Graph;

namespace Ixretix.Workflows.Objects.Nodes
{
    /// <summary>
    /// Sends the process down TrueEdge when all Conditions hold, otherwise down FalseEdge.
    /// </summary>
    public class Conditional : WorkflowNode
    {
        /// <summary>
        /// A node with no key.
        /// </summary>
        public Conditional()
        {
        }

        /// <summary>
        /// A node with the given key.
        /// </summary>
        public Conditional(string Key) : base(Key)
        {
        }

        public List<Condition> Conditions { get; set; }
        /// <summary>
        /// Key of the node taken when the conditions hold.
        /// </summary>
        public string TrueEdge { get; set; }
        /// <summary>
        /// Key of the node taken otherwise.
        /// </summary>
        public string FalseEdge { get; set; }
    }
}
