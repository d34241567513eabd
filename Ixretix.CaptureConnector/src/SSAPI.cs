using Newtonsoft.Json;
using RestSharp;
using Ixretix.Objects;
using ResponseErrors = Ixretix.ApiConnector.ResponseErrors;

namespace Ixretix.CaptureConnector
{
    /// <summary>
    /// Fields, table fields and lists of a document database, read through the capture server from the portal
    /// that holds it. Fields are kept in FieldCache while the FieldTimeout setting allows.
    /// </summary>
    public sealed class SSAPI
    {
        private RestClient ApiClient;

        internal SSAPI(RestClient ApiClient)
        {
            this.ApiClient = ApiClient;
        }

        private T Get<T>(string Kind, int PortalID, int DatabaseID, int ID, string Token)
        {
            RestRequest request = new RestRequest("/portal/{portal}/database/{db}/" + Kind + "/{id}", Method.GET);
            request.AddParameter("portal", PortalID, ParameterType.UrlSegment);
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.AddParameter("id", ID, ParameterType.UrlSegment);
            request.AddParameter("token", Token);
            IRestResponse response = ApiClient.Execute(request);
            ResponseErrors.ThrowOnError(response, "Unable to get " + Kind + " " + ID + " of database " + DatabaseID + ": ");
            return JsonConvert.DeserializeObject<T>(response.Content);
        }

        /// <summary>
        /// Gets a field of the database, from FieldCache when it holds a live entry.
        /// </summary>
        public AdminField GetField(int PortalID, int DatabaseID, int FieldID, string Token)
        {
            FieldCache.EngineField cached = FieldCache.GetField(FieldID, PortalID, DatabaseID);
            if (cached != null)
                return cached.Field;
            AdminField field = Get<AdminField>("field", PortalID, DatabaseID, FieldID, Token);
            FieldCache.AddField(FieldID, PortalID, DatabaseID, field);
            return field;
        }

        /// <summary>
        /// Gets a table field of the database.
        /// </summary>
        public TableField GetTableField(int PortalID, int DatabaseID, int TableFieldID, string Token)
        {
            return Get<TableField>("tablefield", PortalID, DatabaseID, TableFieldID, Token);
        }

        /// <summary>
        /// Gets a list of the database with its values.
        /// </summary>
        public FieldList GetList(int PortalID, int DatabaseID, int ListID, string Token)
        {
            return Get<FieldList>("list", PortalID, DatabaseID, ListID, Token);
        }
    }
}
