using Ixretix.CustomNode.Helpers;
using System.Collections.Generic;

namespace Ixretix.CustomNode
{
    /// <summary>
    /// Represents a base class for Square 9 Workflow C# custom nodes. This class is used for custom actions.
    /// </summary>
    public abstract class ActionNode : CustomNode
    {
        /// <summary>
        /// Gets the process that is executing this node.
        /// </summary>
        public new ActionProcess Process { get; set; }

        /// <summary>
        /// Gets the executing engine of this node.
        /// </summary>
        public new ActionEngine Engine { get; set; }
        /// <summary>
        /// Prepares this node for execution.
        /// </summary>
        /// <param name="nodeHelper">The helper that handles global functions.</param>
        /// <param name="processHelper">The helper that handles process specific functions.</param>
        /// <param name="nodeSettings">The settings of this node.</param>
        public void Prepare(NodeHelper nodeHelper, ProcessHelper processHelper, Dictionary<string, Setting> nodeSettings)
        {
            // These are assigned before the base Prepare, which assigns the inherited Process and
            // Engine; the new properties here hide those, so code typed as ActionNode sees these
            // objects and code typed as CustomNode sees the base ones.
            Process = new ActionProcess(processHelper);
            Engine = new ActionEngine(nodeHelper);
            // GlobalAction makes the base class build action-flavoured Process and Engine objects
            // too, matching the ones set above.
            Prepare(nodeHelper, processHelper, nodeSettings, ProcessType.GlobalAction);
        }
    }
}
