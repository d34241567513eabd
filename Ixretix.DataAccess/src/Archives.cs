/*
 * Reads and writes archive records in ssArchives and related tables through oConn, a connection
 * inherited from DataConnections that the caller must already have opened. Most methods check that
 * the connection is open first and return a sentinel when it is not: null, -1, 0 or an empty
 * Archive. Failure handling varies by method. Some catch everything and return the same sentinel,
 * FullTextPath returns an "ERROR: " string, and the reader-based methods let SQL exceptions reach
 * the caller. Lookups either return a single scalar or fill Archive objects by column position.
 * CreateNewArchive also builds an index on the per-archive table that the stored procedure
 * assigns. The two notification methods hand back an open SqlDataReader that the caller has to
 * close.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Ixretix.Objects;

namespace Ixretix.DataAccess
{
    /// <summary>
    /// This is the data access layer for Archive methods
    /// </summary>
    public class Archives : DataConnections
    {
        /// <summary>
        /// Options() casts whatever integer is stored straight to this enum, so a stored 3 becomes
        /// (ArchiveOptions)3 even though only the value 1 is named here.
        /// </summary>
        public enum ArchiveOptions
        { 
            ShowSecuredArchives = 1,
        }


        /// <summary>
        /// Gets the current base path for the archives.
        /// it queries a default in ssDefaults.
        /// </summary>
        /// <returns>Returns a string of the Archive root folder</returns>
        public string ArchiveBasePath()
        {
            // A closed connection returns null without querying, the same result as a missing row
            // or a failed query.
            if (oConn.State == System.Data.ConnectionState.Open)
            {
                try
                {
                    SqlCommand oCmd = new System.Data.SqlClient.SqlCommand();
                    // ExecuteScalar gives the first column of the first row. With no row it gives
                    // null, which casts to a null string. A database NULL is DBNull, which fails
                    // the string cast and lands in the catch.
                    oCmd.CommandText = "Select [Value] from ssDefaults where IID=1";
                    oCmd.Connection = oConn;
                    string BasePath = (string)oCmd.ExecuteScalar();
                    oCmd.Dispose();
                    return BasePath;

                }
                catch
                {
                   // Every query or cast failure comes back as null, so callers cannot tell an
                   // error from a missing default.
                   return null;
                }
            }
            else return null;
        }

        /// <summary>
        /// Returns the path for the specified archive id
        /// </summary>
        /// <param name="ArchiveId">Search archive id</param>
        /// <returns>Returns a string of the archive path</returns>
        public string ArchivePath(int ArchiveId)
        {
            if (oConn.State == System.Data.ConnectionState.Open)
            {
                try
                {
                    SqlCommand oCmd = new System.Data.SqlClient.SqlCommand();
                    // The integer id is appended as text. An id with no matching row yields null.
                    oCmd.CommandText = "Select [BasePath] from ssArchives where IID="+ArchiveId;
                    oCmd.Connection = oConn;
                    string BasePath = (string)oCmd.ExecuteScalar();
                    oCmd.Dispose();
                    return BasePath;

                }
                catch
                {
                    return null;
                }
            }
            else return null;
        }
        /// <summary>
        /// Gets the current archive id that is set to version archive.
        /// It queries a bit set on the property field in the SQL server table
        /// </summary>
        /// <returns>Returns an integer with the archive id</returns>
        public int GetVersionArchiveID()
        {
            if (oConn.State == System.Data.ConnectionState.Open)
            {
                try
                {
                    SqlCommand oCmd = new System.Data.SqlClient.SqlCommand();
                    // The bitwise test keeps archives whose Properties has the 16 bit set. For
                    // example, 18 (16|2) matches and 2 does not. If several rows match,
                    // ExecuteScalar returns whichever row comes first, and the query has no ORDER
                    // BY. If none match, the null result fails the int cast and the catch returns
                    // -1.
                    oCmd.CommandText = "Select [IID] from ssArchives where (Properties & 16) = 16";
                    oCmd.Connection = oConn;
                    int IID = (int)oCmd.ExecuteScalar();
                    oCmd.Dispose();
                    return IID;

                }
                catch
                {
                    // -1 covers three cases: no version archive, a query error, or a closed
                    // connection (below).
                    return -1;
                }
            }
            else return -1;
        }
        /// <summary>
        /// Gets archives and child archives from parent ID specified
        /// </summary>
        /// <param name="ParentId">Parent archive id</param>
        /// <returns>List of Archives</returns>
        public List<Archive> ArchiveList(int ParentId)
        {
            // There is no try block here, so reader or cast exceptions propagate to the caller.
            if (oConn.State == System.Data.ConnectionState.Open)
            {
                 
                List<Archive> _Archives = new List<Archive>();
                SqlCommand oCmd = new System.Data.SqlClient.SqlCommand();
                // Columns are read by position below. ParentId carries the alias Name but is still
                // read at ordinal 2, and Properties appears at both ordinals 5 and 8. Children
                // counts only direct children of each row.
                oCmd.CommandText = "Select A.IID, A.Name, A.ParentId Name, A.WFEnabled, (select count(*) from ssarchives where ParentID=A.IID) Children, A.Properties, A.BasePath, A.FullTextPath, A.Properties from ssArchives A where A.ParentId=@Parent order by A.IID";
                oCmd.Parameters.Add(new SqlParameter("@Parent",ParentId));
                oCmd.Connection = oConn;
                
                SqlDataReader oReader = oCmd.ExecuteReader();
                while (oReader.Read())
                {
                    Archive _Archive = new Archive();
                    _Archive.Id = oReader.GetInt32(0);
                    _Archive.Name = oReader.GetString(1);
                    _Archive.Parent = oReader.GetInt32(2);
                    // Properties is built as flags ORed onto the value a new Archive starts with:
                    // 0x1 when WFEnabled is true and 0x2 when the archive has children. For
                    // example, WFEnabled true with 3 children adds 0x1|0x2 = 3.
                    if (oReader.GetBoolean(3) == true)  { _Archive.Properties = _Archive.Properties | 0x1; }
                    if (oReader.GetInt32(4) > 0) { _Archive.Properties = _Archive.Properties | 0x2; }
                    // The raw database Properties value goes into DBProperties, so it is not mixed
                    // with the computed flags above.
                    _Archive.DBProperties = oReader.GetInt32(5);

                    // These columns may be NULL. GetString or GetInt32 on a NULL throws, so each
                    // is checked first and the field keeps its default when NULL.
                    if (oReader.IsDBNull(6) == false) _Archive.BasePath = oReader.GetString(6);
                    if (oReader.IsDBNull(7) == false) _Archive.FullTextPath = oReader.GetString(7);
                    if (oReader.IsDBNull(8) == false) _Archive.ArchiveProperties = oReader.GetInt32(8);


                    _Archives.Add(_Archive);
                }
                oReader.Close();
                oCmd.Dispose();
                // An empty result gives null, not an empty list, so callers must null-check. This
                // includes ArchiveList() when there are no top-level archives.
                if (_Archives.Count == 0) return null;
                else return _Archives;
            }
            else return null;
        }

        /// <summary>
        /// Matches FullTextPath exactly. If no row matches, a new Archive with default fields is
        /// returned rather than null. If several rows match, the last row read wins. Properties
        /// here is the raw column value, not the flags that ArchiveList computes. Null is returned
        /// only when the connection is closed.
        /// </summary>
        public Archive GetArchiveFromFullTextPath(string FullTextPath)
        {
            if (oConn.State == System.Data.ConnectionState.Open)
            {

                Archive _Archive = new Archive();
                SqlCommand oCmd = new System.Data.SqlClient.SqlCommand();
                oCmd.CommandText = "Select IID, Name, Properties from ssArchives where FullTextPath = @contentSearchPath";
                oCmd.Parameters.Add(new SqlParameter("@contentSearchPath", FullTextPath));
                oCmd.Connection = oConn;

                SqlDataReader oReader = oCmd.ExecuteReader();
                while (oReader.Read())
                {
                    _Archive.Id = oReader.GetInt32(0);
                    _Archive.Name = oReader.GetString(1);
                    _Archive.Properties = oReader.GetInt32(2);
                }
                oReader.Close();
                oCmd.Dispose();

                return _Archive;
            }
            else return null;
        }

        /// <summary>
        /// Returns all archives including children
        /// </summary>
        /// <returns>List of Archives</returns>
        public List<Archive> ArchiveList()
        {
            // ParentId 0 is treated as the top level. Only rows whose ParentId is 0 come back;
            // deeper levels are not fetched, but each item's 0x2 flag shows whether it has
            // children.
            return ArchiveList(0);
        }
        /// <summary>
        /// Retrieves the archive options from the database
        /// </summary>
        /// <returns>Returns the archive options</returns>
        public ArchiveOptions Options()
        {
            if (oConn.State == System.Data.ConnectionState.Open)
            {
                try
                {
                    SqlCommand oCmd = new System.Data.SqlClient.SqlCommand();
                    // The options are stored as text in ssinfo and parsed below.
                    oCmd.CommandText = "Select [Value] from ssinfo where [Name] = 'archiveoptions'";
                    oCmd.Connection = oConn;
                    string _value = (string)oCmd.ExecuteScalar();
                    int options = 0;
                    oCmd.Dispose();
                    // TryParse leaves options at 0 when the value is null or not numeric. For
                    // example, "1" gives ShowSecuredArchives and "abc" gives 0.
                    int.TryParse(_value, out options);                        

                    return (ArchiveOptions)options;
                }
                catch
                {
                    // 0 means no options are set. It is also the result on failure or a closed
                    // connection.
                    return (ArchiveOptions)0;
                }
            }
            else return (ArchiveOptions)0;
        }
        /// <summary>
        /// Gets the full text path for an archive
        /// </summary>
        /// <param name="ArchiveId">Archive id</param>
        /// <returns>Returns an empty string if no path defined, if a path is defined the FullText path is returned</returns>
        public string FullTextPath(int ArchiveId)
        {
            // This method does not check the connection state. A closed connection throws inside
            // the try and becomes the error string.
            string path = string.Empty;
            SqlCommand oCmd = new SqlCommand();
            try
            {

                oCmd.CommandText = "Select [FullTextPath] from ssArchives where [IID] = " + ArchiveId;
                oCmd.Connection = oConn;

                // No matching row gives null, not string.Empty. A NULL column fails the cast and
                // produces the error text.
                path = (string)oCmd.ExecuteScalar();
            }
            catch (Exception ex)
            {
                // Errors are returned as text starting with "ERROR: ", so callers must test that
                // prefix to tell an error from a real path.
                path = "ERROR: " + ex.Message;
            }
            finally
            {
                oCmd.Dispose();
            }
            return path;
        }
        /// <summary>
        /// Returns the properties of the archive specified
        /// </summary>
        /// <param name="ArchiveId">Archive id to check</param>
        /// <returns>Returns an integer of archive properties</returns>
        public int ArchiveProperty(int ArchiveId)
        {
            int Property;
            SqlCommand oCmd = new SqlCommand();
            try
            {

                oCmd.CommandText = "Select [Properties] from ssArchives where [IID] = " + ArchiveId;
                oCmd.Connection = oConn;

                // Convert.ToInt32 turns a null result (no row) into 0. A NULL column arrives as
                // DBNull, cannot be converted, and ends in the catch as -1.
                Property = Convert.ToInt32 (oCmd.ExecuteScalar ());
            }
            catch (Exception )
            {
                // -1 covers every failure, including a closed connection.
                Property = -1;
            }
            finally
            {
                oCmd.Dispose();
            }
            return Property;
        }

              
        /// <summary>
        /// Get the information about a specific archive
        /// </summary>
        /// <param name="ArchiveId">Id for archive to retrieve</param>
        /// <param name="UserName">The username to run the query against</param>
        /// <returns>Returns an Archives object containing the archive information</returns>
        public Archive GetArchive(int ArchiveId, string UserName)
        {
            // The empty Archive is returned both when the connection is closed and when no row
            // matches.
            Archive _Archive = new Archive();
            if (oConn.State == System.Data.ConnectionState.Open)
            {

                
                SqlCommand oCmd = new System.Data.SqlClient.SqlCommand();
                // The join keeps the archive only if the user has a Type 0 row in ssSecurity for
                // it. If there is no such row, the default Archive comes back. Permissions is
                // taken from that row's SecurityLevel.
                oCmd.CommandText = "Select A.IID, A.Name, A.ParentId, S.SecurityLevel, A.Properties from ssArchives A join ssSecurity S on S.FolderID = A.IID where (S.[User] = @User and S.[Type] = 0) and A.IID = @ArchiveId";
                oCmd.Parameters.Add(new SqlParameter("@User", UserName));
                oCmd.Parameters.Add(new SqlParameter("@ArchiveId", ArchiveId));
                oCmd.Connection = oConn;

                SqlDataReader oReader = oCmd.ExecuteReader();
                

                // If the user has several matching security rows, the values from the last row
                // read remain.
                while (oReader.Read())
                {
                    _Archive.Id = oReader.GetInt32(0);
                    _Archive.Name = oReader.GetString(1);
                    _Archive.Parent = oReader.GetInt32(2);
                    _Archive.Permissions = oReader.GetInt32(3);
                    _Archive.Properties = oReader.GetInt32(4);
                }
                oReader.Close();
                oCmd.Dispose();
                return _Archive;
            }
            else return _Archive;
        }
        /// <summary>
        /// Get basic information about a specific archive
        /// </summary>
        /// <param name="ArchiveId">Id of the archive to retrieve</param>
        /// <returns>Returns composed Archives information</returns>
        public Archive GetArchiveInfo(int ArchiveId)
        {
            // Unlike GetArchive, there is no security join, so the archive is returned whatever
            // the user's rights.
            Archive _Archive = new Archive();
            if (oConn.State == System.Data.ConnectionState.Open)
            {


                SqlCommand oCmd = new System.Data.SqlClient.SqlCommand();
                oCmd.CommandText = "Select IID, Name, ParentId, Properties, FullTextPath from ssArchives where IID = @ArchiveId";
                oCmd.Parameters.Add(new SqlParameter("@ArchiveId", ArchiveId));
                oCmd.Connection = oConn;

                SqlDataReader oReader = oCmd.ExecuteReader();


                while (oReader.Read())
                {
                    _Archive.Id = oReader.GetInt32(0);
                    _Archive.Name = oReader.GetString(1);
                    _Archive.Parent = oReader.GetInt32(2);
                    _Archive.Properties = oReader.GetInt32(3);
                    // FullTextPath may be NULL and is only read when present. Properties is the
                    // raw column value.
                    if (oReader.IsDBNull(4) == false) _Archive.FullTextPath = oReader.GetString(4);
                }
                oReader.Close();
                oCmd.Dispose();
                return _Archive;
            }
            else return _Archive;
        }
        /// <summary>
        /// Creates a new archive
        /// </summary>
        /// <param name="newArchive">An Archive object populated with the required data for the new archive</param>
        /// <returns>ID of new archive</returns>
        public int CreateNewArchive(Archive newArchive)
        {
            // -1 is returned when the connection is closed. Errors from the procedure or the index
            // step propagate.
            int newID = -1;
            if (oConn.State == System.Data.ConnectionState.Open)
            {

                SqlCommand oCmd = new System.Data.SqlClient.SqlCommand ();
                oCmd.CommandText = "ssArchives_AddArchive";
                oCmd.CommandType = System.Data.CommandType.StoredProcedure;
                oCmd.Connection = oConn;

                //Add parameters to command      
                oCmd.Parameters.Add("@FolderName", System.Data.SqlDbType.VarChar).Value = newArchive.Name.Replace("'", "''");
                // Apostrophes are doubled even though these are parameters, so the procedure
                // receives the doubled form: O'Brien arrives as O''Brien. A null Name or BasePath
                // throws here.
                oCmd.Parameters.Add("@BasePath", System.Data.SqlDbType.VarChar).Value = newArchive.BasePath.Replace("'", "''");
                oCmd.Parameters.Add("@ParentID", System.Data.SqlDbType.VarChar).Value = newArchive.Parent;
                oCmd.Parameters.Add("@FullTextPath", System.Data.SqlDbType.VarChar).Value = newArchive.FullTextPath;
                oCmd.Parameters.AddWithValue("@Options", newArchive.Properties);
                // The procedure writes the new archive id into this output parameter. The initial
                // 0 is overwritten.
                SqlParameter oParameter = oCmd.Parameters.Add("@FolderID", System.Data.SqlDbType.Int, 8);
                oParameter.Value = 0;
                oParameter.Direction = System.Data.ParameterDirection.Output;

                oCmd.ExecuteNonQuery();

                // The output value can only be read after ExecuteNonQuery. The cast assumes the
                // procedure assigned an int.
                newID = (int)oCmd.Parameters["@FolderID"].Value;

                // Builds a unique index on DocID of the per-archive table named after the new id.
                // For example, id 7 gives table ssArchive7 and index IX_ssArchive7_DocID. The IF
                // NOT EXISTS guard makes a repeat a no-op, and the statement fails if that table
                // does not exist.
                oCmd.CommandText = "IF Not EXISTS (SELECT * FROM sys.indexes WHERE object_id = OBJECT_ID(N'[dbo].[ssArchive" + newID + "]') AND name = N'IX_ssArchive" + newID + "_DocID') CREATE UNIQUE NONCLUSTERED INDEX [IX_ssArchive"+ newID + "_DocID] on [dbo].[ssArchive"+ newID + "]([DocID] ASC)WITH (PAD_INDEX  = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, IGNORE_DUP_KEY = OFF, ONLINE = OFF) ON [PRIMARY]";
                // The same command object is reused, so CommandType must switch back to Text.
                // Otherwise the SQL would be treated as a procedure name.
                oCmd.CommandType = System.Data.CommandType.Text;
                oCmd.ExecuteNonQuery();


                oCmd.Dispose();
                return newID;
            }
            else return newID;
        }

        /// <summary>
        /// Updates the passed Archive
        /// </summary>
        /// <param name="ArchiveInfo">Archive object that will be updated</param>
        /// <returns>Archive object with new/updated data</returns>
        public Archive UpdateArchiveData(Archive ArchiveInfo)
        {
            // Only Name and FullTextPath are written, and other Archive fields are ignored. The
            // object passed in is returned unchanged, even when the connection is closed or no row
            // matched the id.
            if (oConn.State == System.Data.ConnectionState.Open)
            {

                SqlCommand oCmd = new System.Data.SqlClient.SqlCommand();

                oCmd.CommandType = System.Data.CommandType.Text;
                oCmd.CommandText = "update ssArchives set Name = @FolderName, fulltextpath = @TextPath where IID = @FolderID";
                oCmd.Parameters.AddWithValue("@FolderName", ArchiveInfo.Name);
                oCmd.Parameters.AddWithValue("@TextPath", ArchiveInfo.FullTextPath);
                oCmd.Parameters.AddWithValue("@FolderID", ArchiveInfo.Id);
           
                oCmd.Connection = oConn;

                oCmd.ExecuteNonQuery();

                oCmd.Dispose();
                

            }
            return ArchiveInfo;
        }

        /// <summary>
        /// Inserts one link row. The return value is the fieldId that was passed in, not a database
        /// id, and it is returned even when the connection is closed and nothing was inserted.
        /// </summary>
        public int AddFieldToArchive(int archiveId, int fieldId){

          if (oConn.State == System.Data.ConnectionState.Open)
          {              
              SqlCommand oCmd = new System.Data.SqlClient.SqlCommand();

              oCmd.CommandText = "Insert ssArchiveFields ([ArchiveID], [FieldID]) values (" + archiveId + "," + fieldId + ")";
              oCmd.CommandType = System.Data.CommandType.Text;
              oCmd.Connection = oConn;

              oCmd.ExecuteNonQuery();

              oCmd.Dispose();
              

          }
          return fieldId;
        }

        /// <summary>
        /// Removes every field link for the archive. An archive with no links affects zero rows
        /// without error.
        /// </summary>
        public void DeleteFieldsFromArchive(int archiveId){

          if (oConn.State == System.Data.ConnectionState.Open)
          {
              
              SqlCommand oCmd = new System.Data.SqlClient.SqlCommand();

              oCmd.CommandText = "Delete ssArchiveFields where [ArchiveID]= @archiveID";
              oCmd.Parameters.AddWithValue("@archiveID", archiveId);
              oCmd.CommandType = System.Data.CommandType.Text;
              oCmd.Connection = oConn;

              oCmd.ExecuteNonQuery();

              oCmd.Dispose();
              

          }
           
        }

        /// <summary>
        /// Deletes an archive at the specified id
        /// </summary>
        /// <param name="archiveId">Archive to be deleted</param>
        public void DeleteArchive(int archiveId)
        {
            // All deletion work happens in the stored procedure. A closed connection does nothing
            // and raises no error.
            if (oConn.State == System.Data.ConnectionState.Open)
            {
                


                SqlCommand oCmd = new System.Data.SqlClient.SqlCommand();

                oCmd.CommandText = "ssArchives_Delete";
                oCmd.CommandType = System.Data.CommandType.StoredProcedure;
                oCmd.Connection = oConn;

                oCmd.Parameters.AddWithValue("@FolderID", archiveId);
                oCmd.ExecuteNonQuery();

                oCmd.Dispose();
                
            }
        }
        /// <summary>
        /// Retrieve archive notification data
        /// </summary>
        /// <param name="archiveId">The archive ID to query</param>
        /// <returns></returns>
        public SqlDataReader GetArciveNotificationData(int archiveId, Fields IndexFields)
        {
            // No connection-state check is made; a closed connection throws inside the try and the
            // method returns null.
            SqlCommand oCmd = new System.Data.SqlClient.SqlCommand();
            oCmd.CommandText = "select NotifyFrom, NotifyTo, NotifySubject, NotifyMessageType, NotifyMessagePath from ssArchives where IID = @ArchiveID";
            oCmd.Parameters.AddWithValue("@ArchiveId", archiveId);
            oCmd.Connection = oConn;
            

            try
            {
                // The reader is returned open and the caller must close it. While it is open, the
                // shared oConn cannot run other commands unless multiple active result sets are
                // enabled.
                return oCmd.ExecuteReader();
            }
            catch
            {
                // Null is returned for any failure, including a closed connection.
                return null;
            }
            finally { oCmd.Dispose(); }
        }
        /// <summary>
        /// Retrieve standard server notification settings
        /// </summary>
        /// <returns></returns>
        public SqlDataReader GetNotificationSettings()
        {
            SqlCommand oCmd = new System.Data.SqlClient.SqlCommand();
            // All rows of ssNotification are returned on an open reader under the same rules as
            // GetArciveNotificationData.
            oCmd.CommandText = "Select Host, Port, [User], Password from ssNotification";
            oCmd.Connection = oConn;
            try
            {
                return oCmd.ExecuteReader();
            }
            catch
            {
                return null;
            }
            finally { oCmd.Dispose(); }
        }
    }
}
