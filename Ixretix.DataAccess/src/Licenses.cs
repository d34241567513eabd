using System.Data.SqlClient;

namespace Ixretix.DataAccess
{
    /// <summary>
    /// The licence types of users, kept per database in the system database (ssUserLicenses).
    /// </summary>
    public class Licenses : DataConnections
    {
        /// <summary>
        /// The licence type of a user of a database, or 0 when the user has none. Opens its own
        /// connection.
        /// </summary>
        public int GetUserLicenseType(string databaseName, string userName)
        {
            using (SqlConnection conn = new SqlConnection(DbConnectionString))
            using (SqlCommand cmd = new SqlCommand("SELECT [LicenseType] FROM ssUserLicenses WHERE [DatabaseName] = @Database AND [UserName] = @User", conn))
            {
                cmd.Parameters.AddWithValue("@Database", databaseName);
                cmd.Parameters.AddWithValue("@User", userName);
                conn.Open();
                object type = cmd.ExecuteScalar();
                return type == null ? 0 : (int)type;
            }
        }
    }
}
