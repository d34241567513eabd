using System;
using System.Collections.Generic;
using RestSharp;
using Ixretix.Objects;
using Newtonsoft.Json;
using System.Net;

namespace Ixretix.ApiConnector
{
    public sealed class GlobalForms
    {
        private RestClient ApiClient;

        internal GlobalForms(RestClient ApiClient)
        {
            this.ApiClient = ApiClient;
        }

        /// <summary>
        /// Returns a list of form templates available to the user
        /// </summary>
        /// <param name="token">The Authorization token for the user</param>
        /// <returns>List of form names as strings</returns>
        public List<string> GetFormTemplates(string token)
        {
            RestRequest request = new RestRequest("api/Freeforms/templates", Method.GET);
            request.AddHeader("Auth-Token", token);

            IRestResponse<List<String>> response = ApiClient.Execute<List<string>>(request);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                // This API marks an expired license with status 499 rather than with marker text
                // in the body.
                if(response.StatusCode == (HttpStatusCode)499)
                {
                    throw new LicenseExpiredException(response.Content);
                }
                // The message has no prefix, so callers see only the transport error or the raw
                // body.
                string error = "";
                error += !String.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content;
                throw new ApiException(error);
            }

            return response.Data;
        }

        /// <summary>
        /// Acquires the last submission date and time for the specified form name
        /// </summary>
        /// <param name="formName">Name of the form</param>
        /// <param name="token">The Authorization token of the user</param>
        /// <returns>DateTime value of the last submission</returns>
        public DateTime GetLastSubmissionDate(string formName, string token)
        {
            // The form name fills a query value through URL segment substitution.
            RestRequest request = new RestRequest("api/freeforms/date?formName={form}", Method.GET);
            request.AddParameter("form", formName, ParameterType.UrlSegment);
            request.AddHeader("Auth-Token", token);

            IRestResponse response = ApiClient.Execute(request);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                {
                    throw new LicenseExpiredException(response.Content);
                }
                string error = "";
                error += !String.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content;
                throw new ApiException(error);
            }

            // The body is a JSON date string, and Json.NET turns it into a DateTime.
            return JsonConvert.DeserializeObject<DateTime>(response.Content);
        }

        /// <summary>
        /// Acquires the user credentials (username and password) associated to the subscription api key passed in.
        /// This will only work when the Ixretix Global Forms Enterprise service is used.
        /// </summary>
        /// <param name="token">The Ixretix Authorization token for the user</param>
        /// <returns>GlobalFormsCredentials object containing the username and password</returns>
        public GlobalFormsCredentials GetGlobalFormsCredentials(string token)
        {
            RestRequest request = new RestRequest("api/freeforms/credentials", Method.GET);
            request.AddHeader("Auth-Token", token);

            IRestResponse<GlobalFormsCredentials> response = ApiClient.Execute<GlobalFormsCredentials>(request);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                {
                    throw new LicenseExpiredException(response.Content);
                }
                string error = "";
                error += !String.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content;
                throw new ApiException(error);
            }

            return response.Data;
        }

        public byte[] GetGlobalFormTemplateBytes(string formName, string token)
        {
            RestRequest request = new RestRequest("api/freeforms/bytes?formName={form}", Method.GET);
            request.AddParameter("form", formName, ParameterType.UrlSegment);
            request.AddHeader("Auth-Token", token);

            IRestResponse response = ApiClient.Execute(request);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                {
                    throw new LicenseExpiredException(response.Content);
                }
                string error = "";
                error += !String.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content;
                throw new ApiException(error);
            }

            // The template bytes arrive as a JSON string, which Json.NET decodes from base64 into
            // the byte array.
            return JsonConvert.DeserializeObject<byte[]>(response.Content);
        }

        /// <summary>
        /// Post a date back to the API to store
        /// </summary>
        /// <param name="formName">The name of the form the date is for</param>
        /// <param name="token">The Authorization token of the user</param>
        /// <param name="lastSubmissionDate">The date/time to store</param>
        public void PostLastSubmissionDate(string formName, DateTime lastSubmissionDate, string token)
        {
            RestRequest request = new RestRequest("api/freeforms/date?formName={form}", Method.POST);
            request.AddParameter("form", formName, ParameterType.UrlSegment);
            request.AddHeader("Auth-Token", token);
            request.RequestFormat = DataFormat.Json;
            // The DateTime itself is the JSON body, sent as a serialized date value.
            request.AddBody(lastSubmissionDate);

            IRestResponse response = ApiClient.Execute(request);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                {
                    throw new LicenseExpiredException(response.Content);
                }
                string error = "";
                error += !String.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content;
                throw new ApiException(error);
            }
        }
    }
}
