/*
 * Wraps a REST API's document endpoints on one shared RestClient: reading document records and
 * index fields, downloading files, fetching secure IDs, sizes and lockdown status, moving
 * documents, indexing uploaded files, saving field data, writing audit entries and posting OCR
 * settings. Most methods build a RestRequest from a path template, fill its placeholders as URL
 * segments, add further values as query parameters, and execute it synchronously on the client
 * given to the constructor. On a non-OK status, most of them throw LicenseExpiredException when
 * the body mentions "LicenseExpired", and otherwise an ApiException or Exception built from the
 * transport error or the body. Successful bodies are parsed with Json.NET or Convert, or returned
 * as raw bytes. The search-based GetCompleteDocumentRecord chains Searches, this class's own
 * record lookup and Archives field metadata. It merges child-field values from every returned
 * record into the first one.
 */
using System;
using System.Collections.Generic;
using RestSharp;
using Ixretix.Objects;
using Newtonsoft.Json;
using System.Net;
using System.Linq;

namespace Ixretix.ApiConnector
{
	/// <summary>
	/// Holds no state beyond the client, so one instance can serve calls for any database, archive
	/// or token.
	/// </summary>
	public sealed class Documents
	{
		/// <summary>
		/// Shared with the Searches, Archives and Documents helpers that the search-based lookup
		/// creates, so they all go to the same base address.
		/// </summary>
		private RestClient ApiClient;

		/// <summary>
		/// Internal, so only code in this assembly can create the class and supply its client.
		/// </summary>
		internal Documents(RestClient ApiClient)
		{
			this.ApiClient = ApiClient;
		}
		/// <summary>
		/// Retrieves the Documents Full Index Field data.
		/// </summary>
		/// <param name="DatabaseID">Database ID</param>
		/// <param name="ArchiveID">Archive ID</param>
		/// <param name="DocumentID">Document ID</param>
		/// <param name="Token">User LogOn Token</param>
		/// <param name="SecureID">Secure ID</param>
		/// <returns>List of Index Fields</returns>
		public Doc GetDocumentRecord(int DatabaseID, int ArchiveID, int DocumentID, string Token, string SecureID)
		{
            // Takes the first record of the list. An empty Docs list makes the indexer throw
            // ArgumentOutOfRangeException instead of returning null.
            var results = GetCompleteDocumentRecord(DatabaseID, ArchiveID, DocumentID, Token, SecureID);
            return results[0];
		}

        /// <summary>
        /// Returns every record the server sends for one document, not just the first, which the
        /// search-based overload needs for merging child fields.
        /// </summary>
        public List<Doc> GetCompleteDocumentRecord(int DatabaseID, int ArchiveID, int DocumentID, string Token, string SecureID)
        {
            RestRequest request = new RestRequest("api/dbs/{db}/archives/{arch}/documents/{doc}", Method.GET);
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.AddParameter("arch", ArchiveID, ParameterType.UrlSegment);
            request.AddParameter("doc", DocumentID, ParameterType.UrlSegment);
            // With no ParameterType given, RestSharp sends these as query-string values on a GET,
            // so SecureID and token travel in the URL.
            request.AddParameter("SecureID", SecureID);
            request.AddParameter("token", Token);

            IRestResponse response = ApiClient.Execute(request);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                // The license check comes first so callers can catch LicenseExpiredException apart
                // from other API failures.
                if (response.Content.Contains("LicenseExpired"))
                {
                    throw new LicenseExpiredException(response.Content);
                }
                string error = "Unable to get document data: ";
                // ErrorMessage is set for transport-level failures such as timeouts. When it is
                // empty, the server's body text is used as the message instead.
                error += !string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content;
                throw new ApiException(error);
            }

            // The body is a Result wrapper whose Docs list carries the records.
            Result result = JsonConvert.DeserializeObject<Result>(response.Content);
            return result.Docs;
        }

        /// <summary>
        /// Finds a document through a saved search and returns one Doc whose field list is extended
        /// with child-field values from the other records. A null searchCriteria becomes an empty
        /// dictionary. page and pageLength are passed to RunSearch unchanged.
        /// </summary>
        public Doc GetCompleteDocumentRecord(int database, int archive, int docId, int searchId, string token,
            Dictionary<int, string> searchCriteria = null, int page = 0, int pageLength = 0)
        {

            if (searchCriteria == null)
            {
                searchCriteria = new Dictionary<int, string>();
            }
            Searches searchExecuter = new Searches(ApiClient);

            // The saved search is fetched first because RunSearch needs its Id and Hash, not just
            // the searchId passed in.
            Search search = searchExecuter.GetSearch(database, searchId, token);
            var results = searchExecuter.RunSearch(database, archive, search.Id, search.Hash, token, searchCriteria, page, pageLength, false, docId);
            // Only the first search hit is used. No hit throws a plain Exception before any record
            // request is made.
            Doc doc = results.Docs.FirstOrDefault();
            if (doc == null)
            {
                throw new Exception("No document found");
            }

            
            List<Doc> Results = new List<Doc>();
            // A second instance on the same client, so this call behaves like calling the
            // four-plus-one-argument overload on this object.
            Documents DocumentFunctions = new Documents(ApiClient);
            // The search hit's Hash is passed as the SecureID for the full record request.
            Results = DocumentFunctions.GetCompleteDocumentRecord(database, archive, doc.Id, token, doc.Hash);
            if (Results.Count > 0)
            {
                Archives arhcFunction = new Archives(ApiClient);
                // Archive field metadata decides which fields count as children. Only fields with
                // a Parent greater than zero are collected.
                var fields = arhcFunction.GetArchiveFields(database, archive, token);
                var extendedFields = new List<Field>();
                foreach (var field in fields)
                {
                    if(field.Parent > 0)
                    {
                        extendedFields.Add(field);
                    }
                }
                // The first full record replaces the search hit, so the returned Doc carries the
                // record's complete data.
                doc = Results.First();
                var fieldItems = doc.Fields.ToList<FieldItem>();
                if (extendedFields.Count > 0)
                {
                    // Starts at 1 because the first record's fields are already in fieldItems. For
                    // example, 3 records and 2 child fields append 4 items, record 2's pair first
                    // and then record 3's.
                    for (int i = 1; i < Results.Count; i++)
                    {
                        foreach (Field f in extendedFields)
                        {
                            // The VAL is null when that record has no field with the child's ID,
                            // so each appended slot still exists with an empty value.
                            var newFieldItem = new FieldItem
                            {
                                ID = f.ID,
                                VAL = Results[i].Fields.ToList<FieldItem>().FirstOrDefault(field => field.ID == f.ID)?.VAL
                            };
                            fieldItems.Add(newFieldItem);
                        }
                    }
                }
                // Assigned only when records came back, so an empty record list returns the search
                // hit unchanged.
                doc.Fields = fieldItems.ToArray();
            }

            if (doc == null)
            {
                throw new Exception("No document found");
            }
            return doc;
        }

        /// <summary>
        /// Sends the LogEntry as the JSON body. The document, token and secure id are substituted
        /// into the query part of the path template because they are declared there as URL
        /// segments.
        /// </summary>
        public void WriteDocumentAuditLogEntry(int DatabaseID, int ArchiveID, int DocumentID, LogEntry AuditLog, string Token, string SecureID)
        {
            RestRequest request = new RestRequest("api/dbs/{db}/archives/{arch}?documentID={doc}&token={token}&secureid={secureid}", Method.POST);
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.AddParameter("arch", ArchiveID, ParameterType.UrlSegment);
            request.AddParameter("doc", DocumentID, ParameterType.UrlSegment);
            request.AddParameter("secureid", SecureID, ParameterType.UrlSegment);
            request.AddParameter("token", Token, ParameterType.UrlSegment);
			
			// The format must be set before AddBody so the entry is serialized as JSON.
			request.RequestFormat = DataFormat.Json;
			request.AddBody(AuditLog);	
			
            IRestResponse response = ApiClient.Execute(request);
            if (response.StatusCode != HttpStatusCode.OK)
            {
				if (response.Content.Contains("LicenseExpired"))
                {
                    throw new LicenseExpiredException(response.Content);
                }
                string error = "Unable to write to audit log: ";
                error += !string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content;
                throw new ApiException(error);
            }

        }

        /// <summary>
        /// Gets the SecureID for the specified document.
        /// </summary>
        /// <param name="DatabaseID">Database ID</param>
        /// <param name="ArchiveID">Archive ID</param>
        /// <param name="DocumentID">Document ID</param>
        /// <param name="Token">User LogOn Token</param>
        /// <returns>Securitiy SecureID for the Document</returns>
        public string GetDocumentSecureID(int DatabaseID, int ArchiveID, int DocumentID, string Token)
        {
            // Asks the archive endpoint for a document's secure id, passing DocumentID and token
            // as query values on the GET.
            RestRequest request = new RestRequest("api/dbs/{db}/archives/{arch}", Method.GET);
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.AddParameter("arch", ArchiveID, ParameterType.UrlSegment);
            request.AddParameter("DocumentID", DocumentID);
            request.AddParameter("token", Token);

            IRestResponse response = ApiClient.Execute(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
				if (response.Content.Contains("LicenseExpired"))
                {
                    throw new LicenseExpiredException(response.Content);
                }
                string error = "Unable to get document secureid: ";
                error += !string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content;
                throw new ApiException(error);
            }

            // The body is used as the secure id as it stands, apart from the quote stripping
            // below.
            string SecureID = response.Content;
			
			if (!string.IsNullOrEmpty(SecureID))
			{
				// A JSON string body arrives wrapped in quotes. For example, "abc" in quotes loses
				// its first character and then everything from the last quote on, leaving abc.
				// Bodies without both quotes are returned as they are.
				if (SecureID.StartsWith("\"") && SecureID.EndsWith("\""))
				{
					SecureID = SecureID.Substring(1);
					SecureID = SecureID.Substring(0,SecureID.LastIndexOf("\"") );
				}
			}
			
            return SecureID;
        }


        /// <summary>
        /// The move is requested with a GET, and the destination archive and secure id go as query
        /// values.
        /// </summary>
        public int MoveDocument(int DatabaseID, int ArchiveID, int DocumentID, int TargetArchiveID, string Token, string SecureID)
        {
            RestRequest request = new RestRequest("api/dbs/{db}/archives/{arch}/documents/{doc}/Move", Method.GET);
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.AddParameter("arch", ArchiveID, ParameterType.UrlSegment);
            request.AddParameter("doc", DocumentID, ParameterType.UrlSegment);
            request.AddParameter("token", Token);
            request.AddParameter("DestinationArchive", TargetArchiveID);
            request.AddParameter("Secureid", SecureID);

            // The body is parsed with Convert.ToInt32, so text that is not an integer throws
            // FormatException after a successful status.
            IRestResponse response = ApiClient.Execute(request);
            if (response.StatusCode != HttpStatusCode.OK)
            {
				if (response.Content.Contains("LicenseExpired"))
                {
                    throw new LicenseExpiredException(response.Content);
                }
                string error = "Unable to move document: ";
                error += !string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content;
                throw new ApiException(error);
            }


            //The response content contains the Document archive Id of the archive in which the document is moved to.

            return Convert.ToInt32(response.Content);

        }

        /// <summary>
        /// Retrieves the Documents Full Index Field data.
        /// </summary>
        /// <param name="DatabaseID">Database ID</param>
        /// <param name="ArchiveID">Archive ID</param>
        /// <param name="DocumentID">Document ID</param>
        /// <param name="Token">User LogOn Token</param>
        /// <param name="SecureID">Secure ID</param>
        /// <returns>List of Index Fields</returns>
        public List<Doc> GetDocumentRecord(int DatabaseID, int ArchiveID, int DocumentID, string Token, string SecureID, bool GetAllDocs)
        {
            // Sends the same request as GetCompleteDocumentRecord. GetAllDocs only decides whether
            // the whole Docs list or a new one-element list is returned.
            RestRequest request = new RestRequest("api/dbs/{db}/archives/{arch}/documents/{doc}", Method.GET);
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.AddParameter("arch", ArchiveID, ParameterType.UrlSegment);
            request.AddParameter("doc", DocumentID, ParameterType.UrlSegment);
            request.AddParameter("SecureID", SecureID);
            request.AddParameter("token", Token);

            IRestResponse response = ApiClient.Execute(request);
            if (response.StatusCode != HttpStatusCode.OK)
            {
				if (response.Content.Contains("LicenseExpired"))
                {
                    throw new LicenseExpiredException(response.Content);
                }
                string error = "Unable to get document data: ";
                error += !string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content;
                throw new ApiException(error);
            }

			Result result = JsonConvert.DeserializeObject<Result>(response.Content);
            if (GetAllDocs)
            {
                return result.Docs;
            }
            else
            {
                var docs = new List<Doc>();
                // When GetAllDocs is false, an empty Docs list throws here.
                docs.Add(result.Docs[0]);
                return docs;
            }
		}
		
		/// <summary>
		/// Retrieves the Document Full Index Field Data using the DocumentID
		/// </summary>
		/// <param name="DatabaseID">Database ID</param>
		/// <param name="ArchiveID">Archive ID</param>
		/// <param name="DocumentID">Document ID</param>
		/// <param name="Token">User LogOn Token</param>
		/// <returns>Full list of Index Fields</returns>		
		public List<FieldItem> GetFieldIndexData(int DatabaseID, int ArchiveID, int DocumentID, string Token, string SecureID)
		{
			// Uses the same record endpoint with AllData=true and reads the body as a flat JSON
			// array of FieldItem rather than a Result wrapper.
			RestRequest request = new RestRequest("api/dbs/{db}/archives/{arch}/documents/{doc}", Method.GET);
			request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
			request.AddParameter("arch", ArchiveID, ParameterType.UrlSegment);
			request.AddParameter("doc", DocumentID, ParameterType.UrlSegment);
			request.AddParameter("AllData", true);	
			request.AddParameter("SecureID", SecureID);
			request.AddParameter("token", Token);
			IRestResponse response = ApiClient.Execute(request);
            if (response.StatusCode != HttpStatusCode.OK)
            {
				if (response.Content.Contains("LicenseExpired"))
                {
                    throw new LicenseExpiredException(response.Content);
                }
                string error = "Unable to get document data: ";
                error += !string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content;
                throw new ApiException(error);
            }
			return JsonConvert.DeserializeObject<List<FieldItem>>(response.Content);
		}

        /// <summary>
        /// Posts a PDF to be OCR'ed to receive the words back
        /// </summary>
        /// <param name="cachedFile">The file to OCR</param>
        /// <param name="settings">The OCR settings</param>
        /// <returns>The words from the OCR operation</returns>
        public Data PostDocumentWords(String cachedFile, OcrSettings settings, int page)
        {
            // Stays null when the typed deserialization produces nothing, and is returned as is.
            Data data = null;
            // cachedFile and page are declared in the query part of the template and filled as URL
            // segments. The OCR settings go as the JSON body.
            RestRequest request = new RestRequest("api/tempfiles?cachedFile={cachedfile}&Page={page}", Method.POST);
            // Set the data
            request.AddParameter("cachedfile", cachedFile, ParameterType.UrlSegment);
            request.AddParameter("page", page, ParameterType.UrlSegment);
            // Set the data as JSON
            request.RequestFormat = DataFormat.Json;
            // Execute<Data> below deserializes the body into Data, so the caller gets the typed
            // words object rather than raw text.
            request.AddBody(settings);

            // Get the response
            IRestResponse<Data> response = ApiClient.Execute<Data>(request);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                // Check for a license expired
                if (response.Content.Contains("LicenseExpired"))
                {
                    throw new LicenseExpiredException(response.Content);
                }
                // Otherwise, throw an API exception
                string error = "Unable to get words for the page: ";
                error += !string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content;
                throw new ApiException(error);
            }
            data = response.Data;
            return data;
        }

        /// <summary>
        /// Retrieves the File of the specified document.
        /// </summary>
        /// <param name="DatabaseID">Database ID</param>
        /// <param name="ArchiveID">Archive ID</param>
        /// <param name="DocumentID">Document ID</param>
        /// <param name="Type">Type of Document to retrieve</param>
        /// <param name="Token">User LogOn Token</param>
        /// <param name="SecureID">SecureID Security Key</param>
        /// <returns>byte[] array of file data</returns>
        public byte[] GetDocumentFile(int DatabaseID, int ArchiveID, int DocumentID, GetDocumentType Type, string Token, string SecureID)
        {
            // Downloads without annotations and without black-and-white conversion, and leaves
            // ConvertPDF at its default of false.
            return this.GetDocumentFile(DatabaseID, ArchiveID, DocumentID, Type, false, false,Token, SecureID);
        }

        public string GetDocumentFile(int DatabaseID, int ArchiveID, int DocumentID, GetDocumentType Type, string FilePath, bool WithAnnotations, bool ConvertBW, string Token, string SecureID)
        {
            // File.WriteAllBytes creates or overwrites FilePath. The path is returned so callers
            // can chain on it, and nothing is written if the download throws.
            System.IO.File.WriteAllBytes(FilePath, this.GetDocumentFile(DatabaseID, ArchiveID, DocumentID, Type, WithAnnotations, ConvertBW, Token, SecureID));
            return FilePath;
        }
		
		/// <summary>
		/// Returns the file content as raw bytes. The request shape is shared through
		/// BuildDocumentRequest.
		/// </summary>
		public byte[] GetDocumentFile(int DatabaseID, int ArchiveID, int DocumentID, GetDocumentType Type, bool WithAnnotations, bool ConvertBW, string Token, string SecureID, bool ConvertPDF = false)
        {
            RestRequest request = BuildDocumentRequest(DatabaseID, ArchiveID, DocumentID, Type, WithAnnotations, ConvertBW, Token, SecureID, ConvertPDF);
            
            IRestResponse response = ApiClient.Execute(request);
            // 404 and 405 get their own message about export permission or a missing file, and
            // this check runs before the license check.
            if (response.StatusCode == HttpStatusCode.NotFound || response.StatusCode == HttpStatusCode.MethodNotAllowed)
            {
                throw new Exception("Unable to retrieve document: User does not have sufficient export permissions or file no longer exists.");
            }
            if (response.StatusCode != HttpStatusCode.OK)
            {
				if (response.Content.Contains("LicenseExpired"))
                {
                    throw new LicenseExpiredException(response.Content);
                }
                string error = "Unable to retrieve document: ";
                // When there is no transport error, the body is parsed as an APIError JSON object
                // and only its Message is kept. This method throws plain Exception, not
                // ApiException.
                error += !string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : JsonConvert.DeserializeObject<Ixretix.ApiConnector.Models.APIError>(response.Content).Message;
                throw new Exception(error);
            }

            // RawBytes is used instead of Content so binary files are not passed through text
            // decoding.
            return response.RawBytes;
        }


		/// <summary>
		/// Builds the GET for a document file, with the requested type as the last path segment and
		/// the options as query values.
		/// </summary>
		private RestRequest BuildDocumentRequest(int DatabaseID, int ArchiveID, int DocumentID, GetDocumentType Type, bool WithAnnotations, bool ConvertBW, string Token, string SecureID, bool ConvertPDF = false)
        {
            RestRequest request = new RestRequest("api/dbs/{db}/archives/{arch}/documents/{doc}/{type}", Method.GET);
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.AddParameter("arch", ArchiveID, ParameterType.UrlSegment);
            request.AddParameter("doc", DocumentID, ParameterType.UrlSegment);
            // The enum value's text form becomes the path segment. For example,
            // GetDocumentType.Thumb gives the segment Thumb.
            request.AddParameter("type", Type, ParameterType.UrlSegment);
            request.AddParameter("token", Token);
            request.AddParameter("Secureid", SecureID);
            // The three boolean options are always sent, so false values appear explicitly in the
            // query string.
            request.AddParameter("convertbw", ConvertBW);
            request.AddParameter("withannotations", WithAnnotations);
            request.AddParameter("convertpdf", ConvertPDF);

            return request;
        }

        /// <summary>
        /// Indexes an uploaded file.
        /// </summary>
        /// <param name="DatabaseID">Database ID</param>
        /// <param name="ArchiveID">Archive ID</param>
        /// <param name="FieldData">Field Indexing Data</param>
        /// <param name="UploadedFileName">Name of the Import file</param>
        /// <param name="Token">User LogOn Token</param>
        /// <returns>List of integers</returns>
        public List<int> IndexDocument(int DatabaseID, int ArchiveID, List<FieldItem> FieldData, string UploadedFileName, string Token)
        {
            // Indexes without asking the server to validate every field.
            return this.IndexDocument(DatabaseID, ArchiveID, FieldData, UploadedFileName, Token, false);
        }

        /// <summary>
        /// Builds an indexer body naming the uploaded file plus one field entry per value, posts
        /// it, and returns the parsed integer list from the body.
        /// </summary>
        public List<int> IndexDocument(int DatabaseID, int ArchiveID, List<FieldItem> FieldData, string UploadedFileName, string Token, bool ValidateAllFields)
        {
            Models.Indexer indexer = new Models.Indexer();

            // Exactly one file entry is added, the uploaded file name passed in.
            indexer.files.Add(new Models.file(UploadedFileName));

            // Null or empty FieldData is allowed and sends an indexer with no fields.
            if (FieldData != null && FieldData.Count > 0)
            {
                foreach (FieldItem fieldItem in FieldData)
                {
                    // A multi-valued item becomes one field per value, all with the same ID. For
                    // example, ID 7 with MVAL a and b adds ("7","a") and ("7","b"), and in that
                    // case VAL is ignored.
                    if (fieldItem.MVAL.Count > 0)
                    {
                        for (int i = 0; i < fieldItem.MVAL.Count; i++)
                        {
                            Models.field field = new Models.field(fieldItem.ID.ToString(), fieldItem.MVAL[i]);
                            indexer.fields.Add(field);
                        }
                    }
                    else
                    {
                        // A single-valued item sends its VAL under its ID as text.
                        Models.field field = new Models.field(fieldItem.ID.ToString(), fieldItem.VAL);
                        indexer.fields.Add(field);
                    }
                }
            }

            RestRequest request = new RestRequest("api/dbs/{db}/archives/{arch}?token={token}&validateallfields={validate}", Method.POST);
            request.AddParameter("token", Token, ParameterType.UrlSegment);
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.AddParameter("arch", ArchiveID, ParameterType.UrlSegment);
            // bool.ToString gives True or False, which is what appears in the query string.
            request.AddParameter("validate", ValidateAllFields.ToString(),ParameterType.UrlSegment);
            request.RequestFormat = DataFormat.Json;

            request.AddBody(indexer);

            IRestResponse response = ApiClient.Execute(request);

            // Non-OK results become an ApiException whose message is built the same way as the
            // other methods.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                string error = "Unable to index document: ";
                error += !string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content;
                throw new ApiException(error);
            }

            //return the docids generated by the indexing
            return JsonConvert.DeserializeObject<List<int>>(response.Content);
        }
		
		/// <summary>
		/// Update Document Fields
		/// </summary>
		/// <param name="DatabaseID">Database ID</param>
		/// <param name="ArchiveID">Archive ID</param>
		/// <param name="DocumentID">Document ID</param>
		/// <param name="IndexData">Field Indexing Data</param>
		/// <param name="Token">User LogOn Token</param>
		/// <param name="SecureID">Secure ID</param>

		public void UpdateDocumentData(int DatabaseID, int ArchiveID, int DocumentID, List<FieldItem> IndexData, string Token, string SecureID, bool log = true)
		{
            
            // The body carries only the index fields, wrapped in Fields, with no file name, so
            // this save changes field data only.
            Models.SaveData body = new Models.SaveData()
            {
                IndexData = new Fields() { IndexFields = IndexData }
            };

            // token, secureid and log sit in the query part of the template and are filled as URL
            // segments. log defaults to true.
            RestRequest request = new RestRequest("api/dbs/{db}/archives/{arch}/documents/{doc}/save?token={token}&secureid={secureid}&log={log}", Method.POST);
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.AddParameter("arch", ArchiveID, ParameterType.UrlSegment);
            request.AddParameter("doc", DocumentID, ParameterType.UrlSegment);
            request.AddParameter("token", Token, ParameterType.UrlSegment);
            request.AddParameter("secureid", SecureID, ParameterType.UrlSegment);
            request.AddParameter("log", log, ParameterType.UrlSegment);
            request.RequestFormat = DataFormat.Json;

            request.AddBody(body);
			
            IRestResponse response = ApiClient.Execute(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
				if (response.Content.Contains("LicenseExpired"))
                {
                    throw new LicenseExpiredException(response.Content);
                }
                string error = "Unable to update document data: ";
                error += !string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content;
                throw new ApiException(error);
            }
        }

        /// <summary>
        /// Uses the same save endpoint as UpdateDocumentData but also sends a FileName and an
        /// UpdatedBy value. An empty UpdatedBy leaves that query value blank.
        /// </summary>
        public void UpdateDocumentFile(int DatabaseID, int ArchiveID, int DocumentID, List<FieldItem> IndexData, string fileName, string Token, string SecureID, string UpdatedBy = "")
        {
            RestRequest request = new RestRequest("api/dbs/{db}/archives/{arch}/documents/{doc}/save?token={token}&secureid={secureid}&UpdatedBy={updatedBy}", Method.POST);
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.AddParameter("arch", ArchiveID, ParameterType.UrlSegment);
            request.AddParameter("doc", DocumentID, ParameterType.UrlSegment);
            request.AddParameter("updatedBy", UpdatedBy, ParameterType.UrlSegment);
            request.AddParameter("token", Token, ParameterType.UrlSegment);
            request.AddParameter("secureid", SecureID, ParameterType.UrlSegment);
            request.RequestFormat = DataFormat.Json;
            var saveData = new Models.SaveData()
            {
                IndexData = new Fields() { IndexFields = IndexData},
                FileName = fileName
            };
            request.AddBody(saveData);

            IRestResponse response = ApiClient.Execute(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.Content.Contains("LicenseExpired"))
                {
                    throw new LicenseExpiredException(response.Content);
                }
                // The error message here always uses the body, even when a transport error message
                // exists.
                throw new ApiException("Unable to update document data: " + response.Content);
            }
        }

		public double GetDocumentSize(int DatabaseID, int ArchiveID, int DocumentID, string SecureID, string Token)
		{
			RestRequest request = new RestRequest("api/dbs/{db}/archives/{arch}/documents/{doc}/filesize?token={token}&secureid={secureid}", Method.GET);

			request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
			request.AddParameter("arch", ArchiveID, ParameterType.UrlSegment);
			request.AddParameter("doc", DocumentID, ParameterType.UrlSegment);
			request.AddParameter("token", Token, ParameterType.UrlSegment);
			request.AddParameter("secureid", SecureID, ParameterType.UrlSegment);

			IRestResponse response = ApiClient.Execute(request);

			if (response.StatusCode != HttpStatusCode.OK)
			{
				if (response.Content.Contains("LicenseExpired"))
				{
					throw new LicenseExpiredException(response.Content);
				}
				throw new ApiException("Unable to get document size: " + response.Content);
			}

			// Text that is not a number throws FormatException after a successful status.
			var size = Convert.ToDouble(response.Content);
			return size;
		}

		/// <summary>
		/// Sends no token or secure id, only the database, archive and document numbers in the
		/// path.
		/// </summary>
		public bool GetDocumentLockdownStatus(int DatabaseID, int ArchiveID, int DocumentID)
		{
			RestRequest request = new RestRequest("api/lockdownstatus/dbs/{db}/archive/{arch}/document/{doc}", Method.GET);

			request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
			request.AddParameter("arch", ArchiveID, ParameterType.UrlSegment);
			// The path uses archive and document in the singular, unlike the other document routes
			// in this class.
			request.AddParameter("doc", DocumentID, ParameterType.UrlSegment);

			// Convert.ToBoolean accepts True or False in any letter case. Any other body throws
			// FormatException.
			IRestResponse response = ApiClient.Execute(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
				if (response.Content.Contains("LicenseExpired"))
                {
                    throw new LicenseExpiredException(response.Content);
                }
                throw new ApiException("Unable to get document lockdown status: " + response.Content);
            }

			//result is true/false
			return Convert.ToBoolean(response.Content);
		}

        /// <summary>
        /// The supported file types for document retrieval
        /// </summary>
        [Flags]
        public enum GetDocumentType
        {
            /// <summary>
            /// Values are powers of two so they can be combined as flags. File is zero, the enum's
            /// default, and it shows in the text form only when no other flag is set.
            /// </summary>
            File = 0,
            Email = 1,
            Print = 2,
            Thumb = 4,
            Zone = 8,
            Export = 16,
            Launch = 32,
            DownloadPDF = 64
        }
    }
}
