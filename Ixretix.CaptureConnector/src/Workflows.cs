/*
 * Reads workflows from the capture service through a RestClient and turns the JSON into Workflow
 * objects. Both methods send a GET request and throw on a 401 response. On a 200 response they
 * lift the "ID" property out of each JSON object, deserialize the rest into Workflow, and then set
 * Id from the saved value. Any other status makes them read the body as a JSON string and throw
 * with it as the message. The client is supplied through an internal constructor, so only code in
 * this assembly creates instances.
 */
using RestSharp;
using Ixretix.Workflows.Objects;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace Ixretix.CaptureConnector
{
    public sealed class Workflows
    {
        private readonly RestClient ApiClient;

        internal Workflows(RestClient ApiClient)
        {
            this.ApiClient = ApiClient;
        }

        /// <summary>
        /// Returns the workflow with the given id from the given portal
        /// </summary>
        public Workflow GetWorkflowById(string workflowId, int portalId)
        {
            // Both values go into the path as given, so portal 5 and workflow "abc" give
            // /portal/5/workflow/abc.
            var request = new RestRequest($"/portal/{portalId}/workflow/{workflowId}", Method.GET);
            IRestResponse response = ApiClient.Execute(request);

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new Exception("Unable to get workflow: Unauthorized");
            }
            else if (response.StatusCode == HttpStatusCode.OK)
            {
                JsonSerializerSettings settings = new JsonSerializerSettings()
                {
                    TypeNameHandling = TypeNameHandling.None,
                    MissingMemberHandling = MissingMemberHandling.Ignore
                };

                dynamic jsonObject = JObject.Parse(response.Content);

                // ID is read and removed before deserialization, so the serializer never maps it.
                // It is assigned to result.Id by dynamic binding after the Workflow is built.
                var workflowId2 = jsonObject.ID;
                jsonObject.Remove("ID");

                string jsonContent = JsonConvert.SerializeObject(jsonObject, Formatting.None, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.All });
                // MissingMemberHandling.Ignore skips any JSON property that has no matching member
                // on Workflow instead of failing.
                var result = JsonConvert.DeserializeObject<Workflow>(jsonContent, settings);
                result.Id = workflowId2;

                return result;
            }
            else
            {
                // The body is expected to be a JSON string literal, so a body of "Not found" in
                // quotes yields the message Not found.
                string message = JsonConvert.DeserializeObject< string>(response.Content);
                throw new Exception("Unable to get workflow: " + message);
            }
        }

        public List<Workflow> GetWELVANIXDirectConnectWorkflows()
        {
            var request = new RestRequest($"/portals/workflows/WELVANIXDirectConnect", Method.GET);
            IRestResponse response = ApiClient.Execute(request);

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new Exception("Unable to get WELVANIX DirectConnect workflows: Unauthorized");
            }
            else if (response.StatusCode == HttpStatusCode.OK)
            {
                dynamic content = JArray.Parse(response.Content);

                // IDs are collected in array order. The loop below puts them back by index, so
                // workflows[i] gets the ID of the i-th array element.
                var workflowIds = new List<dynamic>();
                foreach (var workflow in content)
                {
                    workflowIds.Add(workflow.ID);
                    workflow.Remove("ID");
                }

                JsonSerializerSettings settings = new JsonSerializerSettings()
                {
                    TypeNameHandling = TypeNameHandling.None,
                    MissingMemberHandling = MissingMemberHandling.Ignore
                };

                string jsonContent = JsonConvert.SerializeObject(content, Formatting.None, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.All });
                var workflows = JsonConvert.DeserializeObject<List<Workflow>>(jsonContent, settings);

                for (int i = 0; i < workflowIds.Count; i++)
                {
                    workflows[i].Id = workflowIds[i];
                }

                return workflows;
            }
            else
            {
                string message = JsonConvert.DeserializeObject<string>(response.Content);
                throw new Exception("Unable to get WELVANIX DirectConnect workflows: " + message);
            }
        }

    }
}
