using System;
using System.Collections.Generic;
using System.Linq;
using dtSearch.Engine;

namespace SSDTS
{
    /// <summary>
    /// Content search of one archive's full-text index through the dtSearch engine.
    /// </summary>
    public class DocManager
    {
        private readonly string IndexPath;

        /// <summary>
        /// Searches the index in the given folder.
        /// </summary>
        public DocManager(string IndexPath)
        {
            this.IndexPath = IndexPath;
        }

        /// <summary>
        /// Returns the documents that hold the search words, with their hit counts and the words found.
        /// </summary>
        public ContentSearchResults[] ExecuteSearch(string SearchString, bool ExactPhrase, bool StemExpansion, int Fuzziness)
        {
            using (SearchJob job = new SearchJob())
            {
                job.IndexesToSearch.Add(IndexPath);
                job.Request = ExactPhrase ? "\"" + SearchString.Trim('"') + "\"" : SearchString;
                if (StemExpansion)
                {
                    job.SearchFlags |= SearchFlags.dtsSearchStemming;
                }
                if (Fuzziness > 0)
                {
                    job.SearchFlags |= SearchFlags.dtsSearchFuzzy;
                    job.Fuzziness = Fuzziness;
                }
                job.Execute();
                ContentSearchResults[] results = new ContentSearchResults[job.Results.Count];
                for (int i = 0; i < results.Length; i++)
                {
                    job.Results.GetNthDoc(i);
                    SearchResultsItem item = job.Results.CurrentItem;
                    results[i] = new ContentSearchResults
                    {
                        DocID = Convert.ToInt32(item.UserFields["DocId"]),
                        DocumentHits = item.HitCount,
                        Terms = item.HitsByWord.Select(w => new SearchTerms { Term = w }).ToList()
                    };
                }
                return results;
            }
        }
    }

    /// <summary>
    /// One document found by a content search.
    /// </summary>
    public class ContentSearchResults
    {
        /// <summary>The document's id.</summary>
        public int DocID { get; set; }

        /// <summary>How often the search words occur in it.</summary>
        public int DocumentHits { get; set; }

        /// <summary>The words found.</summary>
        public List<SearchTerms> Terms { get; set; }
    }

    /// <summary>
    /// A word found by a content search.
    /// </summary>
    public class SearchTerms
    {
        /// <summary>The word.</summary>
        public string Term { get; set; }
    }

    /// <summary>
    /// Revision flags of a document (ssArchive{N}.Options).
    /// </summary>
    [Flags]
    public enum RevisionOptions
    {
        /// <summary>The revision is locked.</summary>
        IsLocked = Ixretix.Objects.Enumerations.RevisionOptions.IsLocked
    }
}
