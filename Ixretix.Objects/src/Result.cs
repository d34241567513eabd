using System.Collections.Generic;

namespace Ixretix.Objects
{
    /// <summary>
    /// A page of documents found by a list or search, with the total count and the fields shown.
    /// </summary>
    public class Result
    {
        public List<Doc> Docs { get; set; }
        /// <summary>
        /// The number of documents found in all pages.
        /// </summary>
        public int Count { get; set; }
        public FolderOptions FolderOptions { get; set; }
        public List<Field> Fields { get; set; }
        /// <summary>
        /// The content-search terms found per document.
        /// </summary>
        public List<SearchTerms> Terms { get; set; }
    }

    /// <summary>
    /// The content-search terms found in one document.
    /// </summary>
    public class SearchTerms
    {
        public List<Term> Terms { get; set; }
    }

    /// <summary>
    /// One content-search term.
    /// </summary>
    public class Term
    {
        public string Value { get; set; }
    }
}
