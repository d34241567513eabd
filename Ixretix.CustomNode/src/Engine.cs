using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Ixretix.CustomNode.Helpers;

namespace Ixretix.CustomNode
{
    /// <summary>
    /// Represents a Square 9 Engine base class. This class gives access to engine-specific functions and information it's running on, as well as the databases it's accessing.
    /// </summary>
    public class Engine
    {
        private BaseHelper Helper { get; set; }

        internal Engine(BaseHelper helper)
        {
            Helper = helper;
        }

        /// <summary>
        /// Gets the service name of this Engine.
        /// </summary>
        public string ServiceName => Helper.ServiceName;

        /// <summary>
        /// Creates an HttpClient enabled for the CaptureApi route of the executing engine.
        /// </summary>
        /// <returns>An HttpClient enabled for the CaptureApi route of the executing engine.</returns>
        public HttpClient GetCaptureApiClient()
        {
            // A null or empty value stops here with an exception, before any client is created.
            var engineAddress = GetEngineConfigSetting("CaptureApi");
            if (string.IsNullOrEmpty(engineAddress))
                throw new Exception("Cannot create a CaptureApi client without a \"CaptureApi\" app settings key value pair in the executing engine.");
            if (!engineAddress.EndsWith("/")) engineAddress += "/";

            var client = new HttpClient { BaseAddress = new Uri(engineAddress) };

            // If header setup fails the client is disposed before rethrowing, so callers only ever
            // get a fully configured client.
            try
            {
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                // Token authentication is used only for node helpers with a non-empty token; other
                // helpers and empty tokens fall back to stored admin Basic credentials.
                if (Helper is NodeHelper nodeHelper && !string.IsNullOrEmpty(nodeHelper.EngineToken))
                {
                    // The header value is the service name joined directly to the token, with no
                    // separator.
                    client.DefaultRequestHeaders.Add("EngineToken", ServiceName + nodeHelper.EngineToken);
                    client.DefaultRequestHeaders.Add("UID", Helper.Uid);
                }

                else
                {
                    var credentials = Helper.GetStoredAdmin();
                    // Basic auth needs base64 of "user:password" in UTF-8, for example "a:b"
                    // becomes "YTpi".
                    var cred = Encoding.UTF8.GetBytes(credentials.Item1 + ":" + credentials.Item2);
                    var credentialString = Convert.ToBase64String(cred);
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credentialString);
                }

                return client;
            }
            catch
            {
                client.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Creates an HttpClient enabled for the Ixretix Api request.
        /// </summary>
        /// <param name="ixretixApiPortalId">The identifier of the portal that contains the information needed for the request.</param>
        /// <returns>An HttpClient enabled for the Ixretix Api request.</returns>
        public HttpClient GetIxretixApiClient(int ixretixApiPortalId)
        {
            // Get data for global search portal address, admin username, admin password, and s9 origin key.
            var ixretixApiPortalInformation = Helper.GetIxretixApiPortalInformation(ixretixApiPortalId);
            var ixretixApiAddress = ixretixApiPortalInformation.Item1;
            if (!ixretixApiAddress.EndsWith("/")) ixretixApiAddress += "/";
            var uri = new Uri(new Uri(ixretixApiAddress), "api/");

            var client = new HttpClient { BaseAddress = uri };

            try
            {
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                // Item2 and Item3 are the username and password, encoded as Basic credentials as
                // in GetCaptureApiClient.
                var cred = Encoding.UTF8.GetBytes(ixretixApiPortalInformation.Item2 + ":" + ixretixApiPortalInformation.Item3);
                var credentialString = Convert.ToBase64String(cred);
                client.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Basic", credentialString);

                // Item4 is sent on every request made with this client.
                client.DefaultRequestHeaders.Add("S9-Origin-Key", ixretixApiPortalInformation.Item4);

                return client;
            }
            catch
            {
                // Disposed on failure so a partly set-up client is never leaked or returned.
                client.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Gets a value corresponding to the given setting name, otherwise <c>null</c> if the setting name doesn't exist.
        /// </summary>
        /// <param name="key">The name of the setting.</param>
        public string GetEngineConfigSetting(string key) => Helper.GetEngineConfigSetting(key);
    }
}
