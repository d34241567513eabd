using System;
using System.Collections.Generic;
using Ixretix.Capture.Objects.Models;
using Ixretix.Workflows.Objects.Audit;
using Ixretix.Workflows.Objects.Properties;
using MongoDB.Bson.Serialization.Attributes;

namespace Ixretix.Workflows.Objects
{
    /// <summary>
    /// One document's (or batch's) run through a workflow: where it stands, its status, its
    /// pages and properties, and its history. Stored in MongoDB with ID as the _id; sub-processes
    /// split off a parent have negative IDs.
    /// </summary>
    [BsonIgnoreExtraElements]
    public class Process
    {
        /// <summary>
        /// Status numbers under the names the end and page steps use (see Graph.Node.Statuses).
        /// </summary>
        public class ProcStatus : Graph.Node.Statuses
        {
        }

        /// <summary>
        /// The numbers stored in ProcessType: 1 an action (GlobalAction) process on a repository
        /// document, 2 a capture process in flight, 3 a process on a document a capture has
        /// already released to the repository.
        /// </summary>
        public class ProcessTypes
        {
            public const int GlobalAction = 1;
            public const int Initialize = 1;
            public const int Repository = 1;
            public const int InFlight = 2;
            public const int PostCapture = 3;
        }

        /// <summary>
        /// An empty process with empty page, property and history lists.
        /// </summary>
        public Process()
        {
            FilePages = new List<Page>();
            Properties = new List<Property>();
            History = new List<AuditRecord>();
        }

        /// <summary>
        /// A new process of the given type for a document, starting at node nodeKey of the
        /// workflow, ready for an engine.
        /// </summary>
        public Process(string workflowName, string workflowId, Document document, string nodeKey, List<Property> properties, int processType) : this()
        {
            WorkflowName = workflowName;
            WorkflowID = workflowId;
            SSDocument = document;
            CurrentNode = nodeKey;
            Properties = properties;
            ProcessType = processType;
            Status = Graph.Node.Statuses.Ready;
            FirstAccessed = DateTime.Now;
            LastAccessed = FirstAccessed;
        }

        [BsonId]
        public int ID { get; set; }
        /// <summary>
        /// ID of the process this one was split from; 0 for none.
        /// </summary>
        public int ParentID { get; set; }
        public string WorkflowID { get; set; }
        public string WorkflowName { get; set; }
        /// <summary>
        /// Key of the node the process is at.
        /// </summary>
        public string CurrentNode { get; set; }
        /// <summary>
        /// One of Graph.Node.Statuses.
        /// </summary>
        public int Status { get; set; }
        /// <summary>
        /// One of ProcessTypes.
        /// </summary>
        public int ProcessType { get; set; }
        /// <summary>
        /// ID of the engine that holds the process; empty when none does.
        /// </summary>
        public string EngineID { get; set; }
        public DateTime FirstAccessed { get; set; }
        public DateTime LastAccessed { get; set; }
        /// <summary>
        /// Minutes of the wait the process is in; 0 when it is not waiting.
        /// </summary>
        public int Wait { get; set; }
        public DateTime WaitStart { get; set; }
        public int PageCount { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string ThreadToken { get; set; }
        public string LicenseToken { get; set; }
        public string LastActionUser { get; set; }
        /// <summary>
        /// Edge a validation resubmit returns through.
        /// </summary>
        public string ResubmitEdge { get; set; }
        public bool OCRRequired { get; set; }
        /// <summary>
        /// The repository document the process works on.
        /// </summary>
        public Document SSDocument { get; set; }
        /// <summary>
        /// The one page a per-page sub-process works on; null otherwise.
        /// </summary>
        public Page TargetFile { get; set; }
        public List<Page> FilePages { get; set; }
        public List<Property> Properties { get; set; }
        /// <summary>
        /// The queue the process waits in; null when it is in none.
        /// </summary>
        public Queued Queue { get; set; }
        /// <summary>
        /// A user action taken while the process was busy, to run when it gets back.
        /// </summary>
        public PendingAction PendingAction { get; set; }
        public List<SecuredUser> SecuredNotationUsers { get; set; }
        public List<AuditRecord> History { get; set; }
        /// <summary>
        /// What the current user may do with the process; worked out per request, never stored.
        /// </summary>
        [BsonIgnore]
        public Permissions Permissions { get; set; }

        /// <summary>
        /// Drops the page positions of every property value, for when the pages are gone.
        /// </summary>
        public void ClearAllCoordinates()
        {
            foreach (Property property in Properties)
            {
                property.ClearCoordinates();
                property.MValue?.ForEach(v => v.ClearCoordinates());
                if (property.TableFields != null)
                {
                    foreach (List<FieldValue> column in property.TableFields.Values)
                    {
                        column?.ForEach(v => v.ClearCoordinates());
                    }
                }
            }
        }
    }

    /// <summary>
    /// A user action recorded while its process was busy.
    /// </summary>
    public class PendingAction
    {
        /// <summary>
        /// Node the process was at when the action was taken.
        /// </summary>
        public string CurrentNode { get; set; }
        public string User { get; set; }
        public string ActionName { get; set; }
    }
}
