/*
 * Reads and updates a SQL Server catalogue of named databases, groups, inbox and archive option
 * values and system settings, and builds connection strings for the server's master database. Most
 * methods take their connection string as an argument, open a private connection, run one query or
 * a short sequence on it, and close it before returning. Only OpenConnection, CloseConnection and
 * DocumentCount use the instance's DbConnectionString; the first two act on the shared oConn field
 * and should be called as a pair. GetInboxes chains into GetArchiveInboxOptions to read the stored
 * inbox option before listing the inboxes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Ixretix.Objects;

namespace Ixretix.DataAccess
{
    public class DataConnections
    {
        /// <summary>
        /// Shared connection used only by OpenConnection and CloseConnection; the other methods
        /// never touch it, so opening it has no effect on their queries.
        /// </summary>
        public SqlConnection oConn = new SqlConnection();

        public DataConnections()
        {
        }
        public DataConnections(string DbConnectionString)
        {
            this.DbConnectionString = DbConnectionString;
        }

        public string DbConnectionString { get; set; }

        /// <summary>
        /// DbConnectionString must be set, through the constructor or the property, before this is
        /// called, since it is copied onto oConn just before Open.
        /// </summary>
        public void OpenConnection()
        {
            oConn.ConnectionString = DbConnectionString;
            oConn.Open();
        }

        /// <summary>
        /// Lists every row of ssConnectionStrings as an Id and Name pair, with the connection
        /// string column left out; an empty table yields an empty but non-null list.
        /// </summary>
        public DatabaseList Databases(string ConnectionString)
        {
            SqlConnection iConn = new SqlConnection();
            iConn.ConnectionString = ConnectionString;
            iConn.Open();

            DatabaseList Databases = new DatabaseList();
            Databases.Databases = new List<Database>();
            string strSQL = "Select [ID], [Name] from ssConnectionStrings";

            SqlCommand sqlDBReadCmd = new SqlCommand(strSQL, iConn);
            SqlDataReader sqlRd = sqlDBReadCmd.ExecuteReader();
            if (sqlRd.HasRows)
            {
                while (sqlRd.Read())
                {
                    Database DB = new Database();
                    // GetInt32 and GetString need the ID column to be int and Name to be non-null
                    // text, or reading the row throws.
                    DB.Id = sqlRd.GetInt32(0);
                    DB.Name = sqlRd.GetString(1);
                    Databases.Databases.Add(DB);
                }
            }
            sqlRd.Close();
            sqlDBReadCmd.Dispose();
            iConn.Close();

            return Databases;
        }


        /// <summary>
        /// Returns the GroupName of every ssConnections row whose ConnectionName equals
        /// DatabaseName, so one name with three group rows gives three strings, duplicates
        /// included.
        /// </summary>
        public List<string> DatabaseGroups(string ConnectionString, string DatabaseName)
        {
            List<string> groups = new List<string>();

            SqlConnection iConn = new SqlConnection();
            iConn.ConnectionString = ConnectionString;
            iConn.Open();
            string strSQL = "Select [GroupName] from ssConnections where ConnectionName=@CN";

            SqlCommand sqlDBReadCmd = new SqlCommand(strSQL, iConn);
            sqlDBReadCmd.Parameters.AddWithValue("@CN", DatabaseName);
            SqlDataReader sqlRd = sqlDBReadCmd.ExecuteReader();
            if (sqlRd.HasRows)
            {
                while (sqlRd.Read())
                {
                    groups.Add(sqlRd.GetString(0));
                }
            }
            sqlRd.Close();
            sqlDBReadCmd.Dispose();
            iConn.Close();

            return groups;
        }

        /// <summary>
        /// Result is positional: index 0 holds the Name and index 1 the stored connection string
        /// for the given Id; an unknown Id returns an empty list, so callers should check Count
        /// before indexing.
        /// </summary>
        public List<string> DatabaseConnectionString(string ConnectionString, int Id)
        {
            SqlConnection iConn = new SqlConnection();
            iConn.ConnectionString = ConnectionString;
            iConn.Open();

            string strSQL = "Select [Name], [ConnectionString] from ssConnectionStrings where [Id]=@ID";

            SqlCommand sqlDBReadCmd = new SqlCommand(strSQL, iConn);
            sqlDBReadCmd.Parameters.AddWithValue("@ID", Id);

            List<string> strConnName = new List<string>();
            SqlDataReader sqlRd = sqlDBReadCmd.ExecuteReader();
            // Only the first matching row is read, so if several rows shared an Id the rest would
            // be ignored.
            if (sqlRd.Read())
            {
                strConnName.Add(sqlRd.GetString(0));
                strConnName.Add(sqlRd.GetString(1));
            }
            sqlRd.Close();
            sqlDBReadCmd.Dispose();
            iConn.Close();
            return strConnName;
        }

        /// <summary>
        /// Reverse lookup of DatabaseConnectionString: finds the Id whose stored connection string
        /// matches DbConnection exactly, returning 0 when no row matches.
        /// </summary>
        public int DatabaseIDbyString(string ConnectionString, string DbConnection)
        {
            SqlConnection iConn = new SqlConnection();
            iConn.ConnectionString = ConnectionString;
            iConn.Open();

            string strSQL = "Select [Id] from ssConnectionStrings where [ConnectionString]=@Connection";

            SqlCommand sqlDBReadCmd = new SqlCommand(strSQL, iConn);
            sqlDBReadCmd.Parameters.AddWithValue("@Connection", DbConnection);

            int dbID = 0;
            SqlDataReader sqlRd = sqlDBReadCmd.ExecuteReader();
            if (sqlRd.Read())
            {
                dbID = (int)sqlRd.GetValue(0);
            }
            sqlRd.Close();
            sqlDBReadCmd.Dispose();
            iConn.Close();
            return dbID;
        }

        /// <summary>
        /// Adds a Name and connection string pair only when no row already has that Name; a
        /// duplicate Name is skipped without any error or return value.
        /// </summary>
        public void NewDatabase(string ConnectionString, string Name, string DbConnectionString)
        {
            SqlConnection iConn = new SqlConnection();
            iConn.ConnectionString = ConnectionString;
            iConn.Open();

            string strSQL = "Select count(*) from ssConnectionStrings where [Name]=@Name";

            SqlCommand sqlDBReadCmd = new SqlCommand(strSQL, iConn);
            sqlDBReadCmd.Parameters.AddWithValue("@Name", Name);

            int nCount = (int)sqlDBReadCmd.ExecuteScalar();
            if (nCount == 0)
            {
                // The same command is reused, so the @Name parameter added for the count query is
                // still attached and supplies the inserted Name; only @Value has to be added.
                sqlDBReadCmd.CommandText = "Insert into ssConnectionStrings ([Name], [ConnectionString]) values (@Name, @Value)";
                sqlDBReadCmd.Parameters.AddWithValue("@Value", DbConnectionString);
                sqlDBReadCmd.ExecuteNonQuery();
            }

            sqlDBReadCmd.Dispose();
            iConn.Close();
        }

        /// <summary>
        /// Finds the ssConnectionStrings Id for a connection name through its 'SSAdmin' group row
        /// in ssConnections, joining on the name.
        /// </summary>
        public int getOldDatabaseID(string ConnectionString, string dbName)
        {
            SqlConnection iConn = new SqlConnection();
            iConn.ConnectionString = ConnectionString;
            iConn.Open();

            string strSQL = "Select sCs.ID from ssConnections sC left outer join ssConnectionStrings sCs on sC.ConnectionName = sCs.Name where sC.[ConnectionName]=@Name and sC.GroupName = 'SSAdmin'";

            SqlCommand sqlDBReadCmd = new SqlCommand(strSQL, iConn);
            sqlDBReadCmd.Parameters.AddWithValue("@Name", dbName);
            // The scalar is unboxed straight to int, so the name must have an SSAdmin row joined
            // to a matching ssConnectionStrings row; with no row, or a null Id from the outer
            // join, this line throws.
            int nDbID = (int)sqlDBReadCmd.ExecuteScalar();

            sqlDBReadCmd.Dispose();
            iConn.Close();

            return nDbID;
        }

        /// <summary>
        /// Returns the stored option value for the inbox or archive folder type in the Id of a new
        /// Inbox whose Name and Path are empty; Id is -1 when anything fails along the way.
        /// </summary>
        public Inbox GetArchiveInboxOptions(string ConnectionString, int FolderType)
        {
            int nInboxArchiveOption = -1;

            string Info = "archiveoptions";
            // Any FolderType other than EInboxArchive.Inbox reads the archive setting, so there
            // are only two possible ssinfo keys.
            if (FolderType == (int)EInboxArchive.Inbox)
                Info = "inboxoptions";

            SqlConnection conn = new SqlConnection();
            SqlCommand cmd = null;
            SqlDataReader rdr = null;

            try
            {
                conn.ConnectionString = ConnectionString;
                conn.Open();
                string cmdText = "Select [Value] from ssinfo where [Name] = '" + Info + "'";
                cmd = new SqlCommand(cmdText, conn);

                rdr = cmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    // Only the first row is read; a blank Value leaves the result at -1, and
                    // non-numeric text makes Convert.ToInt32 throw, which the catch below turns
                    // into -1 as well.
                    rdr.Read();
                    string ReturnOption = rdr.GetValue(0).ToString();
                    if (!string.IsNullOrEmpty(ReturnOption))
                    {
                        nInboxArchiveOption = Convert.ToInt32(ReturnOption);
                    }
                }
                else
                {
                    // The reader is closed before the insert because a SqlConnection cannot run a
                    // second command while a data reader is still open on it unless multiple
                    // active result sets are enabled.
                    if (rdr != null && !rdr.IsClosed)
                    {
                        rdr.Close();
                    }
                    // A missing setting is created with the value '1' and that value is returned,
                    // so a first call on a new database reports 1 rather than -1.
                    cmdText = "insert into ssinfo (name,value) values ('" + Info + "','1')";
                    cmd.CommandText = cmdText;
                    cmd.ExecuteNonQuery();
                    nInboxArchiveOption = 1;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (rdr != null && !rdr.IsClosed) { rdr.Close(); }
                if (cmd != null) { cmd.Dispose(); }
                conn.Close();
            }
            Inbox NewInbox = new Inbox();
            NewInbox.Id = nInboxArchiveOption;
            NewInbox.Name = "";
            NewInbox.Path = "";
            return NewInbox;
        }

        /// <summary>
        /// Returns the Value of the ssSystem row whose Description matches, or null when no row
        /// matches; the cast to string expects a text column.
        /// </summary>
        public string GetSystemValue(string ConnectionString, string description)
        {
            string sSQL = "SELECT VALUE FROM ssSystem WHERE Description = @Description";
            try
            {
                using (SqlConnection conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand(sSQL, conn);
                    cmd.Parameters.AddWithValue("@Description", description);
                    string sValue = (string)cmd.ExecuteScalar();
                    return sValue;
                }
            }
            catch (SqlException ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Same ssSystem lookup as GetSystemValue, fixed to the 'DefaultContentPath' description;
        /// returns null when the row is missing, not the empty string it starts with.
        /// </summary>
        public string GetContentSearchPath(string ConnectionString)
        {
            string sSQL = "SELECT Value from ssSystem WHERE Description = 'DefaultContentPath'";

            string sValue = "";
            try
            {
                using (SqlConnection conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand(sSQL, conn);
                    sValue = (string)cmd.ExecuteScalar();
                }
            }
            catch (SqlException ex)
            {
                throw ex;
            }
            return sValue;
        }

        /// <summary>
        /// Reads the ssDefaults row with IID 1 from whichever database ConnectionString points at;
        /// DatabaseId plays no part in the query.
        /// </summary>
        public string GetArchivePathByDbId(string ConnectionString, int DatabaseId)
        {
            string sSQL = "SELECT VALUE FROM ssDefaults WHERE IID = 1";
            try
            {
                using (SqlConnection conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand(sSQL, conn);
                    string sValue = (string)cmd.ExecuteScalar();
                    return sValue;
                }
            }
            catch (SqlException ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Merges Value into the stored inbox or archive option as a bit field, creating the
        /// setting with '1' first when it does not exist, and writes back only when the merged
        /// value differs.
        /// </summary>
        public void UpdatessInfoFolderOptions(string ConnectionString, int FolderType, int Value)
        {
            string Info = "archiveoptions";
            if (FolderType == (int)EInboxArchive.Inbox)
                Info = "inboxoptions";

            SqlConnection conn = new SqlConnection();
            SqlCommand cmd = null;

            try
            {
                int ExistingInfo = 0;

                conn.ConnectionString = ConnectionString;
                conn.Open();

                // One batch: select the setting, insert '1' when that select returned no rows,
                // then select again, so the row exists after the call in every case the batch
                // succeeds.
                string cmdText = "Select [Value] from ssinfo where [Name] = '" + Info + "' if @@ROWCOUNT=0 insert into ssinfo (name,value) values ('" + Info + "','1') Select [Value] from ssinfo where [Name] = '" + Info + "'";
                cmd = new SqlCommand(cmdText, conn);

                SqlDataReader rdr = cmd.ExecuteReader();
                // Only the first result set is read; when the row was missing it is empty,
                // ExistingInfo stays 0 and the inserted '1' is not seen here.
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        string ReturnOption = rdr.GetValue(0).ToString();
                        if (!string.IsNullOrEmpty(ReturnOption))
                        {
                            ExistingInfo = Convert.ToInt32(ReturnOption);
                        }
                    }
                }
                rdr.Close();

                // When a value is stored, Value is ORed into it, and a Value of 0 first clears bit
                // 1. For example, stored 3 with Value 0 gives 3 & ~1 = 2; stored 2 with Value 4
                // gives 6; stored 3 with Value 1 gives 3, so nothing is written.
                if (ExistingInfo > 0)
                {
                    int ValuePlusExisting = ExistingInfo;
                    if (Value == 0)
                    {
                        ValuePlusExisting = ValuePlusExisting & ~1;
                    }
                    Value = ValuePlusExisting | Value;
                }

                // With ExistingInfo 0, Value is written as given unless it is 0; in that case a
                // freshly inserted '1' stays in place.
                if (Value != ExistingInfo)
                {
                    cmdText = "update ssinfo set [Value]='" + Value + "' where [Name] = '" + Info + "'";
                    cmd.CommandText = cmdText;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (cmd != null) { cmd.Dispose(); }
                conn.Close();
            }
        }

        /// <summary>
        /// Builds an InboxList whose InboxOptions is the inbox option value from
        /// GetArchiveInboxOptions (-1 on failure) and whose Inboxes holds each ssInboxes row.
        /// </summary>
        public InboxList GetInboxes(string ConnectionString)
        {
            // Runs on its own connection, opened and closed before the inbox list below is
            // queried.
            Inbox InboxOptions = GetArchiveInboxOptions(ConnectionString, (int)EInboxArchive.Inbox);
            InboxList Inboxes = new InboxList();
            Inboxes.InboxOptions = InboxOptions.Id;
            Inboxes.Inboxes = new List<Inbox>();

            SqlConnection conn = null;
            SqlCommand cmd = null;
            try
            {
                conn = new SqlConnection();
                conn.ConnectionString = ConnectionString;
                conn.Open();
                string cmdText = "select [IID],[Name],[Path] from ssInboxes";
                cmd = new SqlCommand(cmdText, conn);

                SqlDataReader rdr = cmd.ExecuteReader();

                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        Inbox SubInbox = new Inbox();
                        SubInbox.Id = rdr.GetInt32(0);
                        SubInbox.Name = rdr.GetString(1);
                        // GetString fails on a null Path; any exception ends the loop and returns
                        // the inboxes read so far, since the catch lets control reach the return.
                        SubInbox.Path = rdr.GetString(2);
                        Inboxes.Inboxes.Add(SubInbox);
                    }
                }

                if (rdr != null && !rdr.IsClosed)
                {
                    rdr.Close();
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (cmd != null)
                {
                    cmd.Dispose();
                }
                if (conn != null && conn.State != ConnectionState.Closed)
                {
                    conn.Close();
                }
            }
            return Inboxes;
        }

        /// <summary>
        /// Counts docid values in ssfields using the instance's DbConnectionString, not a
        /// parameter, and returns the count as text or "ERROR: " followed by the exception message.
        /// </summary>
        public string DocumentCount()
        {
            string Count = string.Empty;
            SqlConnection conn = null;
            SqlCommand cmd = null;
            try
            {
                cmd = new SqlCommand();
                cmd.CommandText = "select count(docid) from ssfields";
                conn = new SqlConnection();
                conn.ConnectionString = DbConnectionString;
                cmd.Connection = conn;
                conn.Open();
                // count(docid) skips rows whose docid is null, so the result can be lower than the
                // table's row count.
                Count = ((int)cmd.ExecuteScalar()).ToString();
            }
            catch (Exception ex)
            {
                Count = "ERROR: " + ex.Message;
            }
            finally
            {
                if (conn != null && conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                if (cmd != null)
                {
                    cmd.Dispose();
                }
            }
            return Count;
        }

        /// <summary>
        /// Collects the Value of each sssystem row described as 'CaptureWorkflowPath', so several
        /// rows give several paths and none gives an empty list.
        /// </summary>
        public List<string> CaptureWorkflowPaths(string masterConnStr)
        {
            List<string> pathList = new List<string>();
            try
            {
                using (SqlConnection masterConn = new SqlConnection(masterConnStr))    //build the connection to the correct database
                {
                    string masterSQL = "SELECT [value] FROM sssystem WHERE [description] = 'CaptureWorkflowPath';";
                    using (SqlCommand masterGetCmd = new SqlCommand(masterSQL, masterConn))
                    {
                        masterConn.Open();
                        using (SqlDataReader masterRdr = masterGetCmd.ExecuteReader())
                        {
                            if (masterRdr.HasRows)
                            {
                                while (masterRdr.Read())
                                {
                                    pathList.Add(masterRdr.GetString(0));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return pathList;
        }

        /// <summary>
        /// Builds a connection string to the master catalogue of SqlServer. An Auth.Type of "SQL"
        /// in any letter case, such as "sql", selects a SQL login with Auth.User and Auth.Pass; any
        /// other value selects integrated Windows security.
        /// </summary>
        public string GetSQLMasterConnectionString(string SqlServer, AdminAuth Auth)
        {
            SqlConnectionStringBuilder connStrBuilder = new SqlConnectionStringBuilder();
            connStrBuilder.DataSource = SqlServer;
            connStrBuilder.InitialCatalog = "master";
            // Auth.Type must not be null, because ToUpper is called on it before the comparison.
            if (Auth.Type.ToUpper() == "SQL")
            {
                connStrBuilder.IntegratedSecurity = false;
                connStrBuilder.UserID = Auth.User;
                connStrBuilder.Password = Auth.Pass;
            }
            else
                connStrBuilder.IntegratedSecurity = true;

            return connStrBuilder.ConnectionString;
        }

        /// <summary>
        /// Closes only the shared oConn opened by OpenConnection; the connections the other methods
        /// open are closed inside those methods.
        /// </summary>
        public void CloseConnection()
        {
            oConn.Close();
        }
    }
}
