using Newtonsoft.Json;
using RestSharp;
using Ixretix.Objects;
using ResponseErrors = Ixretix.ApiConnector.ResponseErrors;

namespace Ixretix.CaptureConnector
{
    /// <summary>
    /// The capture server's own fields, table fields and lists.
    /// </summary>
    public sealed class CaptureFields
    {
        private RestClient ApiClient;

        internal CaptureFields(RestClient ApiClient)
        {
            this.ApiClient = ApiClient;
        }

        private T Get<T>(string Resource, int ID, int Format)
        {
            RestRequest request = new RestRequest(Resource, Method.GET);
            request.AddParameter("id", ID, ParameterType.UrlSegment);
            request.AddParameter("format", Format);
            IRestResponse response = ApiClient.Execute(request);
            ResponseErrors.ThrowOnError(response, "Unable to get " + Resource.Substring(1, Resource.IndexOf('/', 1) - 1) + " " + ID + ": ");
            return JsonConvert.DeserializeObject<T>(response.Content);
        }

        /// <summary>
        /// Gets a field definition.
        /// </summary>
        public AdminField GetField(int FieldID, int Format = 1)
        {
            return Get<AdminField>("/field/{id}", FieldID, Format);
        }

        /// <summary>
        /// Gets a table field definition.
        /// </summary>
        public TableField GetTableField(int TableFieldID, int Format = 1)
        {
            return Get<TableField>("/tablefield/{id}", TableFieldID, Format);
        }

        /// <summary>
        /// Gets a list with its values.
        /// </summary>
        public FieldList GetList(int ListID, int Format = 1)
        {
            return Get<FieldList>("/list/{id}", ListID, Format);
        }
    }
}
