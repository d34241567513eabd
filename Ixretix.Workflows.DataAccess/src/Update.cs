/*
 * Runs a JavaScript string on the named MongoDB database through the driver's eval operation. The
 * server comes from the "Mongo" app setting, or localhost when that is empty. When
 * "MongoAuthentication" reads true, only the host and port are kept, and a SCRAM-SHA-1 credential
 * is built from the stored admin user and password. Any failure is rethrown with the database name
 * and the original message.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Core.Bindings;
using MongoDB.Driver.Core.Operations;
using Ixretix.AuthenticationSettings;
using System;
using System.Configuration;
using System.Threading;

namespace Ixretix.Workflows.DataAccess
{
    public class Update
    {
        /// <summary>
        /// Run a server side JavaScript script
        /// </summary>
        /// <param name="database">Database to run the script against</param>
        /// <param name="javascript">Script to execute</param>
        public static void RunScript(string database, string javascript)
        {
            
            //Determine if a default connection string has been set in configuration
            var mongoConnectionString = ConfigurationManager.AppSettings["Mongo"];
            var connection = string.IsNullOrEmpty(mongoConnectionString) ? "mongodb://localhost/?safe=true" : mongoConnectionString;

            try
            {
                IMongoClient client;
                // TryParse yields false for a missing or unparseable value, so authentication
                // stays off unless the setting parses as true.
                bool.TryParse(ConfigurationManager.AppSettings["MongoAuthentication"], out var useMongoAuthentication);
                if (useMongoAuthentication)
                {
                    using (var authenticationManager = new AuthenticationSettingsManager())
                    {
                        var mechanism = "SCRAM-SHA-1";
                        // Keeps the text after the last backslash, so "DOMAIN\admin" becomes
                        // "admin"; with no backslash, LastIndexOf gives -1 and the whole name is
                        // kept.
                        var identity = new MongoInternalIdentity(database, authenticationManager.GetStoredAdminUser().Substring(authenticationManager.GetStoredAdminUser().LastIndexOf(@"\") + 1));
                        var evidence = new PasswordEvidence(authenticationManager.GetStoredAdminPassword());
                        var credential = new MongoCredential(mechanism, identity, evidence);
                        var mongoUri = new Uri(connection);
                        // A URI without an explicit port reports -1, so 27017 is used.
                        var settings = new MongoClientSettings{ Credentials = new[] { credential }, Server = new MongoServerAddress(mongoUri.Host, mongoUri.Port == -1 ? 27017 : mongoUri.Port)};

                        client = new MongoClient(settings);
                    }
                }
                else
                    client = new MongoClient(connection);
                var databaseInstance = client.GetDatabase(database);
                var op = new EvalOperation(databaseInstance.DatabaseNamespace, new BsonJavaScript(javascript), null);
                // The binding selects a writable server from the client's cluster and runs without
                // a session.
                using (var binding = new WritableServerBinding(client.Cluster, NoCoreSession.NewHandle()))
                    op.Execute(binding, CancellationToken.None);
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to run script on {database}: {ex.Message}");
            }
        }
    }
}
