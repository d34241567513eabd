using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using Ixretix.CaptureConnector;
using Ixretix.CustomNode;
using Ixretix.CustomNode.Helpers;
using Ixretix.Objects;
using Ixretix.Workflows.DataAccess;
using Ixretix.Workflows.Objects.Graph;
using Ixretix.Workflows.Objects.Properties;
using Newtonsoft.Json;
using Process = Ixretix.Workflows.Objects.Process;
using Workflow = Ixretix.Workflows.Objects.Workflow;
using Page = Ixretix.Workflows.Objects.Page;
using Document = Ixretix.Workflows.Objects.Document;
using Node = Ixretix.Workflows.Objects.Nodes.CustomAssembly;

namespace Ixretix.Workflows.Nodes.CustomAssembly
{
    /// <summary>
    /// The engine side of a custom node's host calls: creates, finds, stores and deletes processes
    /// in the process store and reads engine settings, for the node running in its own AppDomain.
    /// </summary>
    public class FullBaseHelper : BaseHelper
    {
        private readonly string directory;

        /// <summary>
        /// A helper for the custom node <paramref name="node"/> of <paramref name="workflow"/>,
        /// whose per-run copy is in <paramref name="directory"/>.
        /// </summary>
        public FullBaseHelper(Processes processes, DataAccess.Workflows workflows, CaptureApi captureApi, Workflow workflow, Node node, string serviceName, string uid, string directory)
        {
            Processes = processes;
            Workflows = workflows;
            CaptureApi = captureApi;
            Workflow = workflow;
            Node = node;
            ServiceName = serviceName;
            Uid = uid;
            this.directory = directory;
        }

        internal Processes Processes { get; }
        internal DataAccess.Workflows Workflows { get; }
        internal CaptureApi CaptureApi { get; }
        internal Workflow Workflow { get; }
        internal Node Node { get; }

        /// <summary>
        /// A new, not yet created folder for one process's files under the basePath setting.
        /// </summary>
        public static string NewProcessDirectory()
        {
            return Path.Combine(ConfigurationManager.AppSettings["basePath"], Guid.NewGuid().ToString());
        }

        public override int GsPortalId => Workflow.GSPortalID;

        public override int DatabaseId => Workflow.DBID;

        /// <summary>
        /// The folder holding the node's own files (its assemblies and config.json).
        /// </summary>
        public override string NodeDirectory => Path.Combine(directory, "node");

        public override string ServiceName { get; }

        public override string Uid { get; }

        public override ProcessHelper CreateProcess(string path) => CreateProcess(path, null);

        public override ProcessHelper CreateProcess(string path, string startNode) => NewProcess(Workflow, path, startNode ?? Node.Key);

        public override ProcessHelper CreateProcessByWorkflowName(string path, string workflowName) => CreateProcessByWorkflowName(path, workflowName, null);

        public override ProcessHelper CreateProcessByWorkflowName(string path, string workflowName, string startNode)
        {
            Workflow workflow = Workflows.GetWorkflowByName(workflowName) ?? throw new Exception($"No workflow was found by the name \"{workflowName}\"");

            // Without a start node the process starts at the node no edge leads to.
            return NewProcess(workflow, path, startNode ?? workflow.Nodes.Values.First(n => !workflow.Nodes.Values.Any(o => o.Edges.Any(e => e.TargetNode == n.Key))).Key);
        }

        public override void DeleteProcessById(int id) => Processes.DeleteProcessById(id);

        public override string GetEngineConfigSetting(string key) => ConfigurationManager.AppSettings[key];

        /// <summary>
        /// The engine's capture API account (settings Username and Password).
        /// </summary>
        public override Tuple<string, string> GetStoredAdmin() => Tuple.Create(ConfigurationManager.AppSettings["Username"], ConfigurationManager.AppSettings["Password"]);

        public override List<ProcessHelper> GetProcessHelpersByProperty(string propertyName, string propertyValue, PropertyComparator condition) =>
            Processes.GetProcessesByPropertyValue(propertyName, propertyValue, condition).Select(p => (ProcessHelper)StoredHelper(p)).ToList();

        public override ProcessHelper GetProcessHelperById(int id) => StoredHelper(Processes.GetProcessById(id, true) ?? throw new Exception($"No process was found by the id {id}"));

        public override string GetWorkflowJson() => JsonConvert.SerializeObject(Workflow);

        /// <summary>
        /// Stores a new process; its files are moved from the cache into a process folder first.
        /// </summary>
        public override int InsertProcessJson(string processJson, string cacheDirectory) => Processes.InsertProcess(FromCache(processJson, cacheDirectory));

        public override void UpdateProcessByJson(string processJson, string cacheDirectory) => Processes.UpdateProcess(FromCache(processJson, cacheDirectory));

        /// <summary>
        /// The portal's address, account and an origin key for the Ixretix API.
        /// </summary>
        public override Tuple<string, string, string, string> GetIxretixApiPortalInformation(int portalId)
        {
            BatchConnection portal = CaptureApi.Requests.Portals.GetPortalConnectionInformation(portalId);
            return Tuple.Create(portal.URL, portal.User, portal.Pass, Cryptography.StringCipher.Encrypt(DateTime.Now.Ticks.ToString(), "<ORIGIN_KEY_SECRET>"));
        }

        private FullProcessHelper NewProcess(Workflow workflow, string path, string startNode)
        {
            WorkflowNode start = workflow.Nodes.Values.FirstOrDefault(n => n.Key == startNode || n.Title == startNode) ?? throw new Exception($"No node was found on the workflow by the name \"{startNode}\"");
            List<Property> properties = Property.CopyPropertyList(workflow.Properties);
            Property file = properties.FirstOrDefault(p => p.ID == (int)PropertyKeys.File);
            if (file == null)
                properties.Add(file = new Property { ID = (int)PropertyKeys.File, Name = "FilePath" });
            file.Value = path;
            Process process = new Process(workflow.Name, workflow.Id, new Document(0, 0, 0), start.Key, properties, Process.ProcessTypes.InFlight) { PageCount = 1 };
            return new FullProcessHelper(process, workflow, CaptureApi, Node.Title, Node.Category, Path.Combine(directory, "processes"));
        }

        private FullProcessHelper StoredHelper(Process process)
        {
            Workflow workflow = process.WorkflowID == Workflow.Id ? Workflow : Workflows.GetWorkflowById(process.WorkflowID);
            return new FullProcessHelper(process, workflow, CaptureApi, Node.Title, Node.Category, Path.Combine(directory, "processes"));
        }

        private static Process FromCache(string processJson, string cacheDirectory)
        {
            Process process = JsonConvert.DeserializeObject<Process>(processJson);
            if (string.IsNullOrEmpty(cacheDirectory))
                return process;
            string target = Directory.CreateDirectory(NewProcessDirectory()).FullName;
            Func<string, string> move = p =>
            {
                if (string.IsNullOrEmpty(p) || !p.StartsWith(cacheDirectory) || !File.Exists(p))
                    return p;
                string moved = Path.Combine(target, Path.GetFileName(p));
                File.Move(p, moved);
                return moved;
            };
            foreach (Property property in process.Properties.Where(p => p.ID == (int)PropertyKeys.File))
                property.Value = move(property.Value);
            foreach (Page page in process.FilePages)
            {
                move(Path.ChangeExtension(page.Path, ".ocr"));
                page.Path = move(page.Path);
                page.Thumbnail = move(page.Thumbnail);
            }
            return process;
        }
    }
}
