using System;
using System.Collections.Generic;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Xml;
using Ixretix.AuthenticationSettings;
using Ixretix.Workflows.Objects;
using Ixretix.Workflows.Objects.Properties;

namespace Ixretix.Workflows.DataAccess
{
    public class ValidationResults
    {
        private readonly string _connection;

        private IMongoClient _client;
        private IMongoDatabase _database;
        private IMongoCollection<ValidResult> _collection;

        /// <summary>
        /// Constructor, instantiate the database connection
        /// </summary>
        public ValidationResults()
        {
            //Determine if a default connection string has been set in configuration
            var mongoConnectionString = ConfigurationManager.AppSettings["Mongo"];
            var connection = string.IsNullOrEmpty(mongoConnectionString) ? "mongodb://localhost/?safe=true" : mongoConnectionString;

            var path = AppDomain.CurrentDomain.BaseDirectory;
            
            // A mongo.xml file next to the application overrides both the "Mongo" setting and the
            // localhost fallback.
            if (!string.IsNullOrEmpty(path) && File.Exists(Path.Combine(path, "mongo.xml")))
            {
                var xmlDoc = new XmlDocument();
                // Setting the resolver to null stops external entities and DTDs in mongo.xml from
                // being fetched while it loads.
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(Path.Combine(path, "mongo.xml"));

                var mongoUrl = xmlDoc.SelectSingleNode("//mongo.settings/urlvalue/text()");

                if (mongoUrl?.Value != null)
                {
                    path = mongoUrl.Value;
                    path = path.TrimEnd('/', '\\');
                    connection = path + @"/?safe=true";
                }
            }

            _connection = connection;
            try
            {
                bool.TryParse(ConfigurationManager.AppSettings["MongoAuthentication"], out var useMongoAuthentication);
                if (useMongoAuthentication)
                {
                    using (var authenticationManager = new AuthenticationSettingsManager())
                    {
                        var mechanism = "SCRAM-SHA-1";
                        // Credentials are always checked against the WorkflowEngine database, the
                        // same database that holds the results.
                        var identity = new MongoInternalIdentity("WorkflowEngine", authenticationManager.GetStoredAdminUser().Substring(authenticationManager.GetStoredAdminUser().LastIndexOf(@"\") + 1));
                        var evidence = new PasswordEvidence(authenticationManager.GetStoredAdminPassword());
                        var credential = new MongoCredential(mechanism, identity, evidence);
                        var mongoUri = new Uri(_connection);
                        // When authentication is on, only host and port survive from the
                        // connection; options in the URL or mongo.xml value are ignored.
                        var settings = new MongoClientSettings { Credentials = new[] { credential }, Server = new MongoServerAddress(mongoUri.Host, mongoUri.Port == -1 ? 27017 : mongoUri.Port) };

                        _client = new MongoClient(settings);
                    }
                }
                else
                    _client = new MongoClient(_connection);
                _database = _client.GetDatabase("WorkflowEngine");
                _collection = _database.GetCollection<ValidResult>("ValidationResults");
            }
            catch (Exception ex)
            {
                //Error during connection, throw this back to the main workflow command
                throw new Exception("Error connecting to database instance. " + ex.Message);
            }
        }

        /// <summary>
        /// If certain criteria are met, delete the oldest result and insert the new one
        /// </summary>
        /// <param name="result">Validation result to add</param>
        public void InsertResult(ValidResult result)
        {
            try
            {
                // A missing, invalid, zero or negative limit leaves retentionLimit at 0 or below,
                // which turns pruning off.
                int.TryParse(ConfigurationManager.AppSettings["ValidationRetentionLimit"], out var retentionLimit);

                // Oldest results are removed until the count falls below the limit, so there is
                // room for the new one. With a limit of 100 and 100 stored, one is deleted before
                // the insert. Each pass makes one count query and one delete.
                while (retentionLimit > 0 && retentionLimit <= GetResultCount())
                {
                    DeleteOldestResult();
                }
             
                _collection.WithWriteConcern(WriteConcern.Acknowledged).InsertOne(result);
            }
            catch (Exception ex)
            {
                throw new Exception("Error adding Results to db: " + ex.Message);
            }
        }

        /// <summary>
        /// Find a ValidationResult using its ID
        /// </summary>
        /// <param name="id">ID of the result to return</param>
        /// <returns>Validation result with the corresponding ID</returns>
        public ValidResult GetResultByID(string id)
        {
            try
            {
                // Returns null when no result has this ID.
                var result = _collection.Find(r => r.ID == id).FirstOrDefault();
                return result;
            }
            catch (Exception ex)
            {
                throw new Exception("Error finding Result by ID: " + ex.Message);
            }
        }

        /// <summary>
        /// Gets the total number of validation results in the database
        /// </summary>
        public long GetResultCount()
        {
            try
            {
                return _collection.Count(o => true);
            }
            catch (Exception ex)
            {
                throw new Exception("Error finding Result Count: " + ex.Message);
            }
        }
        
        /// <summary>
        /// Finds results that match any one field, if included also filters by classified template
        /// </summary>
        public List<ValidResult> GetResultsByFields(List<FieldAnalysis> Fields, string classifiedTemplate = "")
        {
            try
            {
                //if there are no fields passed in, return with an empty list
                if (Fields.Count() == 0) return new List<ValidResult>();
                
                var fieldFilter = Builders<Property>.Filter;
                var fieldFilterList = new List<FilterDefinition<Property>>();

                var filter = Builders<ValidResult>.Filter;
                var filterList = new List<FilterDefinition<ValidResult>>();

                foreach (var field in Fields)
                {
                    //Filter by portal, DB, and field ID of each field
                    fieldFilterList.Add(fieldFilter.Eq(p => p.PortalID, field.PortalID));
                    fieldFilterList.Add(fieldFilter.Eq(p => p.DBID, field.DBID));
                    fieldFilterList.Add(fieldFilter.Eq(p => p.FieldID, field.FieldID));
                    // Table fields must also match on the table property type, so a plain field
                    // with the same IDs does not match.
                    if (field.TableField)
                        fieldFilterList.Add(fieldFilter.Eq(p => p.Type, PropertyType.PropertyTypeTable));

                    //Make the field match the entire result
                    filterList.Add(filter.ElemMatch(v => v.FieldResults, fieldFilter.And(fieldFilterList)));

                    //Clear the filter now, as it'll be reused in the loop
                    fieldFilterList.Clear();
                }
                
                //Or the resulting filters together to find any result that has a matching field
                var fieldQuery = filter.Or(filterList);

                //Filter by the classified template if one is passed in
                if (!string.IsNullOrEmpty(classifiedTemplate)) fieldQuery &= filter.AnyEq(r => r.ClassifiedTemplates, classifiedTemplate);
                var results = _collection.Find(fieldQuery).ToList();
                
                return results;
            }
            catch (Exception ex) { throw new Exception("Error finding Results by ID: " + ex.Message); }
        }

        /// <summary>
        /// Edits a field with the given result on the result corresponding to the result ID
        /// </summary>
        public void UpdateFieldResultById(string resultId, Property result)
        {
            //Filter by the result ID
            var resultIdQuery = Builders<ValidResult>.Filter.Eq(r => r.ID, resultId);
            
            //ensure that the field, DB and portal IDs match
            var fieldFilter = Builders<Property>.Filter;
            var fieldFilterList = new List<FilterDefinition<Property>>();
            fieldFilterList.Add(Builders<Property>.Filter.Eq(a => a.FieldID, result.FieldID));
            fieldFilterList.Add(Builders<Property>.Filter.Eq(a => a.DBID, result.DBID));
            fieldFilterList.Add(Builders<Property>.Filter.Eq(a => a.PortalID, result.PortalID));
            var fieldQuery = fieldFilter.And(fieldFilterList);
            
            //Match the field result on the validation result
            var filter = Builders<ValidResult>.Filter;
            // The ElemMatch in the filter is what fixes the position that the positional operator
            // below replaces.
            var fieldResultQuery = filter.ElemMatch(r => r.FieldResults, fieldQuery);

            var intersectFilter = filter.And(new List<FilterDefinition<ValidResult>>() { resultIdQuery, fieldResultQuery });

            //Replace the field result with the new value
            var update = Builders<ValidResult>.Update.Set(r => r.FieldResults.FirstMatchingElement(), result);
            _collection.UpdateOne(intersectFilter, update);
        }

        /// <summary>
        /// If the find has no fields after the operation, then the result is deleted. 
        /// </summary>
        public ValidResult DeleteFieldResultById(string resultId, int fieldId, int dbId, int portalId)
        {
            try
            {
                //Filter by the Result ID
                var resultFilter = Builders<ValidResult>.Filter.Eq(r => r.ID, resultId);

                //Match the Portal, DB and Field IDs
                var filter = Builders<Property>.Filter;
                var filterList = new List<FilterDefinition<Property>>();
                filterList.Add(Builders<Property>.Filter.Eq(a => a.FieldID, fieldId));
                filterList.Add(Builders<Property>.Filter.Eq(a => a.DBID, dbId));
                filterList.Add(Builders<Property>.Filter.Eq(a => a.PortalID, portalId));

                //Add a query to match the field result of the result
                var query = filter.And(filterList);

                //This Update operation will pull all results that match the above query (should only be one
                var update = Builders<ValidResult>.Update.PullFilter("FieldResults", query);

                //The find query returns the resulting document (so we don't have to do another query) with the update query
                var options = new FindOneAndUpdateOptions<ValidResult>() { ReturnDocument = ReturnDocument.After };
                // The pull and the read happen as one atomic step, and the returned document
                // already shows the fields that are left.
                var result = _collection.FindOneAndUpdate(resultFilter, update, options);

                if (result == null) throw new Exception("No result found with ID " + resultId);

                //If the resulting field results match 0, then all fields have been removed, delete this result as well
                if (result.FieldResults.Count() == 0) _collection.DeleteOne(resultFilter);

                return result;
            }
            catch (Exception ex) { throw new Exception("Error deleting field result: " + ex.Message); }
        }

        /// <summary>
        /// Removes the template ID from all results
        /// </summary>
        public void DeleteClassifiedTemplateFromResults(string templateId)
        {
            try
            {
                var update = Builders<ValidResult>.Update.Pull(r => r.ClassifiedTemplates, templateId);
                // The empty filter matches every document, so the template is removed from all
                // results in one call.
                var updateResult = _collection.UpdateMany(o => true, update);
            }
            catch (Exception ex)
            {
                throw new Exception("Error removing template from classification results: " + ex.Message);
            }
        }

        /// <summary>
        /// Removes a templateId from the ClassifiedTemplates property of the result with the given ID
        /// </summary>
        public void DeleteClassifiedTemplateFromResult(string templateId, string resultId)
        {
            try
            {
                var filter = Builders<ValidResult>.Filter.Eq(r => r.ID, resultId);
                var update = Builders<ValidResult>.Update.Pull(r => r.ClassifiedTemplates, templateId);
                var updateResult = _collection.UpdateOne(filter, update);
            }
            catch (Exception ex)
            {
                throw new Exception("Error removing template from classification result: " + ex.Message);
            }
        }

        /// <summary>
        /// Updates the ClassifiedTemplates property of each result
        /// </summary>
        public void UpdateClassifiedTemplates(string templateId, List<ClassifyResult> classifyResults)
        {
            try
            {
                //get a list of the results the change is necessary on vs. results where change is unnecessary
                var trueResults = new List<string>();
                var falseResults = new List<string>();
                
                foreach (var result in classifyResults)
                {
                    //No change necessary
                    if (result.CurrentlyClassified == result.PreviouslyClassified) continue;

                    //True results need to match the template, false results need to have the template removed
                    if (result.CurrentlyClassified) trueResults.Add(result.ResultID);
                    else falseResults.Add(result.ResultID);
                }

                // An In filter on an empty list matches nothing, so the update below does nothing
                // when no result changed.
                var filter = Builders<ValidResult>.Filter.In(r => r.ID, trueResults);
                // AddToSet keeps ClassifiedTemplates free of duplicates if a template is added
                // more than once.
                var update = Builders<ValidResult>.Update.AddToSet(r => r.ClassifiedTemplates, templateId);
                _collection.UpdateMany(filter, update);

                var filter2 = Builders<ValidResult>.Filter.In(r => r.ID, falseResults);
                var update2 = Builders<ValidResult>.Update.Pull(r => r.ClassifiedTemplates, templateId);
                _collection.UpdateMany(filter2, update2);
                
            }
            catch (Exception ex)
            {
                throw new Exception("Error updating classification results: " + ex.Message);
            }

        }

        /// <summary>
        /// Delete all stored validation results from database
        /// </summary>
        public void DeleteAllResults()
        {
            try
            {
                // Dropping the whole collection removes its indexes too, and it does not delete
                // the result files on disk.
                _database.DropCollection("ValidationResults");
            }
            catch (Exception ex) { throw new Exception("Error deleting results: " + ex.Message); }
        }

        /// <summary>
        /// Deletes the oldest result
        /// </summary>
        public void DeleteOldestResult()
        {
            try
            {
                // Sorting ascending by DateCreated and deleting atomically removes one oldest
                // document. Documents with no DateCreated field are never picked.
                var result = _collection.FindOneAndDelete(Builders<ValidResult>.Filter.Exists("DateCreated", true), new FindOneAndDeleteOptions<ValidResult>() { Sort = Builders<ValidResult>.Sort.Ascending("DateCreated") });
                DeleteResultFiles(result);
            }
            catch (Exception ex) { throw new Exception("Error deleting results: " + ex.Message); }
        }

        /// <summary>
        /// Deletes all of the validaiton result files
        /// </summary>
        /// <param name="result"></param>
        private void DeleteResultFiles(ValidResult result)
        {
            foreach (Page filepage in result.FilePages)
            {
                // The whole folder holding each page is deleted recursively, including any other
                // files in it.
                var dirPath = Path.GetDirectoryName(filepage.Path);
                if (Directory.Exists(dirPath)) Directory.Delete(dirPath, true);
            }
        }
    }
}
