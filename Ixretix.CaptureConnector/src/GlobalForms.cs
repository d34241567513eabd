/*
 * Wraps HTTP routes for form instances. The first group targets paths under /ssinstance and the
 * second under /gfinstance, and most take an instance number and a form name as URL segments. Each
 * method builds one RestRequest, runs it synchronously on the shared RestClient and checks the
 * status. Any status other than 200 throws: 499 becomes LicenseExpiredException and every other
 * status becomes ApiException carrying the response body. On success the body is parsed either by
 * RestSharp's typed Execute into response.Data or by JsonConvert over the raw content.
 */
using Newtonsoft.Json;
using RestSharp;
using Ixretix.Objects;
using System;
using System.Collections.Generic;
using System.Net;

namespace Ixretix.CaptureConnector
{
    /// <summary>
    /// Calls against the Square 9 Capture tenant node api.
    /// </summary>
    public sealed class GlobalForms
    {
        /// <summary>
        /// Set only through the internal constructor, so only code in this assembly can create a
        /// GlobalForms. Every request below runs on this client.
        /// </summary>
        private RestClient ApiClient;

        internal GlobalForms(RestClient ApiClient)
        {
            this.ApiClient = ApiClient;
        }

        #region SS Instance

        /// <summary>
        /// Returns the most recent submission date for a given ServerSide instance and form name.
        /// </summary>
        /// <param name="instance">ServerSide Instance</param>
        /// <param name="formName">The name of the Form</param>
        public DateTime GetSSGlobalFormLastSubmissionDate(int instance, string formName)
        {
            // Each {name} placeholder in the path is filled by the UrlSegment parameter of the
            // same name added next.
            RestRequest request = new RestRequest("/ssinstance/{instance}/freeforms/{form}/date", Method.GET);
            request.AddParameter("instance", instance, ParameterType.UrlSegment);
            request.AddParameter("form", formName, ParameterType.UrlSegment);

            IRestResponse response = ApiClient.Execute(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                // 499 is not a named HttpStatusCode member, so it is cast from the integer and
                // checked before the general ApiException.
                if (response.StatusCode == (HttpStatusCode)499)
                {
                    throw new LicenseExpiredException(response.Content);
                }
                throw new ApiException(response.Content);
            }

            // The body is expected to be a JSON string holding a date, which JsonConvert turns
            // into a DateTime.
            var result = JsonConvert.DeserializeObject<DateTime>(response.Content);

            return result;
        }

        /// <summary>
        /// Updates the last submission date record.
        /// This is the date that will be used to filter the results from GetGlobalFormSubmissions.
        /// </summary>
        /// <param name="instance">GlobalForms Instance</param>
        /// <param name="formName">The name of the Form</param>
        /// <param name="lastSubmissionDate">The latest date of submission.</param>
        public void PostSSGlobalFormLastSubmissionDate(int instance, string formName, DateTime lastSubmissionDate)
        {
            RestRequest request = new RestRequest("/ssinstance/{instance}/freeforms/{form}/date", Method.POST);
            request.AddParameter("instance", instance, ParameterType.UrlSegment);
            request.AddParameter("form", formName, ParameterType.UrlSegment);
            // RequestFormat is set before AddBody so that the DateTime is serialized as JSON and
            // not in RestSharp's XML default.
            request.RequestFormat = DataFormat.Json;
            request.AddBody(lastSubmissionDate);

            IRestResponse response = ApiClient.Execute(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                {
                    throw new LicenseExpiredException(response.Content);
                }
                throw new ApiException(response.Content);
            }
        }

        /// <summary>
        /// Update the access on a submission.
        /// </summary>
        /// <param name="submission">Id of the submission.</param>
        /// <param name="access">Access object.</param>
        public void PutGlobalFormsSubmissionAccess(int instance, string formName, string submission, GlobalFormsSubmissionAccess access)
        {
            // This route names the instance placeholder {id} and addresses one submission under
            // /gfinstance, although it sits in the SS group.
            RestRequest request = new RestRequest("/gfinstance/{id}/form/{form}/submission/{submission}/access", Method.PUT);
            request.AddParameter("id", instance, ParameterType.UrlSegment);
            request.AddParameter("form", formName, ParameterType.UrlSegment);
            request.AddParameter("submission", submission, ParameterType.UrlSegment);
            request.RequestFormat = DataFormat.Json;
            // The access object is sent as the JSON body, and nothing is read back on success.
            request.AddBody(access);

            IRestResponse response = ApiClient.Execute(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                {
                    throw new LicenseExpiredException(response.Content);
                }
                throw new ApiException(response.Content);
            }
        }

        /// <summary>
        /// Gets the Credentials used by GlobalForms.
        /// </summary>
        /// <param name="instance">The GlobalForms Instance</param>
        public GlobalFormsCredentials GetSSGlobalFormsCredentials(int instance)
        {
            RestRequest request = new RestRequest("/ssinstance/{instance}/freeforms/credentials", Method.GET);
            request.AddParameter("instance", instance, ParameterType.UrlSegment);

            // The typed Execute has RestSharp deserialize the body into response.Data. That value
            // is returned only after the status check passes.
            IRestResponse<GlobalFormsCredentials> response = ApiClient.Execute<GlobalFormsCredentials>(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                {
                    throw new LicenseExpiredException(response.Content);
                }
                throw new ApiException(response.Content);
            }

            return response.Data;
        }

        /// <summary>
        /// Get a fForm by name
        /// </summary>
        /// <param name="formName">Name of the form</param>
        public fForm GetGlobalFormsFormByName(int instance, string formName)
        {
            RestRequest request = new RestRequest("/gfinstance/{id}/forms/{formName}", Method.GET);
            request.AddParameter("id", instance, ParameterType.UrlSegment);
            request.AddParameter("formName", formName, ParameterType.UrlSegment);

            IRestResponse<fForm> response = ApiClient.Execute<fForm>(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                {
                    throw new LicenseExpiredException(response.Content);
                }
                throw new ApiException(response.Content);
            }

            // The returned form comes from JsonConvert over the raw content, not from the typed
            // response's Data.
            var result = JsonConvert.DeserializeObject<fForm>(response.Content);
            
            return result;
        }

        /// <summary>
        /// Get template form by name.
        /// </summary>
        /// <param name="formName">Name of the form.</param>
        public byte[] GetSSGlobalFormsTemplateBytes(int instance, string formName)
        {
            RestRequest request = new RestRequest("/ssinstance/{instance}/freeforms/{form}/bytes", Method.GET);
            request.AddParameter("instance", instance, ParameterType.UrlSegment);
            request.AddParameter("form", formName, ParameterType.UrlSegment);

            IRestResponse response = ApiClient.Execute(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                {
                    throw new LicenseExpiredException(response.Content);
                }
                throw new ApiException(response.Content);
            }

            // JsonConvert reads a base64 JSON string into a byte array, so the endpoint must
            // return the template in that form.
            var result = JsonConvert.DeserializeObject<byte[]>(response.Content);

            return result;
        }

        #endregion

        #region Instance

        /// <summary>
        /// Returns the most recent submission date for a given instance and form name.
        /// </summary>
        /// <param name="formName">The name of the Form</param>
        public DateTime GetGlobalFormLastSubmissionDate(int instance, string formName)
        {
            // Same date read as the SS version, but under the /gfinstance path.
            RestRequest request = new RestRequest("/gfinstance/{instance}/freeforms/{form}/date", Method.GET);
            request.AddParameter("instance", instance, ParameterType.UrlSegment);
            request.AddParameter("form", formName, ParameterType.UrlSegment);

            IRestResponse response = ApiClient.Execute(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                {
                    throw new LicenseExpiredException(response.Content);
                }
                throw new ApiException(response.Content);
            }

            var result = JsonConvert.DeserializeObject<DateTime>(response.Content);

            return result;
        }

        /// <summary>
        /// Updates the last submission date record.
        /// </summary>
        /// <param name="formName">The name of the Form</param>
        /// <param name="lastSubmissionDate">The latest date of submission.</param>
        public void PostGlobalFormLastSubmissionDate(int instance, string formName, DateTime lastSubmissionDate)
        {
            RestRequest request = new RestRequest("/gfinstance/{instance}/freeforms/{form}/date", Method.POST);
            request.AddParameter("instance", instance, ParameterType.UrlSegment);
            request.AddParameter("form", formName, ParameterType.UrlSegment);
            request.RequestFormat = DataFormat.Json;
            request.AddBody(lastSubmissionDate);

            IRestResponse response = ApiClient.Execute(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                {
                    throw new LicenseExpiredException(response.Content);
                }
                throw new ApiException(response.Content);
            }
        }

        /// <summary>
        /// Gets the Credentials used by GlobalForms.
        /// </summary>
        public GlobalFormsCredentials GetGlobalFormsCredentials(int instance)
        {
            RestRequest request = new RestRequest("/gfinstance/{instance}/freeforms/credentials", Method.GET);
            request.AddParameter("instance", instance, ParameterType.UrlSegment);

            IRestResponse<GlobalFormsCredentials> response = ApiClient.Execute<GlobalFormsCredentials>(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                {
                    throw new LicenseExpiredException(response.Content);
                }
                throw new ApiException(response.Content);
            }

            return response.Data;
        }

        /// <summary>
        /// The name goes into the path as a URL segment, and the body is parsed by JsonConvert into
        /// a GlobalFormsUser.
        /// </summary>
        public GlobalFormsUser GetGlobalFormsUserByName(int instance, string name)
        {
            RestRequest request = new RestRequest("/gfinstance/{instance}/user/name/{name}", Method.GET);
            request.AddParameter("instance", instance, ParameterType.UrlSegment);
            request.AddParameter("name", name, ParameterType.UrlSegment);

            IRestResponse response = ApiClient.Execute(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                {
                    throw new LicenseExpiredException(response.Content);
                }
                throw new ApiException(response.Content);
            }

            var result = JsonConvert.DeserializeObject<GlobalFormsUser>(response.Content);

            return result;
        }

        public void PostGlobalFormsTemplateBytes(int instance, string formName, string path)
        {
            RestRequest request = new RestRequest("/gfinstance/{instance}/freeforms/{form}/bytes", Method.POST);
            request.AddParameter("instance", instance, ParameterType.UrlSegment);
            request.AddParameter("form", formName, ParameterType.UrlSegment);
            // Sends the local file at path as a multipart file part whose parameter name is the
            // form name.
            request.AddFile(formName, path);

            IRestResponse response = ApiClient.Execute(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                {
                    throw new LicenseExpiredException(response.Content);
                }
                throw new ApiException(response.Content);
            }
        }

        /// <summary>
        /// Get template form by name.
        /// </summary>
        /// <param name="formName">Name of the form.</param>
        public byte[] GetGlobalFormsTemplateBytes(int instance, string formName)
        {
            RestRequest request = new RestRequest("/gfinstance/{instance}/freeforms/{form}/bytes", Method.GET);
            request.AddParameter("instance", instance, ParameterType.UrlSegment);
            request.AddParameter("form", formName, ParameterType.UrlSegment);

            IRestResponse response = ApiClient.Execute(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                {
                    throw new LicenseExpiredException(response.Content);
                }
                throw new ApiException(response.Content);
            }

            // Uses the same base64 decoding as the SS template read.
            var result = JsonConvert.DeserializeObject<byte[]>(response.Content);
            
            return result;
        }

        /// <summary>
        /// Gets the account forms path used by GlobalForms.
        /// </summary>
        public string GetGlobalFormsPath(int instance)
        {
            RestRequest request = new RestRequest("/gfinstance/{instance}/freeforms/path", Method.GET);
            request.AddParameter("instance", instance, ParameterType.UrlSegment);

            IRestResponse response = ApiClient.Execute(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                {
                    throw new LicenseExpiredException(response.Content);
                }
                throw new ApiException(response.Content);
            }

            // The path arrives as a JSON string, so JsonConvert removes its quotes and unescapes
            // it.
            return JsonConvert.DeserializeObject<string>(response.Content);
        }

        /// <summary>
        /// Gets all the form templates from the account forms path.
        /// </summary>
        public List<string> GetGlobalFormsTemplates(int instance)
        {
            RestRequest request = new RestRequest("/gfinstance/{instance}/freeforms", Method.GET);
            request.AddParameter("instance", instance, ParameterType.UrlSegment);

            // RestSharp deserializes the template names into response.Data, which is returned as
            // the list.
            IRestResponse<List<string>> response = ApiClient.Execute<List<string>>(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                {
                    throw new LicenseExpiredException(response.Content);
                }
                throw new ApiException(response.Content);
            }

            return response.Data;
        }

        /// <summary>
        /// Get all global form instances.
        /// </summary>
        public GlobalFormsInstance[] GetGlobalFormsInstances()
        {
            // This is the only request here without an instance segment, and it lists every
            // instance in one call.
            RestRequest request = new RestRequest("/gfinstances", Method.GET);

            IRestResponse response = ApiClient.Execute(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (response.StatusCode == (HttpStatusCode)499)
                {
                    throw new LicenseExpiredException(response.Content);
                }
                throw new ApiException(response.Content);
            }

            // JsonConvert parses the raw body into an array, not into RestSharp's typed Data.
            return JsonConvert.DeserializeObject<GlobalFormsInstance[]>(response.Content);
        }

        #endregion
    }
}
