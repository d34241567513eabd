using System.Collections.Generic;
using Ixretix.Workflows.Objects.Graph;

namespace Ixretix.Workflows.Objects.Nodes
{
    /// <summary>
    /// Sets or replaces the process's own property values.
    /// </summary>
    public class SetProcessField : WorkflowNode
    {
        /// <summary>
        /// A node with no key.
        /// </summary>
        public SetProcessField()
        {
        }

        /// <summary>
        /// A node with the given key.
        /// </summary>
        public SetProcessField(string Key) : base(Key)
        {
        }

        public List<SetFieldOperation> Operations { get; set; }
    }
}
