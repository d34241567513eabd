/*
 * Reads and writes per-user security rows for folders, searches and inboxes in a document
 * database, and manages login accounts in a separate membership database. Every method is static,
 * opens its own SqlConnection from the connection string it is given, and disposes it before
 * returning, so no state is kept between calls. Most failures are caught and reported as a return
 * value (-1, 0 or null, depending on the method) rather than thrown; createRolesUser is the one
 * method that rethrows. In ssSecurity, rows with Type below 2 and rows with Type 2 or above are
 * read and written by separate methods, keyed by FolderID and User. None of the multi-statement
 * methods uses a transaction, so statements that ran before a failure stay applied.
 */
using System;


namespace Ixretix.DataAccess
{
    using Ixretix.Objects;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.Data;

    /// <summary>
    /// Holds only static methods, so callers pass a connection string on every call.
    /// </summary>
    public class DAUserAdmin
    {
        /// <summary>
        /// Returns one user's search-level rights as SearchSecurity objects whose Properties value
        /// is derived from each row's Type and SecurityLevel. It returns null rather than an empty
        /// list when anything throws, so callers must test for null.
        /// </summary>
        public static List<SearchSecurity> GetSearches( string ConnStr, string Username )
        {
            List<SearchSecurity> Securities = new List<SearchSecurity>();
            try
            {
                using ( SqlConnection oConn = new SqlConnection( ConnStr ) )
                {
                    using ( SqlCommand oCmd = new SqlCommand() )
                    {
                        oCmd.Connection = oConn;
                        oConn.Open();
                        // The LEFT JOIN with the Name IS NOT NULL filter keeps only rows whose
                        // FolderID matches an ssSearches row with a non-null Name, so rows with no
                        // matching search are dropped. Type >= 2 limits the result to the rows
                        // SetSearchSecurity writes. The column order (SearchId, Type,
                        // SecurityLevel) matters because the loop below reads the columns by
                        // ordinal.
                        oCmd.CommandText = @"SELECT sec.[FolderID] SearchId, sec.[Type], sec.[SecurityLevel]
FROM ssSecurity sec
LEFT JOIN ssSearches sea
ON sea.[IID] = sec.[FolderID]
WHERE sec.[Type] >= 2 AND sec.[User]=@Username AND sea.[Name] IS NOT NULL";
                        oCmd.Parameters.AddWithValue( "@Username", Username );

                        // The reader is read until exhausted and then released together with the
                        // command and connection.
                        SqlDataReader reader = oCmd.ExecuteReader();

                        while ( reader.Read() )
                        {
                            SearchSecurity oSec = new SearchSecurity();
                            // GetInt32 throws on a NULL or non-int column, which lands in the
                            // catch and turns the whole result into null, not just this row.
                            int iSecType = reader.GetInt32( 1 );
                            int iSecLev = reader.GetInt32( 2 );
                            oSec.Id = reader.GetInt32( 0 );

                            // Traced mapping: SecurityLevel 1 with Type 3 gives 14, and level 1
                            // with any other Type gives 6. At any other level, Type 3 gives 10,
                            // Type 4 gives 2, and any other Type (for example 2) is copied through
                            // unchanged.
                            if ( iSecLev == 1 )
                            {
                                if ( iSecType == 3 )
                                    oSec.Properties = 14;
                                else
                                    oSec.Properties = 6;
                            }
                            else
                            {
                                if ( iSecType == 3 )
                                    oSec.Properties = 10;
                                else if ( iSecType == 4 )
                                    oSec.Properties = 2;
                                else
                                    oSec.Properties = iSecType;
                            }

                            Securities.Add( oSec );
                        }

                        // Returning inside the using blocks still disposes the command and the
                        // connection.
                        return Securities;
                    }
                }
            }
            catch ( Exception ) { return null; }
        }

        /// <summary>
        /// Runs the ssArchives_SetSecurity stored procedure for one folder and user. It returns 1
        /// once the procedure has run and 0 on any exception, unlike the -1 used by most methods
        /// here, so callers must compare against 0.
        /// </summary>
        public static int SetArchiveSecurity( string connectionString, string user, int type, int archive, int level )
        {
            try 
            {
                using(SqlConnection oConn = new SqlConnection(connectionString))
                {
                    using(SqlCommand oCmd = new SqlCommand("ssArchives_SetSecurity", oConn) { CommandType = CommandType.StoredProcedure })
                    {
                        oCmd.Parameters.Add( "@FolderID", SqlDbType.Int );
                        oCmd.Parameters["@FolderID"].Value = archive;
                        oCmd.Parameters.Add( "@User", SqlDbType.VarChar );
                        oCmd.Parameters["@User"].Value = user;
                        oCmd.Parameters.Add( "@Type", SqlDbType.VarChar );
                        oCmd.Parameters["@Type"].Value = type;
                        oCmd.Parameters.Add( "@Permissions", SqlDbType.Int );
                        oCmd.Parameters["@Permissions"].Value = level;

                        // The connection is opened only after all parameters are set;
                        // ExecuteNonQuery requires it to be open.
                        oConn.Open();

                        oCmd.ExecuteNonQuery();

                        return 1;
                    }
                }
            }
            catch ( Exception ) { return 0; }
        }

        /// <summary>
        /// Replaces the Type &gt; 1 rows for each folder/user pair in the list, or only deletes
        /// them when remove is true. It returns 1 when every entry has run. On the first exception
        /// it returns -1, and entries processed before that point remain written.
        /// </summary>
        public static int SetSearchSecurity( string DbConnectionString, List<Ixretix.Objects.Security> oSec, bool remove = false )
        {
            try
            {
                using ( SqlConnection oConnection = new SqlConnection( DbConnectionString ) )
                {
                    // One connection is opened for the whole list and shared by the per-entry
                    // commands.
                    oConnection.Open();
                    foreach ( var oSecurity in oSec )
                    {
                        using ( SqlCommand oCmd = new SqlCommand() )
                        {
                            oCmd.Connection = oConnection;
                            // Deleting first leaves one such row per pair. For example, an entry
                            // with ArchiveId 5, User "u" and Type 3 removes every Type 2+ row for
                            // 5/"u" and then inserts a single Type 3 row. Rows with Type below 2
                            // are never touched.
                            oCmd.CommandText = "DELETE FROM [ssSecurity] WHERE [FolderID] = @FolderID AND [User] = @User AND [Type] > 1";
                            oCmd.Parameters.AddWithValue( "@FolderID", oSecurity.ArchiveId );
                            oCmd.Parameters.AddWithValue( "@User", oSecurity.User );
                            oCmd.ExecuteNonQuery();
                            if ( !remove )
                            {
                                // The same command is reused, so @FolderID and @User, added for
                                // the delete, also bind here and only @Type has to be added.
                                // SecurityLevel is always written as 0.
                                oCmd.CommandText = "INSERT INTO [ssSecurity] ([FolderID], [User], [SecurityLevel], [Type]) VALUES (@FolderID, @User, 0, @Type)";
                                oCmd.Parameters.AddWithValue( "@Type", oSecurity.Type );
                                oCmd.ExecuteNonQuery();
                            }
                        }
                    }
                }

                return 1;
            }
            catch ( Exception ) { return -1; }
        }

        /// <summary>
        /// Reads SecurityLevel from the Type 3 or Type 4 row for a folder and user. ExecuteScalar
        /// returns the first column of the first row. When no row matches it returns null and the
        /// int cast throws, so a missing row, a NULL value and a database error all come back as
        /// -1.
        /// </summary>
        public static int GetOldSecurityLevel( string DbConnectionString, int Id, string User )
        {
            int securityLevel;
            try
            {
                using ( SqlConnection oConnection = new SqlConnection( DbConnectionString ) )
                {
                    oConnection.Open();
                    using ( SqlCommand oCmd = new SqlCommand() )
                    {
                        oCmd.Connection = oConnection;
                        oCmd.CommandText = "SELECT [SecurityLevel] FROM [ssSecurity] WHERE [FolderID] = @FolderID AND [User] = @User AND ([Type] = 4 OR [Type] = 3)";
                        oCmd.Parameters.AddWithValue( "@FolderID", Id );
                        oCmd.Parameters.AddWithValue( "@User", User );
                        // This is an unboxing cast, so it also throws if the column comes back as
                        // anything other than int, for example a smallint.
                        securityLevel = ( int )oCmd.ExecuteScalar();
                    }
                }
            }
            catch ( Exception ) { securityLevel = -1; }
            return securityLevel;
        }

        /// <summary>
        /// Works like GetOldSecurityLevel but reads the Type of the row below 2, the rows that
        /// SetSearchSecurity and ClearNeighborSearchTypeSecurity leave alone. It returns -1 when
        /// there is no row, the value is NULL or the query fails.
        /// </summary>
        public static int GetSecurityType( string DbConnectionString, int Id, string User )
        {
            int securityType;
            try
            {
                using ( SqlConnection oConnection = new SqlConnection( DbConnectionString ) )
                {
                    oConnection.Open();
                    using ( SqlCommand oCmd = new SqlCommand() )
                    {
                        oCmd.Connection = oConnection;
                        oCmd.CommandText = "SELECT [Type] FROM [ssSecurity] WHERE [FolderID] = @FolderID AND [User] = @User AND [Type] < 2";
                        oCmd.Parameters.AddWithValue( "@FolderID", Id );
                        oCmd.Parameters.AddWithValue( "@User", User );
                        securityType = ( int )oCmd.ExecuteScalar();
                    }
                }
            }
            catch ( Exception ) { securityType = -1; }
            return securityType;
        }

        /// <summary>
        /// Mirrors GetSecurityType for Type above 1. If several such rows exist, only the first one
        /// returned is used, and there is no ORDER BY fixing which one that is.
        /// </summary>
        public static int GetSearchType( string DbConnectionString, int Id, string User )
        {
            int securityType;
            try
            {
                using ( SqlConnection oConnection = new SqlConnection( DbConnectionString ) )
                {
                    oConnection.Open();
                    using ( SqlCommand oCmd = new SqlCommand() )
                    {
                        oCmd.Connection = oConnection;
                        oCmd.CommandText = "SELECT [Type] FROM [ssSecurity] WHERE [FolderID] = @FolderID AND [User] = @User AND [Type] > 1";
                        oCmd.Parameters.AddWithValue( "@FolderID", Id );
                        oCmd.Parameters.AddWithValue( "@User", User );
                        securityType = ( int )oCmd.ExecuteScalar();
                    }
                }
            }
            catch ( Exception ) { securityType = -1; }
            return securityType;
        }

        /// <summary>
        /// For search Id, finds the user's Type &gt; 1 rows on sibling searches (ssSearches rows
        /// with the same Parent) and removes the given Type from them. It returns 1 on success and
        /// -1 on any error, in which case some siblings may already have been updated.
        /// </summary>
        public static int ClearNeighborSearchTypeSecurity( string ConnectionString, int Id, string User, Ixretix.Objects.Enumerations.ArchiveSecurityType Type )
        {
            List<int> Higher = new List<int>();
            List<int> Lower = new List<int>();
            int status;
            try
            {
                using ( SqlConnection Conn = new SqlConnection( ConnectionString ) )
                {
                    Conn.Open();
                    using ( SqlCommand Cmd = new SqlCommand() )
                    {
                        Cmd.Connection = Conn;
                        // The nested subqueries select every search sharing the Parent of search
                        // Id, including Id itself, which the loop then skips. If Id has no
                        // ssSearches row, the inner SELECT yields NULL. Under the default
                        // ANSI_NULLS setting, Parent = NULL matches nothing, so no rows are
                        // changed.
                        Cmd.CommandText = "SELECT [FolderId],[Type] FROM ssSecurity WHERE [Type] > 1 AND [User] = @User AND [FolderID] IN (SELECT [IID] FROM ssSearches WHERE Parent = (SELECT [Parent] FROM [ssSearches] WHERE [IID] = @Id))";
                        Cmd.Parameters.AddWithValue( "@Id", Id );
                        Cmd.Parameters.AddWithValue( "@User", User );
                        // The reader's using block closes it before the UPDATEs run. Running
                        // another command on the same connection while a reader is open would
                        // throw unless multiple active result sets are enabled.
                        using ( SqlDataReader rdr = Cmd.ExecuteReader() )
                        {
                            while ( rdr.Read() )
                            {
                                int type = rdr.GetInt32( 1 );
                                int dbid = rdr.GetInt32( 0 );
                                if ( dbid == Id ) continue;   //Make sure we don't catch ourself her

                                // This is a bitwise test. A row of Type 3 with Type 2 passed gives
                                // 3 & 2 = 2, so the row goes to Higher. With Type 8 passed, 3 & 8
                                // = 0, so the next branch decides instead.
                                if ( ( type & ( int )Type ) != 0 )
                                {
                                    Higher.Add( dbid );
                                }
                                else if ( Type == ( Ixretix.Objects.Enumerations.ArchiveSecurityType )8 && type == 3 )
                                {
                                    Lower.Add( dbid );
                                }
                            }
                        }

                        // The command is reused, so @User and @Id remain bound from the SELECT and
                        // only @Id's value changes for each folder. Subtracting clears the
                        // matching value: a sibling at Type 10 with Type 8 passed becomes 2, and
                        // one at Type 3 with Type 2 passed becomes 1.
                        Cmd.CommandText = "UPDATE [ssSecurity] SET [Type] = [Type] - @Adjust WHERE [FolderID] = @Id AND [User] = @User AND [Type] > 1";
                        Cmd.Parameters.AddWithValue( "@Adjust", ( int )Type );
                        foreach ( int hId in Higher )
                        {
                            Cmd.Parameters["@Id"].Value = hId;
                            Cmd.ExecuteNonQuery();
                        }

                        if ( Lower.Count > 0 )
                        {
                            // Lower rows are rewritten from 3 to 2 by this separate statement. The
                            // subtracting UPDATE above would have taken them to 3 - 8 = -5.
                            Cmd.CommandText = "UPDATE [ssSecurity] SET [Type] = @NewType WHERE [FolderID] = @Id AND [User] = @User AND [Type] = 3";
                            Cmd.Parameters.AddWithValue( "@NewType", 2 );
                            foreach ( int lId in Lower )
                            {
                                Cmd.Parameters["@Id"].Value = lId;
                                Cmd.ExecuteNonQuery();
                            }
                        }
                        status = 1;
                    }
                }
            }
            catch ( Exception ) { status = -1; }
            return status;
        }

        public static int createRolesUser( string rolesConnectionString, string domain, string user, string passwordHash, string email = null, string mobile = null )
        {
            int status;
            try
            {
                using ( SqlConnection conn = new SqlConnection( rolesConnectionString ) )
                {
                    conn.Open();

                    string applicationId;
                    using ( SqlCommand cmd = new SqlCommand( "SELECT [ApplicationId] FROM [aspnet_Applications] WHERE [ApplicationName] = 'ssRolesApp'", conn ) { CommandType = CommandType.Text } )
                    {
                        // If no application row exists, ExecuteScalar returns null and ToString
                        // throws before any user is created.
                        applicationId = cmd.ExecuteScalar().ToString();
                    }

                    using ( SqlCommand cmd = new SqlCommand( "aspnet_Users_CreateUser", conn ) { CommandType = CommandType.StoredProcedure } )
                    {
                        cmd.Parameters.AddWithValue( "@ApplicationId", applicationId );
                        cmd.Parameters.AddWithValue( "@UserName", user );
                        cmd.Parameters.AddWithValue( "@IsUserAnonymous", 0 );
                        cmd.Parameters.AddWithValue( "@LastActivityDate", DateTime.Now );
                        // A fresh Guid is passed as the user id; the role link below goes by user
                        // name, not by this value.
                        cmd.Parameters.AddWithValue( "@UserId", Guid.NewGuid() );
                        cmd.Parameters.AddWithValue( "@Email", email );
                        cmd.Parameters.AddWithValue( "@MobileAlias", mobile );
                        cmd.ExecuteNonQuery();
                    }

                    using ( SqlCommand cmd = new SqlCommand( "aspnet_Roles_CreateRole", conn ) { CommandType = CommandType.StoredProcedure } )
                    {
                        cmd.Parameters.AddWithValue( "@ApplicationName", "ssRolesApp" );
                        cmd.Parameters.AddWithValue( "@RoleName", domain + "\\" + user );
                        cmd.ExecuteNonQuery();
                    }
                    //aspnet_UsersInRoles_AddUsersToRoles
                    using ( SqlCommand cmd = new SqlCommand( "aspnet_UsersInRoles_AddUsersToRoles", conn ) { CommandType = CommandType.StoredProcedure } )
                    {
                        cmd.Parameters.AddWithValue( "@ApplicationName", "ssRolesApp" );
                        // @UserNames and @RoleNames each carry a single name here, so the user
                        // joins only its own role.
                        cmd.Parameters.AddWithValue( "@UserNames", user );
                        cmd.Parameters.AddWithValue( "@RoleNames", domain + "\\" + user );
                        cmd.Parameters.AddWithValue( "@CurrentTimeUtc", DateTime.Now );
                        cmd.ExecuteNonQuery();
                    }

                    using ( SqlCommand cmd = new SqlCommand( "INSERT INTO [UserProfile] (UserName) VALUES (@UserName)", conn ) { CommandType = CommandType.Text } )
                    {
                        cmd.Parameters.AddWithValue( "@UserName", user );
                        cmd.ExecuteNonQuery();
                    }
                    int profileId;
                    // The UserId generated for the new UserProfile row is read back by user name
                    // and used as the key of the webpages_Membership row.
                    using ( SqlCommand cmd = new SqlCommand( "SELECT [UserId] FROM [UserProfile] WHERE [UserName] = @UserName", conn ) { CommandType = CommandType.Text } )
                    {
                        cmd.Parameters.AddWithValue( "@UserName", user );
                        profileId = ( int )cmd.ExecuteScalar();
                    }

                    using ( SqlCommand cmd = new SqlCommand( "INSERT INTO [webpages_Membership] ([UserId], [IsConfirmed], [PasswordFailuresSinceLastSuccess], [Password], [PasswordSalt]) VALUES (@ProfileId, 1, 0, @Password, '')", conn ) { CommandType = CommandType.Text } )
                    {
                        cmd.Parameters.AddWithValue( "@ProfileId", profileId );
                        cmd.Parameters.AddWithValue( "@Password", passwordHash );
                        cmd.ExecuteNonQuery();
                    }
                }
                status = 1;
            }
            catch ( Exception ) { status = -1; throw; }
            return status;
        }

        public static int deleteRolesUser( string rolesConnectionString, string domain, string user )
        {
            int status;
            try
            {
                using ( SqlConnection conn = new SqlConnection( rolesConnectionString ) )
                {
                    conn.Open();

                    int profileId;
                    // The profile id is read before the UserProfile row is deleted. Afterwards
                    // there would be no row to take it from, and the webpages_Membership row could
                    // not be located.
                    using ( SqlCommand cmd = new SqlCommand( "SELECT [UserId] FROM [UserProfile] WHERE [UserName] = @UserName", conn ) { CommandType = CommandType.Text } )
                    {
                        cmd.Parameters.AddWithValue( "@UserName", user );
                        profileId = ( int )cmd.ExecuteScalar();
                    }

                    using ( SqlCommand cmd = new SqlCommand( "DELETE FROM [UserProfile] WHERE [UserName] = @UserName", conn ) { CommandType = CommandType.Text } )
                    {
                        cmd.Parameters.AddWithValue( "@UserName", user );
                        cmd.ExecuteNonQuery();
                    }

                    using ( SqlCommand cmd = new SqlCommand( "DELETE FROM [webpages_Membership] WHERE [UserId] = @UserId", conn ) { CommandType = CommandType.Text } )
                    {
                        cmd.Parameters.AddWithValue( "@UserId", profileId );
                        cmd.ExecuteNonQuery();
                    }

                    using ( SqlCommand cmd = new SqlCommand( "aspnet_Users_DeleteUser", conn ) { CommandType = CommandType.StoredProcedure } )
                    {
                        cmd.Parameters.AddWithValue( "@ApplicationName", "ssRolesApp" );
                        cmd.Parameters.AddWithValue( "@UserName", user );
                        cmd.Parameters.AddWithValue( "@TablesToDeleteFrom", 0xf );
                        // @NumTablesDeletedFrom is sent as an output parameter, and its value is
                        // not read after the call.
                        cmd.Parameters.Add( "@NumTablesDeletedFrom", SqlDbType.Int ).Direction = ParameterDirection.Output;
                        cmd.ExecuteNonQuery();
                    }

                    using ( SqlCommand cmd = new SqlCommand( "aspnet_Roles_DeleteRole", conn ) { CommandType = CommandType.StoredProcedure } )
                    {
                        cmd.Parameters.AddWithValue( "@ApplicationName", "ssRolesApp" );
                        cmd.Parameters.AddWithValue( "@RoleName", domain + "\\" + user );
                        // Passing false lets the role be deleted even when it still has members.
                        cmd.Parameters.Add( "@DeleteOnlyIfRoleIsEmpty", SqlDbType.Bit ).Value = false;
                        cmd.ExecuteNonQuery();
                    }
                }

                status = 1;
            }
            catch ( Exception ) { status = -1; }
            return status;
        }

        /// <summary>
        /// Replaces the stored password hash for a user found through UserProfile by name. It
        /// returns 1 even when no webpages_Membership row matched. It returns -1 when the user has
        /// no profile row or the database throws.
        /// </summary>
        public static int updateRolesPassword( string rolesConnectionString, string domain, string user, string passwordHash )
        {
            int status;
            try
            {
                using ( SqlConnection conn = new SqlConnection( rolesConnectionString ) )
                {
                    conn.Open();

                    int profileId;
                    using ( SqlCommand cmd = new SqlCommand( "SELECT [UserId] FROM [UserProfile] WHERE [UserName] = @UserName", conn ) { CommandType = CommandType.Text } )
                    {
                        cmd.Parameters.AddWithValue( "@UserName", user );
                        profileId = ( int )cmd.ExecuteScalar();
                    }

                    using ( SqlCommand cmd = new SqlCommand( "UPDATE [webpages_Membership] SET [Password] = @Password WHERE [UserId] = @UserId", conn ) { CommandType = CommandType.Text } )
                    {
                        cmd.Parameters.AddWithValue( "@UserId", profileId );
                        cmd.Parameters.AddWithValue( "@Password", passwordHash );
                        cmd.ExecuteNonQuery();
                    }
                }
                status = 1;
            }
            catch ( Exception ) { status = -1; }
            return status;
        }

        /// <summary>
        /// Updates Email and MobileAlias in aspnet_Users by user name, then updates the password
        /// hash only when user.HashedPassword is non-empty. An empty or null hash leaves the old
        /// password in place. It returns 1 or -1.
        /// </summary>
        public static int updateRolesUser( string rolesConnectionString, string domain, RolesUser user )
        {
            int status;
            try
            {
                using ( SqlConnection conn = new SqlConnection( rolesConnectionString ) )
                {
                    conn.Open();

                    using ( SqlCommand cmd = new SqlCommand( "UPDATE [aspnet_Users] SET [Email] = @Email, [MobileAlias] = @Mobile WHERE [UserName] = @UserName", conn ) { CommandType = CommandType.Text } )
                    {
                        cmd.Parameters.AddWithValue( "@UserName", user.UserName );
                        // A parameter whose value is null is treated as not supplied and makes the
                        // command fail. Null is therefore turned into DBNull.Value, which clears
                        // the column instead.
                        cmd.Parameters.AddWithValue( "@Mobile", ( object )user.Mobile ?? DBNull.Value );
                        cmd.Parameters.AddWithValue( "@Email", ( object )user.Email ?? DBNull.Value );
                        cmd.ExecuteNonQuery();
                    }

                    // If no UserProfile row exists, the cast below throws and -1 is returned, but
                    // the email and mobile update above is already applied.
                    if ( !string.IsNullOrEmpty( user.HashedPassword ) )
                    {
                        int profileId;
                        using ( SqlCommand cmd = new SqlCommand( "SELECT [UserId] FROM [UserProfile] WHERE [UserName] = @UserName", conn ) { CommandType = CommandType.Text } )
                        {
                            cmd.Parameters.AddWithValue( "@UserName", user.UserName );
                            profileId = ( int )cmd.ExecuteScalar();
                        }

                        using ( SqlCommand cmd = new SqlCommand( "UPDATE [webpages_Membership] SET [Password] = @Password WHERE [UserId] = @UserId", conn ) { CommandType = CommandType.Text } )
                        {
                            cmd.Parameters.AddWithValue( "@UserId", profileId );
                            cmd.Parameters.AddWithValue( "@Password", user.HashedPassword );
                            cmd.ExecuteNonQuery();
                        }
                    }
                }

                status = 1;
            }
            catch ( Exception ) { status = -1; }
            return status;
        }

        /// <summary>
        /// Removes a user or group in two databases: first its ssConnections entry for databaseName
        /// in the master database, then every ssSecurity row for it in the target database. It
        /// returns the number of ssConnections rows deleted, or -1 on error, in which case the
        /// first delete may already be done.
        /// </summary>
        public static int UnsecureUserOrGroup( string masterConnectionString, string targetConnectionString, string user, string databaseName )
        {
            int status;

            try
            {
                using ( SqlConnection connection = new SqlConnection( masterConnectionString ) )
                {
                    connection.Open();
                    using ( SqlCommand cmd = new SqlCommand( "DELETE FROM [ssConnections] WHERE [GroupName] = @GroupName AND [ConnectionName] = @ConnectionName", connection ) )
                    {
                        cmd.Parameters.AddWithValue( "@GroupName", user );
                        cmd.Parameters.AddWithValue( "@ConnectionName", databaseName );
                        status = cmd.ExecuteNonQuery();
                    }
                }
                // The target delete runs whatever count the first delete returned, including 0, so
                // the result can be 0 even though security rows were removed.
                using ( SqlConnection connection = new SqlConnection( targetConnectionString ) )
                {
                    connection.Open();
                    using ( SqlCommand cmd = new SqlCommand( "DELETE FROM [ssSecurity] WHERE [User] = @User", connection ) )
                    {
                        cmd.Parameters.AddWithValue( "@User", user );
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch ( Exception ) { status = -1; }
            return status;
        }

        /// <summary>
        /// Reads SecurityLevel from ssInboxSecurity for an inbox and user. As in
        /// GetOldSecurityLevel, it returns -1 when there is no row, the value is NULL or the query
        /// fails.
        /// </summary>
        public static int GetUserInboxSecurity( string DbConnectionString, int Id, string User )
        {
            int securityLevel;
            try
            {
                using ( SqlConnection oConnection = new SqlConnection( DbConnectionString ) )
                {
                    oConnection.Open();
                    using ( SqlCommand oCmd = new SqlCommand() )
                    {
                        oCmd.Connection = oConnection;
                        oCmd.CommandText = "Select [SecurityLevel] from ssInboxSecurity where InboxID=@InboxID AND [User]=@User";
                        oCmd.Parameters.AddWithValue( "@InboxID", Id );
                        oCmd.Parameters.AddWithValue( "@User", User );
                        securityLevel = ( int )oCmd.ExecuteScalar();
                    }
                }
            }
            catch ( Exception ) { securityLevel = -1; }
            return securityLevel;
        }
    }
}
