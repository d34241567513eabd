/*
 * Stores and retrieves workflow process documents in the "processes" collection of the
 * WorkflowEngine MongoDB database. The constructor resolves the connection string, builds the
 * client (with SCRAM credentials when configured), and assigns static client, database and
 * collection fields that every instance then shares. Engines pick up work by atomically locking
 * Ready processes (TryReadyProcess, ReserveProcess), and release orphaned locks with
 * RecoverProcesses. Timer sweeps move expired waiting or validating processes on to their next
 * node. Search and count methods build matching filters from the same parameters, so pages and
 * totals agree. Main processes get positive IDs and split-off sub-processes get negative IDs, both
 * taken from the current extreme ID plus or minus one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using MongoDB.Driver;
using Ixretix.AuthenticationSettings;
using Ixretix.CustomNode;
using Ixretix.Workflows.Objects;
using Ixretix.Workflows.Objects.Audit;
using Ixretix.Workflows.Objects.Nodes;
using Ixretix.Workflows.Objects.APIModels;
using Ixretix.Workflows.Objects.Properties;
using Flow = Ixretix.Workflows.Objects.APIModels.Workflow;
using Doc = Ixretix.Workflows.Objects.Document;
using Process = Ixretix.Workflows.Objects.Process;

namespace Ixretix.Workflows.DataAccess
{
    /// <summary>
    /// Data-access wrapper for Process documents; any failure in a wrapped method is rethrown as a
    /// plain Exception carrying a context prefix plus the inner message.
    /// </summary>
    public class Processes
    {
        /// <summary>
        /// Final connection string chosen by the constructor; TestConnection reuses it.
        /// </summary>
        private readonly string _connection;
        /// <summary>
        /// Static, so every instance uses the same client, database and collection, and each new
        /// instance replaces all three.
        /// </summary>
        static IMongoClient _client;
        static IMongoDatabase _database;
        static IMongoCollection<Process> _collection;

        public Processes()
        {
            // The "Mongo" app setting is the first candidate; with no value, a local server on the
            // default port is used.
            string mongo = ConfigurationManager.AppSettings["Mongo"];
            string mongourl = string.IsNullOrEmpty(mongo) ? "mongodb://localhost/?safe=true" : mongo;            
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            if (!string.IsNullOrEmpty(dir))
            {
                // A mongo.xml file next to the application overrides the app setting whenever it
                // holds a url value.
                string settingsFile = Path.Combine(dir, "mongo.xml");
                if (File.Exists(settingsFile))
                {
                    XmlDocument xmldoc = new XmlDocument();
                    xmldoc.Load(settingsFile);
                    // Reads the text of the urlvalue element under mongo.settings anywhere in the
                    // file; a missing element leaves the earlier URL in place.
                    var url = xmldoc.SelectSingleNode("//mongo.settings/urlvalue/text()");
                    if (url?.Value != null)
                    {
                        dir = url.Value;
                        dir = dir.TrimEnd('/', '\\');
                        mongourl = dir + "/?safe=true";
                    }
                }
            }
            _connection = mongourl;
            try
            {
                //check to see if mongo is set to require authentication
                bool.TryParse(ConfigurationManager.AppSettings["MongoAuthentication"], out bool mongoAuthentication);
                if(mongoAuthentication)
                {
                    using (AuthenticationSettingsManager ams = new AuthenticationSettingsManager())
                    {
                        //create credentials to be used when connecting to mongo
                        string mechanism = "SCRAM-SHA-1";
                        // The stored admin user is cut after its last backslash, so "DOMAIN\svc"
                        // yields "svc"; with no backslash LastIndexOf gives -1 and the whole name
                        // is kept. The user authenticates against the WorkflowEngine database.
                        MongoInternalIdentity identity = new MongoInternalIdentity("WorkflowEngine", ams.GetStoredAdminUser().Substring(ams.GetStoredAdminUser().LastIndexOf("\\") + 1));
                        PasswordEvidence evidence = new PasswordEvidence(ams.GetStoredAdminPassword());
                        MongoCredential credential = new MongoCredential(mechanism, identity, evidence);

                        //setup mongo client now that we have the credentials
                        var uri = new Uri(_connection);
                        var mongoSettings = new MongoClientSettings
                        {
                            Credentials = new[] { credential },
                            Server = new MongoServerAddress(uri.Host, uri.Port == -1 ? 27017 : uri.Port)
                        };
                        _client = new MongoClient(mongoSettings);
                    }
                }
                else
                {
                    _client = new MongoClient(_connection);
                }
                _database = _client.GetDatabase("WorkflowEngine");
                _collection = _database.GetCollection<Process>("processes");
            }
            catch (Exception e)
            {
                // Only the message text of the failure is carried into the new exception.
                throw new Exception("Error connecting to database instance. " + e.Message);
            }

            // Runs after the collection is set; any failure here stops construction with an "Error
            // adding index" exception.
            try
            {
                //Create Index
                List<string> keys = new List<string>();
                // Lists the fields used by the queries below (date ordering and ranges, document
                // lookup by its three IDs, status filters) and hands them to Indexing.CreateIndex
                // with the collection passed by reference.
                keys.Add("FirstAccessed");
                keys.Add("LastAccessed");
                keys.Add("SSDocument.SSArchiveID");
                keys.Add("SSDocument.SSDBID");
                keys.Add("SSDocument.SSDocumentID");
                keys.Add("Status");
                Indexing.CreateIndex(keys, false, ref _collection);
            }
            catch (Exception e)
            {
                throw new Exception("Error adding index " + e.Message);
            }

        }
        #region Standard Operations

        /// <summary>
        /// Returns the process with this ID, or null when none exists. History is left out unless
        /// requested, and excludeOcr also drops the OCR data stored on each file page.
        /// </summary>
        public Process GetProcessById(int id, bool history = false, bool excludeOcr = false)
        {
            try
            {
                var values = _collection.Find(p => p.ID == id);
                if (!history) values = values.Project<Process>(Builders<Process>.Projection.Exclude(p => p.History));
                // A second Project call replaces the first projection, so when history is false
                // the History exclusion has to be repeated alongside the OCR exclusion.
                if (excludeOcr) values = values.Project<Process>(history ? Builders<Process>.Projection.Exclude("FilePages.OCRData") : Builders<Process>.Projection.Exclude(p => p.History).Exclude("FilePages.OCRData"));
                return values.FirstOrDefault();
            }
            catch (Exception e)
            {
                throw new Exception("Error finding process by ID: " + e.Message);
            }
        }

        /// <summary>
        /// Returns every process of one workflow, including sub-processes and history, with no
        /// projection applied.
        /// </summary>
        public List<Process> GetProcessByWorkflowId(string workflowId)
        {
            IFindFluent<Process, Process> processes;
            List<Process> values;
            try
            {
                if (!string.IsNullOrEmpty(workflowId))
                    processes = _collection.Find(p => p.WorkflowID == workflowId);
                else
                    throw new Exception("workflowId is null");

                values = processes.ToList();
            }
            catch (Exception e)
            {
                throw new Exception("Error getting processes: " + e.Message);
            }

            return values;
        }
        
        /// <summary>
        /// The sub-processes split off the process with this ID (those whose ParentID is the ID).
        /// </summary>
        public List<Process> GetProcessesByParentId(int id, bool history = false)
        {
            IFindFluent<Process, Process> processes;
            List<Process> values;
            try
            {
                // Sub-processes carry their parent's ID in ParentID, so one equality query
                // collects all of them.
                processes = _collection.Find(p => p.ParentID == id);

                if (!history)
                    processes = processes.Project<Process>(Builders<Process>.Projection.Exclude(p => p.History));

                values = processes.ToList();
            }
            catch (Exception e)
            {
                throw new Exception("Error finding process by ID: " + e.Message);
            }

            return values;
        }

        /// <summary>
        /// Looks up the workflow ID through any stored process that ran a workflow with this name;
        /// returns null when no process has that name.
        /// </summary>
        public string GetWorkflowIdByName(string name)
        {

            try
            {
                var process = _collection.Find(p => p.WorkflowName == name).FirstOrDefault();
                return process?.WorkflowID;
            }
            catch (Exception ex)
            {
                throw new Exception("Error finding Workflow ID by Name: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns, for one workflow node, the ID and secured notation users of each process
        /// sitting there that has such users; the projection runs on the server, so only those two
        /// fields are loaded.
        /// </summary>
        public List<NotationProcess> GetNotationProcessesByNode(string workflowId, string currentNode)
        {
            var processes =
                _collection.Find(p => p.WorkflowID == workflowId && p.CurrentNode == currentNode && p.SecuredNotationUsers != null);
            return processes.Project(r => new NotationProcess {ProcessId = r.ID, SecuredUsers = r.SecuredNotationUsers}).ToList();
        }

        /// <summary>
        /// Appends one audit record to the History array of the process without rewriting the rest
        /// of the document; nothing happens when no process has the ID.
        /// </summary>
        public void InsertAuditEntry(int id, AuditRecord record)
        {
            try
            {
                UpdateDefinition<Process> update = Builders<Process>.Update.Push(p => p.History, record);
                _collection.UpdateOne(p => p.ID == id, update);
            }
            catch (Exception e)
            {
                throw new Exception("Error updating process history. " + e.Message);
            }
        }

        /// <summary>
        /// Assigns the next ID and inserts; main processes count up from 1 and sub-processes count
        /// down from -1.
        /// </summary>
        public int InsertProcess(Process process, bool subProcess = false)
        {
            try
            {
                // The next ID is read from the current highest or lowest ID, so two concurrent
                // inserts can choose the same value.
                process.ID = subProcess ? GetNextNegativeSequence() : GetNextSequence();
                _collection.InsertOne(process);
                return process.ID;
            }
            catch (MongoWriteException mwe)
            {
                // On a duplicate-key rejection the method calls itself, which fetches a fresh ID
                // and tries again until an insert succeeds or another error occurs.
                if (mwe.WriteError.Category == ServerErrorCategory.DuplicateKey)
                    return InsertProcess(process, subProcess);
                else
                    throw new Exception("Error adding process to db: " + mwe.Message);
            }
            catch (Exception e)
            {
                throw new Exception("Error adding process to db: " + e.Message);
            }
        }

        /// <summary>
        /// Inserts a batch whose IDs the caller has already set, and returns the largest of them;
        /// for IDs 5, 9 and 7 it returns 9.
        /// </summary>
        public int InsertProcesses(List<Process> processes)
        {
            try
            {
                _collection.InsertMany(processes);
                var max = processes.Max(p => p.ID);
                return max;
            }
            catch (MongoWriteException e)
            {
                if (e.WriteError.Category == ServerErrorCategory.DuplicateKey)
                {
                    // Retries the whole batch insert with the same list and the IDs it already
                    // holds.
                    return InsertProcesses(processes);
                }

                throw new Exception("Error adding process to db: " + e.Message);
            }
            catch (Exception e)
            {
                throw new Exception("Error adding process to db: " + e.Message);
            }
        }

        /// <summary>
        /// Reads the single process with the highest positive ID; if that ID is 41 the result is
        /// 42.
        /// </summary>
        public int GetNextSequence()
        {
            SortDefinition<Process> sort = Builders<Process> .Sort.Descending(p => p.ID);
            var result = _collection.Find(p => p.ID > 0).Sort(sort).Limit(1).FirstOrDefault();
            // With no positive ID in the collection, result?.ID+1 is null and the ?? yields 1.
            return result?.ID+1 ?? 1;
        }

        /// <summary>
        /// Mirror of GetNextSequence for sub-processes: if the lowest ID is -7 the result is -8,
        /// and an empty set of negative IDs gives -1.
        /// </summary>
        public int GetNextNegativeSequence()
        {
            SortDefinition< Process> sort = Builders< Process>.Sort.Ascending(p => p.ID);
            var result = _collection.Find(p => p.ID < 0).Sort(sort).Limit(1).FirstOrDefault();
            return result?.ID - 1 ?? -1;
        }
        
        /// <summary>
        /// Appends one page to the FilePages array of the process with parentId; the pages already
        /// stored stay in place.
        /// </summary>
        public void UpdateProcessFile(int parentId, Page updatedFile)
        {
            try
            {
                var update = Builders<Process>.Update.Push(f => f.FilePages,updatedFile);
                _collection.UpdateOne(p => p.ID == parentId,update);
            }
            catch (Exception e)
            {
                throw new Exception("Error adding pages to db: " + e.Message);
            }
        }

        /// <summary>
        /// Moves processes whose wait has expired on to the next node, keyed by workflow ID with a
        /// list of (Wait node, user) pairs, and returns every process it moved.
        /// </summary>
        public List<Process> UpdateExpiredWaitTimerProcesses(Dictionary<string, List<Tuple<Wait, string>>> timerNodes)
        {
            List<Process> ret = new List<Process>();

            foreach (KeyValuePair<string, List<Tuple<Wait, string>>> timerNode in timerNodes)
            {
                foreach (var node in timerNode.Value)
                {
                    // FindOneAndUpdate claims one process per call, so the loop repeats until no
                    // matching process is left; a process already set to Ready no longer matches,
                    // which ends the loop.
                    while (true)
                    {
                        DateTime now = DateTime.Now;
                        now = now.ToUniversalTime();
                        // The cutoff is now minus the node's duration in UTC; with a 30-minute
                        // wait and now at 12:00, any WaitStart before 11:30 counts as expired.
                        DateTime expires = now.AddMinutes(-node.Item1.Duration);
                        UpdateDefinition<Process> update = Builders<Process>.Update
                            .Push(p => p.History,
                                new AuditRecord(node.Item1.Title, node.Item1.Category, "Wait expired, continuing", Process.ProcStatus.Ready, node.Item2))
                            .Set(p => p.Status, Process.ProcStatus.Ready)
                            .Set(p => p.LastAccessed, DateTime.Now)
                            .Set(p => p.CurrentNode, (node.Item1.Edges != null && node.Item1.Edges.Any()) ? node.Item1.Edges[0].TargetNode : node.Item1.Key)
                            .Set(p => p.Wait, 0)
                            .Set(p => p.WaitStart, new DateTime());

                        // By the driver's default the returned document is the state before the
                        // update, so callers see the old status and node.
                        Process process = _collection.FindOneAndUpdate(p => (p.Status == Process.ProcStatus.QueueEvent || p.Status==Process.ProcStatus.WaitingForEvent) && p.WorkflowID == timerNode.Key && p.CurrentNode == node.Item1.Key && p.WaitStart < expires,update);
                            
                        if (process == null) break;
                        ret.Add(process);
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns the parent processes whose sub-processes are all gathered, judged by the count.
        /// The dictionary maps a parent ID to the sub-processes collected for it.
        /// </summary>
        public List<Process> GetFinishedParentSubProcesses(Dictionary<int, List<Process>> SubProcesses)
        {
            try
            {
                var builder = Builders<Process>.Filter;
                List<FilterDefinition< Process>> filters = new List<FilterDefinition<Process>>();
                foreach (var parentProcess in SubProcesses)
                {
                    // A parent matches only when its PageCount equals the number of collected
                    // sub-processes; parent 12 with 3 entries matches only if its PageCount is 3.
                    filters.Add(
                        builder.And(
                            builder.Eq(p => p.ID, parentProcess.Key),
                            builder.Eq(p => p.PageCount, parentProcess.Value.Count)
                        )
                    );
                }

                var filter = builder.Or(filters);
                var processes = _collection.Find(filter);
                return processes.ToList();
            }
            catch (Exception ex)
            {
                throw new Exception("Error retrieving Completed Sub Processes from db: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns sub-processes (negative IDs) of the given workflows that have ended, either
        /// Completed or Failed.
        /// </summary>
        public List<Process> GetFinishedSubProcesses(List<Flow> workflows)
        {
            // The selected IDs are turned into an "in" list when the query is built.
            var workflowIds = workflows?.Select(w => w.ID);
            try
            {
                var processes = _collection.Find(p => p.ID < 0 && workflowIds.Contains(p.WorkflowID)
                                    && (p.Status == Process.ProcStatus.Completed || p.Status == Process.ProcStatus.Failed));
                return processes.ToList();
            }
            catch (Exception ex)
            {
                throw new Exception("Error retrieving Completed Sub Processes from db: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes a process back by ID. A full update replaces the stored document; a partial one
        /// sets only the listed fields.
        /// </summary>
        public void UpdateProcess(Process process, bool fullProcess = true)
        {
            try
            {
                // Acknowledged write concern makes the call wait for the server to confirm the
                // write.
                IMongoCollection<Process> collection = _collection.WithWriteConcern(WriteConcern.Acknowledged);
                if (fullProcess)
                    collection.ReplaceOne(p => p.ID == process.ID, process);
                else
                {
                    // The partial update leaves History, FirstAccessed and any field not listed as
                    // stored, so audit records pushed separately by InsertAuditEntry are kept.
                    var update = Builders<Process>.Update
                        .Set(p => p.Status, process.Status)
                        .Set(p=>p.CurrentNode,process.CurrentNode)
                        .Set(p=>p.Wait, process.Wait)
                        .Set(p=>p.Queue, process.Queue)
                        .Set(p => p.LastAccessed, process.LastAccessed)
                        .Set(p => p.LastActionUser, process.LastActionUser)
                        .Set(p=>p.WaitStart, process.WaitStart)
                        .Set(p=>p.EngineID, process.EngineID)
                        .Set(p => p.SSDocument, process.SSDocument)
                        .Set(p => p.FilePages, process.FilePages)
                        .Set(p => p.PageCount, process.PageCount)
                        .Set(p => p.Properties, process.Properties)
                        .Set(p => p.ResubmitEdge, process.ResubmitEdge)
                        .Set(p => p.SecuredNotationUsers, process.SecuredNotationUsers);

                    collection.UpdateOne(p => p.ID == process.ID, update);
                }
            }
            catch (Exception e)
            {
                throw new Exception("Error adding process to db: " + e.Message);
            }
        }

        /// <summary>
        /// Returns true whenever the delete does not throw, including when no process had the ID.
        /// </summary>
        public bool DeleteProcessById(int id)
        {
            try
            {
                _collection.DeleteOne(p => p.ID == id);
                return true;
            }
            catch (Exception e)
            {
                throw new Exception("Error deleting process: " + e.Message);
            }
        }

        #endregion

        /// <summary>
        /// Loads every process in the collection; History is dropped unless requested.
        /// </summary>
        public List<Process> GetProcessesList(bool history = false)
        {
            IFindFluent<Process, Process> processes;
            List<Process> values;
            try
            {
                processes = _collection.Find(_ => true);
                if (!history)
                    processes = processes.Project<Process>(Builders<Process>.Projection.Exclude(p => p.History));

                values = processes.ToList();
            }
            catch (Exception e)
            {
                throw new Exception("Error getting all processes: " + e.Message);
            }

            return values;
        }

        /// <summary>
        /// Finds the open process for an external document. It matches on the three document IDs
        /// and skips processes that are Completed or Paused.
        /// </summary>
        public Process GetProcessBySsDocument(Doc document, bool history = false, List<string> workflows = null)
        {
            IFindFluent<Process, Process> processes;
            Process values;
            try
            {
                List<FilterDefinition<Process>> filterList = new List<FilterDefinition<Process>>();
                filterList.Add(Builders<Process>.Filter.Eq(p => p.SSDocument.SSDBID, document.SSDBID));
                filterList.Add(Builders<Process>.Filter.Eq(p => p.SSDocument.SSArchiveID, document.SSArchiveID));
                filterList.Add(Builders<Process>.Filter.Eq(p => p.SSDocument.SSDocumentID, document.SSDocumentID));
                filterList.Add(Builders<Process>.Filter.Ne(p => p.Status, Process.ProcStatus.Completed));
                filterList.Add(Builders<Process>.Filter.Ne(p => p.Status, Process.ProcStatus.Paused));
                // A null list skips the workflow restriction, while an empty list adds an "in"
                // over no values.
                if (workflows != null) filterList.Add(Builders<Process>.Filter.In(p=> p.WorkflowID,workflows));
                FilterDefinition<Process> filter = Builders<Process>.Filter.And(filterList);
                processes = _collection.Find(filter);
                if (!history)
                    processes = processes.Project<Process>(Builders<Process>.Projection.Exclude(p => p.History));
                // When several open processes match, only the first returned by the server is
                // given back; with none the result is null.
                values = processes.FirstOrDefault();
            }
            catch (Exception e)
            {
                throw new Exception("Error finding process by SS Info: " + e.Message);
            }

            return values;
        }

        /// <summary>
        /// An empty or null workflowId returns processes with this status across all workflows.
        /// </summary>
        public List<Process> GetProcessByStatus(int status, string workflowId = "")
        {
            IFindFluent<Process, Process> processes;
            List<Process> values;
            try
            {
                processes = string.IsNullOrEmpty(workflowId) ? _collection.Find(p => p.Status == status) :_collection.Find(p => p.Status == status && p.WorkflowID == workflowId) ;
                values = processes.ToList();
            }
            catch (Exception e)
            {
                throw new Exception("Error getting processes: " + e.Message);
            }

            return values;
        }

        /// <summary>
        /// Returns the distinct workflow names among stored processes, limited to Global Action
        /// processes when gaOnly is set.
        /// </summary>
        public List<string> GetProcessWorkflowNames(bool gaOnly = false)
        {
            IAsyncCursor<string> resultList;
            List<string> values;
            try
            {
                resultList = gaOnly ? _collection.Distinct(p => p.WorkflowName, p => p.ProcessType == Process.ProcessTypes.GlobalAction) : _collection.Distinct(p => p.WorkflowName, p=> true);
                values = resultList.ToList();
            }
            catch (Exception e)
            {
                throw new Exception("Error getting Workflows: " + e.Message);
            }

            return values;
        }

        /// <summary>
        /// Pages through main processes that have a property matching the search, newest
        /// FirstAccessed first. History and page OCR data are not loaded.
        /// </summary>
        public List<Process> GetProcessesByProperty(PropertySearch propertySearch, int page, int count, FilterDefinition<Process> validationFilter = null)
        {
            try
            {
                var filter = Builders<Property>.Filter;
                var processFilter = Builders<Process>.Filter;
                FilterDefinition<Property> propValue;
                switch (propertySearch.ConditionalType)
                {
                    case (int)PropertyQueryType.Equal:
                        // An empty search value for Equal matches a property whose value is null
                        // or an empty string.
                        if (!string.IsNullOrEmpty(propertySearch.Value))
                            propValue = filter.Eq(p => p.Value, propertySearch.Value);

                        else
                            propValue = filter.Or(filter.Eq(p => p.Value, null), filter.Eq(p => p.Value, string.Empty));
                        break;
                    case (int)PropertyQueryType.Contains:
                        // The value is regex-escaped, so Contains is a literal substring match;
                        // "a.b" only matches text holding "a.b".
                        propValue = filter.Regex(p => p.Value, new MongoDB.Bson.BsonRegularExpression(Regex.Escape(propertySearch.Value)));
                        break;
                    case (int)PropertyQueryType.NotEqual:
                        // An empty search value for NotEqual matches properties whose value is
                        // neither null nor empty.
                        if (!string.IsNullOrEmpty(propertySearch.Value))
                            propValue = filter.Ne(p => p.Value, propertySearch.Value);
                        else
                            propValue = filter.And(filter.Ne(p => p.Value, null), filter.Ne(p => p.Value, string.Empty));
                        break;
                    case (int)PropertyQueryType.Exists:
                        // Exists matches any property that has a Value field, whatever its
                        // content.
                        propValue = filter.Exists(p => p.Value, true);
                        break;
                    default:
                        throw new Exception("Invalid Conditional Type");
                }
                // The portal, database and field IDs plus the value test sit inside one ElemMatch,
                // so all four must hold on the same property entry, not spread over several.
                var propFilters = new[] { filter.Eq(p => p.PortalID, propertySearch.PID), filter.Eq(p => p.DBID, propertySearch.DBID), filter.Eq(p => p.FieldID, propertySearch.FieldID), propValue };
                FilterDefinition<Process> combinedFilter = processFilter.And(
                    processFilter.Eq(p => p.TargetFile, null), //only get main processes, no sub processes
                    processFilter.ElemMatch(p => p.Properties, filter.And(propFilters)));
                // The optional validation filter is ANDed on, narrowing the result to what the
                // caller allows.
                if (validationFilter != null) combinedFilter &= validationFilter;
                var processes = _collection.Find(combinedFilter)
                    .Sort(Builders<Process>.Sort.Descending(p => p.FirstAccessed))
                    .Project<Process>(Builders<Process>.Projection.Exclude(p=>p.History).Exclude("FilePages.OCRData"))
                    .Skip(page > 0 ? (page - 1) * count : 0).Limit(count);
                List<Process> values = processes.ToList();
                return values;
            }
            catch (Exception e)
            {
                throw new Exception("Error getting batches:" + e.Message);
            }
        }
        
        /// <summary>
        /// Counts what GetProcessesByProperty would match across all pages; the two filter builds
        /// must stay identical for totals to agree with pages.
        /// </summary>
        public int GetProcessCountByProperty(PropertySearch propertySearch, FilterDefinition<Process> validationFilter = null)
        {
            try
            {
                var filter = Builders<Property>.Filter;
                var processFilter = Builders<Process>.Filter;
                FilterDefinition<Property> propValue;
                switch (propertySearch.ConditionalType)
                {
                    case (int)PropertyQueryType.Equal:
                        if (!string.IsNullOrEmpty(propertySearch.Value))
                            propValue = filter.Eq(p => p.Value, propertySearch.Value);

                        else
                            propValue = filter.Or(filter.Eq(p => p.Value, null), filter.Eq(p => p.Value, string.Empty));
                        break;
                    case (int)PropertyQueryType.Contains:
                        propValue = filter.Regex(p => p.Value, new MongoDB.Bson.BsonRegularExpression(Regex.Escape(propertySearch.Value)));
                        break;
                    case (int)PropertyQueryType.NotEqual:
                        if (!string.IsNullOrEmpty(propertySearch.Value))
                            propValue = filter.Ne(p => p.Value, propertySearch.Value);
                        else
                            propValue = filter.And(filter.Ne(p => p.Value, null), filter.Ne(p => p.Value, string.Empty));
                        break;
                    case (int)PropertyQueryType.Exists:
                        propValue = filter.Exists(p => p.Value, true);
                        break;
                    default:
                        throw new Exception("Invalid Conditional Type");
                }
                var propFilters = new[] { filter.Eq(p => p.PortalID, propertySearch.PID), filter.Eq(p => p.DBID, propertySearch.DBID), filter.Eq(p => p.FieldID, propertySearch.FieldID), propValue };
                FilterDefinition<Process> combinedFilter = processFilter.And(
                    processFilter.Eq(p => p.TargetFile, null), //only get main processes, no sub processes
                    processFilter.ElemMatch(p => p.Properties, filter.And(propFilters)));
                if (validationFilter != null) combinedFilter &= validationFilter;
                // The server returns a long count, which is cast to int.
                return (int)_collection.Count(combinedFilter);
            }
            catch (Exception e)
            {
                throw new Exception("Error counting batches:" + e.Message);
            }
        }

        /// <summary>
        /// Returns every main process whose property with this name meets the comparison, unpaged
        /// and with its full document.
        /// </summary>
        public List<Process> GetProcessesByPropertyValue(string propertyName, string propertyValue, PropertyComparator comparator)
        {
            var filter = Builders<Property>.Filter;
            var processFilter = Builders<Process>.Filter;
            FilterDefinition<Property> propFilter;
            switch (comparator)
            {
                case PropertyComparator.Equal:
                    if (!string.IsNullOrEmpty(propertyValue))
                        propFilter = filter.Eq(p => p.Value, propertyValue);
                    else
                        propFilter = filter.Or(filter.Eq(p => p.Value, null),filter.Eq(p => p.Value, string.Empty));
                    break;
                case PropertyComparator.NotEqual:
                    if (!string.IsNullOrEmpty(propertyValue))
                        propFilter = filter.Ne(p => p.Value, propertyValue);
                    else
                        propFilter = filter.And(filter.Ne(p => p.Value, null),filter.Ne(p => p.Value, string.Empty));
                    break;
                case PropertyComparator.Regex:
                    // Unlike the Contains search above, the value is used as a raw regular
                    // expression pattern.
                    propFilter = filter.Regex(p => p.Value, new MongoDB.Bson.BsonRegularExpression(propertyValue));
                    break;
                case PropertyComparator.Greater:
                    // The ordering comparisons work on the stored string values, so they compare
                    // as text: "9" counts as greater than "10".
                    propFilter = filter.Gt(p => p.Value, propertyValue);
                    break;
                case PropertyComparator.GreaterOrEqual:
                    propFilter = filter.Gte(p => p.Value, propertyValue);
                    break;
                case PropertyComparator.Less:
                    propFilter = filter.Lt(p => p.Value, propertyValue);
                    break;
                case PropertyComparator.LessOrEqual:
                    propFilter = filter.Lte(p => p.Value, propertyValue);
                    break;
                default:
                    throw new Exception("Invalid Conditional Type");
            }
            // The name and the value test sit inside one ElemMatch, so both must hold on the same
            // property entry.
            var propFilters = new[] { filter.Eq(p => p.Name, propertyName), propFilter };
            FilterDefinition<Process> combinedFilter = processFilter.And(
                processFilter.Eq(p => p.TargetFile, null), //only get main processes, no sub processes
                processFilter.ElemMatch(p => p.Properties, filter.And(propFilters)));

            var processes = _collection.Find(combinedFilter).ToList();
            return processes;
        }

        /// <summary>
        /// Pages through main processes found by status, permitted workflow names, process type and
        /// date range, newest first. Each group of conditions is ANDed with the others.
        /// </summary>
        public List<Process> GetProcessesByQuery(List<int> types, List<string> securedFlows, int batchTypes, int page, int count, DateTime start = default,
                                                 DateTime end = default, int id = 0, string workflow = "", string workflowId = "", bool remainingDate = false, bool history = false, FilterDefinition<Process> validationFilter = null)
        {
            //Return if missing required parameters
            if ((types == null || types.Count == 0) || (securedFlows == null || securedFlows.Count == 0))
                return new List<Process>();

            try
            {
                var builder = Builders<Process>.Filter;
                List<FilterDefinition<Process>> filters = new List<FilterDefinition<Process>>();
                List<FilterDefinition<Process>> allFilters = new List<FilterDefinition<Process>>();
                // A process matches when its status equals any of the requested types.
                foreach (int type in types)
                {
                    filters.Add(builder.Eq(p => p.Status, type));
                }

                allFilters.Add(builder.Or(filters));
                filters.Clear();

                // Restricts results to workflow names the caller is allowed to see.
                foreach (string flow in securedFlows)
                {
                    filters.Add(builder.Eq(p => p.WorkflowName, flow));
                }

                allFilters.Add(builder.Or(filters));
                filters.Clear();

                if (id != 0) filters.Add(builder.Eq(p => p.ID, id));
                // The workflow text is regex-escaped, so it matches as a literal substring of the
                // workflow name.
                if (!string.IsNullOrEmpty(workflow)) filters.Add(builder.Regex(p => p.WorkflowName, new MongoDB.Bson.BsonRegularExpression(Regex.Escape(workflow))));
                if (!string.IsNullOrEmpty(workflowId)) filters.Add(builder.Eq(p => p.WorkflowID, workflowId));
                filters.Add(builder.Eq(p=>p.TargetFile, null)); //only get main processes, no sub processes

                allFilters.Add(builder.And(filters));
                filters.Clear();



                // batchTypes is a bit mask: bit 2 adds Global Action processes and bit 4 adds In
                // Flight ones, so 6 matches either type.
                if ((batchTypes & 2) == 2) filters.Add(builder.Eq(p => p.ProcessType, Process.ProcessTypes.GlobalAction));
                if ((batchTypes & 4) == 4) filters.Add(builder.Eq(p => p.ProcessType, Process.ProcessTypes.InFlight));

                allFilters.Add(builder.Or(filters));
                filters.Clear();

                // With remainingDate a process matches if it started in the window, was last
                // touched in it, or started before it and was last touched after it. Otherwise
                // only FirstAccessed must fall strictly between start and end.
                if (remainingDate)
                    allFilters.Add(builder.Or(
                        builder.And(
                            builder.Gt(p => p.FirstAccessed, start),
                            builder.Lt(p => p.FirstAccessed, end)),
                        builder.And(
                            builder.Gt(p => p.LastAccessed, start),
                            builder.Lt(p => p.LastAccessed, end)),
                        builder.And(
                            builder.Lt(p => p.FirstAccessed, start),
                            builder.Gt(p => p.LastAccessed, end))));
                else
                    allFilters.Add(builder.And(
                        builder.Gt(p => p.FirstAccessed, start),
                        builder.Lt(p => p.FirstAccessed, end)));

                FilterDefinition<Process> finalFilter = builder.And(allFilters);
                if (validationFilter != null) finalFilter &= validationFilter;

                var processes = _collection.Find(finalFilter).Sort(Builders<Process>.Sort.Descending(p => p.FirstAccessed)).Project<Process>(Builders<Process>.Projection.Exclude("FilePages.OCRData"));
                // The second Project replaces the first, so it repeats the OCR exclusion while
                // also dropping History.
                if (!history) processes = processes.Project<Process>(Builders<Process>.Projection.Exclude("FilePages.OCRData").Exclude(p => p.History));
                var values = processes.Skip(page > 0 ? (page - 1) * count : 0).Limit(count).ToList();
                return values;
            }
            catch (Exception ex)
            {
                throw new Exception("Error counting batches " + ex.Message);
            }
        }

        /// <summary>
        /// Locks one process for an engine only if it is still as the caller last saw it: same
        /// LastAccessed, the expected status and no engine ID. Returns true only when the document
        /// changed; any error yields false.
        /// </summary>
        public bool ReserveProcess(int ProcessId, string EngineID, DateTime LastAccessed, int status = Process.ProcStatus.Ready)
        {
            try
            {
                var collection = _collection.WithWriteConcern(WriteConcern.Acknowledged);
                var update = Builders<Process>.Update.Set(p => p.Status, Process.ProcStatus.Locked).Set(p => p.LastAccessed, DateTime.Now).Set(p => p.EngineID, EngineID);
                // The LastAccessed match fails if another writer touched the process since the
                // caller read it, so only one reserving engine can win.
                var result = collection.UpdateOne(p => p.ID == ProcessId && p.LastAccessed==LastAccessed && p.Status == status && string.IsNullOrEmpty(p.EngineID), update);
                // The modified count is only reported for acknowledged writes, which is why the
                // acknowledged collection is used.
                if (result.IsModifiedCountAvailable && result.ModifiedCount > 0) return true;
               
            }
            catch
            {
                //fail and return false
            }
            return false;
        }

        /// <summary>
        /// Atomically claims the Ready, unowned process of the listed workflows with the oldest
        /// FirstAccessed, marks it Locked for this engine, and returns it through the out
        /// parameter.
        /// </summary>
        public bool TryReadyProcess(List<Flow> workflows, string engineId, out Process process)
        {
            var workflowIds = workflows?.Select(w => w.ID);
            var update = Builders<Process>.Update.Set(p => p.Status, Process.ProcStatus.Locked).Set(p => p.LastAccessed, DateTime.Now).Set(p => p.EngineID, engineId);
            FindOneAndUpdateOptions<Process> options = new FindOneAndUpdateOptions<Process>
            {
                Sort = Builders<Process>.Sort.Ascending(p => p.FirstAccessed),
            };
            // Filter and update run as one server operation, so two engines polling at once cannot
            // lock the same process.
            process = _collection.FindOneAndUpdate(Builders<Process>.Filter.Where(p => string.IsNullOrEmpty(p.EngineID) && workflowIds.Contains(p.WorkflowID) && p.Status == Process.ProcStatus.Ready), update, options);
            return process != null;
        }

        /// <summary>
        /// Releases stuck locks in three independent passes; a failure in one pass is swallowed and
        /// the next still runs.
        /// </summary>
        public void RecoverProcesses(string EngineID, ConcurrentDictionary<int, Process> ActiveProcesses)
        {
            var collection = _collection.WithWriteConcern(WriteConcern.Acknowledged);
            try
            {
                var update = Builders<Process>.Update.Set(p => p.Status, Process.ProcStatus.Ready).Set(p => p.EngineID, "");
                // Frees this engine's Locked processes that it no longer has in memory and that
                // were last touched over a minute ago, setting them back to Ready with no engine.
                collection.UpdateMany(p => p.Status == Process.ProcStatus.Locked &&
                                            p.EngineID == EngineID &&
                                            !ActiveProcesses.Keys.Contains(p.ID) &&
                                            p.LastAccessed < DateTime.Now.AddMinutes(-1), update);
            }
            catch
            {

            }

            try 
            {
                var update = Builders<Process>.Update.Set(p=>p.EngineID, "");
                // Clears the engine ID on Ready processes so TryReadyProcess and ReserveProcess
                // can claim them, since both require an empty engine ID.
                collection.UpdateMany(p => p.Status == Process.ProcStatus.Ready && !string.IsNullOrEmpty(p.EngineID), update);
            }
            catch
            {

            }

            try
            {
                var update = Builders<Process>.Update.Set(p => p.Status, Process.ProcStatus.Ready);
                // In Flight processes left Locked without an engine are set back to Ready.
                collection.UpdateMany(p => p.Status == Process.ProcStatus.Locked && string.IsNullOrEmpty(p.EngineID) &&
                                            p.ProcessType == Process.ProcessTypes.InFlight, update);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Counts what GetProcessesByQuery would return across all pages; the two filter builds
        /// must stay identical for totals to agree with pages. Missing statuses or workflow names
        /// give 0.
        /// </summary>
        public int GetProcessCountByQuery(List<int> types, List<string> securedFlows, int batchTypes, DateTime start = default,
                                          DateTime end = default, int id = 0, string workflow = "", string workflowId = "", bool remainingDate = false, bool history = false, FilterDefinition<Process> validationFilter = null)
        {
            //Return if missing required parameters
            if ((types == null || types.Count == 0) || (securedFlows == null || securedFlows.Count == 0))
                return 0;

            try
            {
                var builder = Builders<Process>.Filter;
                List<FilterDefinition<Process>> filters = new List<FilterDefinition<Process>>();
                List<FilterDefinition<Process>> allFilters = new List<FilterDefinition<Process>>();
                foreach (int type in types)
                {
                    filters.Add(builder.Eq(p => p.Status, type));
                }
                allFilters.Add(builder.Or(filters));
                filters.Clear();
                foreach (string flow in securedFlows)
                {
                    filters.Add(builder.Eq(p => p.WorkflowName, flow));
                }
                allFilters.Add(builder.Or(filters));
                filters.Clear();

                if (id != 0) filters.Add(builder.Eq(p => p.ID, id));
                if (!string.IsNullOrEmpty(workflow)) filters.Add(builder.Regex(p => p.WorkflowName, new MongoDB.Bson.BsonRegularExpression(Regex.Escape(workflow))));
                if (!string.IsNullOrEmpty(workflowId)) filters.Add(builder.Eq(p => p.WorkflowID, workflowId));
                filters.Add(builder.Eq(p=>p.TargetFile, null));  //only get main processes, no sub processes
                allFilters.Add(builder.And(filters));
                filters.Clear();

                if ((batchTypes & 2) == 2) filters.Add(builder.Eq(p => p.ProcessType, Process.ProcessTypes.GlobalAction));
                if ((batchTypes & 4) == 4) filters.Add(builder.Eq(p => p.ProcessType, Process.ProcessTypes.InFlight));
                allFilters.Add(builder.Or(filters));
                filters.Clear();

                if (remainingDate)
                    allFilters.Add(builder.Or(
                        builder.And(
                            builder.Gt(p => p.FirstAccessed, start),
                            builder.Lt(p => p.FirstAccessed, end)),
                        builder.And(
                            builder.Gt(p => p.LastAccessed, start),
                            builder.Lt(p => p.LastAccessed, end)),
                        builder.And(
                            builder.Lt(p => p.FirstAccessed, start),
                            builder.Gt(p => p.LastAccessed, end))));
                else
                    allFilters.Add(builder.And(
                        builder.Gt(p => p.FirstAccessed, start),
                        builder.Lt(p => p.FirstAccessed, end)));
                FilterDefinition<Process> finalFilter = builder.And(allFilters);
                if (validationFilter != null) finalFilter &= validationFilter;

                return (int)_collection.Count(finalFilter);
            }
            catch (Exception ex)
            {
                throw new Exception("Error counting batches " + ex.Message);
            }
        }

        /// <summary>
        /// Returns every process with a queue entry set; History is dropped unless requested.
        /// </summary>
        public List<Process> GetQueuedProcesses(bool history = false)
        {
            IFindFluent<Process, Process> processes;
            List<Process> values;
            try
            {
                processes = _collection.Find(p => p.Queue != null);
                if (!history)
                    processes = processes.Project<Process>(Builders<Process>.Projection.Exclude(p => p.History));
                values = processes.ToList();
            }
            catch(Exception ex)
            {
                throw new Exception("Error finding queued processes: " + ex.Message);
            }

            return values;
        }

        /// <summary>
        /// Sets only the status; LastAccessed and the engine ID are left as stored, unlike the
        /// locking methods.
        /// </summary>
        public void UpdateProcessStatus(int id, int status)
        {
            try
            {
                UpdateDefinition<Process> update = Builders<Process>.Update.Set(p => p.Status, status);
                _collection.UpdateOne(p => p.ID == id, update);
            }
            catch(Exception e)
            {
                throw new Exception("Error updating process status: " + e.Message);
            }
        }

        /// <summary>
        /// Sets only the current node, leaving status and other fields unchanged.
        /// </summary>
        public void UpdateProcessNode(int id, string node)
        {
            try
            {
                UpdateDefinition<Process> update = Builders<Process>.Update.Set(p => p.CurrentNode, node);
                _collection.UpdateOne(p => p.ID == id, update);
            }
            catch (Exception e)
            {
                throw new Exception("Error updating process node: " + e.Message);
            }
        }

        /// <summary>
        /// Replaces the queue entry; passing null removes the process from GetQueuedProcesses
        /// results.
        /// </summary>
        public void UpdateProcessQueue(int id, Queued queue)
        {
            try
            {
                UpdateDefinition<Process> update = Builders<Process>.Update.Set(p => p.Queue, queue);
                _collection.UpdateOne(p => p.ID == id, update);
            }
            catch (Exception e)
            {
                throw new Exception("Error updating process queue: " + e.Message);
            }
        }

        /// <summary>
        /// Moves processes whose validation timer has run out along the timer action's edge, keyed
        /// by workflow ID with a list of Validation nodes, and returns each process moved.
        /// </summary>
        public List<Process> UpdateExpiredTimerProcesses(Dictionary<string, List<Validation>> timerNodes)
        {
            List<Process> ret = new List<Process>();

            foreach (KeyValuePair<string, List<Validation>> timerNode in timerNodes)
            {
                foreach (Validation node in timerNode.Value)
                {
                    while (true)
                    {
                        DateTime now = DateTime.Now;
                        now = now.ToUniversalTime();
                        List<ValidationAction> action = node.Actions;
                        // Duration and edge come from the first action flagged as a timer; a node
                        // with no such action makes First throw and ends the whole sweep.
                        DateTime expires = now.AddMinutes(-action.First(x => x.Timer).Duration);
                        UpdateDefinition<Process> update = Builders<Process>.Update
                            .Push(p => p.History, new AuditRecord(node.Title, node.Category, "System Action: Document validation timer surpassed", Process.ProcStatus.Ready, "")) 
                            .Set(p=>p.Status, Process.ProcStatus.Ready)
                            .Set(p => p.LastAccessed, DateTime.Now)
                            .Set(p=> p.CurrentNode, node.Actions.First(x=>x.Timer).Edge);
                        // Only processes still Validating on this node match, so each one set to
                        // Ready drops out and the loop ends once none are left.
                        Process process = _collection.FindOneAndUpdate(p => p.Status == Process.ProcStatus.Validating &&
                                                                p.WorkflowID == timerNode.Key &&
                                                                p.CurrentNode == node.Key &&
                                                                p.WaitStart < expires, update);
                        if (process == null)
                            break;
                        ret.Add(process);
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Throws if the constructor never set up the database or the server does not answer a
        /// ping; the client built before the ping is not used further.
        /// </summary>
        public void TestConnection()
        {
            // A null database means construction never reached GetDatabase.
            if (_database == null)
                throw new Exception("Error: Unable to create mongo server instance.");
            MongoClient client = new MongoClient(_connection);
            // The ping runs on the shared database, so a server that does not answer makes
            // RunCommand throw to the caller.
            _database.RunCommand<MongoDB.Bson.BsonDocument>(new MongoDB.Bson.BsonDocument("ping", 1));
        }
    }
}
