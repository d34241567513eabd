using Newtonsoft.Json;
using RestSharp;
using Ixretix.Objects;
using Ixretix.Workflows.Objects;
using ResponseErrors = Ixretix.ApiConnector.ResponseErrors;

namespace Ixretix.CaptureConnector
{
    /// <summary>
    /// Portals: the document API connections the capture server holds, and the processes started on them.
    /// </summary>
    public sealed class Portals
    {
        private RestClient ApiClient;

        internal Portals(RestClient ApiClient)
        {
            this.ApiClient = ApiClient;
        }

        /// <summary>
        /// Gets the address and credentials of a portal, from PortalCache when it holds a live entry.
        /// </summary>
        public BatchConnection GetPortalConnectionInformation(int PortalID)
        {
            PortalCache.EnginePortal cached = PortalCache.GetPortal(PortalID);
            if (cached != null)
                return cached.Portal;
            RestRequest request = new RestRequest("/portal/{id}", Method.GET);
            request.AddParameter("id", PortalID, ParameterType.UrlSegment);
            IRestResponse response = ApiClient.Execute(request);
            ResponseErrors.ThrowOnError(response, "Unable to get portal " + PortalID + ": ");
            BatchConnection portal = JsonConvert.DeserializeObject<BatchConnection>(response.Content);
            PortalCache.AddPortal(PortalID, portal);
            return portal;
        }

        /// <summary>
        /// Starts a process on the portal; returns the id the server gave it.
        /// </summary>
        public int PostProcess(int PortalID, Process Process)
        {
            RestRequest request = new RestRequest("/portal/{id}/process", Method.POST);
            request.AddParameter("id", PortalID, ParameterType.UrlSegment);
            request.AddParameter("application/json", JsonConvert.SerializeObject(Process), ParameterType.RequestBody);
            IRestResponse response = ApiClient.Execute(request);
            ResponseErrors.ThrowOnError(response, "Unable to post the process: ");
            return int.Parse(response.Content);
        }
    }
}
