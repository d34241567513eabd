using Newtonsoft.Json;
using Ixretix.CustomNode.Helpers;

namespace Ixretix.CustomNode
{
    /// <summary>
    /// Represents a Square 9 Workflow process being queued in the specified workflow for the specified document. This class gives access to properties, documents, and functions of the executing process.
    /// </summary>
    public class Process
    {
        /// <summary>
        /// Internal so Database can reach CacheDirectory and the serialized process when it inserts
        /// or updates.
        /// </summary>
        internal ProcessHelper Helper { get; set; }
        internal Process(ProcessHelper helper)
        {
            Helper = helper;
            // Properties share this helper, so property reads and writes apply to this process.
            Properties = new Properties(helper);
        }

        /// <summary>
        /// Gets the identifier of the process being executed.
        /// </summary>
        public int Id => Helper.ProcessId;

        /// <summary>
        /// Gets a list of <c>Link</c> objects corresponding to the connections this node has to other nodes.
        /// </summary>
        public object Workflow => JsonConvert.DeserializeObject(Helper?.GetWorkflowJson());

        /// <summary>
        /// Gets the type of process that this node is being executed in.
        /// </summary>
        public ProcessType ProcessType => Helper.ProcessType;

        /// <summary>
        /// Gets the <c>Properties</c> of the executing process.
        /// </summary>
        public Properties Properties { get; set; }

        /// <summary>
        /// Logs a message to the log file for the document's process.
        /// </summary>
        /// <param name="message">The message to be logged.</param>
        public void AddHistory(string message) => Helper.AddHistory(message);

        /// <summary>
        /// Gets a process from the database. 
        /// </summary>
        /// <returns>A process dynamic type.</returns>
        public dynamic GetProcessDynamic() => JsonConvert.DeserializeObject<dynamic>(Helper.GetProcessJson());

        /// <summary>
        /// Saves the changes made to the given process to the database.
        /// </summary>
        /// <param name="process">The process dynamic object containing the changes to save to the database.</param>
        public void SaveProcessDynamic(dynamic process) => Helper.SaveProcessJson(JsonConvert.SerializeObject(process));

        /// <summary>
        /// Sends the document to the first node with the specified name.
        /// </summary>
        /// <param name="name">The name of the node that the process will go to.</param>
        public void SetCurrentNodeByNodeName(string name) => Helper.SetCurrentNodeByNodeName(name);

        /// <summary>
        /// Sets the status of the process.
        /// </summary>
        /// <param name="status">The status to be set on this process.</param>
        public void SetStatus(ProcessStatus status) => Helper.SetStatus(status);
    }
}
