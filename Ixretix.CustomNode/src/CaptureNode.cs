using Ixretix.CustomNode.Helpers;
using System.Collections.Generic;

namespace Ixretix.CustomNode
{
    /// <summary>
    /// Represents a base class for Square 9 Workflow C# custom nodes. This class is used for capture behaviors.
    /// </summary>
    public abstract class CaptureNode : CustomNode
    {
        /// <summary>
        /// Kept separately from the base class's private helper because CreateProcess needs it and
        /// cannot reach that one.
        /// </summary>
        private NodeHelper Helper { get; set; }

        /// <summary>
        /// Gets the process that is executing this node.
        /// </summary>
        public new CaptureProcess Process { get; set; }

        /// <summary>
        /// Gets the executing engine of this node.
        /// </summary>
        public new CaptureEngine Engine { get; set; }

        /// <summary>
        /// Creates a process for the given document.
        /// </summary>
        /// <param name="path">The path to the raw document.</param>
        /// <returns>The process for the given document.</returns>
        public CaptureProcess CreateProcess(string path) => new CaptureProcess(Helper.CreateProcess(path));
        /// <summary>
        /// Creates a process for the given document and starts it on the specified node.
        /// </summary>
        /// <param name="path">The path to the raw document.</param>
        /// <param name="startNode">The id that corresponds to the new workflow's start node.</param>
        /// <returns>The process for the given document.</returns>
        public CaptureProcess CreateProcess(string path, string startNode) => new CaptureProcess(Helper.CreateProcess(path, startNode));

        /// <summary>
        /// Prepares this node for execution.
        /// </summary>
        /// <param name="nodeHelper">The helper that handles global functions.</param>
        /// <param name="processHelper">The helper that handles process specific functions.</param>
        /// <param name="nodeSettings">The settings of this node.</param>
        public void Prepare(NodeHelper nodeHelper, ProcessHelper processHelper, Dictionary<string, Setting> nodeSettings)
        {
            // Must be set before CreateProcess is called; until Prepare runs, Helper is null and
            // CreateProcess throws.
            Helper = nodeHelper;
            Process = new CaptureProcess(processHelper);
            Engine = new CaptureEngine(nodeHelper);
            // Anything other than GlobalAction makes the base class build capture-flavoured
            // objects, so this value keeps both Process levels the same kind.
            Prepare(nodeHelper, processHelper, nodeSettings, ProcessType.GlobalCapture);
        }
    }
}
