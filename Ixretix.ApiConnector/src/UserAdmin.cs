using System.Collections.Generic;
using Newtonsoft.Json;
using RestSharp;
using Ixretix.Objects;

namespace Ixretix.ApiConnector
{
    /// <summary>
    /// User and security administration of the web API; the admin token goes in the Auth-Token header.
    /// </summary>
    public sealed class UserAdmin
    {
        private RestClient ApiClient;

        internal UserAdmin(RestClient ApiClient)
        {
            this.ApiClient = ApiClient;
        }

        private IRestResponse Send(string Resource, Method Verb, string Token, object Body, string Message)
        {
            RestRequest request = new RestRequest(Resource, Verb);
            request.AddHeader("Auth-Token", Token);
            if (Body != null)
            {
                request.AddParameter("application/json", JsonConvert.SerializeObject(Body), ParameterType.RequestBody);
            }
            IRestResponse response = ApiClient.Execute(request);
            ResponseErrors.ThrowOnError(response, Message);
            return response;
        }

        /// <summary>
        /// Gets the users and groups that hold security entries ("secured") or hold none ("unsecured").
        /// </summary>
        public List<SecuredGroup> GetUsersAndGroups(string Type, string Token)
        {
            IRestResponse response = Send("api/admin/users?type=" + System.Uri.EscapeDataString(Type), Method.GET, Token, null, "Unable to get users and groups: ");
            return JsonConvert.DeserializeObject<List<SecuredGroup>>(response.Content);
        }

        /// <summary>
        /// Gets the tree of databases, archives and searches that security is set on.
        /// </summary>
        public List<SecurityNode> GetTreeStructure(string Token)
        {
            IRestResponse response = Send("api/admin/tree", Method.GET, Token, null, "Unable to get the security tree: ");
            return JsonConvert.DeserializeObject<List<SecurityNode>>(response.Content);
        }

        /// <summary>
        /// Gets the permission level of the user on the archive (0 = none).
        /// </summary>
        public int GetUserArchiveSecurity(int DatabaseID, int ArchiveID, string User, string Token)
        {
            IRestResponse response = Send("api/admin/security/archives?database=" + DatabaseID + "&archive=" + ArchiveID + "&user=" + System.Uri.EscapeDataString(User),
                Method.GET, Token, null, "Unable to get archive security: ");
            return JsonConvert.DeserializeObject<int>(response.Content);
        }

        /// <summary>
        /// Gets the searches of the database the user may run, with their settings.
        /// </summary>
        public List<SearchSecurity> GetUserSearchProperties(int DatabaseID, string User, string Token)
        {
            IRestResponse response = Send("api/admin/security/searches?database=" + DatabaseID + "&user=" + System.Uri.EscapeDataString(User),
                Method.GET, Token, null, "Unable to get search security: ");
            return JsonConvert.DeserializeObject<List<SearchSecurity>>(response.Content);
        }

        /// <summary>
        /// Sets (or with permissions "remove" removes) archive permissions; returns the server's message.
        /// </summary>
        public string PostArchiveSecurity(PostSecurity Security, string Token)
        {
            return Send("api/admin/security/archives", Method.POST, Token, Security, "Unable to set archive security: ").Content;
        }

        /// <summary>
        /// Sets database permissions; returns the server's message.
        /// </summary>
        public string PostDatabaseSecurity(PostSecurity Security, string Token)
        {
            return Send("api/admin/security/databases", Method.POST, Token, Security, "Unable to set database security: ").Content;
        }

        /// <summary>
        /// Sets search permissions; returns the server's message.
        /// </summary>
        public string PostSearchSecurity(PostSecurity Security, string Token)
        {
            return Send("api/admin/security/searches", Method.POST, Token, Security, "Unable to set search security: ").Content;
        }

        /// <summary>
        /// Sets search settings of archives; returns the server's message.
        /// </summary>
        public string PostSearchSettings(PostSecurity Security, string Token)
        {
            return Send("api/admin/security/searchsettings", Method.POST, Token, Security, "Unable to set search settings: ").Content;
        }

        /// <summary>
        /// Creates a user; an empty reply means success.
        /// </summary>
        public string PostS9User(UserPass User, string Token)
        {
            return Send("api/admin/users", Method.POST, Token, User, "Unable to create user: ").Content;
        }

        /// <summary>
        /// Deletes a user; an empty reply means success.
        /// </summary>
        public string DeleteS9User(string UserName, string Token)
        {
            return Send("api/admin/users/" + System.Uri.EscapeDataString(UserName), Method.DELETE, Token, null, "Unable to delete user: ").Content;
        }

        /// <summary>
        /// Sets a user's password; an empty reply means success.
        /// </summary>
        public string UpdateS9UserPassword(UserPass User, string UserName, string Token)
        {
            return Send("api/admin/users/" + System.Uri.EscapeDataString(UserName), Method.PUT, Token, User, "Unable to update user: ").Content;
        }

        /// <summary>
        /// Gets the e-mail address mail for the user goes to (the delegate's when one is set).
        /// </summary>
        public string GetUserRecipient(int DatabaseID, string User, string Token)
        {
            IRestResponse response = Send("api/admin/users/" + System.Uri.EscapeDataString(User) + "/recipient?database=" + DatabaseID,
                Method.GET, Token, null, "Unable to get the user's recipient: ");
            return JsonConvert.DeserializeObject<string>(response.Content);
        }
    }
}
