using System;
using System.Net;
using System.Linq;
using System.Collections.Generic;
using RestSharp;
using RestSharp.Deserializers;
using Ixretix.Objects;

namespace Ixretix.ApiConnector
{
    /// <summary>
    /// Each method builds one request on the shared RestClient, sends it synchronously and converts
    /// any non-200 status into an exception. Status 499 maps to LicenseExpiredException and
    /// everything else maps to ApiException.
    /// </summary>
    public sealed class Admin
    {
        /// <summary>
        /// The client is supplied by the owner of this instance. Its base URL is where every
        /// relative "api/admin" path here is resolved.
        /// </summary>
        private RestClient ApiClient;
        /// <summary>
        /// The constructor is internal, so instances come only from within this assembly, with a
        /// client that is already configured.
        /// </summary>
        internal Admin(RestClient ApiClient)
        {
            this.ApiClient = ApiClient;
        }

        #region System

        /// <summary>
        /// Checks if the API/Application server specified was can be communicated with.
        /// </summary>
        /// <returns></returns>
        public bool TestConnection()
        {
            // This uses the same version endpoint as GetGSWVersion but only looks at the status.
            // Transport failures and error codes both yield false instead of throwing.
            RestRequest request = new RestRequest("api/admin?function=version");
            IRestResponse response = ApiClient.Execute(request);
            // Only 200 counts as reachable. Other 2xx codes and redirects also return false.
            if (response.StatusCode != HttpStatusCode.OK)
                return false;
            return true;
        }

        /// <summary>
        /// Returns version of GSW that server is running.
        /// </summary>
        /// <returns></returns>
        public Version GetGSWVersion()
        {
            // Unlike TestConnection, this call throws on failure, so callers can tell an
            // unreachable server from a server error.
            RestRequest request = new RestRequest("api/admin?function=version");
            IRestResponse response = ApiClient.Execute(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                // The transport error text is preferred because a failed connection leaves Content
                // empty. The server body is used only when there is no transport error.
                string message = !string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content;
                // If both the error text and the body are empty, the status name, for example
                // "NotFound", becomes the message, so the exception text is never empty.
                message = string.IsNullOrEmpty(message) ? response.StatusCode.ToString() : message;
                switch (response.StatusCode)
                {
                    // RestSharp reports status 0 when no HTTP response arrived at all, for example
                    // when the host cannot be resolved or the connection is refused. That case is
                    // treated like 404 and raises ServerNotFoundException rather than the generic
                    // ApiException.
                    case (HttpStatusCode)0:
                    case HttpStatusCode.NotFound:
                        throw new Ixretix.Objects.ServerNotFoundException(message);
                    default:
                        throw new Ixretix.Objects.ApiException(message);
                }
            }

            // The body is a JSON string literal with quotes, such as "\"5.2.1\"". Deserializing it
            // as a string removes the quotes and escapes before it reaches the Version
            // constructor, which would reject the quoted form.
            var result = Newtonsoft.Json.JsonConvert.DeserializeObject<string>(response.Content);
            Version sVersion = new Version(result);
            if (sVersion.Revision < 0)
                sVersion = new Version(string.Format("{0}.{1}.{2}.0", sVersion.Major, sVersion.Minor, sVersion.Build));
            return sVersion;
        }

        /// <summary>
        /// Checks licensing for a feature provided by name.
        /// </summary>
        /// <param name="Feature">Valid strings: Retention, Electronic-Signature, ImageRight, DataXchange</param>
        /// <returns></returns>
        public bool IsFeatureLicensed(string Feature)
        {
            // The feature name is appended to the query unencoded, so it must be one of the names
            // listed in the summary, as the server expects them.
            RestRequest request = new RestRequest("api/admin/isfeaturelicensed?feature=" + Feature);
            IRestResponse response = ApiClient.Execute(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
                throw new Ixretix.Objects.ApiException("Unable to check feature licensing: " + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));

            int isEnabled = 0;
            // The body is read as an integer, and any nonzero value counts as licensed: "1" gives
            // true, "0" gives false and "2" gives true. A body that does not parse, including a
            // JSON-quoted "\"1\"", falls through to false rather than throwing.
            if (int.TryParse(response.Content, out isEnabled))
                return Convert.ToBoolean(isEnabled);

            // A 200 reply with an unreadable body reports the feature as unlicensed, never as an
            // error.
            return false;
        }

        /// <summary>
        /// Get all currently licensed features on server
        /// </summary>
        /// <param name="Token">Admin token must be provided.</param>
        /// <returns></returns>
        public Dictionary<string, string> GetFeatures(string Token)
        {
            RestRequest request = new RestRequest("api/admin/registration?features=true");
            // Endpoints that require an admin token read it from the Auth-Token header. Methods
            // that do not add the header send no token.
            request.AddHeader("Auth-Token", Token);
            // The response is expected as a flat JSON object of string to string pairs. RestSharp
            // maps it into the dictionary.
            IRestResponse<Dictionary<string, string>> response = ApiClient.Execute<Dictionary<string, string>>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                // 499 is not a member of HttpStatusCode, so it is compared through a cast. This
                // code is how the server signals an expired licence, and it must be tested before
                // the generic ApiException below, or callers lose the distinct exception type. The
                // same check repeats in every method that follows.
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                // Any other non-200 status, including status 0 when there was no connection,
                // becomes a generic ApiException carrying the transport error or the server body.
                throw new Ixretix.Objects.ApiException("Unable to check feature licensing: " + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return response.Data;
        }

        /// <summary>
        /// Gets registration details for the current machine. Should have admin acccess token provided.
        /// </summary>
        /// <param name="Token"></param>
        /// <returns></returns>
        public Registration GetRegistration(string Token)
        {
            RestRequest request = new RestRequest("api/admin/registration");
            request.AddHeader("Auth-Token", Token);
            IRestResponse<Registration> response = ApiClient.Execute<Registration>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("Unable to check feature licensing: " + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return response.Data;
        }

        /// <summary>
        /// Registers a machine thrown an internet based registration process.
        /// </summary>
        /// <param name="registrationInfo">Registration Object containing Serial, ProductID, and FriendlyName</param>
        /// <param name="Token">Admin token must be provided</param>
        /// <returns></returns>
        public Registration RequestWebRegistration(Registration registrationInfo, string Token)
        {
            // POST starts web registration, while ManualRegistration uses PUT on the same path.
            // The HTTP method alone selects the registration mode.
            RestRequest request = new RestRequest("api/admin/registration", Method.POST);
            request.AddHeader("Auth-Token", Token);
            request.RequestFormat = DataFormat.Json;
            // With RequestFormat set to Json before AddBody, the Registration object is serialized
            // as JSON. Swapping the two lines would send it in the default format.
            request.AddBody(registrationInfo);
            IRestResponse<Registration> response = ApiClient.Execute<Registration>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                // The empty-string prefix only forces string concatenation, so the message is the
                // transport error or the raw server body.
                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return response.Data;
        }

        /// <summary>
        /// Enters registration parameters into system.
        /// </summary>
        /// <param name="RegistrationInfo">Registration Object containing Customer, Serial, ProductID, and FriendlyName</param>
        /// <param name="Token">Admin token must be provided</param>
        /// <returns></returns>
        public Registration ManualRegistration(Registration RegistrationInfo, string Token)
        {
            // PUT on the registration path stores the supplied values directly instead of running
            // the web process.
            RestRequest request = new RestRequest("api/admin/registration", Method.PUT);
            request.AddHeader("Auth-Token", Token);
            request.RequestFormat = DataFormat.Json;
            request.AddBody(RegistrationInfo);
            IRestResponse<Registration> response = ApiClient.Execute<Registration>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return response.Data;
        }
        #endregion

        #region Databases
        /// <summary>
        /// Create a database describe in DatabaseInfo
        /// </summary>
        /// <param name="DatabaseInfo"></param>
        /// <param name="Token">Admin token must be provided</param>
        /// <returns></returns>
        public AdminDatabase CreateAdminDatabase(AdminDatabase DatabaseInfo, string Token)
        {
            RestRequest request = new RestRequest("api/admin/databases", Method.POST);
            request.AddHeader("Auth-Token", Token);
            request.RequestFormat = DataFormat.Json;
            // The Json request format must be set before AddBody in every create and update call
            // below, or the body is not serialized as JSON.
            request.AddBody(DatabaseInfo);
            IRestResponse<AdminDatabase> response = ApiClient.Execute<AdminDatabase>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return response.Data;
        }
        /// <summary>
        /// Update a database by posting DatabaseInfo.ID and AdminDatabase Info specified.
        /// </summary>
        /// <param name="DatabaseInfo">ID must be present, it determines which database will be posted.</param>
        /// <param name="Token">Admin token must be provided</param>
        /// <returns></returns>
        public AdminDatabase UpdateAdminDatabase(AdminDatabase DatabaseInfo, string Token)
        {
            RestRequest request = new RestRequest("api/admin/databases/{db}", Method.PUT);
            request.AddHeader("Auth-Token", Token);
            // The URL id is taken from DatabaseInfo.ID, so the object must carry the id of the
            // database to update. The same object is also sent as the body.
            request.AddParameter("db", DatabaseInfo.ID, ParameterType.UrlSegment);
            request.RequestFormat = DataFormat.Json;
            request.AddBody(DatabaseInfo);
            IRestResponse<AdminDatabase> response = ApiClient.Execute<AdminDatabase>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return response.Data;
        }
        /// <summary>
        /// Delete a database by posting the AdminDatabase Id to be deleted.
        /// </summary>
        /// <param name="DatabaseID">ID determines which database will be deleted.</param>
        /// <param name="Token">Admin token must be provided</param>
        /// <returns></returns>
        public bool DeleteAdminDatabase(int DatabaseID, string Token)
        {
            RestRequest request = new RestRequest("api/admin/databases/{db}", Method.DELETE);
            request.AddHeader("Auth-Token", Token);
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            // The typed Execute is used, but its Data is ignored, so the delete reports success
            // only through the status code and returns true.
            IRestResponse<AdminDatabase> response = ApiClient.Execute<AdminDatabase>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            // Delete methods never return false. Every failure leaves by an exception, so the bool
            // only signals that no exception occurred.
            return true;
        }
        /// <summary>
        /// Delete a database by posting the AdminDatabase Id to be deleted.
        /// </summary>
        /// <param name="DatabaseID">ID determines which database will be deleted.</param>
        /// <param name="dropDB">If true, table will be dropped in SQL</param>
        /// <param name="Token">Admin token must be provided</param>
        /// <returns></returns>
        public bool DeleteAdminDatabaseDrop(int DatabaseID, bool dropDB, string Token)
        {
            // The drop flag sits in the query string but is filled through a URL-segment
            // parameter, so {drop} is replaced textually. A bool renders as "True" or "False", for
            // example Drop=True.
            RestRequest request = new RestRequest("api/admin/databases/{db}?Drop={drop}", Method.DELETE);
            request.AddHeader("Auth-Token", Token);
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.AddParameter("drop", dropDB, ParameterType.UrlSegment);
            IRestResponse<AdminDatabase> response = ApiClient.Execute<AdminDatabase>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return true;
        }
        /// <summary>
        /// Returns all databases with their archives, fields and oher settings. Admin token must be provided.
        /// </summary>
        /// <param name="Token"></param>
        /// <returns></returns>
        public List<AdminDatabase> GetAllAdminDatabases(string Token)
        {
            RestRequest request = new RestRequest("api/admin/databases");
            request.AddHeader("Auth-Token", Token);
            IRestResponse<List<AdminDatabase>> response = ApiClient.Execute<List<AdminDatabase>>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return response.Data;
        }
        /// <summary>
        /// Returns single AdminDatabase. Admin token must be provided.
        /// </summary>
        /// <param name="DatabaseID">SST Internal Database ID</param>
        /// <param name="Token"></param>
        /// <returns></returns>
        public AdminDatabase GetAdminDatabase(int DatabaseID, string Token)
        {
            RestRequest request = new RestRequest("api/admin/databases/{db}");
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.AddHeader("Auth-Token", Token);
            IRestResponse<AdminDatabase> response = ApiClient.Execute<AdminDatabase>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return response.Data;
        }

        public bool RunDatabaseIndexRebuild(int DatabaseID, string Token)
        {
            // The rebuild is triggered by the rebuild=true query on the single-database URL. The
            // plain GET in GetAdminDatabase uses the same path without the query.
            RestRequest request = new RestRequest("api/admin/databases/{db}?rebuild=true");
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.AddHeader("Auth-Token", Token);

            // The untyped Execute is used because only the status code matters here. Success
            // returns true, and every failure throws.
            IRestResponse response = ApiClient.Execute(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return true;
        }
        #endregion

        #region Archives
        /// <summary>
        /// Create and Archive described within ArchiveInfo. Requires DatabaseID to specify which database to contain archive.
        /// </summary>
        /// <param name="DatabaseID"></param>
        /// <param name="ArchiveInfo"></param>
        /// <param name="Token">Admin token must be provided</param>
        /// <returns></returns>
        public AdminArchive CreateAdminArchive(int DatabaseID, AdminArchive ArchiveInfo, string Token)
        {
            RestRequest request = new RestRequest("api/admin/databases/{db}/archives", Method.POST);
            request.AddHeader("Auth-Token", Token);
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.RequestFormat = DataFormat.Json;
            request.AddBody(ArchiveInfo);
            IRestResponse<AdminArchive> response = ApiClient.Execute<AdminArchive>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return response.Data;
        }
        /// <summary>
        /// Update an Archive by posting ArchiveInfo.ID and related ArchiveInfo Info specified.
        /// </summary>
        /// <param name="ArchiveInfo">ID must be present, it determines which Archive will be posted.</param>
        /// <param name="Token">Admin token must be provided</param>
        /// <returns></returns>
        public AdminArchive UpdateAdminArchive(int DatabaseID, AdminArchive ArchiveInfo, string Token)
        {
            RestRequest request = new RestRequest("api/admin/databases/{db}/archives/{id}", Method.PUT);
            request.AddHeader("Auth-Token", Token);
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            // The archive id in the URL comes from ArchiveInfo.ID, while the database comes from
            // the separate DatabaseID argument. Both must point to the same existing archive.
            request.AddParameter("id", ArchiveInfo.ID, ParameterType.UrlSegment);
            request.RequestFormat = DataFormat.Json;
            request.AddBody(ArchiveInfo);
            IRestResponse<AdminArchive> response = ApiClient.Execute<AdminArchive>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return response.Data;
        }
        /// <summary>
        /// Delete an archive by posting the AdminArchive Id to be deleted.
        /// </summary>
        /// <param name="DatabaseID">ID of the database containing the archive.</param>
        /// <param name="ArchiveID">ID determines which archive will be deleted.</param>
        /// <param name="Token">Admin token must be provided</param>
        /// <returns></returns>
        public bool DeleteAdminArchive(int DatabaseID, int ArchiveID, string Token)
        {
            RestRequest request = new RestRequest("api/admin/databases/{db}/archives/{id}", Method.DELETE);
            request.AddHeader("Auth-Token", Token);
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.AddParameter("id", ArchiveID, ParameterType.UrlSegment);
            IRestResponse<AdminArchive> response = ApiClient.Execute<AdminArchive>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return true;
        }
        /// <summary>
        /// Returns all archives for the database specified. Admin token must be provided.
        /// </summary>
        /// <param name="DatabaseID">SST Internal Database ID</param>
        /// <param name="Token"></param>
        /// <returns></returns>
        public List<AdminArchive> GetAllAdminArchives(int DatabaseID, string Token)
        {
            RestRequest request = new RestRequest("api/admin/databases/{db}/archives");
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.AddHeader("Auth-Token", Token);
            IRestResponse<List<AdminArchive>> response = ApiClient.Execute<List<AdminArchive>>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return response.Data;
        }
        /// <summary>
        /// Returns single AdminArchive. Admin token must be provided.
        /// </summary>
        /// <param name="ArchiveID">SST Internal Archive ID</param>
        /// <param name="Token"></param>
        /// <returns></returns>
        public AdminArchive GetAdminArchive(int DatabaseID, int ArchiveID, string Token)
        {
            RestRequest request = new RestRequest("api/admin/databases/{db}/archives/{id}");
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.AddParameter("id", ArchiveID, ParameterType.UrlSegment);
            request.AddHeader("Auth-Token", Token);
            IRestResponse<AdminArchive> response = ApiClient.Execute<AdminArchive>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return response.Data;
        }

        /// <summary>
        /// Archive options are set per database, since the path has no archive id.
        /// </summary>
        public AdminOptions UpdateAdminArchiveOptions(int DatabaseID, AdminOptions AdminOptions, string Token)
        {
            RestRequest request = new RestRequest("api/admin/databases/{db}/options/archives", Method.PUT);
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.AddHeader("Auth-Token", Token);
            request.RequestFormat = DataFormat.Json;
            request.AddBody(AdminOptions);

            IRestResponse<AdminOptions> response = ApiClient.Execute<AdminOptions>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return response.Data;
        }

        public AdminOptions GetAdminArchiveOptions(int DatabaseID, string Token)
        {
            RestRequest request = new RestRequest("api/admin/databases/{db}/options/archives");
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.AddHeader("Auth-Token", Token);

            IRestResponse<AdminOptions> response = ApiClient.Execute<AdminOptions>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return response.Data;
        }
        /// <summary>
        /// Run a results count on archive content
        /// </summary>
        /// <param name="DatabaseID"></param>
        /// <param name="ArchiveID"></param>
        /// <param name="Token"></param>
        /// <param name="ArchiveCount"></param>
        /// <returns></returns>
        public bool ContentIndexRebuild(int DatabaseID, int ArchiveID, string Token, ArchiveCount ArchiveCount)
        {
            // ArchiveCount is sent as the JSON body of a POST. The server's reply is deserialized as
            // a bool and returned as is.
            RestRequest request = new RestRequest("api/admin/databases/{db}/archives/{id}/indexrebuild", Method.POST);
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.AddParameter("id", ArchiveID, ParameterType.UrlSegment);
            request.AddHeader("Auth-Token", Token);
            request.RequestFormat = DataFormat.Json;
            request.AddBody(ArchiveCount);

            // On a 200 reply whose body is not a boolean, Data keeps the default false.
            IRestResponse<bool> response = ApiClient.Execute<bool>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return response.Data;
        }
        #endregion

        #region Inboxes
        /// <summary>
        /// Creates a new AdminInbox to be used to import scan files. Alias names must be unique in the system.
        /// </summary>
        /// <param name="InboxInfo"></param>
        /// <param name="Token"></param>
        /// <returns></returns>
        public AdminInbox CreateAdminInbox(AdminInbox InboxInfo, string Token)
        {
            RestRequest request = new RestRequest("api/admin/inboxes", Method.POST);
            request.AddHeader("Auth-Token", Token);
            request.RequestFormat = DataFormat.Json;
            request.AddBody(InboxInfo);
            IRestResponse<AdminInbox> response = ApiClient.Execute<AdminInbox>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return response.Data;
        }

        /// <summary>
        /// Delete an inbox by posting the AdminInbox Id to be deleted.
        /// </summary>
        /// <param name="InboxID">ID determines which AdminInbox will be deleted.</param>
        /// <param name="Token"></param>
        /// <returns></returns>
        public bool DeleteAdminInbox(int InboxID, string Token)
        {
            RestRequest request = new RestRequest("api/admin/inboxes/{id}", Method.DELETE);
            request.AddHeader("Auth-Token", Token);
            request.AddParameter("id", InboxID, ParameterType.UrlSegment);
            IRestResponse<AdminInbox> response = ApiClient.Execute<AdminInbox>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return true;
        }
        /// <summary>
        /// Returns all AdminInboxs, with their Inboxs, fields and oher settings. Admin token must be provided.
        /// </summary>
        /// <param name="Token"></param>
        /// <returns></returns>
        public List<AdminInbox> GetAllAdminInboxes(string Token)
        {
            RestRequest request = new RestRequest("api/admin/inboxes");
            request.AddHeader("Auth-Token", Token);
            IRestResponse<List<AdminInbox>> response = ApiClient.Execute<List<AdminInbox>>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return response.Data;
        }

        /// <summary>
        /// Inbox options are global and carry no database segment, unlike archive options.
        /// </summary>
        public AdminOptions GetInboxOptions(string Token)
        {
            RestRequest request = new RestRequest("api/admin/options/inboxes");
            request.AddHeader("Auth-Token", Token);
            IRestResponse<AdminOptions> response = ApiClient.Execute<AdminOptions>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return response.Data;
        }

        public AdminOptions UpdateInboxOptions(AdminOptions AdminOptions, string Token)
        {
            RestRequest request = new RestRequest("api/admin/options/inboxes", Method.PUT);
            request.AddHeader("Auth-Token", Token);
            request.RequestFormat = DataFormat.Json;
            request.AddBody(AdminOptions);

            IRestResponse<AdminOptions> response = ApiClient.Execute<AdminOptions>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return response.Data;
        }
        #endregion

        #region Fields
        /// <summary>
        /// Create a field describe in FieldInfo
        /// </summary>
        /// <param name="FieldInfo"></param>
        /// <param name="Token">Admin token must be provided</param>
        /// <returns></returns>
        public AdminField CreateAdminField(int DatabaseID, AdminField FieldInfo, string Token)
        {
            RestRequest request = new RestRequest("api/admin/databases/{db}/fields", Method.POST);
            request.AddHeader("Auth-Token", Token);
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.RequestFormat = DataFormat.Json;
            request.AddBody(FieldInfo);
            IRestResponse<AdminField> response = ApiClient.Execute<AdminField>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return response.Data;
        }
        /// <summary>
        ///  Update a field by posting FieldInfo.ID and AdminField Info specified.
        /// </summary>
        /// <param name="FieldInfo"></param>
        /// <param name="Token"></param>
        /// <returns></returns>
        public AdminField UpdateAdminField(int DatabaseID, AdminField FieldInfo, string Token)
        {
            RestRequest request = new RestRequest("api/admin/databases/{db}/fields/{id}", Method.PUT);
            request.AddHeader("Auth-Token", Token);
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            // The field id in the URL is read from FieldInfo.ID, so an unset id addresses field 0.
            request.AddParameter("id", FieldInfo.ID, ParameterType.UrlSegment);
            request.RequestFormat = DataFormat.Json;
            request.AddBody(FieldInfo);
            IRestResponse<AdminField> response = ApiClient.Execute<AdminField>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return response.Data;
        }
        /// <summary>
        /// Delete a field by posting the AdminField Id to be deleted.
        /// </summary>
        /// <param name="DatabaseID">ID of the database containing the field.</param>
        /// <param name="FieldID">ID determines which field will be deleted.</param>
        /// <param name="Token">Admin token must be provided</param>
        /// <returns></returns>
        public bool DeleteAdminField(int DatabaseID, int FieldID, string Token)
        {
            RestRequest request = new RestRequest("api/admin/databases/{db}/fields/{id}", Method.DELETE);
            request.AddHeader("Auth-Token", Token);
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.AddParameter("id", FieldID, ParameterType.UrlSegment);
            // Only the status of this delete matters, so the untyped Execute is enough.
            IRestResponse response = ApiClient.Execute(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return true;
        }

        /// <summary>
        /// Returns all fields for the database specified. Admin token must be provided.
        /// </summary>
        /// <param name="DatabaseID"></param>
        /// <param name="Token"></param>
        /// <returns></returns>
        public List<AdminField> GetAllAdminFields(int DatabaseID, string Token)
        {
            RestRequest request = new RestRequest("api/admin/databases/{db}/fields");
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.AddHeader("Auth-Token", Token);
            IRestResponse<List<AdminField>> response = ApiClient.Execute<List<AdminField>>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return response.Data;
        }
        /// <summary>
        /// Returns single AdminField. Admin token must be provided.
        /// </summary>
        /// <param name="DatabaseID"></param>
        /// <param name="FieldID">SST Internal Field ID</param>
        /// <param name="Token"></param>
        /// <returns></returns>
        public AdminField GetAdminField(int DatabaseID, int FieldID, string Token)
        {
            RestRequest request = new RestRequest("api/admin/databases/{db}/fields/{id}");
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.AddParameter("id", FieldID, ParameterType.UrlSegment);
            request.AddHeader("Auth-Token", Token);
            IRestResponse<List<AdminField>> response = ApiClient.Execute<List<AdminField>>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            // The single-field endpoint answers with a list, so the response is read as
            // List<AdminField> and the first element is returned. An empty list makes ElementAt
            // throw ArgumentOutOfRangeException instead of returning null.
            return response.Data.ElementAt<AdminField>(0);
        }
        #endregion
        #region TableFields
        /// <summary>
        /// Create a tablefield describe in TableFieldInfo
        /// </summary>
        /// <param name="TableFieldInfo"></param>
        /// <param name="Token">Admin token must be provided</param>
        /// <returns></returns>
        public TableField CreateAdminTableField(int DatabaseID, TableField TableFieldInfo, string Token)
        {
            RestRequest request = new RestRequest("api/admin/databases/{db}/tablefields", Method.POST);
            request.AddHeader("Auth-Token", Token);
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.RequestFormat = DataFormat.Json;
            request.AddBody(TableFieldInfo);
            IRestResponse<TableField> response = ApiClient.Execute<TableField>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return response.Data;
        }
        /// <summary>
        ///  Update a tablefield by posting TableFieldInfo.ID and TableField Info specified.
        /// </summary>
        /// <param name="TableFieldInfo"></param>
        /// <param name="Token"></param>
        /// <returns></returns>
        public TableField UpdateAdminTableField(int DatabaseID, int TableFieldID, TableField TableFieldInfo, string Token)
        {
            RestRequest request = new RestRequest("api/admin/databases/{db}/tablefields/{id}", Method.PUT);
            request.AddHeader("Auth-Token", Token);
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            // Unlike the other updates, the table-field id is passed separately and is not read
            // from TableFieldInfo. The URL decides which record changes.
            request.AddParameter("id", TableFieldID, ParameterType.UrlSegment);
            request.RequestFormat = DataFormat.Json;
            request.AddBody(TableFieldInfo);
            IRestResponse<TableField> response = ApiClient.Execute<TableField>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return response.Data;
        }
        /// <summary>
        /// Delete a tablefield by posting the TableField Id to be deleted.
        /// </summary>
        /// <param name="DatabaseID">ID of the database containing the tablefield.</param>
        /// <param name="TableFieldID">ID determines which tablefield will be deleted.</param>
        /// <param name="Token">Admin token must be provided</param>
        /// <returns></returns>
        public bool DeleteAdminTableField(int DatabaseID, int TableFieldID, string Token)
        {
            RestRequest request = new RestRequest("api/admin/databases/{db}/tablefields/{id}", Method.DELETE);
            request.AddHeader("Auth-Token", Token);
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.AddParameter("id", TableFieldID, ParameterType.UrlSegment);
            IRestResponse<TableField> response = ApiClient.Execute<TableField>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return true;
        }

        /// <summary>
        /// Returns all tablefields for the database specified. Admin token must be provided.
        /// </summary>
        /// <param name="DatabaseID"></param>
        /// <param name="Token"></param>
        /// <returns></returns>
        public List<TableField> GetAllAdminTableFields(int DatabaseID, string Token)
        {
            // This path has a trailing slash, unlike the other collection URLs, and is sent
            // exactly as written.
            RestRequest request = new RestRequest("api/admin/databases/{db}/tablefields/");
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.AddHeader("Auth-Token", Token);
            IRestResponse<List<TableField>> response = ApiClient.Execute<List<TableField>>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return response.Data;
        }
        /// <summary>
        /// Returns single TableField. Admin token must be provided.
        /// </summary>
        /// <param name="DatabaseID"></param>
        /// <param name="TableFieldID">SST Internal TableField ID</param>
        /// <param name="Token"></param>
        /// <returns></returns>
        public TableField GetAdminTableField(int DatabaseID, int TableFieldID, string Token)
        {
            RestRequest request = new RestRequest("api/admin/databases/{db}/tablefields/{id}");
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.AddParameter("id", TableFieldID, ParameterType.UrlSegment);
            request.AddHeader("Auth-Token", Token);
            IRestResponse<TableField> response = ApiClient.Execute<TableField>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return response.Data;
        }
        #endregion

        #region FieldLists
        /// <summary>
        /// Create a fieldlist describe in fieldListInfo
        /// </summary>
        /// <param name="FieldListInfo"></param>
        /// <param name="Token">Admin token must be provided</param>
        /// <returns></returns>
        public FieldList CreateAdminFieldList(int DatabaseID, FieldList FieldListInfo, string Token)
        {
            RestRequest request = new RestRequest("api/admin/databases/{db}/lists", Method.POST);
            request.AddHeader("Auth-Token", Token);
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.RequestFormat = DataFormat.Json;
            request.AddBody(FieldListInfo);
            IRestResponse<FieldList> response = ApiClient.Execute<FieldList>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return response.Data;
        }
        /// <summary>
        /// Update a fieldlist by posting FieldListID and FieldList Info specified.
        /// </summary>
        /// <param name="fieldListInfo"></param>
        /// <param name="Token"></param>
        /// <returns></returns>
        public FieldList UpdateAdminFieldList(int DatabaseID, int FieldListID, FieldList fieldListInfo, string Token)
        {
            RestRequest request = new RestRequest("api/admin/databases/{db}/lists/{id}", Method.PUT);
            request.AddHeader("Auth-Token", Token);
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            // The list id comes from the FieldListID argument, not from the body object.
            request.AddParameter("id", FieldListID, ParameterType.UrlSegment);
            request.RequestFormat = DataFormat.Json;
            request.AddBody(fieldListInfo);
            IRestResponse<FieldList> response = ApiClient.Execute<FieldList>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return response.Data;
        }
        /// <summary>
        /// Delete a fieldlist by posting the fieldlist Id to be deleted.
        /// </summary>
        /// <param name="DatabaseID">ID of the database containing the fieldlist.</param>
        /// <param name="FieldListID">ID determines which fieldlist will be deleted.</param>
        /// <param name="Token">Admin token must be provided</param>
        /// <returns></returns>
        public bool DeleteAdminFieldList(int DatabaseID, int FieldListID, string Token)
        {
            RestRequest request = new RestRequest("api/admin/databases/{db}/lists/{id}", Method.DELETE);
            request.AddHeader("Auth-Token", Token);
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.AddParameter("id", FieldListID, ParameterType.UrlSegment);
            IRestResponse<FieldList> response = ApiClient.Execute<FieldList>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return true;
        }
        /// <summary>
        /// Returns all fieldlists for the database specified. Admin token must be provided.
        /// </summary>
        /// <param name="DatabaseID"></param>
        /// <param name="Token"></param>
        /// <returns></returns>
        public List<FieldList> GetAllAdminFieldLists(int DatabaseID, string Token)
        {
            RestRequest request = new RestRequest("api/admin/databases/{db}/lists");
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.AddHeader("Auth-Token", Token);
            IRestResponse<List<FieldList>> response = ApiClient.Execute<List<FieldList>>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return response.Data;
        }
        /// <summary>
        /// Returns single FieldList. Admin token must be provided.
        /// </summary>
        /// <param name="DatabaseID"></param>
        /// <param name="FieldListID">SST Internal FieldList ID</param>
        /// <param name="Token"></param>
        /// <returns></returns>
        public FieldList GetAdminFieldList(int DatabaseID, int FieldListID, string Token)
        {
            RestRequest request = new RestRequest("api/admin/databases/{db}/lists/{id}");
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.AddParameter("id", FieldListID, ParameterType.UrlSegment);
            request.AddHeader("Auth-Token", Token);
            IRestResponse<FieldList> response = ApiClient.Execute<FieldList>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return response.Data;
        }

        /// <summary>
        /// Creates a static value fieldlist by providing
        /// assemblyName, 
        /// idProperty, 
        /// sortProperty, 
        /// displayProperty, 
        /// type=“static”, 
        /// items: {value:”key”, display: ”value”}
        /// and
        /// name=”Name_for_list”.
        /// Query (future) can be used to filter list. 
        /// No path should be configured as DLL should be found from GAC.
        /// </summary>
        /// <param name="fieldListInfo"></param>
        /// <param name="Token"></param>
        /// <returns></returns>
        public FieldList LoadAssemblyBoundList(int DatabaseID, FieldList fieldListInfo, string Token)
        {
            // A PUT on the list collection, rather than the POST used by CreateAdminFieldList, is
            // what selects assembly-bound loading on this endpoint.
            RestRequest request = new RestRequest("api/admin/databases/{db}/lists", Method.PUT);
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.AddHeader("Auth-Token", Token);
            request.RequestFormat = DataFormat.Json;
            request.AddBody(fieldListInfo);
            IRestResponse<FieldList> response = ApiClient.Execute<FieldList>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return response.Data;
        }
        #endregion

        #region Searches
        /// <summary>
        /// Create a Search describe in SearchInfo
        /// </summary>
        /// <param name="SearchInfo"></param>
        /// <param name="Token">Admin token must be provided</param>
        /// <returns></returns>
        public AdminSearch CreateAdminSearch(int DatabaseID, AdminSearch SearchInfo, string Token)
        {
            RestRequest request = new RestRequest("api/admin/databases/{db}/searches", Method.POST);
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.AddHeader("Auth-Token", Token);
            request.RequestFormat = DataFormat.Json;
            request.AddBody(SearchInfo);
            IRestResponse<AdminSearch> response = ApiClient.Execute<AdminSearch>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return response.Data;
        }
        /// <summary>
        ///  Update a Search by posting SearchInfo.ID and AdminSearch Info specified.
        /// </summary>
        /// <param name="SearchInfo"></param>
        /// <param name="Token"></param>
        /// <returns></returns>
        public AdminSearch UpdateAdminSearch(int DatabaseID, AdminSearch SearchInfo, string Token)
        {
            RestRequest request = new RestRequest("api/admin/databases/{db}/searches/{id}", Method.PUT);
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            // The search id in the URL is taken from SearchInfo.ID.
            request.AddParameter("id", SearchInfo.ID, ParameterType.UrlSegment);
            request.AddHeader("Auth-Token", Token);
            request.RequestFormat = DataFormat.Json;
            request.AddBody(SearchInfo);
            IRestResponse<AdminSearch> response = ApiClient.Execute<AdminSearch>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return response.Data;
        }
        /// <summary>
        /// Delete a search by posting the Search Id to be deleted.
        /// </summary>
        /// <param name="DatabaseID">ID of the database containing the search.</param>
        /// <param name="SearchID">ID determines which search will be deleted.</param>
        /// <param name="Token">Admin token must be provided</param>
        /// <returns></returns>
        public bool DeleteAdminSearch(int DatabaseID, int SearchID, string Token)
        {
            RestRequest request = new RestRequest("api/admin/databases/{db}/searches/{id}", Method.DELETE);
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.AddParameter("id", SearchID, ParameterType.UrlSegment);
            request.AddHeader("Auth-Token", Token);
            IRestResponse<AdminSearch> response = ApiClient.Execute<AdminSearch>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return true;
        }


        /// <summary>
        /// Returns all searches for the database specified. Admin token must be provided.
        /// </summary>
        /// <param name="DatabaseID"></param>
        /// <param name="Token"></param>
        /// <returns></returns>
        public List<AdminSearch> GetAllAdminSearches(int DatabaseID, string Token)
        {
            RestRequest request = new RestRequest("api/admin/databases/{db}/searches");
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.AddHeader("Auth-Token", Token);
            IRestResponse<List<AdminSearch>> response = ApiClient.Execute<List<AdminSearch>>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return response.Data;
        }
        /// <summary>
        /// Returns single AdminSearch. Admin token must be provided.
        /// </summary>
        /// <param name="DatabaseID"></param>
        /// <param name="SearchID">SST Internal Search ID</param>
        /// <param name="Token"></param>
        /// <returns></returns>
        public AdminSearch GetAdminSearch(int DatabaseID, int SearchID, string Token)
        {
            RestRequest request = new RestRequest("api/admin/databases/{db}/searches/{id}");
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.AddParameter("id", SearchID, ParameterType.UrlSegment);
            request.AddHeader("Auth-Token", Token);
            IRestResponse<List<AdminSearch>> response = ApiClient.Execute<List<AdminSearch>>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            // As with fields, the single-search endpoint returns a list, and only its first entry
            // is used. An empty list throws from ElementAt.
            return response.Data.ElementAt<AdminSearch>(0);
        }
        #endregion



        #region Notifications / Email Server Settings
        /// <summary>
        /// Email settings are stored per database. The reply is the settings as the server saved
        /// them.
        /// </summary>
        public EmailServer SetEmailOptions(int DatabaseID, EmailServer emailServerInfo, string Token)
        {
            RestRequest request = new RestRequest("api/admin/databases/{db}/notifications", Method.PUT);
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.AddHeader("Auth-Token", Token);
            request.RequestFormat = DataFormat.Json;
            request.AddBody(emailServerInfo);
            IRestResponse<EmailServer> response = ApiClient.Execute<EmailServer>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return response.Data;
        }

        /// <summary>
        /// Get SMTP Email Server Settings
        /// </summary>
        /// <param name="DatabaseID"></param>
        /// <param name="Token"></param>
        /// <returns></returns>
        public EmailServer GetSMTPSettings(int DatabaseID, string Token)
        {
            RestRequest request = new RestRequest("api/admin/databases/{db}/notifications");
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.AddHeader("Auth-Token", Token);
            IRestResponse<EmailServer> response = ApiClient.Execute<EmailServer>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                // Only this call and the licensing calls prefix the message with context. The
                // other methods pass the raw error or body through unchanged.
                throw new Ixretix.Objects.ApiException("Unable to get SMTP Server settings: " + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return response.Data;
        }
        #endregion

        #region Stamps
        /// <summary>
        /// Creates a new Stamp in the database. Each stamp put on a document is tracked in the audit for future retreival.
        /// </summary>
        /// <param name="stampInfo"></param>
        /// <param name="Token"></param>
        /// <returns></returns>
        public Stamp CreateStamp(Stamp stampInfo, string Token)
        {
            RestRequest request = new RestRequest("api/admin/stamps", Method.POST);
            request.AddHeader("Auth-Token", Token);
            request.RequestFormat = DataFormat.Json;
            request.AddBody(stampInfo);
            IRestResponse<Stamp> response = ApiClient.Execute<Stamp>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return response.Data;
        }

        /// <summary>
        /// Deletes a Stamp by posting the Stamp Id to be deleted.
        /// </summary>
        /// <param name="StampID"></param>
        /// <param name="Token"></param>
        /// <returns></returns>
        public bool DeleteStamp(int StampID, string Token)
        {
            RestRequest request = new RestRequest("api/admin/stamps/{id}", Method.DELETE);
            request.AddParameter("id", StampID, ParameterType.UrlSegment);
            request.AddHeader("Auth-Token", Token);
            IRestResponse<Stamp> response = ApiClient.Execute<Stamp>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return true;
        }

        /// <summary>
        /// Stamps are global and are listed without a database id.
        /// </summary>
        public List<Stamp> GetAllStamps(string Token)
        {
            RestRequest request = new RestRequest("api/admin/stamps");
            request.AddHeader("Auth-Token", Token);
            IRestResponse<List<Stamp>> response = ApiClient.Execute<List<Stamp>>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return response.Data;
        }
        #endregion

        #region DataXChange
        /// <summary>
        /// Creates a new DataXChange to be used to export scan files/metadata.
        /// </summary>
        /// <param name="DXCInfo"></param>
        /// <param name="Token"></param>
        /// <returns></returns>
        public AdminDataXChange CreateDataXChangeSource(int DatabaseID, int ArchiveID, AdminDataXChange DXCInfo, string Token)
        {
            // Here the archive segment is named {id}, while the other DataXChange paths name it
            // {archive}. Each parameter name must match the placeholder in its own template.
            RestRequest request = new RestRequest("api/admin/databases/{db}/archives/{id}/dxc", Method.POST);
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.AddParameter("id", ArchiveID, ParameterType.UrlSegment);
            request.AddHeader("Auth-Token", Token);
            request.RequestFormat = DataFormat.Json;
            request.AddBody(DXCInfo);
            IRestResponse<AdminDataXChange> response = ApiClient.Execute<AdminDataXChange>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return response.Data;
        }

        public AdminDataXChange UpdateDataXChangeSource(int DatabaseID, int ArchiveID, AdminDataXChange DXCInfo, string Token)
        {
            RestRequest request = new RestRequest("api/admin/databases/{db}/archives/{archive}/dxc/{id}", Method.PUT);
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.AddParameter("archive", ArchiveID, ParameterType.UrlSegment);
            // Three segments address the source: database, archive and the id from DXCInfo.ID. All
            // three must match an existing source.
            request.AddParameter("id", DXCInfo.ID, ParameterType.UrlSegment);
            request.AddHeader("Auth-Token", Token);
            request.RequestFormat = DataFormat.Json;
            request.AddBody(DXCInfo);
            IRestResponse<AdminDataXChange> response = ApiClient.Execute<AdminDataXChange>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return response.Data;
        }

        /// <summary>
        /// Delete a DataXChange source by posting the AdminDataXChange Id to be deleted.
        /// </summary>
        /// <param name="DXCID">ID determines which AdminDataXChange will be deleted.</param>
        /// <param name="Token"></param>
        /// <returns></returns>
        public bool DeleteDataXChangeSource(int DatabaseID, int ArchiveID, int DXCID, string Token)
        {
            RestRequest request = new RestRequest("api/admin/databases/{db}/archives/{archive}/dxc/{id}", Method.DELETE);
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.AddParameter("archive", ArchiveID, ParameterType.UrlSegment);
            request.AddParameter("id", DXCID, ParameterType.UrlSegment);
            request.AddHeader("Auth-Token", Token);
            IRestResponse<AdminDataXChange> response = ApiClient.Execute<AdminDataXChange>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return true;
        }
        /// <summary>
        /// Returns all AdminDataXChanges, with their DataXChanges, fields and oher settings. Admin token must be provided.
        /// </summary>
        /// <param name="Token"></param>
        /// <returns></returns>
        public List<AdminDataXChange> GetAllDataXChangeSource(int DatabaseID, int ArchiveID, string Token)
        {
            // A data exchange source is scoped to one archive inside one database, so both ids are
            // required for listing.
            RestRequest request = new RestRequest("api/admin/databases/{db}/archives/{archive}/dxc");
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.AddParameter("archive", ArchiveID, ParameterType.UrlSegment);
            request.AddHeader("Auth-Token", Token);
            IRestResponse<List<AdminDataXChange>> response = ApiClient.Execute<List<AdminDataXChange>>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return response.Data;
        }

        /// <summary>
        /// Returns a single AdminDataXChange. Admin token must be provided.
        /// </summary>
        /// <param name="DXCID">SST Internal ID</param>
        /// <param name="Token"></param>
        /// <returns></returns>
        public AdminDataXChange GetDataXChangeSource(int DatabaseID, int ArchiveID, int DXCID, string Token)
        {
            RestRequest request = new RestRequest("api/admin/databases/{db}/archives/{archive}/dxc/{id}");
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.AddParameter("archive", ArchiveID, ParameterType.UrlSegment);
            request.AddParameter("id", DXCID, ParameterType.UrlSegment);
            request.AddHeader("Auth-Token", Token);
            IRestResponse<AdminDataXChange> response = ApiClient.Execute<AdminDataXChange>(request);
            ///This should throw an exception if can't be resolved.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                    throw new Ixretix.Objects.LicenseExpiredException(response.Content);

                throw new Ixretix.Objects.ApiException("" + (!string.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content));
            }
            return response.Data;
        }
        #endregion
    }
}
