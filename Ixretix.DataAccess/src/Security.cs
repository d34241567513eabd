/*
 * Reads and writes the permission rows kept in the ssSecurity, ssInboxSecurity and ssConnections
 * tables over one SqlConnection held by each Security instance. Callers set DbConnectionString and
 * call OpenConnection first, and CloseConnection ends the session. Most query methods check that
 * the connection is open; if it is not, they return null or an empty result, or do nothing.
 * ArchivePermissions opens and closes the connection itself, matches the caller's principal
 * against an archive's groups and then narrows the result by the document's workflow state. The
 * remaining methods load and replace folder, inbox and batch-connection rights and page through an
 * archive's ssAudit history.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Ixretix.Workflows.Logic;
using Wf = Ixretix.Workflows;
using System.Configuration;
using System.Security.Principal;
using Ixretix.AuthenticationSettings;
using System.Linq;
using Ixretix.Objects.Enumerations;
using System.Text;

namespace Ixretix.DataAccess
{
    public class Security
    {
        /// <summary>
        /// Shared by every method and reused across calls. OpenConnection sets its connection
        /// string before opening it, and most methods check its State before they touch the
        /// database.
        /// </summary>
        SqlConnection oConn = new SqlConnection();
        /// <summary>
        /// Selects which table and filter GetViewGroups uses. File carries the same value as
        /// Archive, so a File request is handled exactly like an Archive one.
        /// </summary>
        public enum PermissionType
        {
            Archive = 1,
            Inbox = 2,
            SecuredSearch = 3,
            File = Archive
        }
        public string DbConnectionString { get; set; }

        /// <summary>
        /// The connection string cannot be set on an open SqlConnection, so calling this while
        /// already open throws instead of reconnecting.
        /// </summary>
        public void OpenConnection()
        {
            oConn.ConnectionString = DbConnectionString;
            oConn.Open();
        }
        public void CloseConnection()
        {
            oConn.Close();
        }

      
        /// <summary>
        /// Returns the User values of the folder's ssSecurity rows that have the 16 bit set in
        /// SecurityLevel and a Type of 0 or 1. It returns null both when the connection is closed
        /// and when no row matches, never an empty list.
        /// </summary>
        public List<string> GetPrintGroups(int ArchiveID)
        {
            if (oConn.State == System.Data.ConnectionState.Open)
            {
                List<string> PrintGroups = new List<string>();
                SqlCommand cmd = new SqlCommand();
                cmd.CommandText = "Select [User] from ssSecurity where FolderID=@Folder and (SecurityLevel & 16)=16 and ([Type]=0 or [Type]=1)";
                cmd.Parameters.Add(new SqlParameter("@Folder", ArchiveID));
                cmd.Connection = oConn;
                SqlDataReader dr = cmd.ExecuteReader();

                while (dr.Read())
                {
                    PrintGroups.Add(dr.GetString(0));
                }
                dr.Close();
                cmd.Dispose();
                if (PrintGroups.Count == 0) return null;
                else return PrintGroups;
            }
            else
                return null;
        }

        /// <summary>
        /// Loads the users or groups that may see a folder, each with its full SecurityLevel.
        /// Archive reads ssSecurity and Inbox reads ssInboxSecurity; both keep only rows with the 1
        /// bit set, and Archive also requires Type 0 or 1. SecuredSearch reads ssSecurity rows with
        /// Type above 1, whatever their bits, and also fills Type.
        /// </summary>
        public List<Ixretix.Objects.Security> GetViewGroups(int FolderID, Security.PermissionType SecurityType)
        {
            if (oConn.State == System.Data.ConnectionState.Open)
            {
                List<Ixretix.Objects.Security> ViewGroupsList = new List<Ixretix.Objects.Security>();
                SqlCommand cmd = new SqlCommand();
                // An enum value not handled below returns an empty list rather than null, so a
                // caller that only tests for null treats it as a result with no entries.
                if (SecurityType == Security.PermissionType.Archive)
                    cmd.CommandText = "Select [User], [SecurityLevel] from ssSecurity where FolderID=@Folder and (SecurityLevel & 1)=1 and ([Type]=0 or [Type]=1)";
                else if (SecurityType == Security.PermissionType.Inbox)
                    cmd.CommandText = "Select [User], [SecurityLevel] from ssInboxSecurity where InboxID=@Folder and (SecurityLevel & 1)=1";
                else if (SecurityType == Security.PermissionType.SecuredSearch)
                    cmd.CommandText = "Select [User], [SecurityLevel], [Type] from ssSecurity where FolderID=@Folder and ([Type] > 1)";
                else
                    return ViewGroupsList;
                cmd.Parameters.Add(new SqlParameter("@Folder", FolderID));
                cmd.Connection = oConn;

                SqlDataReader reader = null;
                // An exception while executing or reading is caught below, and the rows added
                // before it are kept. The finally block still closes the reader and disposes the
                // command.
                try
                {
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        Ixretix.Objects.Security ss = new Ixretix.Objects.Security();
                        // ArchiveId is filled with FolderID for every type, inbox ids included.
                        ss.ArchiveId = FolderID;
                        ss.User = reader.GetString(0);
                        ss.Permissions = reader.GetInt32(1);
                        if (SecurityType == Security.PermissionType.SecuredSearch)
                            ss.Type = reader.GetInt32(2);

                        ViewGroupsList.Add(ss);
                    }

                }
                catch (Exception)
                {
                }
                finally
                {
                    if (reader != null && !reader.IsClosed)
                    {
                        reader.Close();
                    }
                    cmd.Dispose();
                }
                // Callers such as ArchivePermissions test for null, so an empty result is turned
                // into null here.
                if (ViewGroupsList.Count == 0) return null;
                else
                {
                    return ViewGroupsList;
                }
            }
            else
                return null;
        }

        /// <summary>
        /// Returns the caller's permission bits for an archive, narrowed for one document when
        /// DocId is non-zero. It opens its own connection from connectionString, overwriting
        /// DbConnectionString, and closes it before the admin and workflow checks, so those never
        /// use oConn. The result is 0 when no archive group matches the principal. The stored admin
        /// user gets SsPermissions.AllAccessBelowRestricted. Anyone else gets the matched group's
        /// SecurityLevel, adjusted by the document's workflow status.
        /// </summary>
        public int ArchivePermissions(string connectionString, int archiveId, IPrincipal UserName, int DocId = 0)
        {
            DbConnectionString = connectionString;
            OpenConnection();

            // Finds the workflow database id that belongs to the archive's connection string,
            // using the GetSys connection string from configuration. Only the workflow lookups
            // further down use this id.
            int wfDatabaseId = new DataConnections().DatabaseIDbyString(ConfigurationManager.ConnectionStrings["GetSys"].ConnectionString, connectionString);

            List<Ixretix.Objects.Security> ss = GetViewGroups(archiveId, PermissionType.Archive);
            bool hasPermission = false;

            int permissions = 0;

            // The AuthServer setting, upper-cased, plus a backslash is put in front of each group
            // name. With AuthServer dom and group Editors, the role checked is DOM\Editors.
            string authServer = ConfigurationManager.AppSettings["AuthServer"].ToUpper() + @"\";
            if (ss != null)
            {
                // The first matching row wins and its SecurityLevel is taken as it is; bits from
                // later matching rows are not combined.
                foreach (var permission in ss)
                {
                    if (UserName.IsInRole(authServer + permission.User) || UserName.Identity.Name.ToLower() == authServer.ToLower() + permission.User.ToLower())
                    {
                        hasPermission = true;
                        permissions = permission.Permissions;
                        break;
                    }
                }
                if (!hasPermission)
                    hasPermission = false;
            }
            else
                hasPermission = false;

            CloseConnection();
            if (hasPermission)
            {
                // The stored admin is compared case-sensitively with the identity name and gets
                // the fixed level before any workflow check, whatever DocId is.
                string storedAdmin = new AuthenticationSettingsManager().GetStoredAdminUser();
                if (storedAdmin == UserName.Identity.Name)
                {
                    return SsPermissions.AllAccessBelowRestricted;

                }
                else
                {
                    // With DocId 0 no workflow lookup is made, and the matched group's
                    // SecurityLevel is returned unchanged.
                    if (DocId != 0)
                    {
                        try
                        {
                            // The document's workflow status decides the outcome. A status not
                            // listed below breaks out of the switch and falls through to the
                            // group's full permissions.
                            int documentStatus = ProcessLogic.CheckSSDocumentInWorkflow(wfDatabaseId, archiveId, DocId);
                            switch (documentStatus)
                            {
                                // While the document waits in a queue, the caller must also belong
                                // to one of the queue's users or groups, matched the same way as
                                // the archive groups. Otherwise the result is 0, even though the
                                // archive grants access.
                                case Wf.Objects.Graph.Node.Statuses.Queued:
                                case Wf.Objects.Graph.Node.Statuses.QueueEvent:
                                    Wf.Objects.Queued documentQueue = ProcessLogic.GetQueueForDocument(wfDatabaseId, archiveId, DocId);

                                    foreach (var permission in documentQueue.UsersAndGroups)
                                    {
                                        if (UserName.IsInRole(authServer + permission) || UserName.Identity.Name.ToLower() == authServer.ToLower() + permission.ToLower())
                                        {
                                            // Returns the archive bits reduced to those also
                                            // present in the fixed mask that
                                            // FilteredQueuePermissions applies.
                                            return FilteredQueuePermissions(permissions);

                                        }
                                    }
                                    return 0;
                                // For a document that is in progress, failed, ready or waiting for
                                // an event, the result is 1 in place of the group's bits.
                                case Wf.Objects.Graph.Node.Statuses.InProgress:
                                case Wf.Objects.Graph.Node.Statuses.Failed:
                                case Wf.Objects.Graph.Node.Statuses.Ready:
                                case Wf.Objects.Graph.Node.Statuses.WaitingForEvent:
                                    if (hasPermission)
                                        return 1;
                                    break;
                            }
                        }
                        catch (Exception)
                        {
                            // If the workflow lookups throw, the result is likewise 1.
                            if (hasPermission)
                                return 1;
                        }
                    }







                    return permissions;
                }

            }
            else
            {
                return 0;
            }
        }


        /// <summary>
        /// Keeps only the bits of CurrentSecurity that are also set in the fixed mask, testing each
        /// power of two that GetValues returns; the sum equals CurrentSecurity &amp; mask. With a
        /// mask of 13 (8, 4, 1) and CurrentSecurity 5, bits 4 and 1 pass, giving 5.
        /// </summary>
        private int FilteredQueuePermissions(int CurrentSecurity)
        {
            int NewSecurity = 0;
            int[] PermissionArray = GetValues(73717);

            foreach (var value in PermissionArray)
            {
                if ((CurrentSecurity & value) == value)
                {
                    NewSecurity += value;
                }
            }

            return NewSecurity;
        }


        /// <summary>
        /// Splits a positive number into the powers of two it contains, largest first. Each pass
        /// takes the remainder modulo 2^i, which is either 0 or the single bit 2^(i-1), and
        /// subtracts it. For 13: 13 mod 2 is 1, 12 mod 4 is 0, 12 mod 8 is 4 and 8 mod 16 is 8,
        /// leaving 0, so the result is {8, 4, 1}. Zero or a negative input returns null, not an
        /// empty array.
        /// </summary>
        private int[] GetValues(int PermissionLevel)
        {
            int[] PermissionArray = null;
            List<int> values = new List<int>();
            int i = 1;
            while (PermissionLevel > 0)
            {
                int val = Convert.ToInt32(PermissionLevel % Math.Pow(2, i));
                if (val > 0)
                    values.Add(val);
                PermissionLevel = PermissionLevel - val;
                i++;
            }
            if (values.Count > 0)
            {
                PermissionArray = values.ToArray();
                Array.Reverse(PermissionArray);
            }
            return PermissionArray;
        }

        /// <summary>
        /// Loads every distinct group, connection and level triple from ssConnections. The result
        /// and its Groups list are always created, so a closed connection or a caught read error
        /// gives an empty list, never null.
        /// </summary>
        public Ixretix.Objects.BatchSecurity GetAllBatchSecurity()
        {
            Ixretix.Objects.BatchSecurity bs = new Ixretix.Objects.BatchSecurity();
            bs.Groups = new List<Ixretix.Objects.BatchSecurityGroup>();
            if (oConn.State == System.Data.ConnectionState.Open)
            {
                SqlCommand cmd = new SqlCommand();

                cmd.CommandText = "Select distinct [GroupName], [ConnectionName], [SecurityLevel] from ssConnections";
                cmd.Connection = oConn;

                SqlDataReader reader = null;
                try
                {
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        Ixretix.Objects.BatchSecurityGroup batchgroup = new Ixretix.Objects.BatchSecurityGroup();
                        batchgroup.UserGroup = reader.GetString(0);
                        batchgroup.Connection = reader.GetString(1);
                        // The stored integer is cast straight to DatabaseSecurity, so combined or
                        // undefined values are kept as they are.
                        batchgroup.SecurityLevel = (Ixretix.Objects.Enumerations.DatabaseSecurity)reader.GetInt32(2);
                        bs.Groups.Add(batchgroup);
                    }

                }
                catch (Exception)
                {
                }
                finally
                {
                    if (reader != null && !reader.IsClosed)
                    {
                        reader.Close();
                    }
                    cmd.Dispose();
                }

            }

            return bs;
        }

        /// <summary>
        /// Works like GetAllBatchSecurity for a single group, matched exactly on GroupName through
        /// a parameter. UserGroup is copied from the argument rather than read back from the row.
        /// </summary>
        public Ixretix.Objects.BatchSecurity GetBatchSecurity(string UserGroup)
        {

            Ixretix.Objects.BatchSecurity bs = new Ixretix.Objects.BatchSecurity();
            bs.Groups = new List<Ixretix.Objects.BatchSecurityGroup>();
            if (oConn.State == System.Data.ConnectionState.Open)
            {
                SqlCommand cmd = new SqlCommand();

                cmd.CommandText = "Select [ConnectionName], [SecurityLevel] from ssConnections where [GroupName]=@UserGroup";
                cmd.Parameters.Add(new SqlParameter("@UserGroup", UserGroup));
                cmd.Connection = oConn;

                SqlDataReader reader = null;
                try
                {
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        Ixretix.Objects.BatchSecurityGroup batchgroup = new Ixretix.Objects.BatchSecurityGroup();
                        batchgroup.UserGroup = UserGroup;
                        batchgroup.Connection = reader.GetString(0);
                        batchgroup.SecurityLevel = (Ixretix.Objects.Enumerations.DatabaseSecurity)reader.GetInt32(1);
                        bs.Groups.Add(batchgroup);
                    }

                }
                catch (Exception)
                {
                }
                finally
                {
                    if (reader != null && !reader.IsClosed)
                    {
                        reader.Close();
                    }
                    cmd.Dispose();
                }

            }

            return bs;
        }

        /// <summary>
        /// Applies each group's requested level through UpdateBatchGroup(string, DatabaseSecurity).
        /// Only an item's UserGroup and SecurityLevel are used, and every connection row of that
        /// group is considered. Errors are collected one per line, and OK turns false only when at
        /// least one message is produced. With the connection closed, nothing is written and OK
        /// stays true.
        /// </summary>
        public Ixretix.Objects.Response SetBatchSecurity(Ixretix.Objects.BatchSecurity BatchSecurity)
        {
            Ixretix.Objects.Response resp = new Ixretix.Objects.Response();
            resp.OK = true;
            if (oConn.State == System.Data.ConnectionState.Open)
            {
                StringBuilder message = null;
                foreach (var item in BatchSecurity.Groups)
                {
                    string error = UpdateBatchGroup(item.UserGroup, item.SecurityLevel);
                    if (!string.IsNullOrEmpty(error))
                    {
                        if (message == null)
                        {
                            message = new StringBuilder();
                        }
                        message.AppendLine(error);
                    }
                }
                if (message != null && !string.IsNullOrEmpty(message.ToString().Trim()))
                {
                    resp.OK = false;
                    resp.Message = message.ToString().Trim();
                }

            }

            return resp;
        }

        /// <summary>
        /// Changes only the AllConnectionsSecurity flag. If the requested level is exactly that
        /// flag, it is added to each of the group's rows that lack it. For any other requested
        /// level, it is removed from rows that have it, and their other bits are left alone. Rows
        /// already in the wanted state are not written. Returns the joined error messages, or an
        /// empty string.
        /// </summary>
        private string UpdateBatchGroup(string GroupName, DatabaseSecurity SecurityLevel)
        {
            string ret = string.Empty;
            // Reads the group's current rows over the same open connection before changing them.
            Ixretix.Objects.BatchSecurity bs = GetBatchSecurity(GroupName);

            if (bs != null)
            {
                if (bs.Groups != null && bs.Groups.Count > 0)
                {
                    StringBuilder message = null;
                    if (oConn.State == System.Data.ConnectionState.Open)
                    {
                        foreach (var item in bs.Groups)
                        {
                            bool UpdateRecord = false;
                            if (SecurityLevel == DatabaseSecurity.AllConnectionsSecurity)
                            {
                                if ((item.SecurityLevel & DatabaseSecurity.AllConnectionsSecurity) != DatabaseSecurity.AllConnectionsSecurity)
                                {
                                    item.SecurityLevel = item.SecurityLevel | DatabaseSecurity.AllConnectionsSecurity;
                                    UpdateRecord = true;
                                }
                            }
                            else
                            {
                                if ((item.SecurityLevel & DatabaseSecurity.AllConnectionsSecurity) == DatabaseSecurity.AllConnectionsSecurity)
                                {
                                    // Subtraction clears the flag only because the check above
                                    // proves it is set; a row of X | AllConnectionsSecurity
                                    // becomes X.
                                    item.SecurityLevel = item.SecurityLevel - (int)DatabaseSecurity.AllConnectionsSecurity;
                                    UpdateRecord = true;
                                }
                            }
                            if (UpdateRecord)
                            {
                                string error = UpdateBatchGroup(item);
                                if (!string.IsNullOrEmpty(error))
                                {
                                    if (message == null)
                                    {
                                        message = new StringBuilder();
                                    }
                                    message.AppendLine(error);
                                }
                            }
                        }
                    }
                    if (message != null && !string.IsNullOrEmpty(message.ToString().Trim()))
                    {
                        ret = message.ToString().Trim();
                    }
                }
            }



            return ret;
        }

        /// <summary>
        /// Writes the group's SecurityLevel to the ssConnections rows matched by connection and
        /// group name. The level is an integer, so it goes into the SQL text as a number, while the
        /// names go in as parameters. A failure comes back as a returned message instead of an
        /// exception; an empty string means success or a closed connection.
        /// </summary>
        private string UpdateBatchGroup(Ixretix.Objects.BatchSecurityGroup Group)
        {
            string ret = string.Empty;

            if (oConn.State == System.Data.ConnectionState.Open)
            {
                SqlCommand cmd = new SqlCommand();

                cmd.Connection = oConn;
                cmd.CommandText = "update ssConnections set [SecurityLevel] = " + (int)Group.SecurityLevel + " where [ConnectionName] = @ConnectionName and [GroupName] = @GroupName";
                cmd.Parameters.AddWithValue("@GroupName", Group.UserGroup);
                cmd.Parameters.AddWithValue("@ConnectionName", Group.Connection);

                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    ret = "Failed to update " + Group.UserGroup + " for " + Group.Connection + ": " + e.Message;
                }
                finally
                {
                    cmd.Dispose();
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns every row of one inbox or archive, with no filter on bits or Type. A FolderType
        /// equal to EInboxArchive.Inbox reads ssInboxSecurity and 2 reads ssSecurity. Any other
        /// value returns the object with an empty Items list without querying.
        /// </summary>
        public Ixretix.Objects.FolderSecurity GetFolderSecurity(int FolderId, int FolderType)
        {
            Ixretix.Objects.FolderSecurity fs = new Ixretix.Objects.FolderSecurity();

            fs.FolderId = FolderId;
            fs.FolderType = FolderType;
            fs.Items = new List<Ixretix.Objects.FolderSecurityItem>();
            if (oConn.State == System.Data.ConnectionState.Open)
            {
                SqlCommand cmd = new SqlCommand();
                if (FolderType == (int)Ixretix.Objects.EInboxArchive.Inbox)
                {
                    cmd.CommandText = "Select [User],[SecurityLevel],[Type] from ssInboxSecurity where InboxID=@Folder";
                }
                else if (FolderType == 2)
                {
                    cmd.CommandText = "Select [User],[SecurityLevel],[Type] from ssSecurity where FolderID=@Folder";
                }
                else
                {
                    return fs;
                }
                cmd.Parameters.Add(new SqlParameter("@Folder", FolderId));
                cmd.Connection = oConn;

                SqlDataReader reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    Ixretix.Objects.FolderSecurityItem item = new Ixretix.Objects.FolderSecurityItem();
                    item.Name = reader.GetString(0);
                    item.SecurityLevel = reader.GetInt32(1);
                    item.Type = reader.GetInt32(2);
                    fs.Items.Add(item);
                }
                reader.Close();
                cmd.Dispose();
            }
            return fs;
        }

        /// <summary>
        /// Returns every ssSecurity row for all folders, Type included; inbox rows are not part of
        /// it. An empty list comes back when the connection is closed.
        /// </summary>
        public List<Ixretix.Objects.FolderSecurityAll> GetAllFolderSecurity()
        {
            List<Ixretix.Objects.FolderSecurityAll> list = new List<Ixretix.Objects.FolderSecurityAll>();
            if (oConn.State == System.Data.ConnectionState.Open)
            {
                SqlCommand cmd = new SqlCommand();
                cmd.CommandText = "Select [FolderID], [User],[SecurityLevel],[Type] from ssSecurity";

                cmd.Connection = oConn;

                SqlDataReader reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    Ixretix.Objects.FolderSecurityAll item = new Ixretix.Objects.FolderSecurityAll();
                    item.FolderId = reader.GetInt32(0);
                    item.User = reader.GetString(1);
                    item.SecurityLevel = reader.GetInt32(2);
                    item.Type = reader.GetInt32(3);

                    list.Add(item);
                }
                reader.Close();
                cmd.Dispose();
            }
            return list;
        }

        /// <summary>
        /// Replaces the whole rule set of one folder: the folder's existing rows are deleted, then
        /// one row is inserted per item. The input must be non-null, hold at least one item and
        /// have a positive FolderId, so this method cannot leave a folder with no rows. Missing
        /// input, a non-positive FolderId, a closed connection or a database exception comes back
        /// in Message with OK false instead of being thrown.
        /// </summary>
        public Ixretix.Objects.Response SetFolderSecurity(Ixretix.Objects.FolderSecurity FolderSecurityItems)
        {
            Ixretix.Objects.Response resp = new Ixretix.Objects.Response();
            resp.OK = false;
            if (FolderSecurityItems != null && FolderSecurityItems.Items != null && FolderSecurityItems.Items.Count > 0)
            {
                if (FolderSecurityItems.FolderId > 0)
                {
                    if (oConn.State == System.Data.ConnectionState.Open)
                    {

                        SqlCommand cmd = new SqlCommand();
                        // @Folder is added once and stays on the command for the delete and every
                        // insert; only the per-item parameters are swapped.
                        cmd.Parameters.Add(new SqlParameter("@Folder", FolderSecurityItems.FolderId));
                        cmd.Connection = oConn;

                        try
                        {
                            if (FolderSecurityItems.FolderType == (int)Ixretix.Objects.EInboxArchive.Inbox)
                            {
                                // The delete runs before the inserts so that users missing from
                                // the new list lose their access.
                                cmd.CommandText = "Delete from ssInboxSecurity where InboxID=@Folder";
                                cmd.ExecuteNonQuery();

                                foreach (var item in FolderSecurityItems.Items)
                                {
                                    cmd.CommandText = "Insert Into ssInboxSecurity ([InboxID],[User],[SecurityLevel],[Type]) Values (@Folder, @User, @SecurityLevel, @Type)";
                                    SetFolderSecurityItemParameters(cmd, item);
                                    cmd.ExecuteNonQuery();
                                }
                            }
                            else if (FolderSecurityItems.FolderType == 2)
                            {
                                cmd.CommandText = "Delete from ssSecurity where FolderID=@Folder";
                                cmd.ExecuteNonQuery();

                                foreach (var item in FolderSecurityItems.Items)
                                {
                                    cmd.CommandText = "Insert Into ssSecurity ([FolderID],[User],[SecurityLevel],[Type]) Values (@Folder, @User, @SecurityLevel, @Type)";
                                    SetFolderSecurityItemParameters(cmd, item);
                                    cmd.ExecuteNonQuery();
                                }
                            }
                            else
                            {
                                resp.Message = "Not a valid FolderSecurity Object. FolerType is missing.";
                            }
                            resp.OK = true;
                        }
                        catch (Exception e)
                        {
                            // The full exception text, stack trace included, goes into Message.
                            resp.Message = e.ToString();
                        }
                        finally
                        {
                            cmd.Dispose();
                        }
                    }
                    else
                    {
                        resp.Message = "Could not open a sql connection.";
                    }
                }
                else
                {
                    resp.Message = "Not a valid FolderSecurity Object. Folder Id is missing.";
                }
            }
            else
            {
                resp.Message = "Not a valid FolderSecurity Object.";
            }
            return resp;
        }

        /// <summary>
        /// The command is reused across items, so the previous item's values are removed before
        /// they are added again.
        /// </summary>
        private void SetFolderSecurityItemParameters(SqlCommand cmd, Ixretix.Objects.FolderSecurityItem item)
        {
            if (cmd.Parameters.Contains("@User")) cmd.Parameters.RemoveAt("@User");
            if (cmd.Parameters.Contains("@SecurityLevel")) cmd.Parameters.RemoveAt("@SecurityLevel");
            if (cmd.Parameters.Contains("@Type")) cmd.Parameters.RemoveAt("@Type");
            // A null Name is stored as an empty string.
            cmd.Parameters.AddWithValue("@User", item.Name ?? string.Empty);
            cmd.Parameters.AddWithValue("@SecurityLevel", item.SecurityLevel);
            cmd.Parameters.AddWithValue("@Type", item.Type);
        }

        /// <summary>
        /// Returns one page of an archive's ssAudit rows, newest first, plus the total row count,
        /// optionally limited to a list of document ids. Both queries run on one command: the count
        /// first, then the page query with the two paging parameters added. Exceptions, including
        /// one from a closed connection, are caught and reported through Info with OK false.
        /// </summary>
        public Ixretix.Objects.DocumentHistory GetArchiveDocumentHistory(int archiveId, int Page,
            int PageLength, List<string> docIds)
        {
            Ixretix.Objects.DocumentHistory dh = new Ixretix.Objects.DocumentHistory();
            dh.Items = new List<Ixretix.Objects.History>();
            dh.Info = new Ixretix.Objects.Response();
            string SearchDocIds = string.Empty;

            // Builds DocID=@DocId0 or DocID=@DocId1 and so on, one parameter per entry, so the ids
            // never enter the SQL text.
            if (docIds != null && docIds.Count > 0)
            {
                for (int i = 0; i < docIds.Count; i++)
                {
                    if (i == 0)
                    {
                        SearchDocIds = SearchDocIds + "DocID=@DocId" + i;
                    }
                    else
                    {
                        SearchDocIds = SearchDocIds + " or DocID=@DocId" + i;
                    }
                }
            }

            string countSql = string.Empty;
            string pageSql = string.Empty;

            if (!string.IsNullOrEmpty(SearchDocIds))
            {
                countSql = "select count(DocID) from ssAudit where (" + SearchDocIds + ") and ArchiveID=@Folder";

                pageSql = "select Row_Number() over (order by [Date] DESC) ssRow_Num, [Date],[Action],[UserName], [DocID] as 'Document ID', ArchiveID as 'Archive ID'  from ssAudit where (" + SearchDocIds + ") and ArchiveID=@Folder";
            }
            else
            {
                countSql = "select count(DocID) from ssAudit where ArchiveID=@Folder";

                pageSql = "select Row_Number() over (order by [Date] DESC) ssRow_Num, [Date],[Action],[UserName], [DocID] as 'Document ID', ArchiveID as 'Archive ID'  from ssAudit where ArchiveID=@Folder";

            }
            SqlCommand cmd = new SqlCommand();

            try
            {
                cmd.Connection = oConn;
                cmd.Parameters.Add(new SqlParameter("@Folder", archiveId));
                if (!string.IsNullOrEmpty(SearchDocIds))
                {
                    for (int i = 0; i < docIds.Count; i++)
                    {
                        // A null id is sent as DBNull. DocID=NULL is never true in SQL, so that
                        // entry matches no row.
                        cmd.Parameters.AddWithValue("@DocId" + i, (object)docIds[i] ?? DBNull.Value);
                    }
                }
                cmd.CommandText = countSql;
                // Total counts all matching rows, not only the page that is returned.
                dh.Total = (int)cmd.ExecuteScalar();
                // Page numbers start at 1: page 3 with a length of 10 gives rows 21 to 30. A
                // PageLength below 1 skips paging and returns every row. Page 0 gives a range
                // ending at 0, so no rows.
                if (PageLength >= 1)
                {
                    // Row_Number is computed over the whole filtered set before the outer filter,
                    // so the range counts rows in date order.
                    pageSql = "select * from (" + pageSql + ") as docRecords where docRecords.ssRow_Num between @PageStart and @PageEnd";
                    cmd.Parameters.AddWithValue("@PageStart", (Page * PageLength) - (PageLength - 1));
                    cmd.Parameters.AddWithValue("@PageEnd", PageLength * Page);
                }

                cmd.CommandText = pageSql;
                SqlDataReader sqlReader = cmd.ExecuteReader();

                while (sqlReader.Read())
                {
                    Ixretix.Objects.History hist = new Ixretix.Objects.History();
                    // Ordinals start at 1 because column 0 holds ssRow_Num.
                    hist.Date = sqlReader.GetDateTime(1);
                    hist.Action = sqlReader.GetString(2);
                    hist.UserName = sqlReader.GetString(3);
                    hist.Document_ID = sqlReader.GetInt32(4);
                    hist.Archive_ID = sqlReader.GetInt32(5);
                    dh.Items.Add(hist);
                }

                sqlReader.Close();
                dh.Info.OK = true;
            }
            catch (Exception e)
            {
                dh.Info.OK = false;
                dh.Info.Message = e.ToString();
            }
            finally
            {
                cmd.Dispose();
            }

            return dh;

        }

    }
}
