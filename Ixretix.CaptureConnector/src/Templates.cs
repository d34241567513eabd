using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using RestSharp;
using Ixretix.Capture.Objects.Models;
using ResponseErrors = Ixretix.ApiConnector.ResponseErrors;

namespace Ixretix.CaptureConnector
{
    /// <summary>
    /// OCR templates and template groups of the capture server.
    /// </summary>
    public sealed class Templates
    {
        private RestClient ApiClient;

        internal Templates(RestClient ApiClient)
        {
            this.ApiClient = ApiClient;
        }

        private T Get<T>(string Resource, string Message)
        {
            RestRequest request = new RestRequest(Resource, Method.GET);
            IRestResponse response = ApiClient.Execute(request);
            ResponseErrors.ThrowOnError(response, Message);
            return JsonConvert.DeserializeObject<T>(response.Content);
        }

        /// <summary>
        /// Gets one OCR template with its zones; IncludeImage also sends the template's sample image.
        /// </summary>
        public OcrTemplate GetOcrTemplate(Guid TemplateID, bool IncludeImage)
        {
            return Get<OcrTemplate>("/template/" + TemplateID + "?image=" + IncludeImage.ToString().ToLower(), "Unable to get OCR template " + TemplateID + ": ");
        }

        /// <summary>
        /// Gets an OCR template group with its template binds; IncludeImage also sends the sample images.
        /// </summary>
        public OcrTemplateGroup GetOcrTemplateGroup(Guid GroupID, bool IncludeImage)
        {
            return Get<OcrTemplateGroup>("/templategroup/" + GroupID + "?image=" + IncludeImage.ToString().ToLower(), "Unable to get OCR template group " + GroupID + ": ");
        }

        /// <summary>
        /// Gets every OCR template.
        /// </summary>
        public List<OcrTemplate> GetOcrTemplates()
        {
            return Get<List<OcrTemplate>>("/template", "Unable to get OCR templates: ");
        }
    }
}
