/*
 * Keeps a list of package names per database id in the ssApplicationPackages table. Each method
 * opens and disposes its own SqlConnection from DbConnectionString rather than using a shared
 * connection, so that property must be set, by the constructor or directly, before any call.
 * GetPackages creates the table on first use: when the query fails with an error mentioning the
 * table name, it calls CreateTable and returns an empty list. Errors are rethrown as plain
 * Exception with a message prefix, so callers cannot catch SqlException from here.
 */
using Ixretix.Objects;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace Ixretix.DataAccess
{
    public class DAApplicationPackages : DataConnections
    {
        public DAApplicationPackages() { }
        public DAApplicationPackages(string ConnectionString) 
        {
            this.DbConnectionString = ConnectionString;
        }


        public List<ApplicationPackage> GetPackages()
        {
            List<ApplicationPackage> packages = new List<ApplicationPackage>();

            using (SqlConnection con = new SqlConnection(DbConnectionString))
            {
                try
                {
                    con.Open();

                    SqlCommand oCmd = new SqlCommand();
                    oCmd.Connection = con;
                    oCmd.CommandText = "select [IID], [DatabaseID], [PackageName] from ssApplicationPackages";

                    using (SqlDataReader oReader = oCmd.ExecuteReader())
                    {
                        while (oReader.Read())
                        {
                            ApplicationPackage ap = new ApplicationPackage();
                            // The casts need non-NULL values, but CreateTable allows NULL
                            // DatabaseID and PackageName. A NULL fails the cast and surfaces
                            // through the general catch as "Error getting packages: ".
                            ap.ID = (int)oReader.GetValue(oReader.GetOrdinal("IID"));
                            ap.DatabaseID = (int)oReader.GetValue(oReader.GetOrdinal("DatabaseID"));
                            ap.PackageName = (string)oReader.GetValue(oReader.GetOrdinal("PackageName"));
                            packages.Add(ap);
                        }
                    }

                    return packages;
                }
                catch (SqlException sx)
                {
                    // Any SqlException whose message contains the table name triggers creation,
                    // typically an invalid object name. If the table already exists and some other
                    // error names it, CreateTable fails and throws its own error.
                    if (sx.Message.Contains("ssApplicationPackages"))
                    {
                        // CreateTable opens a second connection while this one is still open
                        // inside the using block. After creation the list returned is empty.
                        CreateTable();
                        return packages;
                    }
                    else
                    {
                        // An exception thrown from this catch is not handled by the catch below,
                        // so it reaches the caller with this prefix.
                        throw new Exception("Error getting packages from SQL: " + sx.Message);
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Error getting packages: " + ex.Message);
                }
            }
        }

        public void CreateTable() 
        {
            using (SqlConnection con = new SqlConnection(DbConnectionString))
            {
                try
                {
                    con.Open();

                    SqlCommand oCmd = new SqlCommand();
                    oCmd.Connection = con;
                    // IID is an identity starting at 1 and stepping by 1. PackageName is limited
                    // to 50 characters, so a longer name makes InsertPackage fail with its wrapped
                    // error. The table has no uniqueness constraint, so duplicate packages are
                    // allowed.
                    oCmd.CommandText = "CREATE TABLE [dbo].[ssApplicationPackages] ([IID][int] IDENTITY(1, 1) NOT NULL, [DatabaseID] [int] NULL, [PackageName][varchar](50) NULL) ON [PRIMARY]";
                    oCmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    throw new Exception("Error creating ssApplicationPackages table: " + ex.Message);
                }
            }
        }

        public void InsertPackage(int DatabaseID, string PackageName)
        {
            using (SqlConnection con = new SqlConnection(DbConnectionString))
            {
                try
                {
                    con.Open();

                    SqlCommand oCmd = new SqlCommand();
                    oCmd.Connection = con;
                    // IID is assigned by the identity column, and the new id is not returned to
                    // the caller.
                    oCmd.CommandText = "INSERT into ssApplicationPackages ([DatabaseID], [PackageName]) VALUES (@databaseID, @packageName)";
                    oCmd.Parameters.AddWithValue("@databaseID", DatabaseID);
                    oCmd.Parameters.AddWithValue("@packageName", PackageName);
                    oCmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    throw new Exception("Error inserting package: " + ex.Message);
                }
            }
        }

        public void DeletePackage(int ID)
        {
            using (SqlConnection con = new SqlConnection(DbConnectionString))
            {
                try
                {
                    con.Open();

                    SqlCommand oCmd = new SqlCommand();
                    oCmd.Connection = con;
                    // Deleting an id that does not exist affects zero rows and raises no error.
                    oCmd.CommandText = "DELETE FROM ssApplicationPackages WHERE [IID] = @IID";
                    oCmd.Parameters.AddWithValue("@IID", ID);
                    oCmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    throw new Exception("Error deleting package: " + ex.Message);
                }
            }
        }
    }
}
