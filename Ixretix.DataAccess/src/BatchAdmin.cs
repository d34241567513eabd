/*
 * Reads and writes batch connection records, their user lists and their whitelist URLs in SQL
 * Server through ADO.NET, and each method opens its own connection from the inherited connection
 * string. A row in ssBatchSecurity points at one ssWhiteList row through WhiteListID, and reads
 * turn that id into a URL by calling GetWhiteURL. Users are read from ssBatchUsers by BatchID.
 * Creating a connection inserts its whitelist row first and stores the new IID in the connection
 * row. Updating or deleting a connection first looks up the linked whitelist id and then changes
 * or removes that row as well. DeleteBatchConnection leaves user rows in place; DeleteBatchUsers
 * removes them in a separate call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixretix.Objects;
using System.Data.SqlClient;

namespace Ixretix.DataAccess
{
    /// <summary>
    /// DbConnectionString is not declared here, so it comes from DataConnections; every method
    /// below builds a fresh SqlConnection from it.
    /// </summary>
    public class BatchAdmin : DataConnections
    {
        /// <summary>
        /// Only stores the string, so no database work happens until a method is called.
        /// </summary>
        public BatchAdmin(string ConnectionString)
        {
            DbConnectionString = ConnectionString;
        }
        /// <summary>
        /// If WithCred is false, Pass is never assigned. If WithSecurity is false, User and
        /// BatchUsers are never assigned. Each row costs one extra query for its URL and, with
        /// security, one more for its users, each on its own connection while this reader stays
        /// open. For example, 10 rows with WithSecurity on cost 1 + 10 + 10 = 21 queries.
        /// </summary>
        public List<BatchConnection> GetBatchConnections(bool WithCred = true, bool WithSecurity = true)
        {
            List<BatchConnection> Connections = new List<BatchConnection>();
            SqlConnection SQLConn = new SqlConnection(DbConnectionString);
            SqlCommand SQLComm = new SqlCommand();
            SQLComm.CommandText = "Select IID, Name, UserName, Password, WhiteListID, Type from ssBatchSecurity";
            SQLComm.Connection = SQLConn;
            SQLConn.Open();
            SqlDataReader reader = SQLComm.ExecuteReader();

            while (reader.Read())
            {
                BatchConnection Conn = new BatchConnection();
                Conn.Id = reader.GetInt32(0);
                // A direct string cast of GetValue throws InvalidCastException if the column holds
                // NULL, because GetValue returns DBNull then. The same holds for Pass and User
                // below.
                Conn.Name = (string)reader.GetValue(1);
                Conn.Type = reader.GetInt32(5);
                if (WithCred)
                {
                    Conn.Pass = (string)reader.GetValue(3);
                }
                // Resolved by a separate query; a WhiteListID with no matching ssWhiteList row
                // yields "" rather than an error.
                Conn.URL = GetWhiteURL(reader.GetInt32(4));
                if (WithSecurity)
                {
                    Conn.User = (string)reader.GetValue(2);
                    Conn.BatchUsers = GetBatchUsersByID(reader.GetInt32(0));
                }
                
                Connections.Add(Conn);
            }

            SQLConn.Close();
            return Connections;
        }
        /// <summary>
        /// If no row has this IID, the caller gets a new BatchConnection with its fields left at
        /// their defaults instead of null. If several rows match, the last one read wins.
        /// </summary>
        public BatchConnection GetBatchConnectionByID(int ID, bool WithCred = true, bool WithSecurity = true)
        {
            BatchConnection Conn = new BatchConnection();
            SqlConnection SQLConn = new SqlConnection(DbConnectionString);
            SqlCommand SQLComm = new SqlCommand();
            SQLComm.CommandText = "Select IID, Name, UserName, Password, WhiteListID, Type from ssBatchSecurity where IID = @batchID";
            SQLComm.Parameters.AddWithValue("@batchID", ID);
            SQLComm.Connection = SQLConn;
            SQLConn.Open();
            SqlDataReader reader = SQLComm.ExecuteReader();

            while (reader.Read())
            {
                Conn.Id = reader.GetInt32(0);
                Conn.Name = (string)reader.GetValue(1);
                Conn.Type = reader.GetInt32(5);
                if (WithCred)
                {
                    Conn.Pass = (string)reader.GetValue(3);
                }
                if (WithSecurity)
                {
                    Conn.User = (string)reader.GetValue(2);
                }
                Conn.URL = GetWhiteURL(reader.GetInt32(4));
            }

            SQLConn.Close();
            // Users are fetched after the first connection is closed, and they are looked up by
            // the ID argument, so a missing connection row can still return users that carry that
            // BatchID.
            if (WithSecurity)
            {
                Conn.BatchUsers = GetBatchUsersByID(ID);
            }
            return Conn;
        }

        /// <summary>
        /// Returns an empty list, never null, when the connection has no users.
        /// </summary>
        public List<BatchUser> GetBatchUsersByID(int ID)
        {
            List<BatchUser> BatchUsers = new List<BatchUser>();
            SqlConnection SQLConn = new SqlConnection(DbConnectionString);
            SqlCommand SQLComm = new SqlCommand();
            SQLComm.CommandText = "Select Name, Type, SecurityLevel from ssBatchUsers where BatchID = @batchID";
            SQLComm.Parameters.AddWithValue("@batchID", ID);
            SQLComm.Connection = SQLConn;
            SQLConn.Open();
            SqlDataReader reader = SQLComm.ExecuteReader();

            while (reader.Read())
            {
                BatchUser User = new BatchUser();
                User.User = (string)reader.GetValue(0);
                User.Type = reader.GetInt32(1);
                User.SecurityLevel = reader.GetInt32(2);
                BatchUsers.Add(User);
            }

            SQLConn.Close();
            return BatchUsers;
        }

        public string GetWhiteURL(int ID)
        {
            string URL = "";
            SqlConnection SQLConn = new SqlConnection(DbConnectionString);
            SqlCommand SQLComm = new SqlCommand();
            SQLComm.CommandText = "Select URL from ssWhiteList where IID = @ID";
            SQLComm.Parameters.AddWithValue("@ID", ID);
            SQLComm.Connection = SQLConn;
            SQLConn.Open();
            // ExecuteScalar returns null when no row matches, and Convert.ToString turns both null
            // and DBNull into "", so a missing id gives an empty URL.
            URL = Convert.ToString(SQLComm.ExecuteScalar());
            SQLConn.Close();
            return URL;
        }

        /// <summary>
        /// If several whitelist rows share the URL, ExecuteScalar takes the IID from the first row
        /// returned.
        /// </summary>
        public int GetWhiteID(string URL)
        {
            int WhiteID;

            SqlConnection SQLConn = new SqlConnection(DbConnectionString);
            SqlCommand SQLComm = new SqlCommand();
            SQLComm.CommandText = "Select IID from ssWhiteList where URL = @Url";
            SQLComm.Parameters.AddWithValue("@Url", URL);
            SQLComm.Connection = SQLConn;
            SQLConn.Open();
            // Convert.ToInt32(null) is 0, so an unknown URL returns 0 rather than throwing.
            WhiteID = Convert.ToInt32(SQLComm.ExecuteScalar());
            SQLConn.Close();
            return WhiteID;
        }

        /// <summary>
        /// Returns 0 when no ssBatchSecurity row has this IID, for the same Convert.ToInt32(null)
        /// reason.
        /// </summary>
        public int GetWhiteIDbyConnectionID(int ID)
        {
            int WhiteID;
            SqlConnection SQLConn = new SqlConnection(DbConnectionString);
            SqlCommand SQLComm = new SqlCommand();
            SQLComm.CommandText = "Select WhiteListID from ssBatchSecurity WHERE ssBatchSecurity.IID = @ID";
            SQLComm.Parameters.AddWithValue("@ID", ID);
            SQLComm.Connection = SQLConn;
            SQLConn.Open();
            WhiteID = Convert.ToInt32(SQLComm.ExecuteScalar());
            SQLConn.Close();
            return WhiteID;
        }
        /// <summary>
        /// No ORDER BY is given, so the order of the URLs is whatever the server returns.
        /// </summary>
        public List<string> GetWhiteList()
        {
            List<string> WhiteList = new List<string>();
            SqlConnection SQLConn = new SqlConnection(DbConnectionString);
            SqlCommand SQLComm = new SqlCommand();
            SQLComm.CommandText = "Select URL from ssWhiteList";
            SQLComm.Connection = SQLConn;
            SQLConn.Open();
            SqlDataReader reader = SQLComm.ExecuteReader();
            while (reader.Read())
            {
                WhiteList.Add((string)reader.GetValue(0));
            }

            SQLConn.Close();
            return WhiteList;
        }

        /// <summary>
        /// The rows-affected count is not read, so an unknown ID changes nothing and raises no
        /// error.
        /// </summary>
        public void UpdateWhiteURL(int ID, string Url){
            string data = "update ssWhiteList set URL = @URL where IID = @ID";
             using(SqlConnection sqlConn = new SqlConnection(DbConnectionString))
            using(SqlCommand cmd = new SqlCommand(data, sqlConn))
            {
                cmd.Parameters.AddWithValue("@URL", Url);
                cmd.Parameters.AddWithValue("@ID", ID);

                sqlConn.Open();
                cmd.ExecuteScalar();
            }
        }
        /// <summary>
        /// Name, UserName, Password and Type are overwritten, but WhiteListID is not. The URL is
        /// changed afterwards in the linked whitelist row. The two changes run as separate
        /// statements on separate connections.
        /// </summary>
        public void UpdateBatchConnection(BatchConnection UpdatedConn)
        {
                   string data = "update ssBatchSecurity set Name = @Name, UserName = @User, Password = @Pass, Type = @Type where IID = @BatchID";

            using(SqlConnection sqlConn = new SqlConnection(DbConnectionString))
            using(SqlCommand cmd = new SqlCommand(data, sqlConn))
            {
                cmd.Parameters.AddWithValue("@Name", UpdatedConn.Name);
                cmd.Parameters.AddWithValue("@User", UpdatedConn.User);
                cmd.Parameters.AddWithValue("@Pass", UpdatedConn.Pass);
                cmd.Parameters.AddWithValue("@BatchID", UpdatedConn.Id);
                cmd.Parameters.AddWithValue("@Type", UpdatedConn.Type);

                sqlConn.Open();
                cmd.ExecuteScalar();
            }
            // The linked whitelist id is read from the row just updated. If the connection id is
            // unknown the lookup gives 0, and the URL update then targets IID 0.
            UpdateWhiteURL(GetWhiteIDbyConnectionID(UpdatedConn.Id), UpdatedConn.URL);
        }
        /// <summary>
        /// Removes every user row for the connection at once; one at a time is not possible here.
        /// </summary>
        public void DeleteBatchUsers(int ConnectionID)
        {
            string data = "DELETE from ssBatchUsers where BatchID = @BatchID";

            using (SqlConnection sqlConn = new SqlConnection(DbConnectionString))
            using (SqlCommand cmd = new SqlCommand(data, sqlConn))
            {
              
                cmd.Parameters.AddWithValue("@BatchID", ConnectionID);

                sqlConn.Open();
                cmd.ExecuteScalar();
            }
        }
        public void DeleteBatchConnection(int ConnectionID){
            // The whitelist id must be read before the delete, because once the ssBatchSecurity
            // row is gone the link to its whitelist row can no longer be found.
            int WhiteID = GetWhiteIDbyConnectionID(ConnectionID);
            string data = "DELETE from ssBatchSecurity where IID = @BatchID";

            using(SqlConnection sqlConn = new SqlConnection(DbConnectionString))
            using(SqlCommand cmd = new SqlCommand(data, sqlConn))
            {
              
                cmd.Parameters.AddWithValue("@BatchID", ConnectionID);

                sqlConn.Open();
                cmd.ExecuteScalar();
            }
            // The whitelist row is removed after its owning connection row.
            DeleteWhiteList(WhiteID);
        }
        public void DeleteWhiteList(int ID)
        {
            string data = "DELETE from ssWhiteList where IID = @ID";

            using (SqlConnection sqlConn = new SqlConnection(DbConnectionString))
            using (SqlCommand cmd = new SqlCommand(data, sqlConn))
            {

                cmd.Parameters.AddWithValue("@ID", ID);

                sqlConn.Open();
                cmd.ExecuteScalar();
            }
        }
        public int CreateWhiteURL (string NeoWhite)
        {
            // OUTPUT INSERTED.IID returns the new identity in the same statement. The int cast
            // below needs IID to be an int column.
            string data = "INSERT INTO ssWhiteList (URL) OUTPUT INSERTED.IID Values (@Url)";
            int newWhiteID;

            using (SqlConnection sqlConn = new SqlConnection(DbConnectionString))
            using (SqlCommand cmd = new SqlCommand(data, sqlConn))
            {
                cmd.Parameters.AddWithValue("@Url", NeoWhite);


                sqlConn.Open();
                newWhiteID =(int)cmd.ExecuteScalar();
            }
            return newWhiteID;
        }
        /// <summary>
        /// Returns the new ssBatchSecurity IID. NewConn.Id is not read or set.
        /// </summary>
        public int CreateBatchConnection(BatchConnection NewConn)
        {
            int newBatchID;
            string data = "INSERT INTO ssBatchSecurity (Name, UserName, Password, WhiteListID, Type) OUTPUT INSERTED.IID Values (@Name, @User, @Pass, @whiteID, @Type)";

            using (SqlConnection sqlConn = new SqlConnection(DbConnectionString))
            using (SqlCommand cmd = new SqlCommand(data, sqlConn))
            {
                cmd.Parameters.AddWithValue("@Name", NewConn.Name);
                cmd.Parameters.AddWithValue("@User", NewConn.User);
                cmd.Parameters.AddWithValue("@Pass", NewConn.Pass);
                // CreateWhiteURL runs here, on its own connection, before the batch insert, so
                // every new connection gets a fresh whitelist row even if the URL already exists.
                // If the insert below fails, that whitelist row remains.
                cmd.Parameters.AddWithValue("@whiteID", CreateWhiteURL(NewConn.URL));
                cmd.Parameters.AddWithValue("@Type", NewConn.Type);

                sqlConn.Open();
                newBatchID = (int)cmd.ExecuteScalar();
            }
            return newBatchID;
        }
        /// <summary>
        /// Inserts one user row and returns nothing. BatchID should match an existing connection
        /// IID for GetBatchUsersByID to find the user later.
        /// </summary>
        public void CreateBatchUser(BatchUser NewUser, int BatchID)
        {
            string data = "INSERT INTO ssBatchUsers (BatchID, Name, SecurityLevel, Type) Values (@ID, @Name, @SecurityLevel, @Type)";

            using (SqlConnection sqlConn = new SqlConnection(DbConnectionString))
            using (SqlCommand cmd = new SqlCommand(data, sqlConn))
            {
                cmd.Parameters.AddWithValue("@ID", BatchID);
                cmd.Parameters.AddWithValue("@Name", NewUser.User);
                cmd.Parameters.AddWithValue("@SecurityLevel", NewUser.SecurityLevel);
                cmd.Parameters.AddWithValue("@Type", NewUser.Type);
                sqlConn.Open();
                cmd.ExecuteScalar();
            }
        }
    }
}
