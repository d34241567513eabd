using System.Configuration;
using RestSharp.Authenticators;
using Ixretix.Objects;

namespace Ixretix.ApiConnector
{
    /// <summary>
    /// The entry point of the connector: builds the Requests for one web API address and sign-in.
    /// Without a URL the address is read from the AppSettings key "IxretixApi".
    /// </summary>
    public class IxretixApi
    {
        public Requests Requests;

        /// <summary>
        /// Signs in with HTTP basic authentication at the given address.
        /// </summary>
        public IxretixApi(string URL, string Username, string Password)
        {
            Requests = new Requests(URL, new HttpBasicAuthenticator(Username, Password));
        }

        /// <summary>
        /// Signs in as the current Windows user (NTLM) at the configured address.
        /// </summary>
        public IxretixApi()
        {
            Requests = new Requests(ConfigurationManager.AppSettings["IxretixApi"], new NtlmAuthenticator());
        }

        /// <summary>
        /// Signs in with HTTP basic authentication at the configured address; tokenBypass adds the origin key header.
        /// </summary>
        public IxretixApi(string Username, string Password, bool tokenBypass = false)
        {
            Requests = new Requests(ConfigurationManager.AppSettings["IxretixApi"], new HttpBasicAuthenticator(Username, Password), tokenBypass);
        }

        /// <summary>
        /// Signs in to a portal with the address and credentials of its batch connection.
        /// </summary>
        public IxretixApi(BatchConnection Portal, bool tokenBypass = false)
        {
            Requests = new Requests(Portal.URL, new HttpBasicAuthenticator(Portal.User, Portal.Pass), tokenBypass);
        }
    }
}
