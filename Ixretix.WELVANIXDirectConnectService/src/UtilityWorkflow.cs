/*
 * Snapshot of a workflow that contains a given custom assembly node. It combines workflow fields
 * with that node's key, title, category, polling frequency and import settings. ProcessWrapper
 * reads Name, ID, CustomNodeKey, CustomNodeTitle and CustomNodeCategory from it when it builds a
 * process.
 */
using Ixretix.Workflows.Objects;
using Ixretix.Workflows.Objects.Graph;
using Ixretix.Workflows.Objects.Nodes;
using Ixretix.Workflows.Objects.Properties;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixretix.WELVANIXDirectConnectService
{
    /// <summary>
    /// UtilityWorkflow that contains information from the server of the workflow using the WELVANIX DirectConnect Connector custom node
    /// </summary>
    public class UtilityWorkflow
    {
        public string ID { get; set; }
        public string CustomNodeCategory { get; set; }
        public string CustomNodeDescription { get; set; }
        public string CustomNodeKey { get; set; }
        public string CustomNodeTitle { get; set; }
        public bool Error { get; set; }
        public string ErrorMessage { get; set; }
        public TimeSpan Frequency { get; set; }
        public CustomImportSettings ImportSettings { get; set; }
        /// <summary>
        /// Not set by the workflow constructor, so it starts at DateTime.MinValue.
        /// </summary>
        public DateTime LastPoll { get; set; }
        public string Name { get; set; }
        public int PortalID { get; set; }
        public List<Property> Properties { get; set; }
        public bool Published { get; set; }
        public DateTime SaveDate { get; set; }
        /// <summary>
        /// Not filled by the workflow constructor, so it stays null until assigned.
        /// </summary>
        public string SourcePath { get; set; }

        /// <summary>
        /// Leaves every property at its default: null strings, lists and settings, false flags,
        /// zero PortalID, TimeSpan.Zero and DateTime.MinValue.
        /// </summary>
        public UtilityWorkflow()
        {

        }
        public UtilityWorkflow(Workflows.Objects.Workflow workflow, string customAssemblyId)
        {
            // Takes the first CustomAssembly node whose AssemblyID matches. If several match, the
            // enumeration order of the node dictionary decides which one is used.
            var customNode = workflow.Nodes.Values.OfType<CustomAssembly>().FirstOrDefault(n => n.NodeType == NodeType.CustomAssembly && n.AssemblyID == customAssemblyId);

            if (customNode == null)
                throw new Exception("Custom node not found");

            ID = workflow.Id;
            CustomNodeCategory = customNode.Category;
            CustomNodeDescription = customNode.Description;
            CustomNodeKey = customNode.Key;
            CustomNodeTitle = customNode.Title;
            // Node frequency is in minutes, so 15 gives 00:15:00 and 90 gives 01:30:00.
            Frequency = new TimeSpan(0, customNode.Frequency, 0);
            ImportSettings = new CustomImportSettings(customNode.Settings);
            Name = workflow.Name;
            PortalID = workflow.PortalID;
            Properties = workflow.Properties;
            Published = workflow.Published;
            SaveDate = workflow.SaveDate;
        }
    }
}
