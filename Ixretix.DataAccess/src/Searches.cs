/*
 * Loads, creates and deletes saved search definitions stored in ssSearches and its related tables,
 * all through the inherited shared connection oConn. The methods that check oConn.State do no
 * database work when it is not open. GetSearches collects search IDs and builds each Search
 * through GetSearch. GetSearch reads the header and included archives, then calls GetSearchDetail
 * for the ordered criteria rows. CreateSearch writes a search, its detail rows and its included
 * archives in sequence; addDetailToSearch and RemoveDetailsFromSearch edit detail rows separately.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Ixretix.Objects;


namespace Ixretix.DataAccess
{
    public class Searches : DataConnections
    {
       
        /// <summary>
        /// Receives the UserName passed to GetSearch, GetContentSearchPath or GetSearchDetail
        /// whenever it is non-empty, so it keeps the last such value for this instance.
        /// </summary>
        private string AuthenticatedUser = string.Empty;

        public Searches() : base() { }

        /// <summary>
        /// Includes searches whatever bit 8 of their Options holds.
        /// </summary>
        public List<Search> GetSearches(int ArchiveId){
               return GetSearches(ArchiveId, false);
        }

        /// <summary>
        /// Gets a list of all searches
        /// </summary>
        /// <param name="ArchiveId"> >0 archive specific, -1 for all</param>
        /// <returns></returns>
        public List<Search> GetSearches(int ArchiveId, bool IXonly)
        {
            // ArchiveId -1 selects named searches from every archive; any other value selects only
            // those whose Parent equals it. IXonly also requires bit 8 of Options, so Options 9
            // passes (9 & 8 = 8) and Options 5 does not.
            if (oConn.State == ConnectionState.Open)
            {
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = oConn;
                if (ArchiveId == -1)
                {
                    if (IXonly)
                    {
                        cmd.CommandText = "select s.IID from ssSearches s where s.[Name] is not null and (s.[Options] & 8)=8";
                    }
                    else
                    {
                        cmd.CommandText = "select s.IID from ssSearches s where s.[Name] is not null";
                    }
                }
                else
                {
                    if (IXonly)
                    {
                        cmd.CommandText = "select s.IID from ssSearches s where s.[Name] is not null and s.[Parent]=@ArchiveId and (s.[Options] & 8)=8";
                    }
                    else
                    {
                        cmd.CommandText = "select s.IID from ssSearches s where s.[Name] is not null and s.[Parent]=@ArchiveId";
                    }
                }
                
                // The parameter is added in every case; the queries for -1 simply do not reference
                // it.
                cmd.Parameters.AddWithValue("@ArchiveId", ArchiveId);
                SqlDataReader rdr = cmd.ExecuteReader();
                List<Search> oSearches = new List<Search>();
                
                // Each ID is expanded by GetSearch on the same oConn while this reader is still
                // open, so the connection must allow multiple active result sets. A null from
                // GetSearch is added as is. An empty result returns null rather than an empty
                // list.
                while (rdr.Read())
                {
                    int SearchId = rdr.GetInt32(0);
                    Search oSearch = this.GetSearch(SearchId);
                    oSearches.Add(oSearch);
                }
                rdr.Close();
                if (oSearches.Count > 0)
                    return oSearches;
                else
                    return null;
            }
            else
                return null;
        }

        public Search GetSearch(int SearchId,string UserName="")
        {

            if (!string.IsNullOrEmpty(UserName))
                AuthenticatedUser = UserName;
                
            if (oConn.State == ConnectionState.Open) {
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = oConn;
                // The joins yield one row per included archive, ordered by ssSearchesIncluded.iid,
                // with the search columns repeated on each row. A search with no
                // ssSearchesIncluded row, or with a NULL Name, yields no rows and so null.
                cmd.CommandText = @"select s.IID, s.Name, si.includedarchive [Archive], a.[Name], s.Options, s.Fuzziness, s.grouping, s.Parent from ssSearches s,
                                    ssSearchesIncluded si, ssArchives a where s.[Name] is not null and s.IID=@SearchId 
                                    and s.iid=si.queryid and a.iid=si.includedarchive order by si.iid";
                cmd.Parameters.AddWithValue("@SearchId", SearchId);
                SqlDataReader rdr = cmd.ExecuteReader();
                List<Search> oSearches = new List<Search>();
                if (rdr.HasRows)
                {
                    Search oSearch = new Search();
                    while (rdr.Read()) {
                        bool firstrow = true;
                        SearchArchive oArchive = new SearchArchive();
                        // Each row contributes its archive to the Search's Archives. A NULL
                        // grouping leaves Grouping at its default.
                        oArchive.ID = rdr.GetInt32(2);
                        oArchive.Name = rdr.GetString(3);
                        oSearch.Archives.Add(oArchive);


                        if (firstrow)
                        {
                            oSearch.Id = rdr.GetInt32(0);
                            oSearch.Name = rdr.GetString(1);
                            oSearch.Props = rdr.GetInt32(4);
                            oSearch.Fuzzy = rdr.GetInt32(5);
                            if (!rdr.IsDBNull(6))
                            {
                                oSearch.Grouping = rdr.GetString(6);
                            }
                            oSearch.Parent = rdr.GetInt32(7);
                            oSearch.Detail = GetSearchDetail(oSearch.Id, oSearch.Parent);
                            oSearches.Add(oSearch);
                            firstrow = false;
                        }

                    }
                }   
                rdr.Close();
                // The caller receives the first Search added, or null when no rows matched or
                // oConn was not open.
                if (oSearches.Count > 0)
                    return oSearches[0];
                else
                    return null;
            }
            else
                return null;
        }

        public string GetContentSearchPath(int ArchiveId, string UserName = "") {
            if (!string.IsNullOrEmpty(UserName))
                AuthenticatedUser = UserName;

            // The connection state is not checked here. ExecuteScalar gives null when no archive
            // matches, and a NULL FullTextPath arrives as DBNull, whose ToString is "". Both cases
            // therefore return "".
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = oConn;
            string sql = "select FullTextPath from ssArchives where iid=@ArchiveId";
            cmd.Parameters.AddWithValue("@ArchiveId", ArchiveId);
            cmd.CommandText = sql;
            object sqlResult = cmd.ExecuteScalar();
            cmd.Dispose();

            string result = string.Empty;
            if (sqlResult != null) {
                result = sqlResult.ToString();
            }
            return result;
        }
        /// <summary>
        /// Returns the details of the search criteria
        /// </summary>
        /// <param name="SearchId"></param>
        /// <returns></returns>
        private List<SearchDetail> GetSearchDetail(int SearchId,int ArchiveID,string UserName = "")
        {
            if (!string.IsNullOrEmpty(UserName))
                AuthenticatedUser = UserName;

            SqlCommand cmd = new SqlCommand();
            cmd.Connection = oConn;

            // tableFieldId is the IID of a catalog field in the archive that has properties bit
            // 512 set. When several exist the last row read wins, and it stays 0 when none do. The
            // value becomes Parent on every detail row.
            int tableFieldId = 0;
            string sqlx = "select cat.iid, cat.ListID from ssCatalog cat, ssarchivefields af where cat.iid = af.fieldid and af.archiveid=@ArchiveID and cat.properties & 512=512";
            cmd.Parameters.AddWithValue("@ArchiveID", ArchiveID);
            cmd.CommandText = sqlx;
            SqlDataReader rdr = cmd.ExecuteReader();
            if (rdr.HasRows) {
                while (rdr.Read()) {
                    tableFieldId = rdr.GetInt32(0);
                }
            }
            rdr.Close();

            //This is the filterArrangement
            cmd = new SqlCommand();
            cmd.Connection = oConn;
            
            // Criteria come back in RowId order, the order CreateSearch writes them. Each row is
            // joined to its catalog field for list, filter, type and format settings.
            string sql = "select sd.[IID],sd.[FieldID],sd.[Prompt],sd.[Operator],sd.[Value], cat.ListID, cat.Properties, cat.DataType, cat.DisplayFormat, cat.Filter1ID, cat.Filter2ID from ssSearches s, ssSearchDetail sd join ssCatalog cat on sd.FieldID = cat.IID where s.[IID]=sd.[QueryID] and [QueryID]=@QUERYID order by [RowId]";
            
            cmd.Parameters.AddWithValue("@QUERYID", SearchId);
            cmd.CommandText = sql;
            
            List<SearchDetail> desList = new List<SearchDetail>();
            rdr = cmd.ExecuteReader();
            if (rdr.HasRows) {
                while (rdr.Read()) {
                    SearchDetail des = new SearchDetail();
                    des.ID = rdr.GetInt32(0);
                    des.FID = rdr.GetInt32(1);
                    // NULL list and filter IDs keep the SearchDetail defaults, while Prompt, VAL
                    // and Mask fall back to "". Operator, Properties and DataType are read as
                    // non-NULL ints.
                    if (!rdr.IsDBNull(5)){ des.ListID = rdr.GetInt32(5); }
                    if (!rdr.IsDBNull(9)){ des.ListF1 = rdr.GetInt32(9); }
                    if (!rdr.IsDBNull(10)){ des.ListF2 = rdr.GetInt32(10); }
                    if (!rdr.IsDBNull(2))
                    {
                        des.Prompt = rdr.GetString(2);
                    } 
                    else
                    {
                        des.Prompt = string.Empty;
                    }
                    des.Operator = rdr.GetInt32(3);
                    if (!rdr.IsDBNull(4))
                    {
                        // The value is cast to string, so the column must hold character data.
                        des.VAL = (string)rdr.GetValue(4);
                    }
                    else
                    {
                        des.VAL = string.Empty;
                    }
                    des.Prop = rdr.GetInt32(6);
                    des.FieldType = rdr.GetInt32(7);
                    if (!rdr.IsDBNull(8))
                    {
                        des.Mask = rdr.GetString(8);
                    }
                    else
                    {
                        des.Mask = string.Empty;
                    }
                    des.Parent = tableFieldId;

                    desList.Add(des);
                }
            }
            rdr.Close();
            cmd.Dispose();

            return desList;
        }

        public int CreateSearch(int archiveId, Search search, List<SearchDetail> details)
        {
            // -1 is returned when oConn is not open.
            int searchId = -1;
            if (oConn.State == ConnectionState.Open) {
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = oConn;
                //create the search record
                string table = "ssSearches";
                string column = "Name";
                // Widens ssSearches.Name to varchar(MAX) when its declared maximum length is not
                // greater than 100. Any error from this schema change is swallowed, so the insert
                // below still runs.
                string sql = "if (select character_maximum_length FROM   information_schema.columns WHERE  table_name = '" + table + "' and column_name = '" + column + "') !> 100 begin alter table [ssSearches] alter column [Name] varchar(MAX) not null end";
                try{
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                }
                catch { 
                //ssSearches already updated
                
                }
                // OUTPUT INSERTED.IID makes ExecuteScalar return the new search's IID.
                // SearchNested is always stored as 'False', and a null Name or Grouping is stored
                // as "".
                cmd.CommandText = "insert ssSearches ([Name],[Parent],[SearchNested],[Options],[Fuzziness], [Grouping]) " +
                    " OUTPUT INSERTED.IID values(@Name,@Parent,'False',@Options,@Fuzziness,@Grouping);";
                cmd.Parameters.AddWithValue("@Name", search.Name ?? string.Empty);
                cmd.Parameters.AddWithValue("@Parent", archiveId);
                cmd.Parameters.AddWithValue("@Options", search.Props);
                cmd.Parameters.AddWithValue("@Fuzziness", search.Fuzzy);
                cmd.Parameters.AddWithValue("@Grouping", search.Grouping ?? string.Empty);
                searchId = (int)cmd.ExecuteScalar();
                int rowid = 0;
                // Detail rows get RowId 0, 1, 2, and so on in list order, which GetSearchDetail
                // uses to restore that order. A VAL other than "" is stored in Value; otherwise
                // Prompt is stored, with null as "".
                foreach (SearchDetail searchDetail in details)
                {
                    cmd.Parameters.Clear();
                    cmd.CommandText = "insert ssSearchDetail ([QueryID],[FieldID],[RowId],[Operator]";
                    if (searchDetail.VAL != "")
                    {
                        cmd.CommandText = cmd.CommandText + ",[Value]) values (" + searchId + "," + searchDetail.FID + "," + rowid + "," + searchDetail.Operator + ",@Value)";
                        cmd.Parameters.AddWithValue("@Value", searchDetail.VAL);
                    }
                    else
                    {
                        cmd.CommandText = cmd.CommandText + ",[Prompt]) values (" + searchId + "," + searchDetail.FID + "," + rowid + "," + searchDetail.Operator + ",@Prompt)";
                        cmd.Parameters.AddWithValue("@Prompt", searchDetail.Prompt ?? string.Empty);
                    }
                    cmd.ExecuteNonQuery();
                    rowid++;
                }
                // Clearing leaves no @Value or @Prompt parameter on the archive inserts. These
                // inserts run without a transaction, so a failure partway keeps the rows already
                // written.
                cmd.Parameters.Clear();
                foreach (SearchArchive archive in search.Archives)
                {
                    cmd.CommandText = "insert ssSearchesIncluded ([QueryID],[IncludedArchive]) values (" + searchId + "," + archive.ID + ")";
                    cmd.ExecuteNonQuery();
                }
                cmd.Dispose();
            }
            return searchId;
        }

        public int addDetailToSearch(int queryId, SearchDetail row) {
            // Appends one criterion with RowId 0, using the same Value-or-Prompt rule as
            // CreateSearch. It returns 1 whether or not oConn was open.
            if (oConn.State == ConnectionState.Open) {
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = oConn;
                cmd.CommandText = "insert ssSearchDetail ([QueryID],[FieldID],[RowId],[Operator]";

                if (row.VAL != ""){
                    cmd.CommandText = cmd.CommandText + ",[Value]) values (" + queryId + "," + row.FID + ",0," + row.Operator + ",@Value)";
                    cmd.Parameters.AddWithValue("@Value", row.VAL);
                }else{
                    cmd.CommandText = cmd.CommandText + ",[Prompt]) values (" + queryId + "," + row.FID + ",0," + row.Operator + ",@Prompt)";
                    cmd.Parameters.AddWithValue("@Prompt", row.Prompt ?? string.Empty);
                }
                cmd.ExecuteNonQuery();
                cmd.Dispose();
            }
            return 1;
        }

        public void RemoveDetailsFromSearch(int queryId) {
            // Removes every criterion row of the search, leaving the search and its archive links
            // in place.
            if (oConn.State == ConnectionState.Open) {
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = oConn;
                cmd.CommandText = "delete from ssSearchDetail where QueryId = @queryid";
                cmd.Parameters.AddWithValue("@queryid", queryId);
                cmd.ExecuteNonQuery();
                cmd.Dispose();
            }
        }

        public int getBrowseSearchFromArchiveId(int archiveId)
        {
            // Returns the IID of a search in the archive whose name starts with "Browse". With
            // several matches the last row read wins, and -1 means none was found or oConn was not
            // open.
            int queryId = -1;
            SqlCommand cmd = new SqlCommand();
            if (oConn.State == ConnectionState.Open)
            {
                cmd.Connection = oConn;
                cmd.CommandText = "select [IID] from ssSearches where Parent = @archiveId AND Name LIKE 'Browse%'";
                cmd.Parameters.AddWithValue("@archiveId", archiveId);
                SqlDataReader rdr = cmd.ExecuteReader();
                while (rdr.Read())
                {
                    queryId = rdr.GetInt32(0);
                }
                rdr.Close();
            }
            cmd.Dispose();
            return queryId;
        }

        public int DeleteSearchAndSecurity(List<Search> searches) {
            // For each non-null search, deletes ssSecurity rows with that FolderId and a Type
            // above 1, then runs ssSearches_Delete with the search ID. Null entries are skipped,
            // and 0 is returned in every case.
            if (oConn.State == ConnectionState.Open) {
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = oConn;
                foreach (Search search in searches) {
                    if (search != null) {
                        cmd.CommandText = "delete from ssSecurity where FolderId = @ID and [Type] > 1";
                        cmd.Parameters.AddWithValue("@ID", search.Id);
                        // CommandType is set back to Text on each pass because the
                        // stored-procedure call below switches it. Each parameter is removed after
                        // use so the next search can add it again under the same name.
                        cmd.CommandType = CommandType.Text;
                        cmd.ExecuteNonQuery();
                        cmd.Parameters.RemoveAt("@ID");

                        cmd.CommandText = "ssSearches_Delete";
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@SearchID", search.Id);
                        cmd.ExecuteNonQuery();
                        cmd.Parameters.RemoveAt("@SearchID");
                        cmd.Dispose();
                    }
                }
            }

            return 0;
        }
    }
}
