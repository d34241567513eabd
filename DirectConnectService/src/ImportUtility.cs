/*
 * Wraps an IxretixApi client and a license token so the importer can turn XML into an Import
 * object, check database ids, find archives and their fields, upload and index a file, and find or
 * create sub-archives. The constructor builds the client and stores the token, which the archive,
 * field, upload and index calls pass on. Both XML loaders also keep their result in xmlDetail. The
 * lookup methods wrap any failure in a new Exception and rethrow it. CheckIfSubArchiveExists and
 * CreateNewArchiveByName never throw; they return a status string that holds an archive id on
 * success, is empty when nothing was found, or carries a message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Ixretix.ApiConnector;
using Ixretix.AuthenticationSettings;
using Ixretix.Objects.XMLImport;
using Ixretix.Objects;
using Archive = Ixretix.Objects.Archive;

namespace DirectConnectService
{
    public class ImportUtility
    {
        /// <summary>
        /// Set once by the constructor; every request method below goes through this client.
        /// </summary>
        public IxretixApi Api = null;
        /// <summary>
        /// License token handed to archive listing, field listing, upload and indexing requests;
        /// ValidateDBId does not use it.
        /// </summary>
        private string token = "";
  
        /// <summary>
        /// When roles authentication is available the client logs in with the stored admin user and
        /// password; otherwise the parameterless client is used. The settings manager is disposed
        /// once the client exists, so nothing later reads from it.
        /// </summary>
        public ImportUtility(string LicenseToken)
        {
            using (AuthenticationSettingsManager authMgr = new AuthenticationSettingsManager())
            {
                if (authMgr.authSettings.rolesAuthenticationIsAvailable)
                {
                    string user = authMgr.GetStoredAdminUser();
                    Api = new IxretixApi(user, authMgr.GetStoredAdminPassword(), true);
                }
                else
                {
                    Api = new IxretixApi();   
                }

            }
            token = LicenseToken;
        }


        /// <summary>
        /// Holds the last deserialized Import; each successful LoadXmlFile or LoadXmlString call
        /// overwrites it.
        /// </summary>
        private Import _xml;
        public Import xmlDetail
        {
            get { return _xml; }
            set { _xml = value; }
        }


        /// <summary>
        /// The existence check runs first, so a missing path gets its own message instead of the
        /// generic deserialization error. Any failure while reading or parsing is rethrown with the
        /// original exception kept as the inner exception.
        /// </summary>
        public Import LoadXmlFile(string FilePath)
        {
            if (!File.Exists(FilePath))
            {
                throw new Exception("File not found or is not accessible. " + FilePath);
            }
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Import));
                TextReader reader = new StreamReader(FilePath);
                xmlDetail = (Import)serializer.Deserialize(reader);
                reader.Close();
                return xmlDetail;
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to deserialize the XML.  Make sure the XML conforms to XML rules and that and special characters are correctly encoded.", ex);
            }
        }

        /// <summary>
        /// Null and empty input are rejected before parsing. Any other text goes through the same
        /// Import deserializer that LoadXmlFile uses.
        /// </summary>
        public Import LoadXmlString(string XmlString)
        {
            if (XmlString == null || XmlString == "")
            {
                throw new Exception("XML data string is emtpty or incomplete");
            }
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Import));
                TextReader reader = new StringReader(XmlString);
                xmlDetail = (Import)serializer.Deserialize(reader);
                reader.Close();
                return xmlDetail;
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to deserialize the XML.  Make sure the XML conforms to XML rules and that and special characters are correctly encoded.", ex);
            }
        }


        /// <summary>
        /// Scans the API's database list and returns true on the first matching id, or false when
        /// none match. Errors are rethrown with only the message text, so the original stack is not
        /// attached.
        /// </summary>
        public bool ValidateDBId(int DbId)
        {
            try
            {
                DatabaseList _list = Api.Requests.Databases.GetDatabasesList();
                foreach (Database db in _list.Databases)
                {
                    if (db.Id == DbId) { return true; }
                }
                return false;
            }
            catch (Exception ex)
            {
                throw new Exception("Error getting document service connection: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns 0 for a null or empty name and when nothing matches. The name may be a backslash
        /// path, and only its last segment is compared, case-sensitively: "Finance\Invoices"
        /// matches an archive named "Invoices". The loop does not stop at a match, so if two
        /// archives share that name the later one in the list wins.
        /// </summary>
        public int GetArchiveId(string Name, int DbId)
        {
            int ArchiveId = 0;

            try
            {
                if (Name == null || Name == "")
                {
                    return ArchiveId;
                }

                ArchiveList _list = null;

                _list = Api.Requests.Archives.GetArchiveList(DbId,token);

                if (_list != null)
                {
                    string[] archiveArray = Name.Split('\\');
                    foreach (Archive ar in _list.Archives)
                    {
                        if (ar.Name.Equals(archiveArray[archiveArray.Length - 1]))
                        {
                            ArchiveId = ar.Id;
                        }
                    }
                }
                return ArchiveId;
            }
            catch (Exception ex)
            {
                throw new Exception("Error retrieving archive id from path.", ex);
            }
        }

        /// <summary>
        /// A null list is thrown inside the try and then caught by the method's own catch, so
        /// callers see "Error getting field list for archive" with the "No Fields were found"
        /// exception as inner. An empty list is returned as is.
        /// </summary>
        public List<Field> GetArchiveFields(int ArchiveId, int DbId)
        {
            List<Field> fields = null;
            try
            {
                fields = Api.Requests.Archives.GetArchiveFields(DbId, ArchiveId, token);
                if (fields != null) { return fields; }
                throw new Exception("No Fields were found for archive " + ArchiveId);
            }
            catch (Exception ex)
            {
                throw new Exception("Error getting field list for archive", ex);
            }
        }
        
        /// <summary>
        /// The upload must come first: it returns the guid that ties the indexed field values to
        /// the stored file. The document ids returned by indexing are not used here.
        /// </summary>
        public void UploadArchiveDocument(int DatabaseId, int ArchiveId, string FilePath, List<Ixretix.Objects.FieldItem> FieldData)
        {
            //upload file
            string guid = Api.Requests.Uploads.UploadFile(DatabaseId, ArchiveId, FilePath, token);
            //index document
            List<int> docIds = Api.Requests.Documents.IndexDocument(DatabaseId, ArchiveId, FieldData, guid, token, true);

        }


        /// <summary>
        /// Lists the children of ParentArchive and compares names case-insensitively. It returns
        /// the first match's id as text, an empty string when there is no match or the name is
        /// empty, and the exception text when the API call fails. Callers can only tell "not found"
        /// apart by the empty string.
        /// </summary>
        public string CheckIfSubArchiveExists(string NewArchiveName, int DatabaseId, int ParentArchive)
        {
            string status = string.Empty;
            if (!string.IsNullOrEmpty(NewArchiveName))
            {
                try
                {
                    ArchiveList currentSubArchives = null;

                    currentSubArchives = Api.Requests.Archives.GetArchiveList(DatabaseId, ParentArchive, token);

                    if (currentSubArchives != null)
                    {
                        if (currentSubArchives.Archives != null)
                        {
                            if (currentSubArchives.Archives.Count > 0)
                            {
                                foreach (Archive currentSubArchive in currentSubArchives.Archives)
                                {
                                    if (currentSubArchive.Name.ToLower() == NewArchiveName.ToLower())
                                    {
                                        status = currentSubArchive.Id.ToString();
                                        break;
                                    }
                                }
                            }
                        }                        
                    }
                }
                catch (LicenseExpiredException lee)
                {
                    status = lee.Message;
                }
                catch (ApiException ae)
                {
                    status = ae.Message;
                }
                catch (Exception ex)
                {
                    status = ex.ToString();
                }
            }
            return status;
        }


        /// <summary>
        /// Any non-empty status from CheckIfSubArchiveExists skips creation and is returned
        /// unchanged. That status is either the id of an existing sub-archive or an error text. An
        /// empty status leads to building a new archive modeled on the parent.
        /// </summary>
        public string CreateNewArchiveByName(string NewArchiveName, int DatabaseId, int ParentArchive)
        {
            string status = string.Empty;
            if (!string.IsNullOrEmpty(NewArchiveName))
            {
                status = CheckIfSubArchiveExists(NewArchiveName, DatabaseId, ParentArchive);
                try
                {

                    if (string.IsNullOrEmpty(status))
                    {
                        //we need the archive object
                        Archive parentArchive = null;
                        ArchiveList archives = null;

                        //get list of archives for the DB they passed.
                        archives = Api.Requests.Archives.GetArchiveList(DatabaseId, token);

                        // The parent is found by id in the database's archive list. If it is
                        // absent there, the "Failed to obtain needed information" status is
                        // returned.
                        foreach(Archive ar in archives.Archives)
                        {
                            if (ar.Id == ParentArchive)
                            {
                                parentArchive = ar;
                                break;
                            }
                        }

                        if (parentArchive != null)
                        {
                            // A child may not repeat the parent's name, compared
                            // case-insensitively.
                            if (NewArchiveName.ToLower() == parentArchive.Name.ToLower())
                            {
                                status = "The archive name is the same as the parent.";
                                return status;
                            }

                            List<Field> fields = Api.Requests.Archives.GetArchiveFields(DatabaseId, parentArchive.Id, token);
                            if (fields != null && fields.Count > 0)
                            {
                                //we only want the parent fields, no grandchildren
                                List<int> relevantFields = new List<int>();
                                // Collapses child fields into their parents. A field with Parent >
                                // 0 adds its Parent id once, and a top-level field adds its own
                                // ID. For example, fields {ID 5, Parent 0}, {ID 9, Parent 5} and
                                // {ID 10, Parent 5} produce [5].
                                for (int i = 0; i < fields.Count; i++)
                                {
                                    //master field
                                    if (fields[i].Parent > 0)
                                    {
                                        if (!relevantFields.Contains(fields[i].Parent))
                                        {
                                            relevantFields.Add(fields[i].Parent);
                                        }
                                    }
                                    else
                                    {
                                        relevantFields.Add(fields[i].ID);
                                    }
                                }

                                // The new archive copies the parent's permissions and DBProperties
                                // and is attached under ParentArchive.
                                Archive newArchive = new Archive();
                                newArchive.Name = NewArchiveName;
                                newArchive.Parent = ParentArchive;
                                newArchive.Permissions = parentArchive.Permissions;
                                newArchive.Properties = parentArchive.DBProperties;
                                newArchive.FullTextPath = "";
                                if (!string.IsNullOrEmpty(parentArchive.FullTextPath))
                                {
                                    try
                                    {
                                        // Keeps the parent's full-text path up to and including
                                        // its last underscore, so "idx_12" becomes "idx_". A path
                                        // with no underscore gives LastIndexOf -1 and therefore
                                        // Substring(0, 0), an empty string. Any exception leaves
                                        // the empty default.
                                        newArchive.FullTextPath = parentArchive.FullTextPath.Substring(0, parentArchive.FullTextPath.LastIndexOf('_') + 1);
                                    }
                                    catch { }
                                }

                                // A positive return is the new archive id and becomes the status.
                                // Zero or less is reported as "Value = 0.".
                                int newArchiveId = Api.Requests.Archives.CreateOrUpdateArchive(DatabaseId, newArchive, relevantFields.ToArray(), true, token);
                                if (newArchiveId > 0)
                                {
                                    status = newArchiveId.ToString();
                                }
                                else
                                {
                                    status = "Value = 0.";
                                }
                            }
                            else
                            {
                                status = "Failed to obtain fields from parent archive.";
                            }
                        }
                        else
                        {
                            status = "Failed to obtain needed information from parent archive.";
                        }
                    }
                }
                catch (LicenseExpiredException lee)
                {
                    status = lee.Message;
                }
                catch (ApiException ae)
                {
                    status = ae.Message;
                }
                catch (Exception ex)
                {
                    status = ex.ToString();
                }
            }
            else
            {
                // Only a null or empty name reaches this branch; the method makes no API call for
                // it.
                status = "Archive name cannot be null";
            }
            return status;
        }




    }
}
