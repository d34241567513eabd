using System;
using System.Collections.Generic;
using MongoDB.Bson.Serialization.Attributes;
using Ixretix.Workflows.Objects.Nodes;

namespace Ixretix.Workflows.Objects.Graph
{
    /// <summary>
    /// One step of a designed workflow: its key, display data and outgoing edges. Each node kind
    /// derives from it; the runnable Init* kinds override Execute. Node kinds are listed as known
    /// types so a node stored in MongoDB comes back as its own kind.
    /// </summary>
    [BsonKnownTypes(typeof(Initiator), typeof(Conditional), typeof(Queue), typeof(Email), typeof(Move), typeof(SetField),
        typeof(SetProcessField), typeof(QueueAction), typeof(Wait), typeof(End), typeof(CallAssembly), typeof(ExportData),
        typeof(ReleaseToInbox), typeof(ReleaseToArchive), typeof(ReleaseToFile), typeof(Conversion), typeof(DeletePages),
        typeof(DataExtraction), typeof(TemplateOCR), typeof(DXC), typeof(ImageCleanUp), typeof(Validation), typeof(Separation),
        typeof(BaseInputInitiator), typeof(FileInputInitiator), typeof(EmailInputInitiator), typeof(DataInputInitiator),
        typeof(GlobalFormsInputInitiator), typeof(FormioInputInitiator), typeof(CustomAssembly))]
    [BsonIgnoreExtraElements]
    public class WorkflowNode : Node
    {
        /// <summary>
        /// Raised for each history line a step writes.
        /// </summary>
        public event EventHandler<AuditArgs> LogHistory;

        /// <summary>
        /// Raised for each new process a step splits off.
        /// </summary>
        public event EventHandler<Process> Subprocess;

        /// <summary>
        /// A node with no key and no edges.
        /// </summary>
        public WorkflowNode()
        {
            Title = "";
            Edges = new List<WorkflowEdge>();
        }

        /// <summary>
        /// A node with the given key and no edges.
        /// </summary>
        public WorkflowNode(string Key) : this()
        {
            this.Key = Key;
        }

        /// <summary>
        /// Unique key of the node inside its workflow; edges point at it.
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// Name shown in the designer and written to the history.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Designer text of the node.
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// Node category number as a string (see NodeCategory).
        /// </summary>
        public string Category { get; set; }

        /// <summary>
        /// Free description of the node.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Designer group the node belongs to.
        /// </summary>
        public string Group { get; set; }

        /// <summary>
        /// Outgoing edges, in designer order.
        /// </summary>
        public List<WorkflowEdge> Edges { get; set; }

        /// <summary>
        /// When set, a value that does not fit its field type fails the step.
        /// </summary>
        public bool DataTypeValidation { get; set; }

        /// <summary>
        /// Set when the step's work finishes outside the engine's call.
        /// </summary>
        public bool CompletedAsync { get; set; }

        /// <summary>
        /// Adds an outgoing edge.
        /// </summary>
        public void AddEdge(WorkflowEdge edge)
        {
            Edges.Add(edge);
        }

        /// <summary>
        /// Runs the step and returns the key of the next node: the target of the first edge, or
        /// an empty string when the node has no edge.
        /// </summary>
        public virtual string Execute(ref ProcessContainer Processor)
        {
            return Edges != null && Edges.Count > 0 ? Edges[0].TargetNode : "";
        }

        /// <summary>
        /// Hands a history line to the LogHistory subscribers.
        /// </summary>
        protected virtual void OnLogHistory(AuditArgs e)
        {
            LogHistory?.Invoke(this, e);
        }

        /// <summary>
        /// Hands a split-off process to the Subprocess subscribers.
        /// </summary>
        protected virtual void OnSubprocess(Process process)
        {
            Subprocess?.Invoke(this, process);
        }
    }
}
