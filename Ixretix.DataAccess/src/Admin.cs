using System.Collections.Generic;
using System.Data.SqlClient;

namespace Ixretix.DataAccess
{
    /// <summary>
    /// Installation settings of the system database (ssSystem) and the security rows of a content
    /// database (ssSecurity).
    /// </summary>
    public class Admin : DataConnections
    {
        /// <summary>
        /// The web registration path (ssSystem "WebRegPath"), or null when it is not set.
        /// </summary>
        public string GetWebRegPath()
        {
            return GetSystemValue(DbConnectionString, "WebRegPath");
        }

        /// <summary>
        /// The web services path (ssSystem "WebServicesPath"), or null when it is not set.
        /// </summary>
        public string GetWebServicesPath()
        {
            return GetSystemValue(DbConnectionString, "WebServicesPath");
        }

        /// <summary>
        /// The REST service path (ssSystem "RestPath"), or null when it is not set.
        /// </summary>
        public string GetRestPath()
        {
            return GetSystemValue(DbConnectionString, "RestPath");
        }

        /// <summary>
        /// The document API path (ssSystem "WebAPIPath"), or null when it is not set.
        /// </summary>
        public string GetWebAPIPath()
        {
            return GetSystemValue(DbConnectionString, "WebAPIPath");
        }

        /// <summary>
        /// Adds one ssSecurity row per item (FolderID = ArchiveId, SecurityLevel = Permissions) on the
        /// open connection.
        /// </summary>
        public void FolderSecurityInsert(List<Ixretix.Objects.Security> securityList)
        {
            foreach (Ixretix.Objects.Security security in securityList)
            {
                using (SqlCommand cmd = new SqlCommand("Insert Into ssSecurity ([FolderID],[User],[SecurityLevel],[Type]) Values (@Folder, @User, @SecurityLevel, @Type)", oConn))
                {
                    cmd.Parameters.AddWithValue("@Folder", security.ArchiveId);
                    cmd.Parameters.AddWithValue("@User", security.User);
                    cmd.Parameters.AddWithValue("@SecurityLevel", security.Permissions);
                    cmd.Parameters.AddWithValue("@Type", security.Type);
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
