/*
 * Keeps a local LiteDB copy of workflow records in a "workflows" collection, built from workflows
 * fetched through CaptureApi and wrapped as UtilityWorkflow. Reads go through GetUtilityWorkflows,
 * which rebuilds the collection when the database file is missing and CurrentWorkflows is set,
 * carrying SourcePath and LastPoll over from CurrentWorkflows. Writes either replace the whole
 * collection or update one record, and each write overwrites the text file at WorkflowsPath with a
 * timestamped note. CaptureApi must be assigned before any call that fetches workflows, or the
 * fetch dereferences null.
 */
using LiteDB;
using Newtonsoft.Json;
using Ixretix.CaptureConnector;
using Ixretix.Objects;
using Ixretix.Workflows.Objects;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;

namespace Ixretix.WELVANIXDirectConnectService
{
    public class DataAccess
    {
        private readonly string connectionString;
        private readonly string workflowsPath = ConfigurationManager.AppSettings["WorkflowsPath"];
        private string customAssemblyId = ConfigurationManager.AppSettings["CustomImportAssemblyID"];
        public JsonSerializerSettings JsonSettings { get; set; }
        private static readonly string WorkflowsDBPath = ConfigurationManager.AppSettings["WorkflowsDBPath"];
        public CaptureApi CaptureApi { get; set; }

        public List<UtilityWorkflow> CurrentWorkflows { get; set; }

        /// <summary>
        /// Builds a LiteDB connection string from the WorkflowsDBPath setting in shared connection
        /// mode, where the file is opened per operation rather than held open.
        /// </summary>
        public DataAccess() : this($"Filename={WorkflowsDBPath};Connection=shared") { }

        public DataAccess(string connectionString)
        {
            this.connectionString = connectionString;

            // Tells LiteDB how to rebuild a MongoDB ObjectId from a stored document with
            // TimeStamp, Machine, Pid and Increment fields, with Pid narrowed to short. It is
            // registered on BsonMapper.Global, so it affects every LiteDB mapping in the process
            // and is registered again on each construction.
            BsonMapper.Global.Entity<MongoDB.Bson.ObjectId>().Ctor(doc =>
                new MongoDB.Bson.ObjectId(
                    doc["TimeStamp"].AsInt32,
                    doc["Machine"].AsInt32,
                    (short)doc["Pid"].AsInt32,
                    doc["Increment"].AsInt32
                )
            );

            // Auto writes a type name only when the runtime type differs from the declared one,
            // and Replace makes deserialization replace existing collections instead of adding to
            // them.
            this.JsonSettings = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Auto,
                NullValueHandling = NullValueHandling.Ignore,
                ObjectCreationHandling = ObjectCreationHandling.Replace
            };
        }

        public List<UtilityWorkflow> GetWorkflows()
        {
            var captureWfList = this.CaptureApi.Requests.Workflows.GetWELVANIXDirectConnectWorkflows();
            var cisWfList = ConvertToUtilityWorkflows(captureWfList);

            return cisWfList;
        }

        /// <summary>
        /// Returns the first workflow whose ID matches, or null if none does; any failure,
        /// including one during a rebuild, becomes a generic exception without the original
        /// message.
        /// </summary>
        public UtilityWorkflow GetUtilityWorkflowById(string workflowId)
        {
            try
            {
                var workflowList = GetUtilityWorkflows();
                var workflow = workflowList.FirstOrDefault(wf => wf.ID == workflowId);

                return workflow;
            }
            catch
            {
                throw new Exception("Unable to get workflow");
            }
        }

        /// <summary>
        /// Wraps each workflow with the CustomImportAssemblyID setting, keeping input order; an
        /// empty list gives an empty list.
        /// </summary>
        public List<UtilityWorkflow> ConvertToUtilityWorkflows(List<Ixretix.Workflows.Objects.Workflow> workflows)
        {
            var cisWorkflows = new List<UtilityWorkflow>();
            foreach (var wf in workflows)
            {
                cisWorkflows.Add(new UtilityWorkflow(wf, customAssemblyId));
            }

            return cisWorkflows;
        }

        /// <summary>
        /// Mutates and returns captureWorkflows itself. For each pair with equal ID, only non-null
        /// SourcePath and LastPoll are copied over; for example a current entry with ID "A" and
        /// SourcePath "x" sets SourcePath "x" on capture entry "A". Entries found only in
        /// currentWorkflows are dropped.
        /// </summary>
        public List<UtilityWorkflow> MapCurrentWorkflowsToCaptureWorkflows(List<UtilityWorkflow> currentWorkflows, List<UtilityWorkflow> captureWorkflows)
        {
            foreach (var currentWorkflow in currentWorkflows)
            {
                foreach (var captureFlow in captureWorkflows)
                {
                    if (captureFlow.ID == currentWorkflow.ID)
                    {
                        if (currentWorkflow.SourcePath != null)
                            captureFlow.SourcePath = currentWorkflow.SourcePath;
                        if (currentWorkflow.LastPoll != null)
                            captureFlow.LastPoll = currentWorkflow.LastPoll;
                    }
                }
            }
            return captureWorkflows;
        }

        public List<UtilityWorkflow> GetUtilityWorkflows()
        {
            try
            {
                // Reset embedded DB to the current CaptureWorkflows cache list found on start of service
                if (!File.Exists(DataAccess.WorkflowsDBPath))
                {
                    // The rebuild happens only when the file is missing; once it exists, later
                    // calls read it as is. If CurrentWorkflows is null, opening the database below
                    // creates an empty file and an empty list is returned.
                    if (CurrentWorkflows != null)
                    {
                        var latestWorkflows = GetWorkflows();
                        var mappedWorkflows = MapCurrentWorkflowsToCaptureWorkflows(CurrentWorkflows, latestWorkflows);
                        this.UpdateWorkflows(mappedWorkflows);
                    }
                }

                using (var db = new LiteDatabase(this.connectionString))
                {
                    var CISWorkflows = db.GetCollection<UtilityWorkflow>("workflows", BsonAutoId.ObjectId);
                    List<UtilityWorkflow> result = CISWorkflows.FindAll().ToList();
                    return result;
                }
            }
            catch (Exception e)
            {
                throw new Exception("Unable to get workflows: " + e.Message);
            }

        }

        public string GetUtilityWorkflowsJsonString()
        {
            try
            {
                List<UtilityWorkflow> workflowList = GetUtilityWorkflows();
                // Uses the default serializer settings, not JsonSettings.
                return JsonConvert.SerializeObject(workflowList);
            }
            catch
            {
                throw new Exception("Unable to get workflows");
            }
        }

        /// <summary>
        /// Has no exception wrapping, so LiteDB errors reach the caller directly; the note file is
        /// written whether or not Update found a matching record.
        /// </summary>
        public void UpdateWorkflow(UtilityWorkflow workflow)
        {
            using (var db = new LiteDatabase(this.connectionString))
            {
                var CISWorkflows = db.GetCollection<UtilityWorkflow>("workflows", BsonAutoId.ObjectId);
                CISWorkflows.Update(workflow);
                WriteToWorkflowsFile("workflow " + workflow.Name + " updated");
            }
        }

        public void UpdateWorkflowSourcePath(string workflowId, string sourcePath)
        {
            try
            {
                using (var db = new LiteDatabase(this.connectionString))
                {
                    var workflows = db.GetCollection<UtilityWorkflow>("workflows", BsonAutoId.ObjectId);
                    // Matches on the ID property, not the document key; a missing match throws
                    // here and is re-thrown below with the "Unable to update workflow: " prefix.
                    var workflow = workflows.Find(wf => wf.ID == workflowId).FirstOrDefault();

                    if (workflow == null)
                    {
                        throw new Exception("Error finding Workflow by ID");
                    }

                    workflow.SourcePath = sourcePath;

                    workflows.Update(workflow);
                    WriteToWorkflowsFile("workflow " + workflow.Name + " updated");
                }
            }
            catch (Exception e)
            {
                throw new Exception("Unable to update workflow: " + e.Message);
            }
        }

        public void UpdateWorkflows(List<UtilityWorkflow> workflows)
        {
            try
            {
                using (var db = new LiteDatabase(this.connectionString))
                {
                    // Dropping before inserting makes this a full replacement, so any stored
                    // workflow absent from the list is removed.
                    db.DropCollection("workflows");
                    var CISWorkflows = db.GetCollection<UtilityWorkflow>("workflows", BsonAutoId.ObjectId);
                    var idList = CISWorkflows.Insert(workflows);

                    // The count is read back from the collection rather than taken from the input
                    // list.
                    var result = CISWorkflows.FindAll().ToList();
                    WriteToWorkflowsFile($"{result.Count} workflows updated");
                }
            }
            catch
            {
                throw new Exception("Unable to update workflows");
            }
        }

        /// <summary>
        /// FileMode.Create truncates the file, so it only ever holds the latest note, and
        /// FileShare.ReadWrite lets other readers open it meanwhile.
        /// </summary>
        private void WriteToWorkflowsFile(string contents)
        {
            using (var fileStream = new FileStream(workflowsPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            {
                using (var sw = new StreamWriter(fileStream))
                {
                    contents = "Last update: " + DateTime.Now + " " + contents;
                    sw.Write(contents);
                }
            }
        }
    }
}
