/*
 * Reads and changes field definitions kept as rows in ssCatalog, and keeps a value column per
 * field, named Field plus the field's ID, in ssFields and, for some fields, in ssMVFields. It also
 * reads list values, an archive's fields through a stored procedure, and a document's stored
 * values. Methods on the inherited oConn expect the caller to have opened it: some check and
 * return null or do nothing when it is closed, others just run on it. GetRevisionFieldID and
 * isFieldMV open it themselves when closed, while GetFieldIndexData, GetTableFieldData and
 * GetTableFieldMembers each open a separate connection from DbConnectionString.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Ixretix.Objects;
using Ixretix.Objects.Enumerations;
using System.Data;

namespace Ixretix.DataAccess
{
    public class Fields : DataConnections
    {
        /// <summary>
        /// Bit flags inside ssCatalog.Properties; isFieldMV tests the MultiValue bit, so Properties
        /// 34, which is 2 + 32, has both bits set and isFieldMV returns true for it.
        /// </summary>
        private enum FieldProperties {Required=2,MultiValue=32};
        private enum ContentType { EnteredBy = 8, ModifiedBy = 256, DateEntered = 4, DateModified = 256, Pages = 16 }
        /// <summary>
        /// In this class it is set only by GetList, to an exception message or to a note when the
        /// list is empty; nothing here clears it, so it can still hold an earlier call's message.
        /// </summary>
        public string ErrorInfo { get; set; }

        /// <summary>
        /// A non-null connection replaces oConn for this and every later call on the object; with
        /// null, the existing oConn is used. Nothing runs unless that connection is already open.
        /// </summary>
        public List<Field> GetFields(int ArchiveId, SqlConnection connection)
        {

            if(connection != null)
                oConn = connection;

            if (oConn.State == ConnectionState.Open)
            {
                List<Field> outFields = new List<Field>();
                SqlCommand cmd = new SqlCommand();

                cmd.CommandText = "ssgs_getArchiveFields";
                cmd.CommandType = CommandType.StoredProcedure;                
                cmd.Parameters.AddWithValue("@ArchiveId", ArchiveId);
                cmd.Connection = oConn;

                // The reader is closed after the loop, since another command on oConn fails while
                // it is open, unless the connection string enables multiple active result sets.
                SqlDataReader rd = cmd.ExecuteReader();

                while(rd.Read())
                {
                    Field nf = new Field();
                    // Columns come by ordinal from the stored procedure's result: the property
                    // bits sit at ordinal 3 and Size at 4. Parent at ordinal 8 has no null check,
                    // so the procedure must always return a value there.
                    nf.ID = rd.GetInt32(0);
                    nf.Name = rd.GetString(1);
                    nf.Type = rd.GetInt32(2);
                    nf.Size = rd.GetInt32(4);
                    if (!rd.IsDBNull(5)) nf.Mask = rd.GetString(5);
                    if (!rd.IsDBNull(6)) nf.RegEx = rd.GetString(6);
                    if (!rd.IsDBNull(7)) nf.List = rd.GetInt32(7);
                    int prop = rd.GetInt32(3);
                    nf.Parent = rd.GetInt32(8);

                    if (!rd.IsDBNull(9))
                    {
                        nf.ListF1 = rd.GetInt32(9);
                    }

                    if (!rd.IsDBNull(10))
                    {
                        nf.ListF2 = rd.GetInt32(10);
                    }

                    nf.Prop = prop;                    
                    outFields.Add(nf);

                }
                rd.Close();
                cmd.Dispose();
                // An archive with no fields gives null here, not an empty list as
                // GetDatabaseFields does, so callers must check for null.
                if (outFields.Count == 0) return null;
                return outFields;
            }
            return null;

        }        

        /// <summary>
        /// Returns every ssCatalog row as a Field, an empty list when there are none, and null when
        /// oConn is not open.
        /// </summary>
        public List<Field> GetDatabaseFields()
        {
            if (oConn.State == ConnectionState.Open)
            {
                List<Field> outFields = new List<Field>();
                SqlCommand cmd = new SqlCommand();

                cmd.CommandText = "select * from ssCatalog";
                cmd.Connection = oConn;

                SqlDataReader rd = cmd.ExecuteReader();

                while (rd.Read())
                {
                    Field nf = new Field();
                    // select * makes these reads depend on ssCatalog's column order; ordinal 2 is
                    // skipped, and the display format, regex, list and filter IDs stay unset when
                    // NULL.
                    nf.ID = rd.GetInt32(0);
                    nf.Name = rd.GetString(1);
                    nf.Type = rd.GetInt32(3);
                    nf.Prop = rd.GetInt32(4);
                    nf.Size = rd.GetInt32(5);
                    if (!rd.IsDBNull(6)) nf.Mask = rd.GetString(6);
                    if (!rd.IsDBNull(7)) nf.RegEx = rd.GetString(7);
                    if (!rd.IsDBNull(8)) nf.List = rd.GetInt32(8);

                    if (!rd.IsDBNull(9))
                    {
                        nf.ListF1 = rd.GetInt32(9);
                    }

                    if (!rd.IsDBNull(10))
                    {
                        nf.ListF2 = rd.GetInt32(10);
                    }

                    outFields.Add(nf);
                }
                rd.Close();
                cmd.Dispose();
                return outFields;
            }
            return null;


        }

        /// <summary>
        /// Returns the ssCatalog row with that IID, or null when no row matches or oConn is not
        /// open; only the first row is read, since the loop closes the reader and returns on its
        /// first pass.
        /// </summary>
        public Field GetDatabaseField(int fieldId)
        {
            if (oConn.State == ConnectionState.Open)
            {
                Field outField = new Field();

                SqlCommand cmd = new SqlCommand();
                cmd.CommandText = "select * from ssCatalog where IID = @FieldId";
                cmd.Parameters.AddWithValue("@FieldId", fieldId);
                cmd.Connection = oConn;

                SqlDataReader rd = cmd.ExecuteReader();

                while (rd.Read())
                {
                    outField.ID = rd.GetInt32(0);
                    outField.Name = rd.GetString(1);
                    outField.Type = rd.GetInt32(3);
                    outField.Prop = rd.GetInt32(4);
                    outField.Size = rd.GetInt32(5);
                    if (!rd.IsDBNull(6)) outField.Mask = rd.GetString(6);
                    if (!rd.IsDBNull(7)) outField.RegEx = rd.GetString(7);
                    if (!rd.IsDBNull(8)) outField.List = rd.GetInt32(8);

                    if (!rd.IsDBNull(9))
                    {
                        outField.ListF1 = rd.GetInt32(9);
                    }

                    if (!rd.IsDBNull(10))
                    {
                        outField.ListF2 = rd.GetInt32(10);
                    }

                    rd.Close();
                    cmd.Dispose();
                    return outField;
                }
                rd.Close();
                cmd.Dispose();
                return null;
            }
            else
            {
                return null; //FAILED CONNECTION STATE
            }
        }

        /// <summary>
        /// Removes the field's value columns, e.g. Field12 for ID 12, then its catalog row and its
        /// links to archives, all on the open oConn. The first drop has no guard, so if ssFields
        /// lacks the column the exception stops the method before any row is deleted.
        /// </summary>
        public void DeleteField(int fieldId)
        {
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = oConn;

            cmd.CommandText = "alter table ssFields Drop column Field" + fieldId;
            cmd.ExecuteNonQuery();

            // Not every field has a column in ssMVFields, since addMVColumn adds one separately,
            // so a failure to drop it is ignored and the deletes go on.
            try
            {
                cmd.CommandText = "alter table ssMVFields Drop column Field" + fieldId;
                cmd.ExecuteNonQuery();
            }
            catch (Exception)
            {
            }            

            //DELETE REFERENCES...
            cmd.CommandText = "delete from ssCatalog where IID = @fieldId";
            cmd.Parameters.AddWithValue("@fieldId", fieldId);
            cmd.ExecuteNonQuery();

            // Parameters accumulate on the one reused command, so each later statement can still
            // refer to the values added before it.
            cmd.CommandText = "delete from ssArchiveFields where FieldID = @ArchiveFieldId";
            cmd.Parameters.AddWithValue("@ArchiveFieldId", fieldId);
            cmd.ExecuteNonQuery();

            // These drops first look the column up in INFORMATION_SCHEMA, so they run only if the
            // column still exists after the steps above and raise no error when it is gone.
            cmd.CommandText = @"if exists ( select COLUMN_NAME from INFORMATION_SCHEMA.COLUMNS where TABLE_NAME='ssFields' and COLUMN_NAME='Field' + cast(@FieldID as varchar(25)) )
	            BEGIN alter table ssFields drop column Field" + fieldId + " END";
            cmd.ExecuteNonQuery();

            cmd.CommandText = @"if exists ( select COLUMN_NAME from INFORMATION_SCHEMA.COLUMNS where TABLE_NAME='ssmvfields' and COLUMN_NAME='Field' + cast(@FieldID as varchar(25)) )
	            BEGIN alter table ssmvfields drop column Field" + fieldId + " END";
            cmd.ExecuteNonQuery();

            cmd.Dispose();

        }

        /// <summary>
        /// Inserts the catalog row first and uses the IID returned by OUTPUT INSERTED.IID to name
        /// the new column, e.g. ID 42 gives Field42. Blank inputs get defaults before the insert: a
        /// null name, mask or regex becomes empty, type 0 becomes Text and size 0 becomes 50.
        /// QuickSearch is always stored as 1, and the passed field keeps these defaults afterwards.
        /// </summary>
        public int CreateField(Field field)
        {
            SqlCommand cmd = new SqlCommand();                         
            cmd.Connection = oConn;

            if (field.Name == null) field.Name = "";
            if (field.Type == 0) field.Type = (int)FolderFieldType.Text;
            if (field.Size == 0) field.Size = 50;
            if (field.Mask == null) field.Mask = "";
            if (field.RegEx == null) field.RegEx = "";

            cmd.CommandText = "insert into ssCatalog (Name, QuickSearch, DataType, Properties, Size, DisplayFormat, RegEx, ListID, Filter1ID, Filter2ID) "+
                " OUTPUT INSERTED.IID values (@Name, 1, @DataType, @Properties, @Size, @DisplayFormat, @RegEx, @ListID, @Filter1ID, @Filter2ID)";

            cmd.Parameters.AddWithValue("@Name", field.Name);
            cmd.Parameters.AddWithValue("@DataType", field.Type);
            cmd.Parameters.AddWithValue("@Properties", field.Prop);
            cmd.Parameters.AddWithValue("@Size", field.Size);
            cmd.Parameters.AddWithValue("@DisplayFormat", field.Mask);
            cmd.Parameters.AddWithValue("@RegEx", field.RegEx);
            cmd.Parameters.AddWithValue("@ListID", field.List);
            cmd.Parameters.AddWithValue("@Filter1ID", field.ListF1);
            cmd.Parameters.AddWithValue("@Filter2ID", field.ListF2);

            int newID = (int)cmd.ExecuteScalar();

            string dType = "-1";
            // Size shapes the column only for Text and Floating: Text with size 50 becomes
            // VarChar(50), Floating with size 24 becomes Float(24), while Numeric and DateTime
            // ignore it.
            switch (field.Type)
            {
                case (int)FolderFieldType.Text:
                    dType = "VarChar(" + field.Size.ToString() + ")";
                    break;
                case (int)FolderFieldType.Numeric:
                    dType = "Int";
                    break;
                case (int)FolderFieldType.DateTime:
                    dType = "DateTime";
                    break;
                case (int)FolderFieldType.Floating:
                    dType = "Float(" + field.Size.ToString() + ")";
                    break;                    
            }
            // Only ssFields gets a column here; a column in ssMVFields comes from addMVColumn.
            cmd.CommandText = "alter table ssFields add Field" + newID + " " + dType; cmd.ExecuteNonQuery();

            cmd.Dispose();

            return newID;   
            
        }
       
        /// <summary>
        /// Applies the same defaults as CreateField, writes them back onto the passed field, and
        /// updates only the catalog row. The existing value column keeps its type and size, which
        /// UpdateFieldSize changes separately. The result of ExecuteScalar is ignored, and the
        /// given ID is returned unchanged.
        /// </summary>
        public int UpdateField(Field field)
        {            
            if (field.Name == null) field.Name = "";
            if (field.Type == 0) field.Type = (int)FolderFieldType.Text;
            if (field.Size == 0) field.Size = 50;
            if (field.Mask == null) field.Mask = "";
            if (field.RegEx == null) field.RegEx = "";

            SqlCommand cmd = new SqlCommand();
            cmd.Connection = oConn;            

            cmd.CommandText = "update ssCatalog set Name = @Name, DataType = @DataType, Properties = @Properties, Size = @Size, DisplayFormat = @DisplayFormat,"+
                                "RegEx = @RegEx, ListID =  @ListID, Filter1ID=  @Filter1ID, Filter2ID = @Filter2ID where IID = @IID";

            cmd.Parameters.AddWithValue("@IID", field.ID);
            cmd.Parameters.AddWithValue("@Name", field.Name);
            cmd.Parameters.AddWithValue("@DataType", field.Type);
            cmd.Parameters.AddWithValue("@Properties", field.Prop);
            cmd.Parameters.AddWithValue("@Size", field.Size);
            cmd.Parameters.AddWithValue("@DisplayFormat", field.Mask);
            cmd.Parameters.AddWithValue("@RegEx", field.RegEx);
            cmd.Parameters.AddWithValue("@ListID", field.List);
            cmd.Parameters.AddWithValue("@Filter1ID", field.ListF1);
            cmd.Parameters.AddWithValue("@Filter2ID", field.ListF2);

            cmd.ExecuteScalar();

            cmd.Dispose();

            return field.ID;

        }

        /// <summary>
        /// Returns the non-null values of one list, narrowed to those starting with Filter when it
        /// is given: Filter "Ab" becomes the pattern Ab%, and an empty string matches every value.
        /// An empty result or any exception gives null with the reason in ErrorInfo, so null alone
        /// does not tell the two apart.
        /// </summary>
        public List<String> GetList(int ListId, String Filter)
        {
            try
            {
                List<String> retVal = new List<string>();

                SqlCommand cmd = new SqlCommand();

                cmd.CommandText = "Select [Value] from ssListValues where ListId=@ListId and [Value] is not null";

                if (Filter != null)
                {
                    cmd.CommandText += " and [Value] like @Filter";
                    cmd.Parameters.AddWithValue("@Filter", Filter + "%");
                }
                cmd.Parameters.AddWithValue("@ListID", ListId);
                cmd.Connection = oConn;

                SqlDataReader rd = cmd.ExecuteReader();

                while (rd.Read())
                {
                    retVal.Add(rd.GetString(0));
                }
                rd.Close();
                if (retVal.Count == 0)
                {
                    ErrorInfo = "List count returned no items.";
                    return null;
                }

                return retVal;
            }
            catch (Exception e)
            {
                this.ErrorInfo = e.Message;
                return null;
            }            
        }

        /// <summary>
        /// Returns the IID of a catalog row whose Properties equals oProp exactly, not one that
        /// merely has those bits set. When no row matches, ExecuteScalar gives null and
        /// Convert.ToInt32 turns it into 0; with several matches the first row returned wins.
        /// </summary>
        public int GetRevisionFieldID(int oProp)
        {
            SqlCommand cmd = new SqlCommand();
            cmd.CommandText = "select IID from ssCatalog where Properties = " + oProp;

            bool closeAfter = false;

            // A closed oConn is replaced by a new connection opened through OpenConnection and
            // closed again after the query, while an already open one is used and left open.
            if (oConn.State != ConnectionState.Open)
            {
                oConn = new SqlConnection();
                OpenConnection();
                closeAfter = true;
            }

            cmd.Connection = oConn;
            
            int result = Convert.ToInt32(cmd.ExecuteScalar());
            
            if (closeAfter)
            {
                oConn.Close();
            }

            return result;
        }

        /// <summary>
        /// Reads the field's Properties and tests the MultiValue bit: 34 &amp; 32 is 32, so true; 2
        /// &amp; 32 is 0, so false. A missing field gives 0 from Convert.ToInt32 and so false.
        /// </summary>
        public Boolean isFieldMV(int FieldID)
        {
            Boolean retVal = false;
            SqlCommand cmd = new SqlCommand();
            cmd.CommandText = "select Properties from ssCatalog where IID = " + FieldID;

            bool closeAfter = false;

            if (oConn.State != ConnectionState.Open)
            {
                oConn = new SqlConnection();
                OpenConnection();
                closeAfter = true;
            }

            cmd.Connection = oConn;

            int result = Convert.ToInt32(cmd.ExecuteScalar());

            if (closeAfter)
            {
                oConn.Close();
            }
            if ((result & (int)FieldProperties.MultiValue) == (int)FieldProperties.MultiValue)
            {
                retVal = true;
            }
            return retVal;
        }

        /// <summary>
        /// Adds the field's column to ssMVFields with the same type mapping as CreateField, e.g. ID
        /// 7, Text, size 100 gives ALTER TABLE ssMVFields ADD Field7 VarChar(100). Nothing runs if
        /// oConn is closed, yet fieldId is returned either way, so the result does not show whether
        /// the column was added.
        /// </summary>
        public int addMVColumn(int fieldId, int dataType, int size)
        {
            if (oConn.State == ConnectionState.Open)
            {
                SqlCommand cmd = new SqlCommand();
                cmd.CommandType = CommandType.Text;
                cmd.Connection = oConn;

                string dType = "";

                string fN = "Field" + fieldId.ToString();
                switch (dataType)
                {
                    case (int)FolderFieldType.Text:
                        dType = "VarChar(" + size.ToString() + ")";
                        break;
                    case (int)FolderFieldType.Numeric:
                        dType = "Int";
                        break;
                    case (int)FolderFieldType.DateTime:
                        dType = "DateTime";
                        break;
                    case (int)FolderFieldType.Floating:
                        dType = "Float(" + size.ToString() + ")";
                        break;
                }

                cmd.CommandText =
                      "ALTER TABLE ssMVFields ADD " + fN + " " + dType;
                 cmd.ExecuteNonQuery();


                cmd.Dispose();
            }
            return fieldId;
        }

        /// <summary>
        /// Resizes the value column in ssMVFields when isMV is true and in ssFields otherwise,
        /// always as VARCHAR of the new size, leaving the catalog's Size to UpdateField. Nothing
        /// runs on a closed oConn, and 0 is returned in every case.
        /// </summary>
        public int UpdateFieldSize(int fieldId, int newSize, Boolean isMV)
        {
            if (oConn.State == ConnectionState.Open)
            {
                SqlCommand cmd = new SqlCommand();
                cmd.CommandType = CommandType.Text;
                cmd.Connection = oConn;

                if (isMV)
                {
                    cmd.CommandText = "alter table ssMVFields alter column Field" + fieldId + " VARCHAR(" + newSize + ")";
                    cmd.ExecuteNonQuery();
                }
                else
                {
                    cmd.CommandText = "alter table ssFields alter column Field" + fieldId + " VARCHAR(" + newSize + ")";
                    cmd.ExecuteNonQuery();
                }

                cmd.Dispose();                
            }
            return 0;
        }

        /// <summary>
        /// Builds one FieldItem per ID in fieldList, in that order, and appends it to the caller's
        /// docList, which is also the return value, so earlier entries stay. The two parameters are
        /// added once and reused, since only the command text changes per field.
        /// </summary>
        public List<FieldItem> GetFieldIndexData(int archiveId, int docId, List<int> fieldList, List<FieldItem> docList)
        {          
            using (SqlConnection conn = new SqlConnection(DbConnectionString))
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Parameters.AddWithValue("@ArchiveID", archiveId);
                cmd.Parameters.AddWithValue("@DocID", docId);
                foreach (int f in fieldList)
                {
                    string field = "Field" + f;
                    FieldItem fi = new FieldItem() { ID = f };

                    cmd.Connection = conn;

                    cmd.CommandText = "SELECT " + field + " FROM ssFields WHERE ArchiveID = @ArchiveID AND DocID = @DocID";

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        // With more than one matching row the last value wins; a NULL becomes an
                        // empty string through DBNull's ToString, and no row leaves VAL unset.
                        while (reader.Read())
                        {
                            fi.VAL = reader[0].ToString();
                        }
                    }
                    
                    cmd.CommandText = "SELECT " + field + " FROM ssMVFields WHERE ArchiveID = @ArchiveID AND DocID = @DocID";
                    
                    // Fields with no ssMVFields column make this query fail, so the SqlException
                    // is swallowed and the item keeps only its single value.
                    try
                    {
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                fi.MVAL.Add(reader[0].ToString());
                            }

                        }
                    }
                    catch (SqlException)
                    {
                    }                
                    
                    docList.Add(fi);
                }
            }
            return docList;
        }

        public Values GetTableFieldData(int archiveId, int docId, int tFieldId, int field)
        {
            Values values = new Values();

            using (SqlConnection conn = new SqlConnection(DbConnectionString))
            {
                conn.Open();

                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Parameters.AddWithValue("@ArchiveID", archiveId);
                    cmd.Parameters.AddWithValue("@DocID", docId);                    

                    // Table and column names cannot be SQL parameters, so these placeholders are
                    // replaced as text: tFieldId 3 and field 8 give SELECT Field8 FROM ssField3,
                    // while @ArchiveID and @DocID stay real parameters.
                    string sqlStatement = "SELECT @Field FROM @tField WHERE ArchiveID = @ArchiveID AND DocID = @DocID";

                    sqlStatement = sqlStatement.Replace("@tField", "ssField" + tFieldId);
                    sqlStatement = sqlStatement.Replace("@Field", "Field" + field);

                    cmd.CommandText = sqlStatement;
                    cmd.Connection = conn;

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // NULL values are skipped, so the result can hold fewer entries than
                            // there are matching rows.
                            if (reader[0] != DBNull.Value)
                            {
                                values.Add(reader[0].ToString());                                
                            }
                        }
                    }

                }
            }

            return values;
        }

        /// <summary>
        /// Returns the IDs of the fields whose ParentID is fieldId in ssTableFields, skipping
        /// NULLs; no match gives an empty list.
        /// </summary>
        public List<int> GetTableFieldMembers(int fieldId)
        {
            List<int> retVal = new List<int>();
            string sql = "SELECT FieldID FROM ssTableFields WHERE ParentID = @FieldID";
            
            using (SqlConnection conn = new SqlConnection(DbConnectionString))
            {
                conn.Open();

                using (SqlCommand cmd = new SqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@FieldID", fieldId);
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            if (reader[0] != DBNull.Value)
                            {
                                retVal.Add(Convert.ToInt32(reader[0]));
                            }
                        }
                    }
                }
            }

            return retVal;
        }
    }
}
