using System;
using System.Collections.Generic;
using Ixretix.Workflows.Objects.Graph;
using Ixretix.Workflows.Objects.Properties;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using Newtonsoft.Json;

namespace Ixretix.Workflows.Objects
{
    /// <summary>
    /// A designed workflow: its nodes keyed by node key, the properties its processes start
    /// with, and where and on which engines it runs. Stored in MongoDB (collection "workflows")
    /// and sent as JSON by the capture API.
    /// </summary>
    [BsonIgnoreExtraElements]
    public class Workflow
    {
        /// <summary>
        /// An empty workflow with no nodes, properties or engines.
        /// </summary>
        public Workflow()
        {
            Nodes = new Dictionary<string, WorkflowNode>();
            Properties = new List<Property>();
            Engines = new List<string>();
        }

        /// <summary>
        /// The MongoDB _id; empty until the workflow is first stored.
        /// </summary>
        [BsonId]
        [JsonIgnore]
        public ObjectId ID { get; set; }

        /// <summary>
        /// ID as a string (null while ID is empty); setting it sets ID. Stored beside _id so
        /// queries can match it as a string.
        /// </summary>
        [BsonIgnoreIfNull]
        public string Id
        {
            get { return ID == ObjectId.Empty ? null : ID.ToString(); }
            set { ID = string.IsNullOrEmpty(value) ? ObjectId.Empty : ObjectId.Parse(value); }
        }

        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// The designer drawing of the workflow.
        /// </summary>
        public string SVG { get; set; }
        /// <summary>
        /// 0 action workflow (TaskType.Action), 1 capture workflow.
        /// </summary>
        public int Type { get; set; }
        /// <summary>
        /// Repository database the workflow belongs to.
        /// </summary>
        public int DBID { get; set; }
        public int GSPortalID { get; set; }
        public int PortalID { get; set; }
        public bool Published { get; set; }
        public DateTime SaveDate { get; set; }
        /// <summary>
        /// IDs of the service engines that run the workflow.
        /// </summary>
        public List<string> Engines { get; set; }
        /// <summary>
        /// Properties every new process of the workflow starts with.
        /// </summary>
        public List<Property> Properties { get; set; }

        /// <summary>
        /// Nodes keyed by node key. In JSON each node carries its kind in "$type" (read by class
        /// name, whatever the serializer's type-name setting); in BSON in "_t".
        /// </summary>
        [JsonProperty(ItemConverterType = typeof(NodeJsonConverter))]
        public Dictionary<string, WorkflowNode> Nodes { get; set; }

        /// <summary>
        /// The node with the given key, or null when the workflow has none.
        /// </summary>
        public WorkflowNode GetNode(string key)
        {
            return key != null && Nodes != null && Nodes.TryGetValue(key, out WorkflowNode node) ? node : null;
        }
    }
}
