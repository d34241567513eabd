/*
 * Provides access to portal permission records in the SecuredFlows collection of the
 * PortalSecurity database. The constructor resolves the connection string as the engine store
 * does, except that it looks for mongo.xml in the web application's bin folder when a hosted root
 * is available. It then builds an authenticated or plain client and caches the database and
 * collection, which every other method uses. Records are looked up by PortalID, and failures are
 * rethrown as plain exceptions with a fixed message prefix.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using Ixretix.AuthenticationSettings;
using Ixretix.Objects;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Web.Hosting;
using System.Xml;

namespace Ixretix.Workflows.DataAccess
{
    public class Security
    {
        private readonly string _connection;
        private IMongoClient _client;
        private IMongoDatabase _database;
        private IMongoCollection<PortalPermission> _collection;

        public Security()
        {
            string defaultConnection = System.Configuration.ConfigurationManager.AppSettings["Mongo"];
            string connection = string.IsNullOrEmpty(defaultConnection) ? @"mongodb://localhost/?safe=true" : defaultConnection;
            // When MapPath gives null or empty, the process base directory is searched; otherwise
            // the bin subfolder of the hosted root is searched.
            string baseDir = HostingEnvironment.MapPath("~");
            if (string.IsNullOrEmpty(baseDir)) baseDir = AppDomain.CurrentDomain.BaseDirectory;
            else baseDir = Path.Combine(baseDir, "bin\\");
            if (baseDir != null && baseDir != "") //override the connection string with one located in the app directory, if available
            {
                if (File.Exists(Path.Combine(baseDir, "mongo.xml")))
                {
                    XmlDocument xDoc = new XmlDocument();
                    xDoc.Load(Path.Combine(baseDir, "mongo.xml"));
                    XmlNode foundNode = xDoc.SelectSingleNode("//mongo.settings/urlvalue/text()");
                    if (foundNode != null && foundNode.Value != null)
                    {
                        // The node text replaces the whole connection string after trailing
                        // slashes are trimmed; mongo.xml load errors occur before the try below
                        // and are not rewrapped.
                        baseDir = foundNode.Value;
                        baseDir = baseDir.TrimEnd(new char[] { '/', '\\' });
                        connection = baseDir + @"/?safe=true";
                    }
                }
            }
            _connection = connection;

            //built the Database server
            try
            {
                bool mongoauth;
                bool.TryParse(ConfigurationManager.AppSettings["MongoAuthentication"], out mongoauth);
                if (mongoauth)
                {
                    using (AuthenticationSettingsManager asm = new AuthenticationSettingsManager())
                    {
                        string mechanism = "SCRAM-SHA-1";
                        // Credentials are verified against the PortalSecurity database, using the
                        // stored admin user name after its last backslash, or the whole name when
                        // it has none.
                        var identity = new MongoInternalIdentity("PortalSecurity", asm.GetStoredAdminUser().Substring(asm.GetStoredAdminUser().LastIndexOf("\\") + 1));
                        var evidence = new PasswordEvidence(asm.GetStoredAdminPassword());
                        var credential = new MongoCredential(mechanism, identity, evidence);

                        var uri = new Uri(_connection);
                        // Only host and port come from the connection string; a URI without a port
                        // gives -1, which maps to 27017.
                        var settings = new MongoClientSettings
                        {
                            Credentials = new[] { credential },
                            Server = new MongoServerAddress(uri.Host, uri.Port == -1 ? 27017 : uri.Port)
                        };

                        _client = new MongoClient(settings);
                    }
                }
                else
                {
                    _client = new MongoClient(_connection);
                }
                _database = _client.GetDatabase("PortalSecurity");
                _collection = _database.GetCollection<PortalPermission>("SecuredFlows");
            }
            catch (Exception ex)
            {
                throw new Exception("Error connecting to database instance. " + ex.Message);
            }
        }

        //Inserts a new security record for a portal
        public void InsertSecurity(PortalPermission permission)
        {
            try
            {
                // Uses the collection's default write concern, whereas the engine writes request
                // acknowledgement explicitly.
                _collection.InsertOne(permission);
            }
            catch (Exception ex)
            {
                throw new Exception("Error adding Security Entry: " + ex.Message);
            }
        }

        public bool DeletePortal(int portalId)
        {
            try
            {
                // Removes at most one matching record and returns true even when nothing matched,
                // so false is never returned and failures throw instead.
                _collection.DeleteOne(p => p.PortalID == portalId);
                return true;
            }
            catch (Exception ex)
            {
                throw new Exception("Error deleting security list " + ex.Message);
            }
        }

        public bool RecordExists(int portalId)
        {
            try
            {
                var permission = _collection.Find(p => p.PortalID == portalId).FirstOrDefault();
                return permission != null; //if not null, we found a record for this portal
            }
            catch (Exception ex)
            {
                throw new Exception("Error finding process by ID: " + ex.Message);
            }
        }

        //Returns a list of all the current portal security records
        public List<PortalPermission> GetPermissions()
        {
            try
            {
                // Loads the entire collection into memory.
                var request = _collection.Find(_ => true);
                var permissions = request.ToList();
                return permissions;
            }
            catch (Exception ex)
            {
                throw new Exception("Error updating batch status " + ex.Message);
            }
        }
        //returns the security list for the specified portalId
        public PortalPermission GetPermissionsById(int portalId)
        {
            try
            {
                // Returns null when the portal has no record; if several share the PortalID, only
                // the first found is returned.
                var permission = _collection.Find(p => p.PortalID == portalId).FirstOrDefault();
                return permission;
            }
            catch (Exception ex)
            {
                throw new Exception("Error updating batch status " + ex.Message);
            }
        }

        //Tests the database connection
        public void TestConnection()
        {
            if (_database == null)
                throw new Exception("Error: Unable to create mongo server instance.");
            // Constructing a client does not contact the server, so this checks that the
            // connection string can be parsed; the ping below contacts the server.
            var _ = new MongoClient(_connection);
            // A reachable server lets this return normally, while an unreachable server or
            // rejected credentials surface as an exception from this call; the reply document is
            // discarded.
            _database.RunCommand<BsonDocument>(new BsonDocument("ping", 1));
        }
    }
}
