using Newtonsoft.Json;
using Ixretix.CustomNode.Helpers;
using System.Collections.Generic;
using System.IO;

namespace Ixretix.CustomNode
{
    /// <summary>
    /// Represents a base class for Square 9 Workflow C# custom nodes.
    /// </summary>
    public abstract class CustomNode
    {
        /// <summary>
        /// Null until Prepare runs; every member that reads it throws before then.
        /// </summary>
        private NodeHelper Helper { get; set; }

        /// <summary>
        /// When overridden in a derived class, this method will be executed when this node is in the path of a process. After this method's execution the process will continue to the next node.
        /// </summary>
        public abstract void Run();

        /// <summary>
        /// Gets the process that is executing this node.
        /// </summary>
        public Process Process { get; set; }

        /// <summary>
        /// Gets the executing engine of this node.
        /// </summary>
        public Engine Engine { get; set; }

        /// <summary>
        /// Gets the settings of this node.
        /// </summary>
        public Settings Settings { get; set; }

        /// <summary>
        /// Gets the database this node is running on.
        /// </summary>
        public Database Database { get; set; }

        /// <summary>
        /// Gets the links from the process' current node.
        /// </summary>
        public List<string> Links { get; set; }

        /// <summary>
        /// Gets the executing directory of this node.
        /// </summary>
        public string NodeDirectory => Helper.NodeDirectory;

        /// <summary>
        /// Gets a list of <c>Link</c> objects corresponding to the connections this node has to other nodes.
        /// </summary>
        public object Workflow => JsonConvert.DeserializeObject(Helper.GetWorkflowJson());

        /// <summary>
        /// Creates a process for the given document at the specified workflow and place it in the start node.
        /// </summary>
        /// <param name="path">The path to the raw document.</param>
        /// <param name="workflowName">The name of the workflow to insert the document into.</param>
        /// <returns>The process that is queued in the given workflow for the given document.</returns>
        public CaptureProcess CreateProcessByWorkflowName(string path, string workflowName) => new CaptureProcess(Helper.CreateProcessByWorkflowName(path, workflowName));
        /// <summary>
        /// Creates a process for the given document at the specified workflow and place it in the specified start node.
        /// </summary>
        /// <param name="path">The path to the raw document.</param>
        /// <param name="workflowName">The name of the workflow to insert the document into.</param>
        /// <param name="startNode">The name of the node to start the process in.</param>
        /// <returns>The process that is queued in the given workflow for the given document.</returns>
        public CaptureProcess CreateProcessByWorkflowName(string path, string workflowName, string startNode) => new CaptureProcess(Helper.CreateProcessByWorkflowName(path, workflowName, startNode));
        /// <summary>
        /// Sets the path of the process based on the given link name until a new link is set or Run method completes.
        /// </summary>
        /// <param name="name">The name of the link that's path will be followed.</param>
        public void SetNextNodeByLinkName(string name) => Helper.SetNextNodeByLinkName(name);
        /// <summary>
        /// Sets the path of the process until a new link is set or Run method completes.
        /// </summary>
        /// <param name="name">The name of the node that the process will follow to next.</param>
        public void SetNextNodeByNodeName(string name) => Helper.SetNextNodeByNodeName(name);

        /// <summary>
        /// Loads configuration from the node directory.
        /// </summary>
        /// <typeparam name="T">The type of object to convert the configuration to.</typeparam>
        /// <returns>An object from the configuration.</returns>
        public T LoadConfig<T>()
        {
            // Always reads config.json from NodeDirectory, so each package has a single
            // configuration file.
            string configFile = Path.Combine(NodeDirectory, "config.json");
            string text = System.IO.File.ReadAllText(configFile);
            return JsonConvert.DeserializeObject<T>(text);
        }

        /// <summary>
        /// Logs a message to the log file for the document's process.
        /// </summary>
        /// <param name="message">The message to be logged.</param>
        public void LogHistory(string message) => Helper.LogHistory(message);

        /// <summary>
        /// Prepares this node for execution.
        /// </summary>
        /// <param name="nodeHelper">The helper that handles global functions.</param>
        /// <param name="processHelper">The helper that handles process specific functions.</param>
        /// <param name="nodeSettings">The settings of this node.</param>
        /// <param name="processType">The type of process that this node is executing in.</param>
        public void Prepare(NodeHelper nodeHelper, ProcessHelper processHelper, Dictionary<string, Setting> nodeSettings, ProcessType processType)
        {
            Helper = nodeHelper;
            // Any value other than GlobalAction is treated as capture, so an unexpected
            // ProcessType still gives capture objects.
            if(processType == ProcessType.GlobalAction) //true for ActionNodes, false for CaptureNodes
            {
                Process = new ActionProcess(processHelper);
                Engine = new ActionEngine(nodeHelper);
            }
            else
            {
                Process = new CaptureProcess(processHelper);
                Engine = new CaptureEngine(nodeHelper);
            }
            // Database and Settings do not depend on the process type, so both branches share
            // them.
            Database = new Database(nodeHelper);
            // The dictionary is stored, not copied, so later changes to it show up through
            // Settings.
            Settings = new Settings(nodeSettings);
        }
    }
}
