using System;
using System.Collections.Generic;
using Ixretix.CustomNode;
using Ixretix.Workflows.Objects.Graph;

namespace Ixretix.Workflows.Objects.Nodes
{
    /// <summary>
    /// Runs a custom node package (see FullCustomAssemblyConfig) with its settings.
    /// </summary>
    public class CustomAssembly : WorkflowNode
    {
        /// <summary>
        /// A node with no key.
        /// </summary>
        public CustomAssembly()
        {
        }

        /// <summary>
        /// A node with the given key.
        /// </summary>
        public CustomAssembly(string Key) : base(Key)
        {
        }

        /// <summary>
        /// ID of the custom node package.
        /// </summary>
        public string AssemblyID { get; set; }
        public NodeType NodeType { get; set; }
        /// <summary>
        /// Settings of the node by name.
        /// </summary>
        public Dictionary<string, Setting> Settings { get; set; }
        /// <summary>
        /// The node's out links: link label to the key of the node it leads to.
        /// </summary>
        public Dictionary<string, string> Links { get; set; }
        /// <summary>
        /// Minutes between runs of an initiating node.
        /// </summary>
        public int Frequency { get; set; }
        public DateTime LastRan { get; set; }
    }
}
