/*
 * Stores definitions of external data sources and their field mappings in SQL Server, and queries
 * those sources through OLE DB to return candidate matches. A source row holds an OLE DB
 * connection string and a table or procedure name. Each mapping row pairs an internal field id
 * with a column of that source. RunDataXChange asks IsStoredProcedure how to treat the name, then
 * either calls the procedure with the given values by position or builds a SELECT from the
 * mappings, and turns each result row into FieldItems keyed by the mapped field id.
 * InsertDXCMapping writes Source.ID into each mapping row, so that id must already hold the value
 * InsertDXCSource returned, which that method does not assign itself.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using Ixretix.Objects;

namespace Ixretix.DataAccess
{
    /// <summary>
    /// Holds only the metadata connection string. Source databases are reached through the
    /// connection string stored in each source.
    /// </summary>
    public class DADataXChange
    {
        public string DbConnectionString { get; set; }

        public DADataXChange(string DbConnectionString)
        {
            this.DbConnectionString = DbConnectionString;
        }

        public int InsertDXCSource(DataXChangeSource Source)
        {
            try
            {
                using (System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection(DbConnectionString))
                {
                    string Query = "";
                    connection.Open();
                    using (System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(Query, connection))
                    {
                        // Running SELECT scope_identity() in the same batch returns the identity
                        // created by this insert, and the cast gives an int for ExecuteScalar.
                        command.CommandText = "insert into ssDataXCSource ([ArchiveID], [SourceName], [ConnectionString], [TableName]) VALUES (@ArchiveID, @SourceName, @ConnectionString, @TableName); SELECT CAST(scope_identity() AS int)";
                        command.Parameters.AddWithValue("@ArchiveID", Source.ArchiveID);
                        command.Parameters.AddWithValue("@SourceName", Source.SourceName);
                        command.Parameters.AddWithValue("@ConnectionString", Source.ConnectionString);
                        command.Parameters.AddWithValue("@TableName", Source.TableName);
                        return (int)command.ExecuteScalar();

                    }

                }
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as a plain Exception that carries only the original
                // message; the original exception is not attached as an inner exception.
                throw new Exception("Unable to Add DataXChange Source: " + ex.Message);
            }
        }

        /// <summary>
        /// Inserts one row per mapping over a single open connection. If one insert fails, the rows
        /// already written stay, the remaining rows are skipped, and the error is rewrapped. An
        /// empty Mapping inserts nothing. A null Mapping makes the foreach throw, and that error is
        /// wrapped too.
        /// </summary>
        public void InsertDXCMapping(DataXChangeSource Source)
        {
            try
            {
                using (System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection(DbConnectionString))
                {
                    string Query = "";
                    connection.Open();
                    foreach (DataXChangeMapping Field in Source.Mapping)
                        using (System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(Query, connection))
                        {
                            command.CommandText = "insert into ssDataXCMapping ([SourceID], [FieldID], [SourceField]) VALUES (@SourceID, @FieldID, @SourceField)";
                            command.Parameters.AddWithValue("@SourceID", Source.ID);
                            command.Parameters.AddWithValue("@FieldID", Field.FieldID);
                            command.Parameters.AddWithValue("@SourceField", Field.SourceField);
                            command.ExecuteNonQuery();

                        }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to Add DataXChange Mapping: " + ex.Message);
            }
        }

        public List<DXCSource> GetDXCSources(int ArchiveID = 0)
        {
            List<DXCSource> objects = new List<DXCSource>();
            using (System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection(DbConnectionString))
            {
                string Query = @"select IID, ArchiveID, SourceName from ssDataXCSource";
                using (System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(Query, connection))
                {
                    if (ArchiveID > 0)
                    {
                        command.CommandText += " where ArchiveID=@archive";
                        command.Parameters.AddWithValue("@archive", ArchiveID);
                    }
                    // Appended after the optional filter so that the WHERE clause comes before
                    // ORDER BY.
                    command.CommandText += " order by SourceName";
                    connection.Open();
                    System.Data.SqlClient.SqlDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        DXCSource Source = new DXCSource()
                        {
                            ID = reader.GetInt32(0),
                            ArchiveID = reader.GetInt32(1),
                            SourceName = reader.GetString(2)
                        };
                        objects.Add(Source);
                    }
                }

            }
            return objects;
        }
        /// <summary>
        /// If no row matches, ID and the other fields are never assigned, and the mapping lookup
        /// runs with whatever ID the new object holds.
        /// </summary>
        public DataXChangeSource GetDXCSource(int DXCID)
        {
            DataXChangeSource Source = new DataXChangeSource();
            using (System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection(DbConnectionString))
            {
                string Query = @"select ArchiveID, SourceName, ConnectionString, TableName from ssDataXCSource where IID=@id";
                using (System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(Query, connection))
                {
                    command.Parameters.AddWithValue("@id", DXCID);
                    connection.Open();
                    System.Data.SqlClient.SqlDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        Source.ID = DXCID;
                        Source.ArchiveID = reader.GetInt32(0);
                        Source.SourceName = reader.GetString(1);
                        Source.ConnectionString = reader.GetString(2);
                        Source.TableName = reader.GetString(3);
                    }
                    // The reader must be closed before GetDXCMapping runs a second reader on the
                    // same open connection. Without that, SqlClient refuses the second
                    // ExecuteReader unless multiple active result sets are enabled.
                    reader.Close();
                    Source.Mapping = GetDXCMapping(Source.ID, connection);
                }
            }
            return Source;
        }

        /// <summary>
        /// Expects an already open connection and leaves it open; the caller's using block disposes
        /// it.
        /// </summary>
        List<DataXChangeMapping> GetDXCMapping(int DXCID, System.Data.SqlClient.SqlConnection SqlConn)
        {
            List<DataXChangeMapping> objects = new List<DataXChangeMapping>();
            string Query = @"select FieldID, SourceField from ssDataXCMapping where SourceID=@id";
            using (System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(Query, SqlConn))
            {
                command.Parameters.AddWithValue("@id", DXCID);
                System.Data.SqlClient.SqlDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    DataXChangeMapping Mapping = new DataXChangeMapping()
                    {
                        FieldID = reader.GetInt32(0),
                        SourceField = reader.GetString(1)
                    };
                    objects.Add(Mapping);
                }
            }
            return objects;
        }

        /// <summary>
        /// Returns at most one DataXChangeMatch per result row. Each match lists one FieldItem per
        /// result column, and NULL columns appear as "".
        /// </summary>
        public List<DataXChangeMatch> RunDataXChange(DataXChangeSource Source, List<Field> Fields, List<FieldItem> Values)
        {
            List<DataXChangeMatch> Matches = new List<DataXChangeMatch>();
            //strategy 1: Run Stored Procedure
            Dictionary<int, string> parameters = null;
            int i = 1;
            // This check opens its own connection to the source before the main query runs.
            bool IsProcedure = IsStoredProcedure(Source);
            string Query = "";
            if (IsProcedure)
            {
                parameters = new Dictionary<int, string>();
                // OLE DB binds ? markers by position, so one marker is added per value in Values
                // order, and the parameters are numbered from 1. For two values, "exec P ?, ?," is
                // trimmed to "exec P ?, ?". With no values the text stays "exec P".
                Query = "exec " + Source.TableName;
                foreach (FieldItem v in Values)
                {
                    Query = Query + " ?,";
                    // A multi-valued item passes only its first entry to the procedure.
                    if (v.MVAL != null && ((List<string>)v.MVAL).Count > 0)
                    {
                        parameters.Add(i, ((List<string>)v.MVAL)[0]);
                    }
                    else
                    {
                        parameters.Add(i, v.VAL);
                    }
                    i++;
                }
                if(Query.EndsWith(","))
                {
                    Query = Query.TrimEnd(',');
                }
            }
            else
            {
                //strategy 2 - Build a Search
                parameters = new Dictionary<int, string>();
                // Each mapping adds a column aliased ssField{FieldID}. A multi-valued match
                // becomes an OR group, a single VAL becomes an equality test, and a field with no
                // value joins an "is not null" OR group. For example, mappings A(3)="x", B(4) with
                // no value, and C(5)={"p","q"} give "select distinct top 100 A as ssField3, B as
                // ssField4, C as ssField5 from T where A= ? and (C = ? or C = ?)  and (B is not
                // null)", with parameters 1="x", 2="p", 3="q".
                Query = @"select distinct top 100 ";
                string Fieldslist = "";
                string Restrictions = "";
                string nullFields = "";
                foreach (DataXChangeMapping Field in Source.Mapping)
                {
                    Fieldslist = Fieldslist + Field.SourceField + " as ssField" + Field.FieldID + ", ";
                    FieldItem match = Values.FirstOrDefault(l => l.ID.Equals(Field.FieldID));
                    if (match != null && match.MVAL != null && ((List<String>)match.MVAL).Count > 0)
                    {
                        string OrName = "(";
                        foreach (string s in (List<String>)match.MVAL)
                        {
                            OrName = OrName + Field.SourceField + " = ? or ";
                            parameters.Add(i, s);
                            i++;
                        }
                        // Removes the final " or " (4 characters) before the group is closed.
                        OrName = OrName.Substring(0, OrName.Length-4);
                        OrName += ")";
                        Restrictions = Restrictions + OrName + " and ";

                    }
                    else if (match != null && match.VAL != null)
                    {
                        Restrictions = Restrictions + Field.SourceField + "= ? and ";
                        parameters.Add(i, match.VAL);
                        i++;
                    }
                    else
                    {
                        nullFields = nullFields + Field.SourceField + " is not null or ";
                    }
                }
                // Trim removes the trailing space first, so TrimEnd can then drop the last comma.
                Fieldslist = Fieldslist.Trim().TrimEnd(',');
                Query = Query + Fieldslist + " from " + Source.TableName + " where ";
                if (Restrictions.Length > 0)
                {
                    // Removes "and " from the trailing " and ", which leaves one space before any
                    // later text.
                    Restrictions = Restrictions.Substring(0, Restrictions.Length - 4);
                    Query = Query + Restrictions;
                    if (nullFields.Length > 0)
                        Query = Query + " and ";
                }
                if (nullFields.Length > 0)
                {
                    // Removes the final " or " and wraps the group, so that any non-null column
                    // satisfies it.
                    nullFields = nullFields.Substring(0, nullFields.Length - 4);
                    Query = Query + "(" + nullFields + ")";
                }
            }

            using (System.Data.OleDb.OleDbConnection connection = new System.Data.OleDb.OleDbConnection(Source.ConnectionString))
            {
                using (System.Data.OleDb.OleDbCommand command = new System.Data.OleDb.OleDbCommand(Query, connection))
                {
                    if (IsProcedure)
                    {
                        // The exec statement is sent as text, so its ? markers bind in the same
                        // way as those of the search query.
                        command.CommandType = CommandType.Text;
                    }
                    // Parameters are added in key order 1..i-1 because OLE DB matches them to ?
                    // markers by position; the names given here play no part in binding.
                    for (int j = 1; j < i; j++)
                    {
                        command.Parameters.AddWithValue(j.ToString(), parameters[j]);
                    }
                    connection.Open();
                    OleDbDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        DataXChangeMatch match = new DataXChangeMatch() { Match = new List<FieldItem>() };
                        for (int k = 0; k < reader.FieldCount; k++)
                        {
                            // Column k is labelled with the FieldID of the k-th mapping. This
                            // holds for the built search because its select list follows Mapping
                            // order. A procedure's result columns must follow the same order, and
                            // more columns than mappings throws ArgumentOutOfRangeException.
                            FieldItem Result = new FieldItem() { ID = Source.Mapping[k].FieldID };
                            if (!reader.IsDBNull(k))
                            {
                                Result.VAL = reader.GetValue(k).ToString();
                            }
                            else
                            {
                                Result.VAL = "";
                            }
                            match.Match.Add(Result);
                        }
                        Matches.Add(match);
                    }
                }
            }

            return Matches;
        }

        /// <summary>
        /// Looks for a procedure (xtype 'P') with this name in SysObjects. Surrounding brackets are
        /// trimmed first, so "[GetCust]" is checked as "GetCust".
        /// </summary>
        internal bool IsStoredProcedure(DataXChangeSource Source)
        {
            string query = "select name from SysObjects where Name = ? and xtype = 'P'";
            string tableName = Source.TableName.Trim('[', ']');
            using (System.Data.OleDb.OleDbConnection connection = new System.Data.OleDb.OleDbConnection(Source.ConnectionString))
            {
                // Jet and ACE providers return false without running a query, so those sources
                // always use the built search. Provider is read from the connection string and
                // needs no open connection.
                if (connection.Provider.ToLower().Contains("jet") || connection.Provider.ToLower().Contains("microsoft.ace")) return false;
                using (System.Data.OleDb.OleDbCommand command = new System.Data.OleDb.OleDbCommand(query, connection))
                {
                    command.Parameters.AddWithValue("tablename", tableName);
                    connection.Open();
                    try
                    {
                        object result = command.ExecuteScalar();
                        // ExecuteScalar returns null when no row matches; either null or DBNull
                        // means the name is not a procedure.
                        if (result != DBNull.Value && result != null)
                        {
                            return true;
                        }
                        return false;
                    }
                    catch (Exception)
                    {
                        // Rethrows the original exception unchanged, with its stack intact.
                        throw;
                    }

                }
            }
        }

    }


}
