/*
 * Connects to the SSMaster catalog on a given server and lists the databases recorded in its
 * ssConnectionStrings table. Each stored connection string is rewritten to point at the same
 * server and credentials used for the master connection. SQL authentication is used only when both
 * user name and password are non-empty; otherwise Windows integrated security applies. The master
 * connection is opened in the constructor and closed by Dispose.
 */
using Ixretix.Objects;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace DocumentWorkflowUpgradeUtility
{
    class DAInstance : IDisposable
    {
        private SqlConnection _SqlConnection;
        /// <summary>
        /// Exposes the master connection string the constructor built from the supplied server and
        /// credentials.
        /// </summary>
        internal string ssMasterConnectionString;
        private readonly string _dataSource;
        private readonly string _userName;
        private readonly string _password;
        void IDisposable.Dispose()
        {
            _SqlConnection.Close();
        }

        internal DAInstance(string dataSource, string userName, string password)
        {
            // The four-argument overload works only from its parameters, so calling it before the
            // fields are set is fine. The one-argument overload reads _dataSource, _userName and
            // _password, so it must run only after construction.
            ssMasterConnectionString = GetConnectionString(dataSource, userName, password, "SSMaster");
            _dataSource = dataSource;
            _userName = userName;
            _password = password;
            _SqlConnection = new SqlConnection(ssMasterConnectionString);
            _SqlConnection.Open();
        }

        /// <summary>
        /// Retreive the list of databases in the instance
        /// </summary>
        internal Dictionary<int, Database> GetDatabaseList()
        {
            try
            {
                Dictionary<int, Database> databases = new Dictionary<int, Database>();

                using (var command = new SqlCommand("Select [ID], [Name], [ConnectionString] from ssConnectionStrings", _SqlConnection))
                {
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        if (reader != null && reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                int? id = reader.GetValue(0) as int?;
                                string name = reader.GetValue(1) as string;
                                string dbConnectionString = reader.GetValue(2) as string;

                                // Rows with a null or non-matching id, name or connection string
                                // are skipped rather than failing the whole list.
                                if (!id.Equals(null) && name != null && dbConnectionString != null)
                                {
                                    // A repeated ID throws ArgumentException, which the
                                    // SqlException handler below does not catch.
                                    databases.Add(id ?? 0, new Database(id ?? 0, name, GetConnectionString(dbConnectionString)));
                                }
                            }
                        }
                    }
                }

                return databases;
            }
            catch (SqlException)
            {
                throw new Exception("Failed to connect to SSMaster");
            }
        }
        /// <summary>
        /// MultipleActiveResultSets lets several readers stay open on one connection. Pooling =
        /// false means Close ends the physical connection instead of returning it to a pool.
        /// </summary>
        private string GetConnectionString(string dataSource, string userName, string password, string database)
        {
            //Create the connection string with the passed parameters
            var connectionBuilder = new SqlConnectionStringBuilder
            {
                DataSource = dataSource,
                InitialCatalog = database,
                IntegratedSecurity = true,
                MultipleActiveResultSets = true,
                Pooling = false
            };

            //Check if the credentials are filled then use the parameters
            if (!string.IsNullOrEmpty(userName) && !string.IsNullOrEmpty(password))
            {
                // Both values are required. A user name with an empty password stays on integrated
                // security.
                connectionBuilder.IntegratedSecurity = false;
                connectionBuilder.UserID = userName;
                connectionBuilder.Password = password;
            }

            return connectionBuilder.ConnectionString;
        }
        /// <summary>
        /// The database and other settings in the stored string are kept; only the server and
        /// authentication are replaced. For example, "Data Source=A;Initial Catalog=Docs" with
        /// _dataSource "B" and no credentials becomes Data Source=B, Initial Catalog=Docs, with
        /// integrated security.
        /// </summary>
        private string GetConnectionString(string connectionString)
        {
            SqlConnectionStringBuilder connectionBuilder = new SqlConnectionStringBuilder(connectionString)
            {
                MultipleActiveResultSets = true,
                Pooling = false
            };

            if (!string.IsNullOrEmpty(_userName) && !string.IsNullOrEmpty(_password))
            {
                connectionBuilder.IntegratedSecurity = false;
                connectionBuilder.UserID = _userName;
                connectionBuilder.Password = _password;
            }
            else
            {
                connectionBuilder.IntegratedSecurity = true;
            }

            connectionBuilder.DataSource = _dataSource;
            return connectionBuilder.ConnectionString;
        }
    }
}
