using RestSharp;
using Ixretix.Objects;
using System;
using System.Net;

namespace Ixretix.CaptureConnector
{
    /// <summary>
    /// Calls against the Square 9 Capture tenant node api.
    /// </summary>
    public sealed class Nodes
    {
        /// <summary>
        /// Set once by the internal constructor; every call in this class shares the caller's
        /// client, base address and authentication.
        /// </summary>
        private RestClient ApiClient;

        internal Nodes(RestClient apiClient)
        {
            ApiClient = apiClient;
        }

        /// <summary>
        /// Get the actual assembly file.
        /// </summary>
        /// <param name="assemblyId">Name of the assembly.</param>
        /// <returns>Bytes of the assembly.</returns>
        public byte[] GetCustomNode(string assemblyId)
        {
            // Build the request.
            RestRequest request = new RestRequest("/customNode/" + assemblyId + "/", Method.GET);

            // Execute the request.
            IRestResponse response = ApiClient.Execute(request);
            // Only 200 counts as success; the raw bytes are returned untouched, so an empty body
            // gives an empty array rather than an error.
            if (response.StatusCode == HttpStatusCode.OK)
                return response.RawBytes;

            // A 404 gets its own exception type so callers can tell a missing node from any other
            // failure.
            if (response.StatusCode == HttpStatusCode.NotFound)
                throw new NotFoundException($"Could not find the custom node \"{assemblyId}\".");

            // Every other status, including transport failures where no status was received, ends
            // here with a generic exception.
            throw new Exception($"Unable to download custom node \"{assemblyId}\".");
        }

        /// <summary>
        /// Get all the config for an assembly.
        /// </summary>
        /// <param name="assemblyId">Name of the assembly.</param>
        /// <returns>Config class.</returns>
        public Ixretix.Workflows.Objects.FullCustomAssemblyConfig GetCustomNodeConfig(string assemblyId)
        {
            // Build the request.
            RestRequest request = new RestRequest("/customNode/" + assemblyId + "/config", Method.GET);

            // Execute the request.
            IRestResponse response = ApiClient.Execute(request);
            // The config body is JSON and is deserialized into the full config type; a body of
            // "null" yields null.
            if (response.StatusCode == HttpStatusCode.OK)
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<Ixretix.Workflows.Objects.FullCustomAssemblyConfig>(response.Content);
            }

            // Same 404 mapping as the assembly download, so callers handle missing nodes the same
            // way for both.
            if (response.StatusCode == HttpStatusCode.NotFound)
                throw new NotFoundException($"Could not find the custom node \"{assemblyId}\".");

            throw new Exception($"Unable to get config from custom node \"{assemblyId}\".");
        }

        /// <summary>
        /// Get the hash of an assembly file.
        /// </summary>
        /// <param name="assemblyId">Name of the assembly.</param>
        /// <returns>The hash string for the file.</returns>
        public string GetCustomNodeHash(string assemblyId)
        {
            // Build the request.
            RestRequest request = new RestRequest("/customNode/" + assemblyId + "/hash", Method.GET);

            // Execute the request.
            IRestResponse response = ApiClient.Execute(request);
            // The hash arrives as a JSON string, so it is deserialized to strip the quotes rather
            // than read raw.
            if (response.StatusCode == HttpStatusCode.OK)
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<string>(response.Content);
            }

            if (response.StatusCode == HttpStatusCode.NotFound)
                throw new NotFoundException($"Could not find the custom node \"{assemblyId}\".");

            throw new Exception($"Unable to get hash from custom node \"{assemblyId}\".");
        }
    }
}
