using RestSharp;
using Ixretix.Objects;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixretix.ApiConnector
{
    public sealed class Archives
    {
        private RestClient ApiClient;

        internal Archives(RestClient ApiClient)
        {
            this.ApiClient = ApiClient;
        }

        /// <summary>
        /// Returns the full flattened tree from the top level down, not just one level.
        /// </summary>
        public ArchiveList GetArchiveList(int DatabaseID, string Token)
        {
            ArchiveList archiveList = GetAllArchives(DatabaseID, Token);
            return archiveList;
        }

        /// <summary>
        /// Recursive walk of the archive tree starting at ParentArchiveID, where 0 asks for the top
        /// level. Each level with flagged archives costs another request per flagged archive.
        /// </summary>
        internal ArchiveList GetAllArchives(int DatabaseID, string Token, int ParentArchiveID = 0)
        {
            var request = new RestRequest("api/dbs/" + DatabaseID + "/archives/" + ParentArchiveID + "?token=" + Token);
            var response = ApiClient.Execute<ArchiveList>(request);

            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                // The licence check is a plain substring match on the error body. It looks for
                // "LicenseExpired" with no space, while GetAllFields matches "License Expired".
                if (response.Content.Contains("LicenseExpired"))
                {
                    throw new LicenseExpiredException(response.Content);
                }

                string exceptionMessage = "Unable to get archives list: ";
                // RestSharp's ErrorMessage, set on transport failures, is preferred over the
                // server's body.
                exceptionMessage += !String.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content;
                throw new ApiException(exceptionMessage);
            }

            var result = response.Data;
            // An empty or missing list is returned as it is, with no recursion.
            if (result != null && result.Archives != null && result.Archives.Count > 0)
            {

                // The list is walked from the end because children are inserted after the current
                // entry while it is being traversed.
                for (int i = result.Archives.Count - 1; i >= 0; i--)
                {
                    // Bit 2 of Properties marks an archive whose children are fetched. For
                    // example, Properties 6 has that bit set, while 5 does not.
                    if ( (result.Archives[i].Properties & 2) == 2)
                    {
                        // Inserting right after index i keeps the not-yet-visited entries at lower
                        // indexes in place, so the backward walk never revisits the children it
                        // just added. The result is depth-first: each flagged archive is directly
                        // followed by its whole subtree.
                        var children = GetAllArchives(DatabaseID, Token, result.Archives[i].Id);
                        if (children != null && children.Archives != null)
                            result.Archives.InsertRange(i + 1, children.Archives);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns a list of archives for a given archive id.
        /// </summary>
        /// <param name="DatabaseID">The id of the database.</param>
        /// <param name="ParentArchiveID">The id of the archive who's children you'd like to get.</param>
        /// <param name="Token">The user session token.</param>
        /// <returns>An archive list.</returns>
        public ArchiveList GetArchiveList(int DatabaseID, int ParentArchiveID, string Token)
        {
            return GetArchiveList(DatabaseID, ParentArchiveID, false, Token);
        }

        /// <summary>
        /// Returns a list of archives for a given archive id.
        /// </summary>
        /// <param name="DatabaseID">The id of the database.</param>
        /// <param name="ParentArchiveID">The id of the archive who's children you'd like to get.</param>
        /// <param name="DirectSearchOnly">Returns only archives that are based on directs searches.</param>
        /// <param name="Token">The user session token.</param>
        /// <returns>An archive list.</returns>
        public ArchiveList GetArchiveList(int DatabaseID, int ParentArchiveID, bool DirectSearchOnly, string Token)
        {
            var request = new RestRequest("api/dbs/" + DatabaseID + "/archives/" + ParentArchiveID + "?token=" + Token);
            var response = ApiClient.Execute<ArchiveList>(request);

            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                if (response.Content.Contains("LicenseExpired"))
                {
                    throw new LicenseExpiredException(response.Content);
                }

                string exceptionMessage = "Unable to get archives list: ";
                exceptionMessage += !String.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content;
                throw new ApiException(exceptionMessage);
            }

            // Filtering returns a new list. The response's own list is left unfiltered and is not
            // returned.
            if (DirectSearchOnly)
            {
                // This costs one extra request per archive in the listing, because each archive's
                // searches are fetched separately.
                Searches srch = new Searches(ApiClient);
                ArchiveList archives = new ArchiveList();
                archives.Archives = new List<Archive>();
                for (int i = 0; i < response.Data.Archives.Count; i++ )
                {
                    var id = response.Data.Archives[i].Id;
                    List<Search> searches = srch.GetArchiveSearches(DatabaseID, id, Token);
                    if (searches != null && searches.Count > 0)
                    {
                        foreach (var search in searches)
                        {
                            // Bit 16 of a search's Settings marks a direct search. One such search
                            // is enough to keep the archive, so the inner loop stops at the first
                            // match.
                            if ((search.Settings & 16) == 16)
                            {
                                archives.Archives.Add(response.Data.Archives[i]);
                                break;
                            }
                        }
                    }
                }
                return archives;

            }
            else
                return response.Data;
        }

        /// <summary>
        /// Gets the fields that are assigned to an archive.
        /// </summary>
        /// <param name="DatabaseID">The ID of the database that the specified archive is in.</param>
        /// <param name="ArchiveID">The archive ID.</param>
        /// <param name="Token">The user session token.</param>
        /// <returns></returns>
        public List<Field> GetArchiveFields(int DatabaseID, int ArchiveID, string Token)
        {
            // Adding type=fields to the archive route switches the response from archive data to
            // the list of the archive's fields.
            var request = new RestRequest("api/dbs/" + DatabaseID + "/archives/" + ArchiveID + "?type=fields&token=" + Token);
            var response = ApiClient.Execute<List<Field>>(request);

            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                if (response.Content.Contains("LicenseExpired"))
                {
                    throw new LicenseExpiredException(response.Content);
                }

                string exceptionMessage = "Unable to get archives list: ";
                exceptionMessage += !String.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content;
                throw new ApiException(exceptionMessage);
            }
            return response.Data;
        }

        /// <summary>
        /// Create or update an archive
        /// </summary>
        /// <param name="DatabaseID">The ID of the database that the specified archive is in.</param>
        /// <param name="ArchiveInfo">The archive's information.</param>
        /// <param name="FieldIds">The field IDs to include with the archive.</param>
        /// <param name="Token">The user session token.</param>
        /// <returns>The newly created archive's ID.</returns>
        public int CreateOrUpdateArchive(int DatabaseID, Archive ArchiveInfo, int[] FieldIds, string Token)
        {
            return CreateOrUpdateArchive(DatabaseID, ArchiveInfo, FieldIds, false, Token);
        }

        /// <summary>
        /// Create or update an archive
        /// </summary>
        /// <param name="DatabaseID">The ID of the database that the specified archive is in.</param>
        /// <param name="ArchiveInfo">The archive's information.</param>
        /// <param name="FieldIds">The field IDs to include with the archive.</param>
        /// <param name="IgnoreWebSystemFields">True to ignore any web-system fields to be added to the archive.</param>
        /// <param name="Token">The user session token.</param>
        /// <returns>The newly created archive's ID.</returns>
        public int CreateOrUpdateArchive(int DatabaseID, Archive ArchiveInfo, int[] FieldIds, bool IgnoreWebSystemFields, string Token)
        {
            bool hasError = false;
            int archiveId = 0;
            var archiveFieldUpdate = new ArchiveFieldUpdate();
            archiveFieldUpdate.IgnoreWebSystemFields = IgnoreWebSystemFields;
            archiveFieldUpdate.archive = ArchiveInfo;
            // FieldIds must be non-null, because ToArray throws on null before any request is
            // sent.
            archiveFieldUpdate.Fields = FieldIds.ToArray();

            // {token} sits as a bare query segment here, unlike the token=... form used by the GET
            // calls.
            RestRequest request = new RestRequest("api/dbs/{db}/admin/archives?{token}", Method.POST);

            request.AddParameter("token", Token, ParameterType.UrlSegment);
            request.AddParameter("db", DatabaseID, ParameterType.UrlSegment);
            request.RequestFormat = DataFormat.Json;            
            request.AddBody(archiveFieldUpdate);            

            var response = ApiClient.Execute(request);            
            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                // A non-OK status is treated as failure even when the body holds a number.
                hasError = true;  // status code should indicate any relative success or failure.                
            }
            else
            {
                string content = response.Content;    // archive id string
                // An empty OK body is accepted and returns 0, so callers cannot tell that apart
                // from an archive with ID 0.
                if (!string.IsNullOrEmpty(content))
                {
                    // Any body that is not a plain integer is reported as an error, including the
                    // raw content in the message.
                    if (!Int32.TryParse(content, out archiveId))
                    {
                        hasError = true;
                    }
                }
            }

            if (hasError)
            {                
                string exceptionMessage = "Unable create or update archive: ";
                exceptionMessage += !String.IsNullOrEmpty(response.ErrorMessage) ? response.ErrorMessage : response.Content;
                throw new ApiException(exceptionMessage);
            }

            return archiveId;
        }
    }


    /// <summary>
    /// Used when creating or updating an archive.
    /// </summary>
    public class ArchiveFieldUpdate
    {
        public Archive archive { get; set; }        
        public int[] Fields { get; set; }
        public bool IgnoreWebSystemFields { get; set; }
    }
}
