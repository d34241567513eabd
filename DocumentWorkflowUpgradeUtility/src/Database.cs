/*
 * Wraps one repository database for the upgrade utility. It caches field and archive metadata,
 * loads the action-type workflows and indexes them by the archives their initiator searches cover,
 * then validates legacy document workflows and creates or removes the searches and workflows that
 * replace them. The constructor loads all fields at once, but CacheWorkflowList must run before
 * any method that reads ActionWorkflowList or GlobalActionByArchiveId, such as ArchiveContainsGA,
 * the duplicate and name checks, PostSaveActionWorkflow or DeleteGA. Each data-access call opens
 * its own connection and closes it in a finally block. ValidateDocumentWorkflow also writes
 * results back into the DocumentWorkflow it checks.
 */
using Ixretix.DataAccess;
using Ixretix.Objects;
using Ixretix.Workflows.DataAccess;
using Ixretix.Workflows.Logic;
using Ixretix.Workflows.Objects;
using Ixretix.Workflows.Objects.Graph;
using Ixretix.Workflows.Objects.Nodes;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DocumentWorkflowUpgradeUtility.DWObjects;
using Workflow = Ixretix.Workflows.Objects.Workflow;
using Fields = Ixretix.DataAccess.Fields;

namespace DocumentWorkflowUpgradeUtility
{
    internal class Database
    {
        /// <summary>
        /// Workflow data-access object supplied through CacheWorkflowList; it is null until that
        /// call and is reused later for inserts and deletes.
        /// </summary>
        private Ixretix.Workflows.DataAccess.Workflows DAWorkflows { get; set; }

        /// <summary>
        /// Archives found by GetArchive, keyed by archive Id; only archives with a positive Id are
        /// stored, so a missing archive is queried again on every lookup.
        /// </summary>
        private Dictionary<int, Archive> ArchiveList { get; set; }
        /// <summary>
        /// All database fields keyed by field ID; GetAllFields replaces the whole dictionary at
        /// construction and again whenever GetField misses.
        /// </summary>
        internal Dictionary<int, Field> FieldList { get; set; }
        /// <summary>
        /// Full definitions of the action-type workflows, loaded by CacheWorkflowList;
        /// PostSaveActionWorkflow appends to it so later name and duplicate checks see newly saved
        /// workflows.
        /// </summary>
        private List<Workflow> ActionWorkflowList { get; set; }
        /// <summary>
        /// Maps an archive ID to the action workflows whose initiator search includes that archive;
        /// a workflow whose search spans several archives appears under each of them.
        /// </summary>
        private Dictionary<int, List<Workflow>> GlobalActionByArchiveId { get; set; }
        internal int Id { get; }
        internal string Name { get; }
        internal string ConnectionString { get; }
        /// <summary>
        /// Legacy document workflows keyed by ID; created empty here, and no method of this class
        /// adds to it.
        /// </summary>
        internal Dictionary<int, DocumentWorkflow> DocWorkflowList { get; set; }

        internal Database(int id, string name, string connectionString)
        {
            Id = id;
            Name = name;
            ConnectionString = connectionString;
            ArchiveList = new Dictionary<int, Archive>();
            DocWorkflowList = new Dictionary<int, DocumentWorkflow>();

            // Fields load eagerly, so constructing a Database opens a connection and throws if the
            // field query fails.
            GetAllFields();
        }

        internal void CacheWorkflowList(Ixretix.Workflows.DataAccess.Workflows daWorkflows)
        {
            DAWorkflows = daWorkflows;
            ActionWorkflowList = new List<Workflow>();
            // The list call returns summary models only; each action workflow is then fetched in
            // full by ID so its nodes are available for the per-archive index and the duplicate
            // check.
            List<Ixretix.Workflows.Objects.APIModels.Workflow> workflowList = DAWorkflows.GetWorkflowList(Id);
            for (int x = 0; x < workflowList.Count; x++)
            {
                Ixretix.Workflows.Objects.APIModels.Workflow apiWorkflow = workflowList[x];
                // Only workflows whose Type equals the action task type are kept; other workflow
                // kinds are ignored.
                if (apiWorkflow.Type.Equals((int)TaskType.Action))
                {
                    ActionWorkflowList.Add(DAWorkflows.GetWorkflowById(apiWorkflow.ID));
                }
            }

            // The archive index is rebuilt from scratch every time this method runs.
            CacheGlobalActionPerArchive(ActionWorkflowList);
        }

        /// <summary>
        /// For each workflow, finds the first node whose Category parses to the initiator category,
        /// loads that initiator's search and files the workflow under every archive of the search.
        /// Example: a workflow whose initiator search covers archives 3 and 7 is added to the lists
        /// under keys 3 and 7.
        /// </summary>
        private void CacheGlobalActionPerArchive(List<Workflow> gaWorkflows)
        {
            GlobalActionByArchiveId = new Dictionary<int, List<Workflow>>();
            try
            {
                for (int i = 0; i < gaWorkflows.Count; i++)
                {
                    Workflow gaWorkflow = gaWorkflows[i];
                    foreach (WorkflowNode node in gaWorkflow.Nodes.Values)
                    {
                        // Category is held as a string and parsed for each node; a non-numeric
                        // category throws FormatException, which the catch below rethrows with
                        // only its message.
                        if (int.Parse(node.Category).Equals((int)NodeCategory.Initiator))
                        {
                            int searchId = ((Initiator)node).ID;
                            Search search = GetSearch(searchId);
                            // A missing search, or one with Id 0, ends the scan of this workflow's
                            // nodes, so the workflow is indexed under no archive and the outer
                            // loop moves on.
                            if (search == null) break;
                            if (search.Id.Equals(0)) break;
                            foreach (SearchArchive searchArchive in search.Archives)
                            {
                                if (!GlobalActionByArchiveId.ContainsKey(searchArchive.ID))
                                {
                                    GlobalActionByArchiveId.Add(searchArchive.ID, new List<Workflow>());
                                }

                                GlobalActionByArchiveId[searchArchive.ID].Add(gaWorkflow);
                            }
                            // Leaves the node loop after the first initiator, so any further
                            // initiators in the same workflow are not indexed.
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is carried into the new exception; the original type and stack
                // trace are not.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Reports whether any cached action workflow's initiator search covers the archive; the
        /// index is null until CacheWorkflowList has run.
        /// </summary>
        internal bool ArchiveContainsGA(int archiveId)
        {
            return GlobalActionByArchiveId.ContainsKey(archiveId);
        }

        /// <summary>
        /// Returns the cached archive when present, otherwise queries it. A result with Id 0 or
        /// below is returned but not cached, and callers detect a missing archive by testing Id
        /// &lt; 1.
        /// </summary>
        internal Archive GetArchive(int archiveId)
        {
            Archive archive = new Archive();
            if (ArchiveList.ContainsKey(archiveId))
            {
                archive = ArchiveList[archiveId];
            }
            else
            {
                Archives daArchives = new Archives {DbConnectionString = ConnectionString};
                try
                {
                    daArchives.OpenConnection();
                    archive = daArchives.GetArchiveInfo(archiveId);
                    if (archive.Id > 0)
                    {
                        ArchiveList.Add(archive.Id, archive);
                    }
                }
                catch
                {
                    // Any failure in the lookup surfaces as this fixed message; the underlying
                    // exception is dropped.
                    throw new Exception("An error occurred while retrieving archive information.");
                }
                finally
                {
                    daArchives.CloseConnection();
                }
            }

            return archive;
        }

        /// <summary>
        /// Looks up a field in the cache and, on a miss, reloads every field once and tries again.
        /// A field still not found comes back as a new Field, which callers treat as missing when
        /// its ID is below 1; every miss costs a full field query.
        /// </summary>
        internal Field GetField(int fieldId)
        {
            Field field = new Field();
            if (FieldList.ContainsKey(fieldId))
            {
                field = FieldList[fieldId];
            }
            else
            {
                // perhaps it's a newly created field, refresh the field list and try again
                GetAllFields();
                if (FieldList.ContainsKey(fieldId))
                {
                    field = FieldList[fieldId];
                }
            }

            return field;
        }

        /// <summary>
        /// Replaces FieldList with a fresh dictionary built from every field the database returns.
        /// </summary>
        private void GetAllFields()
        {
            Fields daFields = new Fields {DbConnectionString = ConnectionString};
            List<Field> fieldList = new List<Field>();
            try
            {
                daFields.OpenConnection();
                fieldList = daFields.GetDatabaseFields();
            }
            catch
            {
                throw new Exception("An error occurred while retrieving all fields.");
            }
            finally
            {
                // The dictionary is rebuilt inside finally, so it is replaced even when the query
                // failed; it then holds no fields while the exception still propagates.
                daFields.CloseConnection();
                FieldList = new Dictionary<int, Field>();
                for (int x = 0; x < fieldList.Count; x++)
                {
                    Field field = fieldList[x];
                    // Add throws ArgumentException if the query returns two fields with the same
                    // ID.
                    FieldList.Add(field.ID, field);
                }
            }
        }

        /// <summary>
        /// Loads one search by ID, passing an empty string as the second argument; each call opens
        /// and closes its own connection.
        /// </summary>
        internal Search GetSearch(int searchId)
        {
            Searches daSearches = new Searches {DbConnectionString = ConnectionString};
            try
            {
                daSearches.OpenConnection();
                return daSearches.GetSearch(searchId, "");
            }
            catch
            {
                throw new Exception("An error occurred while retrieving searches.");
            }
            finally
            {
                daSearches.CloseConnection();
            }
        }

        /// <summary>
        /// Returns one archive's searches, substituting an empty list when the data layer returns
        /// null so callers can iterate without a null check.
        /// </summary>
        private List<Search> GetSearches(int archiveId)
        {
            Searches daSearches = new Searches {DbConnectionString = ConnectionString};
            try
            {
                daSearches.OpenConnection();
                List<Search> searches = daSearches.GetSearches(archiveId);
                if (searches != null)
                {
                    return searches;
                }
            }
            catch
            {
                throw new Exception("An error occurred while retrieving searches");
            }
            finally
            {
                daSearches.CloseConnection();
            }

            return new List<Search>();
        }

        /// <summary>
        /// Deletes all the given searches together with their security entries in a single
        /// data-access call.
        /// </summary>
        private void DeleteSearches(List<Search> searches)
        {
            Searches daSearches = new Searches {DbConnectionString = ConnectionString};
            try
            {
                daSearches.OpenConnection();
                daSearches.DeleteSearchAndSecurity(searches);
            }
            catch
            {
                throw new Exception("An error occurred while deleting searches.");
            }
            finally
            {
                daSearches.CloseConnection();
            }
        }

        /// <summary>
        /// Treats a legacy workflow as already converted when any cached action workflow has an
        /// initiator whose Description contains both the upgrade utility's marker text and the tag
        /// [dw&lt;ID&gt;]. Example: legacy workflow 15 matches a description holding [dw15]; the
        /// closing bracket keeps it from matching [dw150].
        /// </summary>
        private bool IsDuplicateDWWorkflow(DocumentWorkflow dw)
        {
            foreach (Workflow a in ActionWorkflowList)
            {
                foreach (WorkflowNode n in a.Nodes.Values)
                {
                    if (int.Parse(n.Category).Equals((int)NodeCategory.Initiator))
                    {
                        if (n.Description.Contains("Created by Work XChange Upgrade Utility") && n.Description.Contains(string.Format("[dw{0}]", dw.ID)))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns gaName if no cached action workflow uses it, otherwise tries gaName_1, gaName_2
        /// and so on by recursion. Example: with Invoice then Invoice_1 in the list, suffix 0
        /// matches Invoice and recurses to suffix 1, which matches Invoice_1 and recurses to suffix
        /// 2, returning Invoice_2. Comparison is exact and case-sensitive; null entries are
        /// skipped.
        /// </summary>
        internal string FindUniqueGAWorkflowName(string gaName, int suffix = 0)
        {
            string testName = suffix > 0 ? gaName + '_' + suffix : gaName;
            foreach (Workflow a in ActionWorkflowList)
            {
                if (a != null)
                {
                    if (a.Name.Equals(testName))
                    {
                        testName = FindUniqueGAWorkflowName(gaName, suffix + 1);
                    }
                }
            }

            return testName;
        }

        /// <summary>
        /// Exact, case-sensitive match against the names of cached action workflows; null entries
        /// are skipped, and an empty list makes every name unique.
        /// </summary>
        internal bool IsUniqueGAWorkflowName(string name)
        {
            foreach (Workflow a in ActionWorkflowList)
            {
                if (a != null)
                {
                    if (a.Name.Equals(name)) return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Same suffix scheme as FindUniqueGAWorkflowName, but checked against one archive's
        /// searches; each recursive step queries the searches again, so one call can open several
        /// connections.
        /// </summary>
        internal string FindUniqueSearchName(string searchName, int archiveId, int suffix = 0)
        {
            string testName = suffix > 0 ? searchName + '_' + suffix : searchName;
            List<Search> searches = GetSearches(archiveId);
            foreach (Search search in searches)
            {
                if (search != null)
                {
                    if (search.Name.Equals(testName))
                    {
                        testName = FindUniqueSearchName(searchName, archiveId, suffix + 1);
                    }
                }
            }

            return testName;
        }

        private static bool ValidateEmail(string szEmail)
        {
            // Email format requirements: Start with a letter.  Then \w - word chars . - 
            // Middle must be \w - word chars
            // No \W non word chars allowed
            string szRegex = @"^[a-zA-Z][\w\.-]*[a-zA-Z0-9]@[a-zA-Z0-9][\w\.-]*[a-zA-Z0-9]\.[a-zA-Z][a-zA-Z\.]*[a-zA-Z]$";

            // return if regex is ok.
            return Regex.Match(szEmail, szRegex).Success ? true : false;
        }

        /// <summary>
        /// Checks a value against a field type; blank values pass for every type, and a type not
        /// listed falls through to false. Parsing uses the current culture. Example: for a Number
        /// field 12345 passes and 12.5 fails, while a Decimal field accepts 12.5.
        /// </summary>
        private static bool ValidateField(int type, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return true;
            switch (type)
            {
                case (int)FieldType.Text: //text
                {
                    return true;
                }
                case (int)FieldType.Number:
                {
                    long dummy = 0;
                    return long.TryParse(value, out dummy);
                }
                case (int)FieldType.Date:
                {
                    // A value containing @TODAY in any letter case passes as a date token without
                    // being parsed.
                    if (value != null && value.ToUpper().Contains("@TODAY")) return true;
                    DateTime dummy;
                    if (DateTime.TryParse(value, out dummy))
                    {
                        // A date that parses is rejected when its year is before 1800, for example
                        // 1750-06-01.
                        if (dummy.Year < 1800)
                        {
                            return false;
                        }
                    }
                    return true;
                }
                case (int)FieldType.Decimal:
                {
                    decimal dummy = 0.0M;
                    return decimal.TryParse(value, out dummy);
                }
            }

            return false;
        }


        /// <summary>
        /// Checks a legacy document workflow section by section and returns pairs of status key and
        /// message; an empty list means nothing blocks conversion. It sets ArchiveName and
        /// MoveToFolderName when those archives resolve, and sets DWStatus to Converted, the
        /// unsupported-export status, Invalid or Ok. Entries keyed STATUS_OK are informational and
        /// leave the status at Ok.
        /// </summary>
        internal List<KeyValuePair<string, string>> ValidateDocumentWorkflow(DocumentWorkflow dw)
        {
            var errorList = new List<KeyValuePair<string, string>>();

            // is the archive valid
            if (dw.ArchiveID < 1)
            {
                errorList.Add(new KeyValuePair<string, string>(Constants.STATUS_INVALID, string.Format("Archive {0} invalid", dw.ArchiveID)));
            }
            else
            {
                // GetArchive signals a missing archive through an Id below 1 rather than null.
                Archive archive = GetArchive(dw.ArchiveID);
                if (archive.Id < 1)
                {
                    errorList.Add(new KeyValuePair<string, string>(Constants.STATUS_INVALID, string.Format("Archive {0} does not exist", dw.ArchiveID)));
                }
                else
                {
                    dw.ArchiveName = archive.Name;
                }
            }

            // is this a duplicate
            if (IsDuplicateDWWorkflow(dw))
            {
                // A duplicate returns at once with whatever archive errors were already gathered,
                // so the remaining sections are not validated.
                dw.DWStatus = Enums.ConvertToGAStatus.Converted;
                errorList.Add(new KeyValuePair<string, string>(Constants.STATUS_CONVERTED, string.Format("Workflow {0} already exists in GA", dw.ID)));
                return errorList;
            }

            if (dw.UsedCSVExport)
            {
                // Options is a bit mask; when the export flag bit tested here is set, the workflow
                // is rejected at once and all later checks are skipped.
                if ((dw.Options & Constants.OPTION_QUICKBOOKS_EXPORT) == Constants.OPTION_QUICKBOOKS_EXPORT)
                {
                    dw.DWStatus = Enums.ConvertToGAStatus.QBNotSupported;
                    errorList.Add(new KeyValuePair<string, string>(Constants.STATUS_QB_NOT_SUPPORTED, "Cannot export workflows with QuickBooks Export."));
                    return errorList;
                }
    
                // validate the file
                var fileRegex = new Regex(@"^(?:[\w]\:|\\)(\\[a-z_\-\s0-9\.]+)+\.(csv)$", RegexOptions.IgnoreCase);
                if (!fileRegex.IsMatch(dw.CSVExportPath)) 
                {
                    errorList.Add(new KeyValuePair<string, string>(Constants.STATUS_INVALID, "[CSV Export] Path is invalid."));
                }
            }

            if (dw.Criteria == null || dw.Criteria.Count == 0)
            {
                errorList.Add(new KeyValuePair<string, string>(Constants.STATUS_INVALID, "A condition was not specified"));
            }
            else
            {
                foreach (WorkflowCriteria criteria in dw.Criteria)
                {
                    // validate the fields
                    if (criteria.FieldID < 1)
                    {
                        errorList.Add(new KeyValuePair<string, string>(Constants.STATUS_INVALID, string.Format("[Condition] Field {0} invalid", criteria.FieldID)));
                    }
                    else
                    {
                        Field field = GetField(criteria.FieldID);
                        if (field.ID < 1)
                        {
                            errorList.Add(new KeyValuePair<string, string>(Constants.STATUS_INVALID, string.Format("[Condition] Field {0} does not exist", criteria.FieldID)));
                        }
                        else if (!ValidateField(field.Type, criteria.Value))
                        {
                            errorList.Add(new KeyValuePair<string, string>(Constants.STATUS_INVALID, "[Condition] Field " + field.Name + " value " + criteria.Value + " not valid"));
                        }
                    }

                    // if it's a base value compare, validate that as well
                    int ctOperator = criteria.Operator;
                    // For a base-value comparison the Value holds another field's ID rather than a
                    // literal, so it must parse as an integer and resolve to an existing field.
                    // Example: Value 42 passes only if field 42 exists, and Value abc is rejected;
                    // the same Value was also checked above against the compared field's type.
                    if (ctOperator.Equals((int)Constants.FieldComparison.BaseValue))
                    {
                        int dummy;
                        // check the val is valid
                        if (criteria.Value == null || int.TryParse(criteria.Value, out dummy) == false)
                        {
                            errorList.Add(new KeyValuePair<string, string>(Constants.STATUS_INVALID, "[Condition] Match Base Field value invalid"));
                        }
                        else
                        {
                            Field baseField = GetField(int.Parse(criteria.Value));
                            if (baseField.ID < 1)
                            {
                                errorList.Add(new KeyValuePair<string, string>(Constants.STATUS_INVALID, "[Condition] Match Base Field value invalid"));
                            }
                        }
                    }
                }
            }

            // check points
            if (dw.HasCheckCriteria)
            {
                // Each checkpoint needs at least one criterion and a check archive with both ID
                // and name; its criteria are checked whenever those are present, even if the
                // archive lookup then fails.
                foreach (DWCheckPoint cp in dw.CheckPoints)
                {
                    if (cp.Criteria.Count < 1)
                    {
                        errorList.Add(new KeyValuePair<string, string>(Constants.STATUS_INVALID, string.Format("[Checkpoint] {0}: Requires at least one criteria", cp.Id)));
                    }
                    if (cp.CheckArchiveID < 1 || string.IsNullOrEmpty(cp.CheckArchiveName))
                    {
                        errorList.Add(new KeyValuePair<string, string>(Constants.STATUS_INVALID, string.Format("[Checkpoint] {0}: Archive Missing", cp.Id)));
                    }
                    else
                    {
                        Archive archInfo = GetArchive(cp.CheckArchiveID);
                        if (archInfo.Id < 1)
                        {
                            errorList.Add(new KeyValuePair<string, string>(Constants.STATUS_INVALID, string.Format("[Checkpoint] {0}: Archive {1} does not exist", cp.Id, cp.CheckArchiveID)));
                        }
                        foreach (WorkflowCriteria criteria in cp.Criteria)
                        {
                            // validate the fields
                            if (criteria.FieldID < 1)
                            {
                                errorList.Add(new KeyValuePair<string, string>(Constants.STATUS_INVALID, string.Format("[Checkpoint] Field {0} invalid", criteria.FieldID)));
                            }
                            else
                            {
                                Field field = GetField(criteria.FieldID);
                                if (field.ID < 1)
                                {
                                    errorList.Add(new KeyValuePair<string, string>(Constants.STATUS_INVALID, string.Format("[Checkpoint] Field {0} does not exist", criteria.FieldID)));
                                }
                                else if (!ValidateField(field.Type, criteria.Value))
                                {
                                    errorList.Add(new KeyValuePair<string, string>(Constants.STATUS_INVALID, string.Format("[Condition] Field {0} value {1} not valid", criteria.FieldID, criteria.Value)));
                                }
                            }
                        }
                    }
                }
            }

            // set field
            if (dw.UsedSetFields)
            {
                // Enabled set-fields needs at least one entry, and each entry's ID must resolve to
                // an existing field; the values to set are not type-checked here.
                if (dw.SetFields.Count > 0)
                {
                    foreach (DWField field in dw.SetFields)
                    {
                        // check the field is valid
                        if (field.ID < 1)
                        {
                            errorList.Add(new KeyValuePair<string, string>(Constants.STATUS_INVALID, string.Format("[SetFields] Field {0} invalid", field.ID)));
                        }
                        else if (GetField(field.ID).ID < 1)
                        {
                            errorList.Add(new KeyValuePair<string, string>(Constants.STATUS_INVALID, string.Format("[SetFields] Field {0} does not exist", field.ID)));
                        }
                    }
                }
                else
                {
                    errorList.Add(new KeyValuePair<string, string>(Constants.STATUS_INVALID, "[SetFields] Field is missing."));
                }
            }

            // send email
            if (dw.UsedNotifyUsers)
            {
                // From must be present and well formed, while subject and body only need to be
                // non-empty.
                if (string.IsNullOrEmpty(dw.NotifyFrom))
                {
                    errorList.Add(new KeyValuePair<string, string>(Constants.STATUS_INVALID, "[Send Email] From cannot be empty"));
                }
                else if (!ValidateEmail(dw.NotifyFrom))
                {
                    errorList.Add(new KeyValuePair<string, string>(Constants.STATUS_INVALID, "[Send Email] From is invalid"));
                }
                if (string.IsNullOrEmpty(dw.NotifySubject))
                {
                    errorList.Add(new KeyValuePair<string, string>(Constants.STATUS_INVALID, "[Send Email] Subject cannot be empty"));
                }
                if (string.IsNullOrEmpty(dw.NotifyBody))
                {
                    errorList.Add(new KeyValuePair<string, string>(Constants.STATUS_INVALID, "[Send Email] Body cannot be empty"));
                }

                if (string.IsNullOrEmpty(dw.NotifyTo.Email))
                {
                    errorList.Add(new KeyValuePair<string, string>(Constants.STATUS_INVALID, "[Send Email] To cannot be empty"));
                }
                else
                {
                    // Recipients are one per line; with CRLF text each entry keeps a trailing
                    // carriage return, which fails ValidateEmail, and the empty entry left by a
                    // trailing newline is reported as invalid.
                    string[] emails = dw.NotifyTo.Email.Split(new[] { "\n" }, StringSplitOptions.None);
                    if (emails == null)
                    {
                        errorList.Add(new KeyValuePair<string, string>(Constants.STATUS_INVALID, "[Send Email] To cannot be empty"));
                    }
                    else
                    {
                        foreach (string email in emails)
                        {
                            // An entry that is not an address may be a field token such as
                            // @Field12, which passes when field 12 exists; @Field0 passes without
                            // a lookup because only positive IDs are checked, and a digit run too
                            // large for int makes int.Parse throw OverflowException.
                            if (!ValidateEmail(email))
                            {
                                string pattern = @"^@Field(\d+)$";
                                Match m = Regex.Match(email, pattern);
                                if (m.Success)
                                {
                                    int fieldId = int.Parse(m.Groups[1].Value);
                                    if (fieldId > 0)
                                    {
                                        Field field = GetField(fieldId);
                                        if (field.ID < 1)
                                        {
                                            errorList.Add(new KeyValuePair<string, string>(Constants.STATUS_INVALID, "[Send Email] Email field " + field + Name + " invalid"));
                                        }
                                    }
                                }
                                else
                                {
                                    errorList.Add(new KeyValuePair<string, string>(Constants.STATUS_INVALID, "[Send Email] Email " + email + " invalid"));
                                }
                            }
                        }
                    }
                }

                // A delegate on the recipient adds a STATUS_OK note rather than an error, so it
                // does not on its own mark the workflow invalid.
                if (dw.NotifyTo.DelegateID > 0 && !string.IsNullOrEmpty(dw.DelegateTo.Email))
                {
                    errorList.Add(new KeyValuePair<string, string>(Constants.STATUS_OK, "[Send Email] Delegate assigned to workflow will not be imported."));
                }
            }

            // move to folder
            if (dw.UsedMoveToFolder)
            {

                // The destination must be a positive ID, differ from the source archive and
                // resolve to an existing archive, whose name is then copied onto the workflow.
                if (dw.MoveToFolderID < 1)
                {
                    errorList.Add(new KeyValuePair<string, string>(Constants.STATUS_INVALID, string.Format("[Move To Archive] MoveToFolderID {0} invalid", dw.MoveToFolderID)));
                }
                else
                {
                    int moveFolderId = dw.MoveToFolderID;
                    if (moveFolderId.Equals(dw.ArchiveID))
                    {
                        errorList.Add(new KeyValuePair<string, string>(Constants.STATUS_INVALID, "[Move To Archive] Archive source and destination cannot be the same."));
                    }
                    else
                    {
                        Archive archInfo = GetArchive(dw.MoveToFolderID);
                        if (archInfo.Id < 1)
                        {
                            errorList.Add(new KeyValuePair<string, string>(Constants.STATUS_INVALID, string.Format("[Move To Archive] MoveToFolderID {0} does not exist", dw.MoveToFolderID)));
                        }
                        else
                        {
                            dw.MoveToFolderName = archInfo.Name;
                        }
                    }
                }
            }

            // check if actions are specified
            if (!dw.UsedMoveToFolder && !dw.UsedNotifyUsers && !dw.UsedSetFields && !dw.UsedCSVExport)
            {
                errorList.Add(new KeyValuePair<string, string>(Constants.STATUS_INVALID, "A workflow action needs to be specified"));
            }
            // Status starts at Ok and drops to Invalid at the first entry whose key is not
            // STATUS_OK. Example: a list holding only the delegate note stays Ok, while adding any
            // invalid entry yields Invalid.
            dw.DWStatus = Enums.ConvertToGAStatus.Ok;
            if (errorList.Count > 0)
            {
                foreach (KeyValuePair<string,string> keyValuePair in errorList)
                {
                    if (!keyValuePair.Key.Equals(Constants.STATUS_OK))
                    {
                        dw.DWStatus = Enums.ConvertToGAStatus.Invalid;
                        break;
                    }
                }
            }

            return errorList;
        }

        /// <summary>
        /// Lists the users holding file view permission on the archive, keeping only those whose
        /// license type, read from the master database for this database's Name, is not 4. Unlike
        /// the other lookups, a failure here propagates with its original exception.
        /// </summary>
        internal List<string> GetArchiveSecurity(int archiveId, string ssMasterConnectionString)
        {
            var listUsers = new List<string>();
            var daSecurity = new Ixretix.DataAccess.Security {DbConnectionString = ConnectionString};
            try
            {
                daSecurity.OpenConnection();
                List<Ixretix.Objects.Security> usersIds = daSecurity.GetViewGroups(archiveId, Ixretix.DataAccess.Security.PermissionType.File);
                var daLicenses = new Licenses {DbConnectionString = ssMasterConnectionString};
                if (usersIds != null)
                {
                    foreach (Ixretix.Objects.Security security in usersIds)
                    {
                        if (daLicenses.GetUserLicenseType(Name, security.User) != 4) // Not Work Xchange only
                        {
                            listUsers.Add(security.User);
                        }
                    }
                }
            }
            finally
            {
                daSecurity.CloseConnection();
            }

            return listUsers;
        }

        /// <summary>
        /// Creates a search over one archive, then writes one security entry for it, and returns
        /// the new search ID. Single quotes in the name are doubled first, so O'Neil is sent as
        /// O''Neil; a failure in the permission step leaves the created search in place.
        /// </summary>
        internal int CreateSearch(string searchName, Archive archiveInfo, List<SearchDetail> searchDetails, string searchGrouping = "")
        {
            int searchId = 0;
            var search = new Search { Name = searchName.Replace("'", "''"), Grouping = searchGrouping };
            var searchArchive = new SearchArchive { Name = archiveInfo.Name, ID = archiveInfo.Id };
            search.Archives.Add(searchArchive);

            var daSearches = new Searches {DbConnectionString = ConnectionString};
            try
            {
                daSearches.OpenConnection();
                searchId = daSearches.CreateSearch(archiveInfo.Id, search, searchDetails);
            }
            catch
            {
                throw new Exception("An error occurred while creating a search");
            }
            finally
            {
                daSearches.CloseConnection();
            }

            // permissions
            var daAdmin = new Admin();
            // Permissions are written only after the search exists, because the security entry is
            // keyed by the returned search ID through its ArchiveId property.
            daAdmin.DbConnectionString = ConnectionString;
            try
            {
                daAdmin.OpenConnection();
                var securityList = new List<Ixretix.Objects.Security>();
                var security = new Ixretix.Objects.Security { User = "SSAdmin", ArchiveId = searchId, Type = 2, Permissions = 0 };
                securityList.Add(security);
                daAdmin.FolderSecurityInsert(securityList);
            }
            catch
            {
                throw new Exception("An error occurred while creating permissions.");
            }
            finally
            {
                daAdmin.CloseConnection();
            }

            return searchId;
        }

        /// <summary>
        /// Saves a converted workflow as a new action workflow, or deletes the searches its nodes
        /// reference when validation fails. Published workflows get full validation, while drafts
        /// only need at least one node. Returns errors keyed by area, empty on success.
        /// </summary>
        internal Dictionary<string,string> PostSaveActionWorkflow(Workflow gaWorkflow)
        {
            var errorList = new Dictionary<string, string>();
            gaWorkflow.Type = (int)TaskType.Action;
            gaWorkflow.SaveDate = DateTime.Now;
            // if this is a published workflow, let's validate it
            if (gaWorkflow.Published)
            {
                errorList = new WorkflowLogic().ValidateWorkflowData(gaWorkflow);
            }
            else
            {
                // at least check that the workflow has nodes
                if (gaWorkflow.Nodes.Count < 1)
                {
                    errorList.Add("General", "Can not save empty workflow");
                }
            }
            // no errors, let's save the workflow
            if (errorList.Count < 1)
            {
                // Clearing Id makes the insert create a new record; after a successful insert the
                // workflow joins ActionWorkflowList so later uniqueness and duplicate checks
                // include it.
                gaWorkflow.Id = null;  // new workflow
                DAWorkflows.InsertWorkflow(gaWorkflow);
                ActionWorkflowList.Add(gaWorkflow);
            }
            else
            {
                // DeleteGA also deletes a stored workflow record when gaWorkflow still carries an
                // Id.
                DeleteGA(gaWorkflow);
            }

            return errorList;
        }

        /// <summary>
        /// Collects the search behind each initiator node and each search-typed condition in
        /// conditional nodes, deletes them in one call, then deletes the workflow itself when it
        /// has an Id. Each search is loaded separately through GetSearch, so every such node opens
        /// its own connection.
        /// </summary>
        internal void DeleteGA(Workflow gaWorkflow)
        {
            List<Search> searchList = new List<Search>();
            foreach (WorkflowNode node in gaWorkflow.Nodes.Values)
            {
                if (int.Parse(node.Category).Equals((int)NodeCategory.Initiator))
                {
                    Initiator initiator = (Initiator)node;
                    searchList.Add(GetSearch(initiator.ID));
                }
                else if (int.Parse(node.Category).Equals((int)NodeCategory.Conditional))
                {
                    Conditional conditional = (Conditional)node;
                    foreach (Condition condition in conditional.Conditions)
                    {
                        // check the search if it is a NEW search
                        if (condition.Type.Equals(Ixretix.Workflows.Objects.Properties.PropertyLocation.Search))
                        {
                            searchList.Add(GetSearch(condition.ID));
                        }
                    }
                }
            }
            // Searches are removed before the workflow, so a failure here throws before the
            // workflow record is touched.
            DeleteSearches(searchList);
            if (gaWorkflow.Id != null) DAWorkflows.DeleteWorkflowById(gaWorkflow.Id);
        }
    }
}
