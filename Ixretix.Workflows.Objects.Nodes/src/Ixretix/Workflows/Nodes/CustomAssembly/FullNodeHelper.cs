using System;
using System.Collections.Generic;
using System.Linq;
using Ixretix.CustomNode;
using Ixretix.CustomNode.Helpers;
using Ixretix.Workflows.Objects.Audit;
using Ixretix.Workflows.Objects.Graph;
using Process = Ixretix.Workflows.Objects.Process;

namespace Ixretix.Workflows.Nodes.CustomAssembly
{
    /// <summary>
    /// The engine side of one custom node step: the base helper's calls plus the process history
    /// and the choice of the next node.
    /// </summary>
    public class FullNodeHelper : NodeHelper
    {
        private readonly Process process;
        private readonly FullBaseHelper baseHelper;

        /// <summary>
        /// A helper for the step of <paramref name="process"/>, run with the engine token
        /// <paramref name="engineToken"/>.
        /// </summary>
        public FullNodeHelper(Process process, string engineToken, FullBaseHelper baseHelper)
        {
            this.process = process;
            EngineToken = engineToken;
            this.baseHelper = baseHelper;
        }

        /// <summary>
        /// Key of the node the custom node chose, or null when it chose none.
        /// </summary>
        public string NextNode { get; private set; }

        public override string EngineToken { get; }

        public override int GsPortalId => baseHelper.GsPortalId;

        public override int DatabaseId => baseHelper.DatabaseId;

        public override string NodeDirectory => baseHelper.NodeDirectory;

        public override string ServiceName => baseHelper.ServiceName;

        public override string Uid => baseHelper.Uid;

        public override ProcessHelper CreateProcess(string path) => baseHelper.CreateProcess(path);

        public override ProcessHelper CreateProcess(string path, string startNode) => baseHelper.CreateProcess(path, startNode);

        public override ProcessHelper CreateProcessByWorkflowName(string path, string workflowName) => baseHelper.CreateProcessByWorkflowName(path, workflowName);

        public override ProcessHelper CreateProcessByWorkflowName(string path, string workflowName, string startNode) => baseHelper.CreateProcessByWorkflowName(path, workflowName, startNode);

        public override void DeleteProcessById(int id) => baseHelper.DeleteProcessById(id);

        public override string GetEngineConfigSetting(string key) => baseHelper.GetEngineConfigSetting(key);

        public override Tuple<string, string> GetStoredAdmin() => baseHelper.GetStoredAdmin();

        public override List<ProcessHelper> GetProcessHelpersByProperty(string propertyName, string propertyValue, PropertyComparator condition) => baseHelper.GetProcessHelpersByProperty(propertyName, propertyValue, condition);

        public override ProcessHelper GetProcessHelperById(int id) => baseHelper.GetProcessHelperById(id);

        public override string GetWorkflowJson() => baseHelper.GetWorkflowJson();

        public override int InsertProcessJson(string processJson, string cacheDirectory) => baseHelper.InsertProcessJson(processJson, cacheDirectory);

        public override void UpdateProcessByJson(string processJson, string cacheDirectory) => baseHelper.UpdateProcessByJson(processJson, cacheDirectory);

        public override Tuple<string, string, string, string> GetIxretixApiPortalInformation(int portalId) => baseHelper.GetIxretixApiPortalInformation(portalId);

        public override void LogHistory(string message) =>
            process.History.Add(new AuditRecord(baseHelper.Node.Title, baseHelper.Node.Category, message, process.Status, ""));

        /// <summary>
        /// Follows the node's link with the given name; throws if the node has no such link.
        /// </summary>
        public override void SetNextNodeByLinkName(string name)
        {
            if (baseHelper.Node.Links == null || !baseHelper.Node.Links.TryGetValue(name, out string key))
                throw new Exception($"No link was found on the node by the name \"{name}\"");

            NextNode = key;
        }

        /// <summary>
        /// Goes on to the workflow node with the given title; throws if there is none.
        /// </summary>
        public override void SetNextNodeByNodeName(string name)
        {
            WorkflowNode node = baseHelper.Workflow.Nodes.Values.FirstOrDefault(n => n.Title == name) ?? throw new Exception($"No node was found on the workflow by the name \"{name}\"");

            NextNode = node.Key;
        }
    }
}
