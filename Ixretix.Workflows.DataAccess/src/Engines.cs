/*
 * Provides data access for service engine records in the serviceengines collection of the
 * ServiceEngine database. The constructor first resolves a connection string. It uses the Mongo
 * app setting, then lets an optional mongo.xml in the application directory replace it. It then
 * builds a client, with or without stored admin credentials, and caches the database and typed
 * collection. Every other method reads or writes through those cached fields, so the object is
 * usable only after construction succeeds. Lookups are scoped by UID, and versions are stored as
 * strings and parsed on read.
 */
using MongoDB.Driver;
using Ixretix.AuthenticationSettings;
using Ixretix.Workflows.Objects;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Xml;
using System.Linq;

namespace Ixretix.Workflows.DataAccess
{
    public class Engines
    {
        /// <summary>
        /// Fixed by the constructor; in the credentialed branch only its host and port are used.
        /// </summary>
        private readonly string _connection;
        private IMongoClient _client;
        private IMongoDatabase _database;
        private IMongoCollection<ServiceEngine> _collection;

        public Engines()
        {
            string defaultConnection = System.Configuration.ConfigurationManager.AppSettings["Mongo"];
            // A missing or empty Mongo app setting falls back to a local server.
            string connection = string.IsNullOrEmpty(defaultConnection) ? @"mongodb://localhost/?safe=true" : defaultConnection;
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            if (!string.IsNullOrEmpty(baseDir))
            {
                if (File.Exists(Path.Combine(baseDir, "mongo.xml")))
                {
                    XmlDocument xDoc = new XmlDocument();
                    xDoc.Load(Path.Combine(baseDir, "mongo.xml"));
                    XmlNode foundNode = xDoc.SelectSingleNode("//mongo.settings/urlvalue/text()");
                    if (foundNode != null && foundNode.Value != null)
                    {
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
                // A missing or unparsable setting leaves mongoauth false, which selects the plain
                // connection-string client.
                bool.TryParse(ConfigurationManager.AppSettings["MongoAuthentication"], out mongoauth);
                if (mongoauth)
                {
                    using (AuthenticationSettingsManager asm = new AuthenticationSettingsManager())
                    {
                        string mechanism = "SCRAM-SHA-1";
                        // Credentials are checked against the ServiceEngine database, and the
                        // stored user name keeps only the part after its last backslash, so
                        // HOST\svc becomes svc; a name with no backslash is used whole because
                        // LastIndexOf returns -1.
                        var identity = new MongoInternalIdentity("ServiceEngine", asm.GetStoredAdminUser().Substring(asm.GetStoredAdminUser().LastIndexOf("\\") + 1));
                        var evidence = new PasswordEvidence(asm.GetStoredAdminPassword());
                        var credential = new MongoCredential(mechanism, identity, evidence);

                        var uri = new Uri(_connection);
                        // When the URI has no explicit port, Uri.Port is -1 and the standard
                        // MongoDB port 27017 is used.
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

                _database = _client.GetDatabase("ServiceEngine");
                _collection = _database.GetCollection<ServiceEngine>("serviceengines");
            }
            catch (Exception ex)
            {
                // The rethrown exception carries only the inner message text, not the inner
                // exception itself.
                throw new Exception("Error connecting to database instance. " + ex.Message);
            }
        }

        //Saves a new service entry
        public string InsertService(ServiceEngine service)
        {
            try
            {
                // The write waits for server acknowledgement, so a rejected insert surfaces here
                // as an exception and is rewrapped.
                _collection.WithWriteConcern(WriteConcern.Acknowledged).InsertOne(service);
                return service.ID.ToString();
            }
            catch (Exception ex)
            {
                throw new Exception("Error adding engine to db: " + ex.Message);
            }
        }

        //returns a list of service engines
        public List<Ixretix.Workflows.Objects.APIModels.ServiceEngine> GetServiceEngineList(int type = 1)
        {
            try
            {
                // Reads the same collection through the API model type, loads every document, then
                // filters on Type in memory; with the default 1 only engines whose Type is 1 come
                // back.
                var request = _database.GetCollection<Ixretix.Workflows.Objects.APIModels.ServiceEngine>("serviceengines").Find(_ => true);
                var engines = request.ToList();
                return engines.Where(e => e.Type == type).ToList();
            }
            catch (Exception ex)
            {
                throw new Exception("Error finding engines: " + ex.Message);
            }
        }

        //Returns a service by path
        public ServiceEngine GetServiceByPath(string path, string uid)
        {
            try
            {
                // Only the argument is lowercased, so a stored Path must already be lowercase to
                // match, and UID must match exactly.
                var service = _collection.Find(e => e.Path == path.ToLower() && e.UID == uid).FirstOrDefault();
                // This exception is caught by the handler below, so callers see it prefixed with
                // Error finding Service:.
                if (service == null)
                    throw new Exception("The Engine needs to run as a service first in order to register it's location.");
                return service;
            }
            catch (Exception ex)
            {
                throw new Exception("Error finding Service: " + ex.Message);
            }
        }

        //Returns a service by name
        public ServiceEngine GetServiceByName(string name, string uid)
        {
            try
            {
                // Unlike the path lookup, a missing service returns null rather than throwing.
                var service = _collection.Find(e => e.ServiceName == name && e.UID == uid).FirstOrDefault();
                return service;
            }
            catch (Exception ex)
            {
                throw new Exception("Error finding Service: " + ex.Message);
            }
        }

        //updates an engine
        public string UpdateEngine(ServiceEngine engine)
        {
            try
            {
                // Replaces the whole document whose ID matches; if none matches nothing is written
                // and the ID is still returned.
                _collection.WithWriteConcern(WriteConcern.Acknowledged).ReplaceOne(e => e.ID == engine.ID, engine);
                return engine.ID.ToString();
            }
            catch (Exception ex)
            {
                throw new Exception("Error adding workflow in db: " + ex.Message);
            }
        }

        //returns the version for the selected engine
        public Version GetEngineVersion(string id)
        {
            ServiceEngine engine = _collection.Find(e => e.ID == id).FirstOrDefault();
            if (engine == null) throw new Exception(string.Format("No engine found by ID {0}", id));
            Version ver;
            // A missing or unparsable version string yields 0.0 instead of an error.
            if (Version.TryParse(engine.Version, out ver))
                return ver;
            else
                return new Version();
        }

        //sets the version for the selected engine
        public Version UpdateEngineVersion(string id, string version)
        {
            Version parsedVersion = Version.Parse(version);
            var defn = Builders<ServiceEngine>.Update.Set(e => e.Version, version);
            // The string is checked before it is stored, so Version.Parse throws on an invalid
            // version and nothing is saved. A missing ID updates nothing but still returns the parsed
            // version.
            _collection.WithWriteConcern(WriteConcern.Acknowledged).UpdateOne(e=>e.ID == id, defn);
            return parsedVersion;
        }

        /// <summary>
        /// Scans every engine and keeps the largest parseable version, compared numerically, so
        /// 1.10 beats 1.2; unparsable strings are skipped and an empty collection returns 0.0.
        /// </summary>
        public Version GetHighestEngineVersion()
        {
            List<ServiceEngine> engines = _collection.Find(_ => true).ToList();
            Version topVersion = new Version(0, 0);
            foreach(ServiceEngine engine in engines)
            {
                Version curVersion;
                if (Version.TryParse(engine.Version, out curVersion))
                {
                    if (curVersion.CompareTo(topVersion) > 0)
                        topVersion = curVersion;
                }
            }
            return topVersion;
        }
    }
}
