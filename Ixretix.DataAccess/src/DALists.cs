/*
 * Reads and maintains named value lists and pick-list definitions held in the SQL Server tables
 * ssList, ssListValues, ssCatalog and ssListMapping. GetList(int, SqlConnection), ListValues and
 * GetPickList work on the inherited shared connection oConn, which the caller's connection may
 * replace. The remaining methods open a short-lived SqlConnection from DbConnectionString for each
 * call. A list's items come either from its stored values or, when ssList names an external
 * assembly, from a ListFieldData method loaded by reflection. GetDynamicList resolves a field and
 * two filter values to a list ID through ssListMapping, then loads that list with GetList(int).
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Data.SqlClient;
using Ixretix.Objects;


namespace Ixretix.DataAccess
{
    public class DALists : DataConnections
    {
        /// <summary>
        /// Holds the message of the last exception caught by GetList(int, SqlConnection) or
        /// GetPickList, or "No data returned" when a list has no stored values. It is never cleared
        /// on success, so a message from an earlier call can remain.
        /// </summary>
        public string ErrorInfo {get;set;}

        public DALists():base() {}


        public DALists(string DbConnectionString):base(DbConnectionString) {}


        /// <summary>
        /// Gets a List and its items
        /// </summary>
        /// <param name="ListID">ID of List to retrieve</param>
        /// <param name="connection">Connection to use</param>
        /// <returns></returns>
        public List GetList(int ListID, SqlConnection connection)
        {
            // A non-null connection replaces the shared oConn for this call and for later ones. If
            // the connection in use is not open, nothing is queried and the freshly constructed
            // List is returned unchanged.
            if (connection != null) { oConn = connection; }
            List oNewList = new List();
            if (oConn.State == ConnectionState.Open)
            {
                SqlDataReader rdr = null;
                try
                {
                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = oConn;
                    string assembly = "";
                    string parameters = "";
                    // The header query reads the name, the assembly path and the assembly
                    // parameters. A NULL externalassembly or assemblyparameters leaves assembly or
                    // parameters as "".
                    cmd.CommandText = "select iid, [name], externalassembly, assemblyparameters from ssList where iid=@ListID";
                    cmd.Parameters.AddWithValue("@ListID", ListID);
                    rdr = cmd.ExecuteReader();
                    if (rdr.HasRows)
                    {
                        while (rdr.Read())
                        {
                            oNewList.ID = rdr.GetInt32(0);
                            oNewList.Name = rdr.GetString(1);
                            if (!rdr.IsDBNull(2))
                            {
                                assembly = rdr.GetString(2);
                            }
                            if (!rdr.IsDBNull(3))
                            {
                                parameters = rdr.GetString(3);
                            }
                        }
                    }
                    rdr.Close();
                    // A Name still equal to "" after the header query means no ssList row matched
                    // ListID, and null is returned.
                    if (oNewList.Name == "")
                    {
                        return null;
                    }
                    // When an assembly path is stored, items come only from that assembly and the
                    // ssListValues rows are never read.
                    if (assembly != "")
                    {
                        // A missing file yields null. Otherwise the assembly is loaded from the
                        // path and its types are scanned in order. The first type exposing a
                        // public method named ListFieldData is created through its parameterless
                        // constructor, and the method is called with the stored parameters string.
                        // Its result is cast to List<string>.
                        if (!System.IO.File.Exists(assembly))
                        {
                            return null;
                        }
                        MethodInfo oMethodInfo = null;
                        Assembly oAssembly = Assembly.LoadFrom(assembly);
                        Type[] oTypes = oAssembly.GetTypes();
                        foreach (Type oType in oTypes)
                        {
                             oMethodInfo = oType.GetMethod("ListFieldData");
                             if (oMethodInfo != null)
                             {
                                 string oClassName = oType.FullName;
                                 object oClassInstance = oAssembly.CreateInstance(oClassName);
                                 List<string> lstItems = (List<string>)oType.InvokeMember("ListFieldData", BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance, null, oClassInstance, new object[] { parameters });
                                 foreach (string item in lstItems)
                                 {
                                     oNewList.Items.Add(item);
                                 }
                                 // The scan stops at the first matching type. A non-empty result
                                 // returns the list, while an empty one returns null, as does an
                                 // assembly with no such type. A load, invoke or cast error is
                                 // caught below, leaving ErrorInfo set and the list returned.
                                 if (oNewList.Items.Count > 0)
                                 {
                                     return oNewList;
                                 }
                                 return null;
                             }
                        }
                        return null;
                    }
                    // The second query reuses the command, so it still carries the @ListID
                    // parameter. NULL values are filtered in SQL and "" values in the loop, so
                    // stored values "a", "" and "b" yield Items "a" and "b".
                    cmd.CommandText = "select l.iid,l.name, v.[value] from ssList as l join ssListValues as v on l.iid=v.ListID where l.iid =@ListID and v.[value] is not Null";
                    rdr = cmd.ExecuteReader();
                    if (rdr.HasRows)
                    {
                        int counter = 0;
                        while (rdr.Read())
                        {
                            string sValue = rdr.GetString(2);
                            if (!string.IsNullOrEmpty(sValue))
                            {
                                oNewList.Items.Add(sValue);
                            }
                            counter++;
                        }
                    }
                    else
                    {
                        // Reached when the list exists but has no non-NULL values; the list is
                        // still returned with no items added.
                        ErrorInfo = "No data returned";
                    }
                }
                catch (Exception e)
                {
                    ErrorInfo = e.Message;
                }
                finally
                {
                    // Closes a reader left open when an exception interrupted either query.
                    if (rdr != null && !rdr.IsClosed)
                    {
                        rdr.Close();
                    }
                }
            }
            return oNewList;
        }

        /// <summary>
        /// Returns the values for a List which don't depend on parameters
        /// </summary>
        /// <param name="SQLSELECT">SQL select statement listing Value column in a query</param>
        /// <returns></returns>
        public List<string> ListValues(string SQLSELECT)
        {
            // Runs a caller-supplied SELECT unchanged and collects column 0 of every row with
            // GetString, so that column must hold non-NULL character data. An empty SQL string
            // returns an empty list without touching the database. Any execution or read error
            // returns null.
            List<string> oItems = new List<string>();
            if (SQLSELECT != string.Empty)
            {
                SqlCommand cmd2 = new SqlCommand();
                cmd2.Connection = oConn;
                if (oConn.State == ConnectionState.Closed)
                {
                    // Opens the shared connection only when its state is Closed; any other state
                    // goes to ExecuteReader unchanged.
                    OpenConnection();
                }
                cmd2.CommandText = SQLSELECT;
                SqlDataReader rdr = null;
                try
                {
                    rdr = cmd2.ExecuteReader();
                    if (rdr != null)
                    {
                        while (rdr.Read())
                        {
                            oItems.Add(rdr.GetString(0));
                        }
                        rdr.Close();
                    }
                }
                catch (Exception)
                {
                    return null;
                }
                cmd2.Dispose();
            }

            return oItems;
        }

        /// <summary>
        /// Gets the details of the Pick List
        /// </summary>
        /// <param name="ListID">ID of the Catalog Item (Pick List Type)</param>
        /// <param name="Property">Properties of the Item determine if Dynamic or Static</param>
        /// <param name="connection">Connection to use - OPEN</param>
        /// <returns></returns>
        public PickList GetPickList(int ListID, int Property, SqlConnection connection)
        {
            // As in GetList, a non-null connection replaces oConn. A connection that is not open
            // returns null without querying.
            PickList oPickList = null;
            if (connection != null) { oConn = connection; }
            SqlDataReader rdr = null;
            if (oConn.State == ConnectionState.Open)
            {
                try
                {
                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = oConn;
                    // listid, filter1id and filter2id are read with GetInt32, so a NULL in any of
                    // them throws and the catch below returns null. If no row matches, the
                    // PickList keeps its default values.
                    cmd.CommandText = "select c.iid,c.name,c.listid,c.filter1id,c.filter2id from sscatalog as c where c.iid = @ListID";
                    cmd.Parameters.AddWithValue("@ListID", ListID);
                    rdr = cmd.ExecuteReader();
                    oPickList = new PickList();
                    while (rdr.Read())
                    {
                        oPickList.ID = rdr.GetInt32(0);
                        oPickList.Name = rdr.GetString(1);
                        oPickList.ListID = rdr.GetInt32(2);
                        oPickList.Filter1ID = rdr.GetInt32(3);
                        oPickList.Filter2ID = rdr.GetInt32(4);
                    }
                    rdr.Close();
                    
                    //Get mapping if it's a dynamic list
                    const int DYNAMICLIST = 128;
                    // Bit 128 of Property marks a dynamic list. Property 130 gives 130 & 128 = 128
                    // and loads mappings, while Property 2 gives 0 and skips them.
                    if ((Property & DYNAMICLIST) == DYNAMICLIST)
                    {
                        // The reused command keeps @ListID, so mappings match on fieldid equal to
                        // the catalog IID. Mapping is assigned only when rows exist. In each
                        // ListMapping a NULL filter value stays null, and ParentID is the
                        // requested ID.
                        cmd.CommandText = "select m.filter1value,m.filter2value,m.listid from sslistmapping as m where m.fieldid = @ListID";
                        rdr = cmd.ExecuteReader();
                        if (rdr.HasRows)
                        {
                            oPickList.Mapping = new List<ListMapping>();
                            while (rdr.Read())
                            {
                                ListMapping oMapping = new ListMapping();
                                oMapping.ParentID = ListID;
                                oMapping.Filter1Value = rdr.IsDBNull(0) ? null : rdr.GetString(0);
                                oMapping.Filter2Value = rdr.IsDBNull(1) ? null : rdr.GetString(1);
                                oMapping.ListID = rdr.GetInt32(2);
                                oPickList.Mapping.Add(oMapping);
                            }
                        }
                        rdr.Close();
                    }
                }
                catch (Exception e)
                {
                    ErrorInfo = e.Message;
                    return null;
                }
        
            }
            return oPickList;
        }

        public List<List> GetLists()
        {
            // Uses its own connection, independent of oConn, and returns the ID and Name of every
            // ssList row without loading items. An empty table gives an empty list, and errors are
            // not caught.
            List<List> Lists = new List<List>();
            using (SqlConnection con = new SqlConnection(base.DbConnectionString))
            {
                string sql = "select IID, Name from ssList";
                using (SqlCommand cmd = new SqlCommand(sql, con))
                {
                    con.Open();
                    SqlDataReader rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        List l = new List();
                        l.ID = rdr.GetInt32(0);
                        l.Name = rdr.GetString(1);
                        Lists.Add(l);
                    }
                }
            }
            return Lists;
        }

        public List GetList(int ListID)
        {
            // ID 0 marks "not found". It changes only when a row with the requested IID is read,
            // so no match returns null. This overload ignores externalassembly and takes Items
            // from GetListValues, which is null if reading values failed.
            List l = new List();
            l.ID = 0;
            using (SqlConnection con = new SqlConnection(base.DbConnectionString))
            {
                string sql = "select IID, Name from ssList where IID = @ListID";
                using (SqlCommand cmd = new SqlCommand(sql, con))
                {
                    cmd.Parameters.AddWithValue("@ListID", ListID);
                    con.Open();
                    SqlDataReader rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        l = new List();
                        l.ID = rdr.GetInt32(0);
                        l.Name = rdr.GetString(1);
                    }
                }
            }
            if (l.ID > 0)
            {
                l.Items = GetListValues(ListID);
                return l;
            }
            else
            {
                return null;
            }
        }

        private Values GetListValues(int ListID)
        {
            // Reads every value for the list on a fresh connection. NULLs are not filtered here,
            // and GetString throws on one, so a NULL value or any other failure returns null
            // rather than a partial collection.
            Values values = new Values();
            string sql = "select Value from ssListValues where ListID = @ListID";
            using (SqlConnection con = new SqlConnection(base.DbConnectionString))
            {
                using (SqlCommand cmd = new SqlCommand(sql, con))
                {
                    cmd.Parameters.AddWithValue("@ListID", ListID);
                    try{
                        if (con.State!=ConnectionState.Open){
                            con.Open();
                        }
                        SqlDataReader rdr = cmd.ExecuteReader();
                        while (rdr.Read())
                        {
                            values.Add(rdr.GetString(0)); 
                        }
                    }
                    catch(Exception){
                        return null;
                    }
                }
            }
            return values;
        }

        public int CreateList(List oList)
        {
            // Inserts only the name and returns scope_identity() from the same batch, which is the
            // IID produced by this insert. The new ID is also written back into oList.ID. Items
            // are not stored here.
            using (SqlConnection con = new SqlConnection(base.DbConnectionString))
            {
                string sql = "insert into ssList (Name) values (@listName); SELECT CAST(scope_identity() AS int)";
                using (SqlCommand cmd = new SqlCommand(sql, con))
                {
                    cmd.Parameters.AddWithValue("@listName", oList.Name);
                    con.Open();
                    oList.ID = (int)(cmd.ExecuteScalar());
                }
            }
            return oList.ID;
        }

        public List UpdateList(List S9List)
        {
            // Renames the list by IID, then replaces its stored values only when Items is
            // non-empty. An empty Items therefore leaves the existing ssListValues rows in place.
            // The result is null when the value replacement failed, otherwise the same object.
            string sql = "update ssList set name = @listName where IID = @listID";
            using (SqlConnection con = new SqlConnection(base.DbConnectionString))
            {
                using(SqlCommand cmd = new SqlCommand(sql,con))
                {
                    cmd.Parameters.AddWithValue("@listName", S9List.Name);
                    cmd.Parameters.AddWithValue("@listID", S9List.ID);
                    con.Open();
                    cmd.ExecuteScalar();
                }
            }
            if (S9List.Items.Count > 0)
            {
                S9List = UpdateListValues(S9List);
            }
            return S9List;
        }

        private List UpdateListValues(List S9List)
        {
            // Deletes every value for the list and inserts Items in index order, all inside one
            // transaction, so the table ends with either the old set or the complete new one. If
            // any insert fails, the transaction is rolled back, restoring the previous values, and
            // null is returned.
            string sql = "delete from ssListValues where ListID = @listID";
            using (SqlConnection con = new SqlConnection(base.DbConnectionString))
            {
                using (SqlCommand cmd = new SqlCommand(sql, con))
                {
                    cmd.Parameters.AddWithValue("@listID", S9List.ID);
                    con.Open();
                    SqlTransaction tran = con.BeginTransaction();
                    cmd.Transaction = tran;
                    cmd.ExecuteNonQuery();
                    for (int i = 0; i < S9List.Items.Count; i++)
                    {
                        cmd.CommandText = "insert into ssListValues(ListID, [Value]) values (@listID, @listValue)";
                        // Clearing before each insert keeps AddWithValue from adding a second
                        // @listID entry to the collection.
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@listID", S9List.ID);
                        cmd.Parameters.AddWithValue("@listValue", S9List.Items[i]);
                        try
                        {
                            cmd.ExecuteNonQuery();
                        }
                        catch (Exception){
                            tran.Rollback();
                            return null;
                        }
                        
                    }
                    tran.Commit();
                }
            }
            return S9List;
        }

        public int DeleteList(int listID)
        {
            // Returns the number of ssList rows removed, 0 when none matched. The values are then
            // deleted on the same command, which reuses its @listID parameter and runs outside any
            // transaction.
            int result = 0;
            using (SqlConnection con = new SqlConnection(base.DbConnectionString))
            {
                string sql = "delete from ssList where IID = @listID";
                using (SqlCommand cmd = new SqlCommand(sql, con))
                {
                    cmd.Parameters.AddWithValue("@listID", listID);
                    con.Open();
                    result = cmd.ExecuteNonQuery();
                    cmd.CommandText = "delete from ssListValues where ListID = @listID";
                    cmd.ExecuteNonQuery();
                }
            }
            return result;
        }

        public List GetDynamicList(int FieldID, string Filter1Value, string Filter2Value)
        {
            // An empty or null filter matches stored values that are NULL or '', while a supplied
            // filter must match exactly.
            List oList = null;
            int ListID = 0;
            string qry = "select ListID from ssListMapping where FieldID= @FieldID";
            // For example, FieldID 7 with Filter1Value "A" and Filter2Value null gives "select
            // ListID from ssListMapping where FieldID= @FieldID and Filter1Value=@Filter1Value and
            // isnull(Filter2Value,'')=''".
            if (string.IsNullOrEmpty(Filter1Value))
            {
                qry += " and isnull(Filter1Value,'')=''";
            }
            else
            {
                qry += " and Filter1Value=@Filter1Value";
            }
            if (string.IsNullOrEmpty(Filter2Value))
            {
                qry += " and isnull(Filter2Value,'')=''";
            }
            else
            {
                qry += " and Filter2Value=@Filter2Value";
            }
            using (SqlConnection con = new SqlConnection(DbConnectionString))
            {
                using (SqlCommand cmd = new SqlCommand(qry, con))
                {
                    cmd.Parameters.AddWithValue("@FieldID", FieldID);
                    // Each filter parameter is added only when its clause references it.
                    if (!string.IsNullOrEmpty(Filter1Value))
                    {
                        cmd.Parameters.AddWithValue("@Filter1Value", Filter1Value);
                    }
                    if (!string.IsNullOrEmpty(Filter2Value))
                    {
                        cmd.Parameters.AddWithValue("@Filter2Value", Filter2Value);
                    }
                    try
                    {
                        if (con.State != ConnectionState.Open)
                        {
                            con.Open();
                        }
                        // ExecuteScalar returns ListID from the first matching row. When no row
                        // matches it returns null and the cast throws; the empty catch swallows
                        // that, as it does connection errors, leaving ListID at 0.
                        ListID = (int)cmd.ExecuteScalar();
                    }
                    catch { }
                }
            }
            // A found mapping loads the list by ID, which yields null if that ssList row no longer
            // exists. Otherwise the caller gets a List holding an empty Values collection rather
            // than null.
            if (ListID > 0)
            {
                oList = GetList(ListID);
            }
            else
            {
                oList = new List();
                oList.Items = new Values(new List<string>());
            }
            return oList;
        }


    }
}
