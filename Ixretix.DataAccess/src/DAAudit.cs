/*
 * Records and reads audit rows in ssAudit, keyed by the pair DocID and ArchiveID. When no
 * connection string is supplied, it is resolved by passing the "GetSys" configuration string and a
 * database id to DataConnections.DatabaseConnectionString and taking element [1] of the result.
 * Each method opens its own connection. AddItem first re-keys a moved document's earlier rows and
 * then inserts the new row. UpdateAuditHistoryID does the same re-keying without adding a row, and
 * GetAuditHistory lists a pair's rows.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using Ixretix.Objects;

namespace Ixretix.DataAccess
{
    public class DAAudit : DataConnections
    {
        /// <summary>
        /// Adds an audit log message to SSAudit
        /// </summary>
        /// <param name="LogItem"></param>
        public void AddItem(LogEntry LogItem)
        {
            // The resolved string is written back onto LogItem, so later calls with the same entry
            // skip the lookup.
            if (string.IsNullOrEmpty(LogItem.ConnectionsString))
            {
                DataAccess.DataConnections ProcessSettings = new DataConnections();
                LogItem.ConnectionsString = ConfigurationManager.ConnectionStrings["GetSys"].ConnectionString;
                LogItem.ConnectionsString = ProcessSettings.DatabaseConnectionString(LogItem.ConnectionsString, LogItem.DatabaseID)[1];
            }
            SqlConnection sqlcon = new SqlConnection(LogItem.ConnectionsString);
            sqlcon.Open();
            var cmd = new SqlCommand();
            cmd.Connection = sqlcon;
            // A moved document's earlier audit rows are first carried over to its new id.
            if (LogItem.OldArchiveID != 0 & LogItem.OldDocID != 0)
            {
                // This runs before the insert so the moved rows and the new row share the new
                // keys. For example, old 5/2 and new 9/3 re-key every row with DocID 5 and
                // ArchiveID 2 to DocID 9 and ArchiveID 3. Both old ids must be nonzero.
                cmd.CommandText = "Update ssAudit set DocID=" + LogItem.DocumentID + ", ArchiveID=" + LogItem.ArchiveID + " where DocID=" + LogItem.OldDocID + " and ArchiveID=" + LogItem.OldArchiveID;
                cmd.ExecuteNonQuery();
            }
            cmd.CommandText = "insert into ssAudit ([DocID],[ArchiveID],[Date],[Action],[UserName]) values (@docid, @archiveid, @currentDateTime, @auditMessage, @user)";
            cmd.Parameters.AddWithValue("@docid", LogItem.DocumentID);
            cmd.Parameters.AddWithValue("@archiveid", LogItem.ArchiveID);
            // The current local time is sent as text in yyyy/MM/dd HH:mm:ss form, so it has
            // whole-second precision and the server converts it to the column type.
            cmd.Parameters.AddWithValue("@currentDateTime", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
            cmd.Parameters.AddWithValue("@auditMessage", LogItem.Message);
            cmd.Parameters.AddWithValue("@user", LogItem.UserName);
            cmd.ExecuteNonQuery();
            sqlcon.Close(); 
        }

        /// <summary>
        /// Moves every audit row of the old document and archive pair to the new pair, which keeps
        /// history when a document changes id.
        /// </summary>
        public void UpdateAuditHistoryID(int NewDocument, int OldDocument, int NewArchive, int OldArchive, int Database)
        {
            //Load database connection
            DataConnections Settings = new DataConnections();
            string connectionString = Settings.DatabaseConnectionString(ConfigurationManager.ConnectionStrings["GetSys"].ConnectionString, Database)[1];

            SqlConnection myConnection = new SqlConnection(connectionString);
            myConnection.Open();
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = myConnection;
            cmd.CommandText = "Update ssAudit SET DocID = @NewDoc, ArchiveID = @NewArchive WHERE DocID = @OldDoc and ArchiveID = @OldArchive";

            cmd.Parameters.AddWithValue("@OldDoc", OldDocument);
            cmd.Parameters.AddWithValue("@OldArchive", OldArchive);
            cmd.Parameters.AddWithValue("@NewDoc", NewDocument);
            cmd.Parameters.AddWithValue("@NewArchive", NewArchive);
            // ExecuteReader still executes the UPDATE. The returned reader is never read, and
            // closing the connection below ends it.
            cmd.ExecuteReader();

            myConnection.Close();
        }

        /// <summary>
        /// Returns the pair's rows in whatever order the server produces, since the query has no
        /// ORDER BY, and returns an empty list when there are none. The casts below need non-NULL
        /// values, and Date must come back as a DateTime.
        /// </summary>
        public List<LogEntry> GetAuditHistory(int Document, int Archive, int Database) 
        {
            //Load database connection
            DataConnections Settings = new DataConnections();
            string connectionString = Settings.DatabaseConnectionString(ConfigurationManager.ConnectionStrings["GetSys"].ConnectionString, Database)[1];

            SqlConnection myConnection = new SqlConnection(connectionString);
            myConnection.Open();
            SqlCommand cmd = new SqlCommand();
            List<LogEntry> logEntries = new List<LogEntry>();
            cmd.Connection = myConnection;
            cmd.CommandText = "Select UserName, Action, Date from ssAudit where DocID = @DocumentID and ArchiveID = @ArchiveID";

            cmd.Parameters.AddWithValue("@DocumentID", Document);
            cmd.Parameters.AddWithValue("@ArchiveID", Archive);
            SqlDataReader rdr = cmd.ExecuteReader();
            while (rdr.Read())
            {
                LogEntry item = new LogEntry();
                // The ids come from the arguments because the query selects only UserName, Action
                // and Date.
                item.ArchiveID = Archive;
                item.DatabaseID = Database;
                item.DocumentID = Document;
                item.UserName = (string)rdr.GetValue(0);
                item.Message = (string)rdr.GetValue(1);
                item.Time = (DateTime)rdr.GetValue(2);
                logEntries.Add(item);
            }
            myConnection.Close();

            return logEntries;
        }
    }
}
