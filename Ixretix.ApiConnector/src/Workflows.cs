using RestSharp;

namespace Ixretix.ApiConnector
{
    /// <summary>
    /// Workflow calls of the web API; Requests creates it with the shared client.
    /// </summary>
    public sealed class Workflows
    {
        private RestClient ApiClient;

        internal Workflows(RestClient ApiClient)
        {
            this.ApiClient = ApiClient;
        }
    }
}
