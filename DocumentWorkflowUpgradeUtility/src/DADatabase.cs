/*
 * Reads document workflow definitions from one SQL Server database over a single connection, which
 * the constructor opens and Dispose closes. GetDocumentWorkflowsList reads every row of
 * ssArchiveWorkflows. For each row it calls the other readers on the same connection while its own
 * reader is still open: set fields, checkpoints (each with its criteria), criteria, CSV export
 * path, and the notify user with an optional delegate. The connection string must therefore allow
 * multiple active result sets; without that, ExecuteReader throws when a nested query starts.
 * Every reader turns DBNull or a wrongly typed column into 0, false or null through `as` casts.
 * Each method catches only SqlException and rethrows it as a plain Exception with a short message.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Ixretix.Objects;
using Ixretix.Workflows.DataAccess;
using DocumentWorkflowUpgradeUtility.DWObjects;

namespace DocumentWorkflowUpgradeUtility
{
    /// <summary>
    /// Owns one open connection for its whole lifetime, so create it, make the Get calls, then
    /// dispose it; a call after Dispose fails on the closed connection.
    /// </summary>
    class DADatabase : IDisposable
    {
        /// <summary>
        /// Opened in the constructor and shared by every query in the class, including the nested
        /// ones.
        /// </summary>
        private SqlConnection _SqlConnection;
        /// <summary>
        /// Only closes the connection. Any exception from Close propagates to the caller.
        /// </summary>
        void IDisposable.Dispose()
        {
            // Close the connection to the database being used
            _SqlConnection.Close();
        }

        /// <summary>
        /// Opens the connection at once, so a bad string or an unreachable server fails here. That
        /// failure is not wrapped in the class's own messages.
        /// </summary>
        internal DADatabase(string connectionString)
        {
            _SqlConnection = new SqlConnection(connectionString);
            _SqlConnection.Open();
        }

        /// <summary>
        /// Retreive the list of document workflows in the database
        /// </summary>
        internal Dictionary<int, DocumentWorkflow> GetDocumentWorkflowsList()
        {
            try
            {
                Dictionary<int, DocumentWorkflow> workflows = new Dictionary<int, DocumentWorkflow>();

                // Both archive joins are LEFT JOINs. A workflow whose archive or move-to archive
                // row is missing is still returned, with a null ArchiveName or MoveToArchiveName.
                using (var command = new SqlCommand("SELECT aw.[IID], aw.[ArchiveID], aw.[WFName], aw.[WFDescription], \r\n                    aw.[isSystemWorkflow], aw.[SetFields], aw.[MoveToArchive], aw.[NotifyUser], aw.[NotifyFrom], aw.[NotifyTo], \r\n                    aw.[NotifySubject], aw.[NotifyBody], aw.[MoveToArchiveID], aw.[MoveToArchiveField], aw.[hasCheckCriteria], \r\n                    aw.[Options], aw.[CSVExport], ma.Name MoveToArchiveName, a.Name ArchiveName \r\n                    FROM [ssArchiveWorkflows] aw \r\n                    LEFT JOIN [ssArchives] a on aw.[ArchiveID] = a.[IID] \r\n                    LEFT JOIN [ssArchives] ma on aw.[MoveToArchiveID] = ma.[IID]", _SqlConnection))
                {
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        // An empty table skips the loop, and the method returns an empty
                        // dictionary rather than null.
                        if (reader != null && reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                // A null IID becomes 0. The helper readers then return empty
                                // results for that workflow without querying.
                                var workflowId = reader["IID"] as int? ?? 0;

                                // Each row triggers extra queries while this reader stays open.
                                // For example, a workflow with two checkpoints runs one set-fields
                                // query, one checkpoint query, two checkpoint-criteria queries,
                                // one criteria query, one CSV query and one user query: eight in
                                // all, or nine if a delegate is loaded below.
                                var workflow = new DocumentWorkflow()
                                {
                                    ID = workflowId,
                                    Name = reader["WFName"] as string,
                                    Description = reader["WFDescription"] as string,
                                    ArchiveID = reader["ArchiveID"] as int? ?? 0,
                                    ArchiveName = reader["ArchiveName"] as string,
                                    SystemWorkflow = reader["isSystemWorkflow"] as bool? ?? false,

                                    //// Move to folder
                                    UsedMoveToFolder = reader["MoveToArchive"] as bool? ?? false,
                                    MoveToFolderID = reader["MoveToArchiveID"] as int? ?? 0,
                                    MoveToFolderName = reader["MoveToArchiveName"] as string,
                                    MoveToFolderField = reader["MoveToArchiveField"] as int? ?? 0,

                                    //// Set Fields
                                    UsedSetFields = reader["SetFields"] as bool? ?? false,
                                    SetFields = GetSetFieldsList(workflowId),

                                    //// Conditional - Has Checkpoint
                                    HasCheckCriteria = reader["hasCheckCriteria"] as bool? ?? false,
                                    CheckPoints = GetWorkflowCheckPointList(workflowId),
                                    Criteria = GetWorkflowCriteriaList(workflowId),

                                    //// CSV Export
                                    UsedCSVExport = reader["CSVExport"] as bool? ?? false,
                                    CSVExportPath = GetCSVExportPath(workflowId),
                                    Options = reader["Options"] as int? ?? 0,

                                    //// Email
                                    NotifyBody = reader["NotifyBody"] as string,
                                    NotifySubject = reader["NotifySubject"] as string,
                                    NotifyTo = GetUserInfo(reader["NotifyTo"] as int? ?? 0),
                                    NotifyFrom = reader["NotifyFrom"] as string,
                                    UsedNotifyUsers = reader["NotifyUser"] as bool? ?? false,
                                };


                                // GetUserInfo always returns an object, never null, so NotifyTo
                                // can be read here without a null check. The delegate is loaded
                                // only when notification is on, the user row was found (ID > 0)
                                // and that user has a DelegateTo set.
                                if (workflow.UsedNotifyUsers && workflow.NotifyTo.ID > 0 && workflow.NotifyTo.DelegateID > 0)
                                {
                                    workflow.DelegateTo = GetUserInfo(workflow.NotifyTo.DelegateID);
                                }

                                // The dictionary is keyed by IID. A repeated key, such as two rows
                                // with a null IID both mapped to 0, throws ArgumentException,
                                // which the SqlException handler below does not catch.
                                workflows.Add(workflowId, workflow);
                            }
                        }
                    }
                }

                return workflows;
            }
            catch (SqlException)
            {
                // The SqlException is not attached as the inner exception, so its details are lost
                // to the caller.
                throw new Exception("Failed to retrieve workflows");
            }
        }
        /// <summary>
        /// Retreive the list of criteria of the workflow
        /// <workflowId>Integer argument that represents the specific id of the workflow in DB</workflowId>
        /// </summary>
        internal List<WorkflowCriteria> GetWorkflowCriteriaList(int workflowId)
        {
            try
            {
                List<WorkflowCriteria> criteria = new List<WorkflowCriteria>();

                // Id 0 returns an empty list without touching the database. This matches the 0
                // that GetDocumentWorkflowsList uses for a null IID.
                if (workflowId.Equals(0)) return criteria;

                // Rows are ordered by IID, so the list keeps the stored criteria order.
                using (var command = new SqlCommand("SELECT [IID], [FieldID], [Operator], [Value] \r\n                                                    FROM [ssWFCriteria] where WorkflowID = @workflowId \r\n                                                    ORDER BY IID", _SqlConnection))
                {
                    command.Parameters.AddWithValue("workflowId", workflowId);
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        if (reader != null && reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                var wfCriteria = new WorkflowCriteria()
                                {
                                    Id = reader["IID"] as int? ?? 0,
                                    FieldID = reader["FieldID"] as int? ?? 0,
                                    Operator = reader["Operator"] as int? ?? 0,
                                    Value = reader["Value"] as string,
                                };

                                criteria.Add(wfCriteria);
                            }
                        }
                    }
                }

                return criteria;
            }
            catch (SqlException)
            {
                throw new Exception(string.Format("Failed to retrieve criterias for workflow: {0}", workflowId));
            }
        }
        /// <summary>
        /// Retreive the list of CheckPoints of the workflow
        /// <workflowId>Integer argument that represents the specific id of the workflow in DB</workflowId>
        /// </summary>
        internal List<DWCheckPoint> GetWorkflowCheckPointList(int workflowId)
        {
            try
            {
                List<DWCheckPoint> checkPoints = new List<DWCheckPoint>();

                // Same short-circuit as the criteria reader: id 0 yields an empty list.
                if (workflowId.Equals(0)) return checkPoints;

                // The LEFT JOIN keeps checkpoints whose check archive is missing; CheckArchiveName
                // is then null.
                using (var command = new SqlCommand("SELECT cp.[IID], cp.[Description], cp.[CheckArchiveID], arch.Name CheckArchiveName \r\n                                                    FROM [ssWFCheckPoints] cp LEFT JOIN [ssArchives] arch ON cp.[CheckArchiveID] = arch.[IID] \r\n                                                    WHERE cp.[WorkflowID] = @workflowId ORDER BY IID", _SqlConnection))
                {
                    command.Parameters.AddWithValue("workflowId", workflowId);
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        if (reader != null && reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                var checkpoint = new DWCheckPoint()
                                {
                                    Id = reader["IID"] as int? ?? 0,
                                    Description = reader["Description"] as string,
                                    CheckArchiveID = reader["CheckArchiveID"] as int? ?? 0,
                                    CheckArchiveName = reader["CheckArchiveName"] as string,
                                };

                                // A nested query runs while this reader is still open. A
                                // checkpoint with a null IID gets Id 0 and therefore an empty
                                // criteria list.
                                checkpoint.Criteria = GetCheckPointCriteriaList(checkpoint.Id);
                                checkPoints.Add(checkpoint);
                            }
                        }
                    }
                }

                return checkPoints;
            }
            catch (SqlException)
            {
                throw new Exception(string.Format("Failed to retrieve checkpoints for workflow: {0}", workflowId));
            }
        }
        /// <summary>
        /// Retreive the list of criteria of the checkpoint
        /// <checkPointId>Integer argument that represents the specific id of the checkpoint in DB</checkPointId>
        /// </summary>
        internal List<WorkflowCriteria> GetCheckPointCriteriaList(int checkPointId)
        {
            try
            {
                List<WorkflowCriteria> criteria = new List<WorkflowCriteria>();

                if (checkPointId.Equals(0)) return criteria;

                // Reads ssWFCheckCriteria by CheckID. The shape is the same as workflow criteria,
                // so both return WorkflowCriteria objects.
                using (var command = new SqlCommand("SELECT [IID], [FieldID], [Operator], [Value] \r\n                                                    FROM [ssWFCheckCriteria] WHERE CheckID = @checkPointId ORDER BY IID", _SqlConnection))
                {
                    command.Parameters.AddWithValue("checkPointId", checkPointId);
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        if (reader != null && reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                var wfCriteria = new WorkflowCriteria()
                                {
                                    Id = reader["IID"] as int? ?? 0,
                                    FieldID = reader["FieldID"] as int? ?? 0,
                                    Operator = reader["Operator"] as int? ?? 0,
                                    Value = reader["Value"] as string,
                                };

                                criteria.Add(wfCriteria);
                            }
                        }
                    }
                }

                return criteria;
            }
            catch (SqlException)
            {
                throw new Exception(string.Format("Failed to retrieve criterias for checkpoint: {0}", checkPointId));
            }
        }
        /// <summary>
        /// Retreive the list of fields set by the workflow
        /// <workflowId>Integer argument that represents the specific id of the workflow in DB</workflowId>
        /// </summary>
        internal List<DWField> GetSetFieldsList(int workflowId)
        {
            try
            {
                List<DWField> setFields = new List<DWField>();

                if (workflowId.Equals(0)) return setFields;

                // The inner JOIN on ssCatalog drops any set-field row whose FieldID has no catalog
                // entry. DataType and Properties come from the catalog, not from the workflow
                // table.
                using (var command = new SqlCommand("SELECT wf.[FieldID], wf.[Value], c.[DataType], c.[Properties] \r\n                                                    FROM [ssWFSetFields] wf JOIN [ssCatalog] c ON wf.[FieldID] = c.[IID] \r\n                                                    WHERE [WorkflowID] = @workflowId ORDER BY wf.[IID]", _SqlConnection))
                {
                    command.Parameters.AddWithValue("workflowId", workflowId);
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        if (reader != null && reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                var setField = new DWField()
                                {
                                    ID = reader["FieldID"] as int? ?? 0,
                                    Value = reader["Value"] as string,
                                    DataType = reader["DataType"] as int? ?? 0,
                                    Properties = reader["Properties"] as int? ?? 0,
                                };

                                setFields.Add(setField);
                            }
                        }
                    }
                }

                return setFields;
            }
            catch (SqlException)
            {
                throw new Exception(string.Format("Failed to retrieve set fields in workflow: {0}", workflowId));
            }
        }
        /// <summary>
        /// Retreive the CSV Export Path of a workflow
        /// <workflowId>Integer argument that represents the specific id of the workflow in DB</workflowId>
        /// </summary>
        internal string GetCSVExportPath(int workflowId)
        {
            try
            {
                // Starts as an empty string, so a workflow with no export row gives "" rather than
                // null. A stored NULL path, though, comes back as null.
                string csvExportPath = "";

                if (workflowId.Equals(0)) return csvExportPath;

                using (var command = new SqlCommand("SELECT [CSVExportPath] FROM [ssWFCSVExport] WHERE [WorkflowID] = @workflowId", _SqlConnection))
                {
                    command.Parameters.AddWithValue("workflowId", workflowId);
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        if (reader != null && reader.HasRows)
                        {
                            // Every row overwrites the value, so if a workflow has several export
                            // rows, the last row read wins.
                            while (reader.Read())
                            {
                                csvExportPath = reader["CSVExportPath"] as string;
                            }
                        }
                    }
                }

                return csvExportPath;
            }
            catch (SqlException)
            {
                throw new Exception(string.Format("Failed to retrieve CSV Export path in workflow: {0}", workflowId));
            }
        }
        /// <summary>
        /// Retreive the info of a user being notified in Email
        /// <userId>Integer argument that represents the specific id of the user</userId>
        /// </summary>
        internal UserDetail GetUserInfo(int userId)
        {
            try
            {
                // Returned even when nothing matches. Callers get a default object instead of null
                // and can test ID > 0 to see whether a row was found.
                UserDetail user = new UserDetail();

                if (userId.Equals(0)) return user;

                // The self-join supplies the delegate's name in the same query. DelegateName is
                // null when no delegate is set or the delegate row is missing.
                using (var command = new SqlCommand("SELECT m.[iID], m.[Name], m.[Email], m.[OutOfOffice], m.[DelegateTo], m.[FieldID], s.[Name] DelegateName \r\n                                                    FROM [ssUsers] m LEFT JOIN [ssUsers] s on m.[DelegateTo] = s.[iID] \r\n                                                    WHERE m.[iID] = @userId", _SqlConnection))
                {
                    command.Parameters.AddWithValue("userId", userId);
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        if (reader != null && reader.HasRows)
                        {
                            // The fields are assigned in place, so if several rows matched, the
                            // last row's values would remain.
                            while (reader.Read())
                            {
                                user.ID = reader["iID"] as int? ?? 0;
                                user.Name = reader["Name"] as string;
                                user.Email = reader["Email"] as string;
                                user.OutOfOffice = reader["OutOfOffice"] as bool? ?? false;
                                user.DelegateID = reader["DelegateTo"] as int? ?? 0;
                                user.FieldID = reader["FieldID"] as int? ?? 0;
                                user.DelegateName = reader["DelegateName"] as string;
                            }
                        }
                    }
                }

                return user;
            }
            catch (SqlException)
            {
                throw new Exception(string.Format("Failed to retrieve info of user: {0}", userId));
            }
        }
    }
}
