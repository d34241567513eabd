using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Driver;
using Ixretix.Workflows.Objects;
using APIModels = Ixretix.Workflows.Objects.APIModels;
using Ixretix.Workflows.Objects.Graph;
using Ixretix.Workflows.Objects.Nodes;
using System.Xml;
using System.IO;
using Ixretix.AuthenticationSettings;

namespace Ixretix.Workflows.DataAccess
{
    public class Workflows
    {
        private readonly string _connection;
        /// <summary>
        /// These are static, so every new Workflows instance replaces the client, database and
        /// collection shared by all instances.
        /// </summary>
        private static IMongoClient _client;
        private static IMongoDatabase _database;
        private static IMongoCollection<Workflow> _collection;

        #region authorization

        /// <summary>
        ///     Initializes a new instance of the <see cref="Workflows" /> class.
        /// </summary>
        public Workflows()
        {
            // Obtain mongo connection setting
            var Connection = ConfigurationManager.AppSettings["Mongo"];
            // The "Mongo" app setting is used when present. Otherwise the local default is used.
            // Either is then overridden by mongo.xml if that file exists.
            var mongoconn = string.IsNullOrEmpty(Connection)
                ? "mongodb://localhost/?safe=true"
                : Connection;

            var appPath = AppDomain.CurrentDomain.BaseDirectory;

            if (!string.IsNullOrEmpty(appPath))
                if (File.Exists(Path.Combine(appPath, "mongo.xml")))
                {
                    //exists...so get the mongo instance name
                    var doc = new XmlDocument();
                    doc.Load(Path.Combine(appPath, "mongo.xml"));
                    // Only the text of mongo.settings/urlvalue is read. If the node is missing,
                    // the earlier connection string stays in force.
                    var node = doc.SelectSingleNode("//mongo.settings/urlvalue/text()");
                    if (node != null && node.Value != null)
                    {
                        appPath = node.Value;
                        appPath = appPath.TrimEnd(new char[] { '/', '\\' });
                        mongoconn = appPath + "/?safe=true";
                    }

                }
            _connection = mongoconn;
            try
            {
                // A missing or unparsable setting leaves requireMongoAuth false, so the plain
                // connection string is used.
                bool.TryParse(ConfigurationManager.AppSettings["MongoAuthentication"], out bool requireMongoAuth);
                //Check if requires Auth at the URL
                if (requireMongoAuth)
                {
                    using (var secMgmt = new AuthenticationSettingsManager())
                    {
                        {
                            var authenticationMechanism = "SCRAM-SHA-1";
                            // Credentials are checked against the WorkflowEngine database. Any
                            // "DOMAIN\" prefix on the stored user is dropped. For example,
                            // "CORP\admin" becomes "admin", and a name without a backslash is kept
                            // whole, since LastIndexOf gives -1 and +1 gives 0.
                            var mongoUser = new MongoInternalIdentity("WorkflowEngine",
                                secMgmt.GetStoredAdminUser().Substring(secMgmt.GetStoredAdminUser().LastIndexOf("\\") + 1));
                            var mongoEvidence = new PasswordEvidence(secMgmt.GetStoredAdminPassword());

                            var mongoCred = new MongoCredential(authenticationMechanism, mongoUser, mongoEvidence);

                            // Only host and port are taken from the connection string on this
                            // path. Any options in its query string are not applied to these
                            // settings.
                            var mongoUri = new Uri(_connection);

                            var settings = new MongoClientSettings();
                            {
                                settings.Credentials = new[] { mongoCred };
                                settings.Server = new MongoServerAddress(mongoUri.Host,
                                    mongoUri.Port == -1 ? 27017 : mongoUri.Port);
                            }

                            _client = new MongoClient(settings);
                        }
                    }
                }
                else
                {
                    _client = new MongoClient(_connection);
                }
                _database = _client.GetDatabase("WorkflowEngine", null);
                _collection = _database.GetCollection<Workflow>("workflows", null);
            }
            catch (Exception e)
            {
                // The original exception is not kept, only its message, so callers lose the inner
                // stack trace. The same pattern is used by every method below.
                throw new Exception("Error connecting to database instance. " + e.Message);
            }
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="Workflows" /> class on the MongoDB at the given URL.
        /// </summary>
        public Workflows(string url)
        {
            _connection = url;
            _client = new MongoClient(url);
            _database = _client.GetDatabase("WorkflowEngine", null);
            _collection = _database.GetCollection<Workflow>("workflows", null);
        }

        #endregion

        #region GET

        /// <summary>
        ///     Inserts the workflow.
        /// </summary>
        /// <param name="workflow">The workflow.</param>
        /// <returns></returns>
        /// <exception cref="System.Exception">Error adding Workflow to db: " + e.Message</exception>
        public string InsertWorkflow(Workflow workflow)
        {
            try
            {
                // The acknowledged write concern makes the call wait for the server's
                // confirmation, so any write error is raised here. The ID read afterwards is the
                // one the driver set on the object during insert.
                _collection.WithWriteConcern(WriteConcern.Acknowledged).InsertOne(workflow);
                return workflow.ID.ToString();
            }
            catch (Exception e)
            {
                throw new Exception("Error adding Workflow to db: " + e.Message);
            }
        }

        /// <summary>
        ///     Gets the workflow.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <returns></returns>
        /// <exception cref="System.Exception">Error finding Workflow by ID: + e.Message</exception>
        public Workflow GetWorkflowById(string id)
        {
            try
            {
                // ObjectId.Parse throws on an id that is not a valid 24-digit hex string, and this
                // surfaces as the wrapped exception. An unknown but valid id returns null.
                var wf = _collection.Find(x => x.ID == ObjectId.Parse(id)).FirstOrDefault();

                return wf;
            }
            catch (Exception e)
            {
                throw new Exception("Error finding Workflow by ID: " + e.Message);
            }
        }

        /// <summary>
        ///     Gets the workflow.
        /// </summary>
        /// <param name="workflowName">Name of the workflow.</param>
        /// <returns></returns>
        /// <exception cref="System.Exception">Error finding Workflow by name: + e.Message</exception>
        public Workflow GetWorkflowByName(string workflowName)
        {
            try
            {
                // If several workflows share a name, whichever the server returns first is used.
                // No match gives null.
                var workflow = _collection.Find(wf => wf.Name == workflowName).FirstOrDefault();
                return workflow;
            }
            catch (Exception e)
            {
                throw new Exception("Error finding Workflow by name: " + e.Message);
            }
        }

        /// <summary>
        ///     Gets all full workflows.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="System.Exception">Error finding GC Workflows: + e.Message</exception>
        public List<Workflow> GetFullWorkflows(int type = (int)TaskType.Capture)
        {
            try
            {
                var filter = _collection.Find(wf => wf.Type == type);
                return filter.ToList();
            }
            catch (Exception e)
            {
                throw new Exception("Error finding GC Workflows: " + e.Message);
            }
        }

        /// <summary>
        ///     Gets all action (GA) workflows that belong to the specified DBID.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="System.Exception">Error finding GA Workflows: + e.Message</exception>
        public List<Workflow> GetFullActionWorkflows(int dbId)
        {
            try
            {
                var filter = _collection.Find(wf => wf.Type == (int)TaskType.Action && wf.DBID == dbId);
                return filter.ToList();
            }
            catch (Exception e)
            {
                throw new Exception("Error finding GA Workflows: " + e.Message);
            }
        }

        /// <summary>
        ///     Gets the count of Initiator and Folder Capture nodes within
        ///     action workflows currently in the Published state.
        /// </summary>
        public long GetPublishedActionWorkflowCount()
        {
            try
            {
                //Find all GAs that are in the publshed state
                var publishedWorkflows = _collection.Find(wf => wf.Type == (int)TaskType.Action && wf.Published).ToList();

                //Folder Capture nodes are counted as initiators too.
                var initiatorsCountInPublishedWorkflows = publishedWorkflows.Sum(wf => wf.Nodes.Values.Where(
                    n => n is Initiator
                         || (n is CustomAssembly
                             && ((CustomAssembly) n).NodeType == NodeType.FolderCapture)).Count());

                return initiatorsCountInPublishedWorkflows;
            }
            catch (Exception e)
            {
                throw new Exception("Error finding GA Workflows: " + e.Message);
            }
        }

        public long GetPublishedGFWorkflowCount()
        {
            try
            {
                var filter = _collection.Find(wf => wf.Type == (int)TaskType.Capture && wf.Published);
                List<Workflow> GF_Workflows = filter.ToList();

                int fileInputInitiatorCount = 0;
                GF_Workflows.ForEach(wf => {
                    foreach (var n in wf.Nodes)
                    {
                        // The exact type check means subclasses of FormioInputInitiator are not
                        // counted. Only type 1 published workflows are scanned.
                        if ((n.Value).GetType().Equals(typeof(FormioInputInitiator))) fileInputInitiatorCount++;
                    }
                });

                return fileInputInitiatorCount;
            }
            catch (Exception e)
            {
                throw new Exception("Error finding GF Workflows: " + e.Message);
            }
        }

        /// <summary>
        ///     Gets the count of action initiators within all published workflows for the specified portal ID.
        /// </summary>
        public long GetPublishedActionInitiatorCount(int gsPortalId)
        {
            try
            {
                //Find all GAs that are in the publshed state
                var publishedWorkflows =
                    _collection.Find(wf => wf.Published && wf.GSPortalID == gsPortalId).ToList();


                //Of those GAs, find all that have at least one Initiator or FolderCapture node
                //and add up their counts
                var initiatorsCountInPublishedWorkflows = 0;

                foreach (var wf in publishedWorkflows)
                {
                    foreach (var n in wf.Nodes.Values)
                    {
                        var nodeObj = n as WorkflowNode;
                        // "as" matches Initiator and its subclasses. Any other node falls through
                        // to the FolderCapture check.
                        var node = nodeObj as Initiator;

                        if (node != null)
                        {
                            //found an Initiator node
                            ++initiatorsCountInPublishedWorkflows;
                        }
                        else
                        {
                            //This maybe a FolderCapture node, which we count also
                            var customNode = nodeObj as CustomAssembly;
                            if (customNode != null)
                            {
                                if (customNode.NodeType == NodeType.FolderCapture)
                                    ++initiatorsCountInPublishedWorkflows;
                            }
                        }
                    }
                }

                return initiatorsCountInPublishedWorkflows;
            }
            catch (Exception e)
            {
                throw new Exception("Error counting published GA initiators: " + e.Message);
            }
        }

        /// <summary>
        ///     Gets all workflows for the specified DBID.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="System.Exception">Error finding workflows by DBID: + e.Message</exception>
        public List<APIModels.Workflow> GetWorkflowList(int dbId = 0)
        {
            try
            {
                // The same "workflows" collection is read through the APIModels.Workflow type, so
                // each document is mapped to that shape instead of the full Workflow.
                var collectionX = _database.GetCollection<APIModels.Workflow>("workflows", null);

                // A dbId of 0 or below means no filter: every workflow in the collection is
                // returned.
                var filter = dbId > 0 ? collectionX.Find(wf => wf.DBID == dbId) : collectionX.Find(_ => true);

                return filter.ToList();
            } //try
            catch (Exception e)
            {
                throw new Exception("Error finding workflows by DBID: " + e.Message);
            }
        }

        /// <summary>
        ///     Gets all workflows of the specified type.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="System.Exception">Error finding GC workflows: + e.Message</exception>
        public List<APIModels.Workflow> GetAllWorkflowsByType(int type = (int)TaskType.Capture, int dbid = 0, int gsportal = 0)
        {
            try
            {
                var collectionX = _database.GetCollection<APIModels.Workflow>("workflows", null);
                // The DBID and portal filters apply only to type 0. For any other type, all
                // workflows of that type are returned regardless of DBID or portal.
                var filter = type == 0
                    ? collectionX.Find(wf => wf.Type == type && wf.DBID == dbid && wf.GSPortalID == gsportal)
                    : collectionX.Find(wf => wf.Type == type);
                return filter.ToList();
            }
            catch (Exception e)
            {
                throw new Exception("Error finding GC workflows: " + e.Message);
            }
        }

        /// <summary>
        ///     Gets all workflows with at least one Validation node with an action timer enabled.
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, List<Validation>> GetValidateWaitNodes(string engineId)
        {
            try
            {
                var toReturn = new Dictionary<string, List<Validation>>();
                // Only type 1 workflows that list this engine anywhere in Engines are searched,
                // published or not.
                var workflows = _collection
                                .Find(wf => wf.Type == (int)TaskType.Capture
                                            && wf.Engines.Any(e => e == engineId)).ToList();
                foreach (var workflow in workflows)
                {
                    //Get all nodes that are Validation nodes with one or more Validation Actions that use the wait timer.
                    var waitNodes = workflow.Nodes.Where(n => n.Value.GetType().Equals(typeof(Validation))
                                                              && ((Validation) n.Value).Actions.Any(a => a.Timer)).Select(n => (Validation) n.Value).ToList();
                    if (waitNodes.Any())
                        toReturn.Add(workflow.Id, waitNodes);
                }

                return toReturn;
            }
            catch (Exception e)
            {
                throw new Exception("Error finding wait nodes by Engine ID " + engineId + ": " + e.Message);
            }
        }

        /// <summary>
        /// Returns all workflows enabled for the specified engine, can also return only published workflows
        /// </summary>
        /// <param name="engineId"></param>
        /// <returns>List of workflows</returns>
        /// <exception cref="Exception"></exception>
        public List<APIModels.Workflow> GetWorkflowListbyEngineId(string engineId, bool publishedOnly)
        {
            try
            {
                var collectionX = _database.GetCollection<APIModels.Workflow>("workflows", null);

                var filter = publishedOnly == true ? collectionX.Find(wf => wf.Published && wf.Engines.Any(e => e == engineId))
                            : collectionX.Find(wf => wf.Engines.Any(e => e == engineId));

                return filter.ToList();
            } //try
            catch (Exception e)
            {
                throw new Exception("Error finding workflows by Engine ID " + engineId + ": " + e.Message);
            }
        }


        public List<APIModels.Workflow> GetWorkflowListbyGSPortalId(int gsportalId, bool publishedOnly)
        {
            try
            {
                var collectionX = _database.GetCollection<APIModels.Workflow>("workflows", null);
                var filter = publishedOnly == true ? collectionX.Find(wf => wf.Published && wf.GSPortalID == gsportalId)
                            : collectionX.Find(wf => wf.GSPortalID == gsportalId);

                return filter.ToList();


            } //try
            catch (Exception e)
            {
                throw new Exception("Error finding workflows by IxretixAPI ID " + gsportalId + ": " + e.Message);
            }
        }
        /// <summary>
        ///     Gets all workflows with at least one Wait node.
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, List<Tuple<Wait, string>>> GetWaitNodes(string EngineID = "")
        {
            try
            {
                var toReturn = new Dictionary<string, List<Tuple<Wait, string>>>();
                // With no engine, every type 0 workflow is read whether published or not. With an
                // engine, only published workflows whose first engine entry is that engine are
                // read (importing = true), and type is not filtered.
                List<Workflow> workflows = string.IsNullOrEmpty(EngineID) ? _collection.Find(wf => wf.Type == (int)TaskType.Action).ToList() :
                                                                            GetPublishedWorkflows(EngineID, true);

                foreach (var workflow in workflows)
                {
                    List<Tuple<Wait, string>> waitNodes = new List<Tuple<Wait, string>>();

                    //Get all nodes that are Wait nodes.
                    //Should those nodes be part of a group, also pass the name of the group (or "" if none)
                    foreach (var node in workflow.Nodes)
                    {
                        // The exact type match means nodes derived from Wait are not counted as
                        // Wait nodes.
                        if (node.Value.GetType().Equals(typeof(Wait)))
                        {
                            var nodeGroupTitle = string.Empty;

                            // The group key must be a key in this same workflow's Nodes, or the
                            // indexer throws and the whole call fails with the wrap below.
                            if (!string.IsNullOrEmpty(node.Value.Group))
                                nodeGroupTitle = workflow.Nodes[node.Value.Group].Title;

                            waitNodes.Add(new Tuple<Wait, string>((Wait) node.Value, nodeGroupTitle));
                        }
                    }

                    if (waitNodes.Any())
                        toReturn.Add(workflow.Id, waitNodes);
                }

                return toReturn;
            }
            catch (Exception e)
            {
                throw new Exception("Error finding wait nodes: " + e.Message);
            }
        }

        /// <summary>
        ///     Gets all published workflows.
        /// </summary>
        /// <param name="engineId">Engine Id which must be inside the Engine array of workflows we look for</param>
        /// <param name="importing">if importing console wants Engine[0] to be Engine i.e the Engine which owns the workflows</param>
        /// <returns></returns>
        /// <exception cref="System.Exception">Error finding published Workflows: + e.Message</exception>
        public List<Workflow> GetPublishedWorkflows(string engineId, bool importing = false)
        {
            try
            {
                var filter = importing
                    ? _collection.Find(wf => wf.Published && wf.Engines[0] == engineId)
                    : _collection.Find(wf => wf.Published && wf.Engines.Any(e => e == engineId));
                return filter.ToList();
            }
            catch (Exception e)
            {
                throw new Exception("Error finding published Workflows: " + e.Message);
            }
        }

        /// <summary>
        ///     Gets all published workflows for an engine and portal ID.
        /// </summary>
        /// <param name="engineId">Engine Id which must be inside the Engine array of workflows we look for</param>
        /// <param name="gsPortalId">Portal Id which the workflows we look for must belong to</param>
        /// <param name="importing">if importing console wants Engine[0] to be Engine i.e the Engine which owns the workflows</param>
        /// <returns></returns>
        /// <exception cref="System.Exception">Error finding published GA Workflows: + e.Message</exception>
        public List<Workflow> GetPublishedWorkflows(string engineId, int gsPortalId, bool importing = false)
        {
            try
            {
                var filter = importing
                    ? _collection.Find(wf => wf.GSPortalID == gsPortalId && wf.Published && wf.Engines[0] == engineId)
                    : _collection.Find(wf => wf.GSPortalID == gsPortalId && wf.Published &&
                                             wf.Engines.Any(e => e == engineId));

                return filter.ToList();
            }
            catch (Exception e)
            {
                throw new Exception("Error finding published GA Workflows: " + e.Message);
            }
        }

        /// <summary>
        ///     Published action workflows only!
        /// </summary>
        public List<APIModels.Workflow> GetPublishedGaWorkflowList()
        {
            try
            {
                var collectionX = _database.GetCollection<APIModels.Workflow>("workflows", null);

                var filter = collectionX.Find(wf => wf.Type == (int)TaskType.Action && wf.Published);

                return filter.ToList();
            }
            catch (Exception e)
            {
                throw new Exception("Error finding published GA Workflows:" + e.Message);
            }
        }

        /// <summary>
        ///     Gets a node of the workflow by its key.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="nodeKey">The node key.</param>
        /// <returns></returns>
        public WorkflowNode GetWorkflowNode(string id, string nodeKey)
        {
            var workflow = GetWorkflowById(id);
            // GetWorkflowById returns null for an unknown id, in which case this line throws a
            // NullReferenceException.
            return workflow.GetNode(nodeKey);
        }

        #endregion

        #region INSERT

        #endregion

        #region UPDATE

        /// <summary>
        ///     Replaces the stored workflow with the specified one.
        /// </summary>
        /// <param name="workflow">The new workflow.</param>
        /// <returns></returns>
        /// <exception cref="Exception">Error updating workflow in db: " + e.Message</exception>
        public string UpdateWorkflow(Workflow workflow)
        {
            try
            {
                _collection.WithWriteConcern(WriteConcern.Acknowledged)
                           .ReplaceOne(wf => wf.ID == ObjectId.Parse(workflow.Id), workflow);

                return workflow.Id;
            }
            catch (Exception e)
            {
                throw new Exception("Error updating workflow in db: " + e.Message);
            }
        }

        public void UpdateInitiatorLastRan(string workflowId, string initiatorKey)
        {
            try
            {
                // The field path is built from the node key, so a key "abc" sets
                // "Nodes.abc.LastRan". This relies on Nodes being stored as a document keyed by
                // node key. DateTime.Now is local time, not UTC.
                var fields = Builders<Workflow>.Update.Set(string.Format("Nodes.{0}.LastRan", initiatorKey),
                    DateTime.Now);

                // The update is started without waiting for its result, so this method returns
                // before the write completes, and a failure in the write is not caught by the
                // surrounding try.
                _collection.UpdateOneAsync(
                    wf => wf.ID == ObjectId.Parse(workflowId) && wf.Nodes.ContainsKey(initiatorKey), fields);
            }
            catch (Exception e)
            {
                throw new Exception("Error updating last ran date: " + e.Message);
            }
        }

        /// <summary>
        ///     Deletes the workflow.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <exception cref="System.Exception">Error deleting workflow: " + e.Message</exception>
        /// <returns></returns>
        public bool DeleteWorkflowById(string id)
        {
            try
            {
                _collection.WithWriteConcern(WriteConcern.Acknowledged)
                           .DeleteOne(wf => wf.ID == ObjectId.Parse(id));
                // This returns true even when no document matched the id. Only an exception
                // signals failure.
                return true;
            }
            catch (Exception e)
            {
                throw new Exception("Error deleting workflow: " + e.Message);
            }
        }

        #endregion

        #region DELETE

        #endregion

        #region Testing

        public void TestConnection()
        {
            // _database is set only by a constructor that completed. This check guards against a
            // prior failed setup.
            if (_database == null)
                throw new Exception("Error: Unable to create mongo server instance.");

            var test = _database.RunCommand<BsonDocument>(new BsonDocument("ping", 1));
        }

        #endregion

        #region new Queues logic

        /// <summary>
        /// Gets all queue nodes within a document conversion workflow.
        /// </summary>
        /// <param name="dbId">DB ID which belongs to the DBID array of workflows you look for</param>
        /// <param name="workflowId">Optional: Specific workflow ID to filter by</param>
        /// <returns>Dictionary of queues,workflow Id key</returns>
        public Dictionary<string, List<Queue>> GetQueueNodes(int dbId, string workflowId = "")
        {
            try
            {
                Dictionary<string, List<Queue>> toReturn = new Dictionary<string, List<Queue>>();

                // "Type != 1" keeps every non-1 type, including 0, and also any other value. An
                // empty workflowId means every matching workflow for the DBID.
                var workflows = string.IsNullOrEmpty(workflowId) ?

                    _collection.Find(wf =>
                                            wf.Type != (int)TaskType.Capture &&
                                            wf.DBID == dbId).ToList() :

                    _collection.Find(wf =>
                                            wf.Type != (int)TaskType.Capture &&
                                            wf.DBID == dbId &&
                                            wf.Id == workflowId).ToList();

                foreach (var workflow in workflows)
                {
                    //Get all nodes that are Queue nodes.
                    var queueNodes = workflow.Nodes.Where(n => n.Value.GetType() == typeof(Queue))
                                         .Select(n => (Queue)n.Value)
                                         .Select(q =>
                                         {
                                             //Publish state applies for all nodes in this workflow.
                                             if (!workflow.Published)
                                             {
                                                 //This workflow is not published. Add the unpublished descriptor to the Queue nodes.
                                                 q.Title += " (Unpublished)";
                                             }

                                             return q;
                                         })
                                         .ToList();

                    if (queueNodes.Any())
                        toReturn.Add(workflow.Id, queueNodes);
                }

                return toReturn;
            }
            catch (Exception e)
            {
                throw new Exception("Error finding queue nodes: " + e.Message);
            }
        }

        #endregion
    }
}
