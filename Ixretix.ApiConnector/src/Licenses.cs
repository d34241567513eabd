using System;
using Newtonsoft.Json;
using RestSharp;
using Ixretix.Objects;

namespace Ixretix.ApiConnector
{
    /// <summary>
    /// Login licences of the web API: every token-taking call needs a token handed out here.
    /// </summary>
    public sealed class Licenses
    {
        private RestClient ApiClient;
        private LicensePersist Persist;

        /// <summary>
        /// Raised when a token held by this connector is replaced or released; NewLicenseToken is empty after a release.
        /// </summary>
        public event EventHandler<LicenseTokenChanged> LicenseTokenChanged;

        /// <summary>
        /// Raised when the keep-alive could not renew the licence.
        /// </summary>
        public event EventHandler UnableToGetNewLicense;

        internal Licenses(RestClient ApiClient)
        {
            this.ApiClient = ApiClient;
            Persist = new LicensePersist(this);
        }

        /// <summary>
        /// Gets a new licence for the signed-in user.
        /// </summary>
        public License GetLicense()
        {
            return GetLicense(false);
        }

        /// <summary>
        /// Gets a new licence for the signed-in user; KeepAlive renews it every minute until it is released.
        /// </summary>
        public License GetLicense(bool KeepAlive)
        {
            RestRequest request = new RestRequest("api/licenses", Method.GET);
            IRestResponse response = ApiClient.Execute(request);
            ResponseErrors.ThrowOnError(response, "Unable to get a license: ");
            License license = JsonConvert.DeserializeObject<License>(response.Content);
            if (KeepAlive)
            {
                Persist.KeepAlive(license.Token);
            }
            return license;
        }

        /// <summary>
        /// Renews the licence held by Token; KeepAlive asks the server to extend its lease. A different token in
        /// the reply raises LicenseTokenChanged.
        /// </summary>
        public License GetLicense(string Token, bool KeepAlive)
        {
            RestRequest request = new RestRequest("api/licenses/{token}", Method.GET);
            request.AddParameter("token", Token, ParameterType.UrlSegment);
            request.AddParameter("keepalive", KeepAlive);
            IRestResponse response = ApiClient.Execute(request);
            ResponseErrors.ThrowOnError(response, "Unable to renew the license: ");
            License license = JsonConvert.DeserializeObject<License>(response.Content);
            if (license.Token != Token)
            {
                LicenseTokenChanged?.Invoke(this, new LicenseTokenChanged { NewLicenseToken = license.Token });
            }
            return license;
        }

        /// <summary>
        /// Releases the licence held by Token, stops its keep-alive and raises LicenseTokenChanged.
        /// </summary>
        public void ReleaseLicense(string Token)
        {
            Persist.StopTracking();
            RestRequest request = new RestRequest("api/licenses/{token}", Method.DELETE);
            request.AddParameter("token", Token, ParameterType.UrlSegment);
            IRestResponse response = ApiClient.Execute(request);
            ResponseErrors.ThrowOnError(response, "Unable to release the license: ");
            LicenseTokenChanged?.Invoke(this, new LicenseTokenChanged { NewLicenseToken = "" });
        }

        /// <summary>
        /// Raises UnableToGetNewLicense.
        /// </summary>
        internal void OnUnableToGetNewLicense(EventArgs e)
        {
            UnableToGetNewLicense?.Invoke(this, e);
        }
    }
}
