/*
 * Wraps database-level calls through a RestClient handed in by the owning connector.
 * GetDatabasesList requests every database without a token, while GetAllFields is scoped to one
 * database and sends the session token. Both return the deserialized body on 200 and otherwise
 * throw ApiException, preferring the client's transport error message and falling back to the
 * response body.
 */
using RestSharp;
using Ixretix.Objects;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixretix.ApiConnector
{
    public sealed class Databases
    {
        private RestClient ApiClient;

        internal Databases(RestClient ApiClient)
        {
            this.ApiClient = ApiClient;
        }
        /// <summary>
        /// Gets all  databases on the system.
        /// </summary>
        /// <returns>Lists of databases.</returns>
        public DatabaseList GetDatabasesList()
        {
            var request = new RestRequest("api/dbs");
            var response = ApiClient.Execute<DatabaseList>(request);

            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                string exceptionMessage = "Unable to get databases: ";
                exceptionMessage += !String.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content;
                throw new ApiException(exceptionMessage);
            }

            return response.Data;
        }

        public List<Field> GetAllFields(int DatabaseID, string Token)
        {
            // The {db} placeholder is filled by the UrlSegment parameter, and the token, added as
            // GetOrPost on a GET request, is sent in the query string.
            var request = new RestRequest("api/dbs/{db}/admin/fields", RestSharp.Method.GET);
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.AddParameter("token", Token, ParameterType.GetOrPost);
            var response = ApiClient.Execute<List<Field>>(request);

            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                // A licence failure is recognised by this phrase in the body and raised as
                // LicenseExpiredException before the generic error path runs.
                if (response.Content.Contains("License Expired"))
				{
                    throw new LicenseExpiredException(response.Content);
				}

				string exceptionMessage = "Unable to get database fields: ";
				exceptionMessage += !String.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content;
				throw new ApiException(exceptionMessage);
            }
            return response.Data;
        }
    }
}
