using Newtonsoft.Json;
using RestSharp;
using ResponseErrors = Ixretix.ApiConnector.ResponseErrors;

namespace Ixretix.CaptureConnector
{
    /// <summary>
    /// Feature licences of the capture server.
    /// </summary>
    public sealed class Licenses
    {
        private RestClient ApiClient;

        internal Licenses(RestClient ApiClient)
        {
            this.ApiClient = ApiClient;
        }

        /// <summary>
        /// True when the server holds a licence for the feature (for example "CAN", "BCO", "PDF").
        /// </summary>
        public bool CheckFeaturesLicense(string Feature)
        {
            RestRequest request = new RestRequest("/license/{feature}", Method.GET);
            request.AddParameter("feature", Feature, ParameterType.UrlSegment);
            IRestResponse response = ApiClient.Execute(request);
            ResponseErrors.ThrowOnError(response, "Unable to check the " + Feature + " license: ");
            return JsonConvert.DeserializeObject<bool>(response.Content);
        }
    }
}
