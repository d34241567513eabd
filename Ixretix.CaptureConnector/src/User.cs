/*
 * Looks up an admin user record, and that user's group names, by username. Each call throws on any
 * status other than 200.
 */
using RestSharp;
using Ixretix.Objects;
using System;
using Newtonsoft.Json;
using System.Net;

namespace Ixretix.CaptureConnector
{
    /// <summary>
    /// Calls against the Square 9 Capture tenant node api.
    /// </summary>
    public sealed class User
    {
        private RestClient ApiClient;

        internal User(RestClient ApiClient)
        {
            this.ApiClient = ApiClient;
        }

        /// <summary>
        /// Get a user by their username
        /// </summary>
        public RolesUser GetUser(string username)
        {
            // EscapeDataString percent-encodes the name for the query string, so "a b&c" becomes
            // "a%20b%26c" and is not read as a second parameter.
            var encodedUsername = Uri.EscapeDataString(username);
            RestRequest request = new RestRequest("/admin/user/?username=" + encodedUsername, Method.GET);

            IRestResponse response = ApiClient.Execute(request);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                return JsonConvert.DeserializeObject<RolesUser>(response.Content);
            }
            throw new Exception("Unable to get user");
        }

        public string[] GetUserGroups(string username)
        {
            var encodedUsername = Uri.EscapeDataString(username);
            RestRequest request = new RestRequest("/admin/user/groups/?username=" + encodedUsername, Method.GET);

            IRestResponse response = ApiClient.Execute(request);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                // The groups arrive as a JSON array of names. A failure throws the same message as
                // GetUser.
                return JsonConvert.DeserializeObject<string[]>(response.Content);
            }
            throw new Exception("Unable to get user");
        }
    }
}
