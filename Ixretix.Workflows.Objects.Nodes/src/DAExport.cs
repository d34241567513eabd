/*
 * Runs schema checks, table and column creation, and row inserts against SQL Server using the
 * stored connection string. Each method opens its own SqlConnection, which is disposed when its
 * using block ends, so calls share no connection and can be made in any order. TableExists and
 * ColumnExists both read INFORMATION_SCHEMA.COLUMNS. Callers use them to decide between
 * CreateTable and AddColumn before InsertTableRow writes a row. Any SqlException is caught only to
 * be thrown again to the caller.
 */
using Ixretix.Objects;
using System;
using System.Data.Common;
using System.Data.SqlClient;

namespace Ixretix.Workflows.Objects.Nodes
{
    class DAExport
    {
        /// <summary>
        /// Read afresh each time a method opens a connection, so a change here affects only later
        /// calls.
        /// </summary>
        public string DbConnectionString { get; set; }

        public DAExport(string ConnectionString)
        {
            DbConnectionString = ConnectionString;
        }

        public bool TableExists(string tableName)
        {
            // Matches column rows, so a table counts once it has at least one column. Only
            // TABLE_NAME is filtered, so a table of that name in any schema of the database
            // matches.
            string Query = "SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @TableName";
            try
            {
                using (SqlConnection sqlcon = new SqlConnection(DbConnectionString))
                {
                    sqlcon.Open();
                    SqlCommand sqlCommand = new SqlCommand(Query, sqlcon);
                    sqlCommand.Parameters.AddWithValue("@TableName", tableName);
                    SqlDataReader sqlReader = sqlCommand.ExecuteReader();
                    // Returns true at the first row with a non-null TABLE_CATALOG. An empty result
                    // set gives false.
                    while (sqlReader.Read())
                    {
                        if (sqlReader["TABLE_CATALOG"] != DBNull.Value)
                        {
                            return true;
                        }
                    }
                    return false;
                }
            }
            catch (SqlException exc)
            {
                throw exc;
            }
        }

        public bool ColumnExists(string tableName, string columnName)
        {
            // The same lookup narrowed by COLUMN_NAME: a row comes back only when a table with
            // that name has that column.
            string Query = "SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @TableName AND COLUMN_NAME = @Column";
            try
            {
                using (SqlConnection sqlcon = new SqlConnection(DbConnectionString))
                {
                    sqlcon.Open();
                    SqlCommand sqlCommand = new SqlCommand(Query, sqlcon);
                    sqlCommand.Parameters.AddWithValue("@TableName", tableName);
                    sqlCommand.Parameters.AddWithValue("@Column", columnName);
                    SqlDataReader sqlReader = sqlCommand.ExecuteReader();
                    while (sqlReader.Read())
                    {
                        if (sqlReader["TABLE_CATALOG"] != DBNull.Value)
                        {
                            return true;
                        }
                    }
                    return false;
                }
            }
            catch (SqlException exc)
            {
                throw exc;
            }
        }

        public void CreateTable(SQLTable SQLTable)
        {
            // Builds, for example, "CREATE TABLE T ([WorkflowID] varchar(max), [ProcessID] int);".
            // Column names are bracketed, while the table name and data types go in as given. With
            // no columns the text becomes "CREATE TABLE T ();".
            string CreateTableSQL = "CREATE TABLE " + SQLTable.Name + " (";
            for (int i = 0; i < SQLTable.Columns.Count; i++)
            {
                // Only the first column is written without a leading comma.
                if (i == 0)
                {
                    CreateTableSQL += "[" + SQLTable.Columns[i].ColumnName + "] " + SQLTable.Columns[i].DataType;
                }
                else
                {
                    CreateTableSQL += ", [" + SQLTable.Columns[i].ColumnName + "] " + SQLTable.Columns[i].DataType;
                }
            }
            CreateTableSQL += ");";

            try
            {
                using (SqlConnection sqlcon = new SqlConnection(DbConnectionString))
                {
                    sqlcon.Open();
                    SqlCommand sqlCommand = new SqlCommand(CreateTableSQL, sqlcon);
                    // ExecuteScalar runs the DDL, and its return value is ignored.
                    sqlCommand.ExecuteScalar();

                }
            }
            catch (SqlException exc)
            {
                throw exc;
            }
        }

        public void AddColumn(string tableName, string columnName)
        {
            // A column added later is always varchar(max), whatever values it will hold.
            string AddColumnSQL = "ALTER TABLE " + tableName + " ADD [" + columnName + "] varchar(max)";
            try
            {
                using (SqlConnection sqlcon = new SqlConnection(DbConnectionString))
                {
                    sqlcon.Open();
                    SqlCommand sqlCommand = new SqlCommand(AddColumnSQL, sqlcon);
                    sqlCommand.ExecuteScalar();
                }
            }
            catch (SqlException exc)
            {
                throw exc;
            }
        }

        public void InsertTableRow(string tableName, SQLRow SQLRow)
        {
            // The builder is only used for QuoteIdentifier, which brackets each column name.
            SqlCommandBuilder sqlCommandBuilder = new SqlCommandBuilder();
            SqlCommand sqlCommand = new SqlCommand();
            // Builds "INSERT INTO name ([c0],[c1]) VALUES (@SourceValue0,@SourceValue1);".
            // Parameter i always carries the value of cell i.
            sqlCommand.CommandText = "INSERT INTO " + tableName + " (";
            for (int i = 0; i < SQLRow.Cells.Count; i++)
            {
                sqlCommand.CommandText += i == 0 ? "" : ",";
                sqlCommand.CommandText += sqlCommandBuilder.QuoteIdentifier(SQLRow.Cells[i].ColumnName);
            }
            sqlCommand.CommandText += ") VALUES (";
            for (int i = 0; i < SQLRow.Cells.Count; i++)
            {
                sqlCommand.CommandText += i == 0 ? "" : ",";
                sqlCommand.CommandText += "@SourceValue" + i;
                // AddWithValue infers the SQL type from the value. A null cell value is sent as
                // DBNull.
                sqlCommand.Parameters.AddWithValue("@SourceValue" + i, (object)SQLRow.Cells[i].Value ?? DBNull.Value);
            }
            sqlCommand.CommandText += ");";
            try
            {
                using (SqlConnection sqlcon = new SqlConnection(DbConnectionString))
                {
                    // The command is built before any connection exists, so it must be attached
                    // here, before Open and execution.
                    sqlCommand.Connection = sqlcon;
                    sqlcon.Open();
                    sqlCommand.ExecuteScalar();
                }
            }
            catch (SqlException exc)
            {
                throw exc;
            }
        }
    }
}
