using System.Collections.Generic;
using Newtonsoft.Json;
using RestSharp;
using Ixretix.Objects;

namespace Ixretix.ApiConnector
{
    /// <summary>
    /// Saved searches of the web API: list, read and run.
    /// </summary>
    public sealed class Searches
    {
        private RestClient ApiClient;

        internal Searches(RestClient ApiClient)
        {
            this.ApiClient = ApiClient;
        }

        /// <summary>
        /// Gets the searches that include the archive.
        /// </summary>
        public List<Search> GetArchiveSearches(int DatabaseID, int ArchiveID, string Token)
        {
            RestRequest request = new RestRequest("api/dbs/{db}/archives/{arch}/searches", Method.GET);
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.AddParameter("arch", ArchiveID, ParameterType.UrlSegment);
            request.AddParameter("token", Token);
            IRestResponse response = ApiClient.Execute(request);
            ResponseErrors.ThrowOnError(response, "Unable to get archive searches: ");
            return JsonConvert.DeserializeObject<List<Search>>(response.Content);
        }

        /// <summary>
        /// Gets one search with its archives, prompts and the hash that running it needs.
        /// </summary>
        public Search GetSearch(int DatabaseID, int SearchID, string Token)
        {
            RestRequest request = new RestRequest("api/dbs/{db}/searches/{id}", Method.GET);
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.AddParameter("id", SearchID, ParameterType.UrlSegment);
            request.AddParameter("token", Token);
            IRestResponse response = ApiClient.Execute(request);
            ResponseErrors.ThrowOnError(response, "Unable to get search: ");
            return JsonConvert.DeserializeObject<Search>(response.Content);
        }

        /// <summary>
        /// Runs a search on one archive with the prompt values keyed by prompt id. Page starts at 1; a
        /// RecordsPerPage of 0 returns every hit. Count asks for the total hit count; DocumentID limits the
        /// hits to that document when above 0.
        /// </summary>
        public Result RunSearch(int DatabaseID, int ArchiveID, int SearchID, string Hash, string Token, Dictionary<int, string> Criteria,
            int Page, int RecordsPerPage, bool Count, int DocumentID = 0)
        {
            RestRequest request = new RestRequest("api/dbs/{db}/archives/{arch}/searches/{id}?token={token}&secureid={hash}&page={page}&recordsperpage={length}&count={count}&documentid={doc}", Method.POST);
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.AddParameter("arch", ArchiveID, ParameterType.UrlSegment);
            request.AddParameter("id", SearchID, ParameterType.UrlSegment);
            request.AddParameter("token", Token, ParameterType.UrlSegment);
            request.AddParameter("hash", Hash, ParameterType.UrlSegment);
            request.AddParameter("page", Page, ParameterType.UrlSegment);
            request.AddParameter("length", RecordsPerPage, ParameterType.UrlSegment);
            request.AddParameter("count", Count, ParameterType.UrlSegment);
            request.AddParameter("doc", DocumentID, ParameterType.UrlSegment);
            request.AddParameter("application/json", JsonConvert.SerializeObject(Criteria), ParameterType.RequestBody);
            IRestResponse response = ApiClient.Execute(request);
            ResponseErrors.ThrowOnError(response, "Unable to run search: ");
            return JsonConvert.DeserializeObject<Result>(response.Content);
        }
    }
}
