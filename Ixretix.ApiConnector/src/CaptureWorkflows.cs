/*
 * Wraps the capture-workflow endpoints of the API, both marked obsolete, through a RestClient
 * handed in by the owning connector. GetList fetches the workflow list and throws ApiException on
 * any non-OK status. PostUpload checks each required member of a CaptureWFUpload, posts it as a
 * JSON body and hands the HTTP status back to the caller instead of throwing.
 */
using RestSharp;
using Ixretix.Objects;
using System;
using System.Collections.Generic;

namespace Ixretix.ApiConnector
{
    public class CaptureWorkflows
    {
        private RestClient ApiClient;

        /// <summary>
        /// Internal, so instances are created only from within this assembly, which supplies the
        /// client.
        /// </summary>
        internal CaptureWorkflows(RestClient ApiClient)
        {
            this.ApiClient = ApiClient;
        }

        [Obsolete("CaptureWorkflow is no longer supported, use GlobalCapture instead.")]
        public List<CaptureWorkflow> GetList()
        {
            var request = new RestRequest("api/captureworkflows/list");
            var response = ApiClient.Execute<List<CaptureWorkflow>>(request);

            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                // Any status other than 200 fails, including other 2xx codes, and the message
                // reads like "(Not Found) " followed by the body.
                throw new ApiException("Unable to get list of Capture Workflows: (" + response.StatusDescription + ") " + response.Content);
            }

            return response.Data;
        }

        /// <summary>
        /// Nested here so it does not clash with the Field type from Ixretix.Objects used
        /// elsewhere.
        /// </summary>
        public class Field
        {
            public string name;
            public string value;
        }
        /// <summary>
        /// Request body for PostUpload; the session token travels inside the JSON body here rather
        /// than in the URL, and the IDs are carried as strings.
        /// </summary>
        public class CaptureWFUpload
        {
            public string token { get; set; }

            public List<Field> fields { get; set; }

            public string processName { get; set; }

            public string databaseId { get; set; }

            public string archiveId { get; set; }

            public string inboxId { get; set; }

            public string xmlPath { get; set; }

            public List<string> documentPaths { get; set; }
        }
        [Obsolete("CaptureWorkflow is no longer supported, use GlobalCapture instead.")]
        public System.Net.HttpStatusCode PostUpload(CaptureWFUpload upload)
        {
            // Each required member is checked in turn before the request is built, so a missing
            // value stops the call before anything reaches the server.
            RestSharp.Validation.Require.Argument("Process Name", upload.processName);
            RestSharp.Validation.Require.Argument("XML Path", upload.xmlPath);
            RestSharp.Validation.Require.Argument("Document Path", upload.documentPaths);
            RestSharp.Validation.Require.Argument("Fields", upload.fields);
            RestSharp.Validation.Require.Argument("Archive ID", upload.archiveId);
            RestSharp.Validation.Require.Argument("Inbox ID", upload.inboxId);
            RestSharp.Validation.Require.Argument("Token", upload.token);
            RestSharp.Validation.Require.Argument("Database ID", upload.databaseId);

            var request = new RestRequest("api/captureworkflows/upload", RestSharp.Method.POST);
            request.RequestFormat = DataFormat.Json;
            request.AddBody(upload);

            var response = ApiClient.Execute(request);

            // The response body and error message are dropped, so callers must judge success from
            // the status alone, for example 200 versus 400.
            return response.StatusCode;
        }
    }
}
