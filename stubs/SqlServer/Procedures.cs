// Stand-in for SQL Server written for this project's tests: the stored procedures that
// Ixretix.DataAccess calls (archive, document, search, field and roles procedures) and the one
// SqlBulkCopy calls (sp_tablecollations_100), written from what their callers pass and read.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    /// <summary>The stand-in's stored procedures.</summary>
    public static class Procedures
    {
        /// <summary>Runs a procedure; its output parameters are written back into args; returns the return status.</summary>
        public static int Call(Batch b, string name, Dictionary<string, object> a)
        {
            switch (name.ToLowerInvariant())
            {
                case "sp_tablecollations_100": case "sp_tablecollations_90": return TableCollations(b, a);
                case "ssarchives_addarchive": return AddArchive(b, a);
                case "ssarchives_delete": return DeleteArchive(b, a);
                case "ssarchives_setsecurity": return SetSecurity(b, a);
                case "ssdocuments_delete": return DeleteDocument(b, a);
                case "sssearches_delete": return DeleteSearch(b, a);
                case "ssgs_getarchivefields": b.Emit(ArchiveFields(b, I(a, "ArchiveId"))); return 0;
                case "ssgs_archivedata": return ArchiveData(b, a, false);
                case "ssgs_getallrevisions": return ArchiveData(b, a, true);
                case "aspnet_users_createuser": return CreateUser(b, a);
                case "aspnet_roles_createrole": return CreateRole(b, a);
                case "aspnet_usersinroles_adduserstoroles": return AddUsersToRoles(b, a);
                case "aspnet_users_deleteuser": return DeleteUser(b, a);
                case "aspnet_roles_deleterole": return DeleteRole(b, a);
            }
            throw new SqlError(2812, "Could not find stored procedure '" + name + "'.");
        }

        static object V(Dictionary<string, object> a, string n) => a.TryGetValue(n, out object v) ? v : null;
        static int I(Dictionary<string, object> a, string n) => V(a, n) == null ? 0 : Convert.ToInt32(V(a, n) is bool x ? (x ? 1 : 0) : V(a, n), CultureInfo.InvariantCulture);
        static string S(Dictionary<string, object> a, string n) => V(a, n) == null ? null : Convert.ToString(V(a, n), CultureInfo.InvariantCulture);
        static bool B(Dictionary<string, object> a, string n) => I(a, n) != 0;
        static bool Exists(Batch b, string table) => b.Query("SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = @p0 COLLATE NOCASE", table).Rows.Count > 0;

        // exec ..sp_tablecollations_100 N'.[table]': one row per column of the bulk-copy target
        static int TableCollations(Batch b, Dictionary<string, object> a)
        {
            string table = S(a, "#0").TrimStart('.').Trim('[', ']');
            if (table.StartsWith("#")) table = b.Session.TempName(table);
            ResultSet cols = b.Query("SELECT cid + 1 AS colid, name, NULL AS tds_collation_28, NULL AS collation_name FROM pragma_table_info(@p0) ORDER BY cid", table);
            cols.Cols[2].Kind = Kind.VarBinary;
            b.Emit(cols);
            return 0;
        }

        // ssArchives_AddArchive: the ssArchives row, its ssArchive{N} table and its counter; @FolderID = N
        static int AddArchive(Batch b, Dictionary<string, object> a)
        {
            b.Exec("INSERT INTO ssArchives (Name, ParentId, WFEnabled, Properties, BasePath, FullTextPath) VALUES (@p0, @p1, 0, @p2, @p3, @p4)",
                S(a, "FolderName"), I(a, "ParentID"), I(a, "Options"), S(a, "BasePath"), S(a, "FullTextPath"));
            int id = Convert.ToInt32(b.Query("SELECT last_insert_rowid()").Rows[0][0]);
            b.Tsql("CREATE TABLE [ssArchive" + id + "] ([DocID] int NOT NULL, [FilePath] varchar(512) NULL, [FileType] varchar(50) NULL, [Version] int NULL, [RootVersionID] int NULL, [Options] int NULL)");
            b.Exec("INSERT INTO sscounters (ArchiveID, [Count]) VALUES (@p0, 0)", id);
            a["FolderID"] = id;
            return 0;
        }

        // ssArchives_Delete: the archive row, its fields, security, counter, documents and ssArchive{N}
        static int DeleteArchive(Batch b, Dictionary<string, object> a)
        {
            int id = I(a, "FolderID");
            b.Exec("DELETE FROM ssArchives WHERE IID = @p0", id);
            b.Exec("DELETE FROM ssArchiveFields WHERE ArchiveID = @p0", id);
            b.Exec("DELETE FROM ssSecurity WHERE FolderID = @p0 AND [Type] < 2", id);
            b.Exec("DELETE FROM sscounters WHERE ArchiveID = @p0", id);
            b.Exec("DELETE FROM ssFields WHERE ArchiveID = @p0", id);
            b.Exec("DELETE FROM ssMVFields WHERE ArchiveID = @p0", id);
            b.Exec("DELETE FROM ssSearchesIncluded WHERE IncludedArchive = @p0", id);
            b.Exec("DROP TABLE IF EXISTS [ssArchive" + id + "]");
            return 0;
        }

        // ssArchives_SetSecurity: one ssSecurity row per archive, user and type
        static int SetSecurity(Batch b, Dictionary<string, object> a)
        {
            b.Exec("DELETE FROM ssSecurity WHERE FolderID = @p0 AND [User] = @p1 AND [Type] = @p2", I(a, "FolderID"), S(a, "User"), I(a, "Type"));
            b.Exec("INSERT INTO ssSecurity (FolderID, [User], SecurityLevel, [Type]) VALUES (@p0, @p1, @p2, @p3)", I(a, "FolderID"), S(a, "User"), I(a, "Permissions"), I(a, "Type"));
            return 0;
        }

        // ssDocuments_Delete: the document's rows in ssArchive{N}, ssFields, ssMVFields, its table fields and
        // PdfPending; @Path and @Type return its file path and type
        static int DeleteDocument(Batch b, Dictionary<string, object> a)
        {
            int doc = I(a, "DocID"), archive = I(a, "FolderID");
            if (Exists(b, "ssArchive" + archive))
            {
                ResultSet f = b.Query("SELECT FilePath, FileType FROM [ssArchive" + archive + "] WHERE DocID = @p0", doc);
                if (f.Rows.Count > 0) { a["Path"] = f.Rows[0][0]; a["Type"] = f.Rows[0][1]; }
                b.Exec("DELETE FROM [ssArchive" + archive + "] WHERE DocID = @p0", doc);
            }
            foreach (object[] t in b.Query("SELECT c.IID FROM ssArchiveFields af JOIN ssCatalog c ON c.IID = af.FieldID WHERE af.ArchiveID = @p0 AND (c.Properties & 512) = 512", archive).Rows)
                if (Exists(b, "ssField" + t[0])) b.Exec("DELETE FROM [ssField" + t[0] + "] WHERE ArchiveID = @p0 AND DocID = @p1", archive, doc);
            b.Exec("DELETE FROM ssFields WHERE ArchiveID = @p0 AND DocID = @p1", archive, doc);
            b.Exec("DELETE FROM ssMVFields WHERE ArchiveID = @p0 AND DocID = @p1", archive, doc);
            b.Exec("DELETE FROM PdfPending WHERE ArchiveID = @p0 AND DocID = @p1", archive, doc);
            return 0;
        }

        // ssSearches_Delete: the search, its details, its archives and its search security rows
        static int DeleteSearch(Batch b, Dictionary<string, object> a)
        {
            int id = I(a, "SearchID");
            b.Exec("DELETE FROM ssSearches WHERE IID = @p0", id);
            b.Exec("DELETE FROM ssSearchDetail WHERE QueryID = @p0", id);
            b.Exec("DELETE FROM ssSearchesIncluded WHERE QueryID = @p0", id);
            b.Exec("DELETE FROM ssSecurity WHERE FolderID = @p0 AND [Type] > 1", id);
            return 0;
        }

        // ssgs_getArchiveFields: IID, Name, DataType, Properties, Size, DisplayFormat, RegEx, ListID, Parent,
        // Filter1ID, Filter2ID; the archive's fields (Parent 0), then the columns of its table fields
        static ResultSet ArchiveFields(Batch b, int archive)
        {
            const string cols = "c.IID, c.Name, ifnull(c.DataType, 1) AS DataType, ifnull(c.Properties, 0) AS Properties, ifnull(c.Size, 0) AS Size, c.DisplayFormat, c.RegEx, c.ListID, ";
            ResultSet rs = b.Query("SELECT " + cols + "0 AS Parent, c.Filter1ID, c.Filter2ID, af.rowid AS o1, 0 AS o2 FROM ssArchiveFields af JOIN ssCatalog c ON c.IID = af.FieldID WHERE af.ArchiveID = @p0 "
                + "UNION ALL SELECT " + cols + "tf.ParentID, c.Filter1ID, c.Filter2ID, af.rowid, tf.rowid FROM ssArchiveFields af JOIN ssTableFields tf ON tf.ParentID = af.FieldID "
                + "JOIN ssCatalog c ON c.IID = tf.FieldID WHERE af.ArchiveID = @p0 ORDER BY 12, 13", archive);
            rs.Cols.RemoveRange(11, 2);
            rs.Rows = rs.Rows.Select(r => r.Take(11).ToArray()).ToList();
            return rs;
        }

        // ssgs_ArchiveData / ssgs_GetAllRevisions: one string, the column list and FROM clause that the
        // caller completes as "Select " + s + " where f.archiveid=@VersionArchiveId ...". Columns: TID, total,
        // ssRow_Num, FolderOptions (the archive's Properties), ArchiveID, DocID, FileType, [RootVersionID, Version,
        // RevisionOptions, user: when the archive keeps revisions], then one column per field named by the field.
        // ssGs_ArchiveData lists the newest revision of each document, ssgs_GetAllRevisions every revision.
        static int ArchiveData(Batch b, Dictionary<string, object> a, bool allRevisions)
        {
            int archive = I(a, "ArchiveId"), version = I(a, "VersionId");
            ResultSet arc = b.Query("SELECT ifnull(Properties, 0) FROM ssArchives WHERE IID = @p0", archive);
            int props = arc.Rows.Count > 0 ? Convert.ToInt32(arc.Rows[0][0]) : 0;
            bool revisions = allRevisions || (props & 16) == 16;
            var s = new List<string>
            {
                "f.iID as TID", "count(*) over () as Total", "row_number() over (order by f.docid desc) as ssRow_Num", props + " as FolderOptions",
                "f.ArchiveID", "f.DocID", "a.FileType"
            };
            if (revisions) s.AddRange(new[] { "isnull(a.RootVersionID, a.DocID) as RootVersionID", "isnull(a.Version, 1) as Version", "isnull(a.Options, 0) as RevisionOptions", "null as User_Name" });
            foreach (object[] f in ArchiveFields(b, version != 0 ? version : archive).Rows.Where(r => Convert.ToInt32(r[8]) == 0))
            {
                int id = Convert.ToInt32(f[0]), p = Convert.ToInt32(f[3]);
                string alias = " as [" + Convert.ToString(f[1]).Replace("]", "]]") + "]";
                if ((p & 512) == 512) continue;
                if ((p & 32) == 32) s.Add("(select top 1 mvx.Field" + id + " from ssMVFields mvx where mvx.DocID = f.DocID and mvx.ArchiveID = f.ArchiveID and mvx.Field" + id + " is not null)" + alias);
                else s.Add("f.Field" + id + alias);
            }
            string sql = string.Join(", ", s) + " from ssFields f join ssArchive" + archive + " a on a.docid = f.docid ";
            if (revisions && !allRevisions) sql += "join (select max(DocID) as LatestID from ssArchive" + archive + " group by isnull(RootVersionID, DocID)) rc on rc.LatestID = f.DocID ";
            Match m = Regex.Match(S(a, "FilterTableFields") ?? "", @"tf\.\[?Field(\d+)", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                ResultSet parent = b.Query("SELECT ParentID FROM ssTableFields WHERE FieldID = @p0", int.Parse(m.Groups[1].Value));
                if (parent.Rows.Count > 0) sql += "left join ssField" + parent.Rows[0][0] + " tf on tf.DocID = f.DocID and tf.ArchiveID = f.ArchiveID ";
            }
            var rs = new ResultSet();
            rs.Cols.Add(new Col { Name = "", Kind = Kind.NVarCharMax });
            rs.Rows.Add(new object[] { sql });
            b.Emit(rs);
            return 0;
        }

        // ---- roles database (application 'ssRolesApp') ----

        static string AppId(Batch b, string app)
        {
            ResultSet r = b.Query("SELECT ApplicationId FROM aspnet_Applications WHERE LoweredApplicationName = lower(@p0)", app);
            return r.Rows.Count > 0 ? Convert.ToString(r.Rows[0][0]) : null;
        }

        static int CreateUser(Batch b, Dictionary<string, object> a)
        {
            if (b.Query("SELECT 1 FROM aspnet_Users WHERE ApplicationId = @p0 AND LoweredUserName = lower(@p1)", S(a, "ApplicationId"), S(a, "UserName")).Rows.Count > 0) return -1;
            object id = V(a, "UserId") ?? Guid.NewGuid();
            b.Exec("INSERT INTO aspnet_Users (ApplicationId, UserId, UserName, LoweredUserName, MobileAlias, Email, IsAnonymous, LastActivityDate) VALUES (@p0, @p1, @p2, lower(@p2), @p3, @p4, @p5, @p6)",
                S(a, "ApplicationId").ToUpperInvariant(), id, S(a, "UserName"), S(a, "MobileAlias"), S(a, "Email"), B(a, "IsUserAnonymous"), V(a, "LastActivityDate"));
            a["UserId"] = id;
            return 0;
        }

        static int CreateRole(Batch b, Dictionary<string, object> a)
        {
            string app = AppId(b, S(a, "ApplicationName"));
            if (b.Query("SELECT 1 FROM aspnet_Roles WHERE ApplicationId = @p0 AND LoweredRoleName = lower(@p1)", app, S(a, "RoleName")).Rows.Count > 0) return 1;
            b.Exec("INSERT INTO aspnet_Roles (ApplicationId, RoleId, RoleName, LoweredRoleName) VALUES (@p0, @p1, @p2, lower(@p2))", app, Guid.NewGuid(), S(a, "RoleName"));
            return 0;
        }

        static int AddUsersToRoles(Batch b, Dictionary<string, object> a)
        {
            string app = AppId(b, S(a, "ApplicationName"));
            foreach (string u in S(a, "UserNames").Split(','))
                foreach (string r in S(a, "RoleNames").Split(','))
                {
                    ResultSet ids = b.Query("SELECT u.UserId, r.RoleId FROM aspnet_Users u, aspnet_Roles r WHERE u.ApplicationId = @p0 AND r.ApplicationId = @p0 AND u.LoweredUserName = lower(@p1) AND r.LoweredRoleName = lower(@p2)", app, u.Trim(), r.Trim());
                    if (ids.Rows.Count == 0) return 2;
                    b.Exec("INSERT INTO aspnet_UsersInRoles (UserId, RoleId) VALUES (@p0, @p1)", ids.Rows[0][0], ids.Rows[0][1]);
                }
            return 0;
        }

        static int DeleteUser(Batch b, Dictionary<string, object> a)
        {
            string app = AppId(b, S(a, "ApplicationName"));
            ResultSet u = b.Query("SELECT UserId FROM aspnet_Users WHERE ApplicationId = @p0 AND LoweredUserName = lower(@p1)", app, S(a, "UserName"));
            int n = 0;
            if (u.Rows.Count > 0)
            {
                if ((I(a, "TablesToDeleteFrom") & 2) != 0 && b.Exec("DELETE FROM aspnet_UsersInRoles WHERE UserId = @p0", u.Rows[0][0]) > 0) n++;
                if ((I(a, "TablesToDeleteFrom") & 1) != 0 && b.Exec("DELETE FROM aspnet_Users WHERE UserId = @p0", u.Rows[0][0]) > 0) n++;
            }
            a["NumTablesDeletedFrom"] = n;
            return 0;
        }

        static int DeleteRole(Batch b, Dictionary<string, object> a)
        {
            string app = AppId(b, S(a, "ApplicationName"));
            ResultSet r = b.Query("SELECT RoleId FROM aspnet_Roles WHERE ApplicationId = @p0 AND LoweredRoleName = lower(@p1)", app, S(a, "RoleName"));
            if (r.Rows.Count == 0) return 2;
            if (B(a, "DeleteOnlyIfRoleIsEmpty") && b.Query("SELECT 1 FROM aspnet_UsersInRoles WHERE RoleId = @p0", r.Rows[0][0]).Rows.Count > 0) return 2;
            b.Exec("DELETE FROM aspnet_UsersInRoles WHERE RoleId = @p0", r.Rows[0][0]);
            b.Exec("DELETE FROM aspnet_Roles WHERE RoleId = @p0", r.Rows[0][0]);
            return 0;
        }
    }
}
