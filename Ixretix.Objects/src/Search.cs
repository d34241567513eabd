using System.Collections.Generic;

namespace Ixretix.Objects
{
    /// <summary>
    /// A saved search: its prompts (Detail), the archives it runs on and its content-search settings.
    /// </summary>
    public class Search
    {
        public Search()
        {
            this.Archives = new List<SearchArchive>();
        }

        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// SearchProperty bits (exact phrase, stemming, ...).
        /// </summary>
        public int Props { get; set; }
        public int Fuzzy { get; set; }
        /// <summary>
        /// The grouping text of the prompts, e.g. "(1 and 2) or 3".
        /// </summary>
        public string Grouping { get; set; }
        public int Parent { get; set; }
        public List<SearchDetail> Detail { get; set; }
        public List<SearchArchive> Archives { get; set; }
        /// <summary>
        /// The security hash the API hands out with the search.
        /// </summary>
        public string Hash { get; set; }
        /// <summary>
        /// The API's search settings bits (16 = content search).
        /// </summary>
        public int Settings { get; set; }
    }

    /// <summary>
    /// An archive a search runs on.
    /// </summary>
    public class SearchArchive
    {
        public int ID { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// One prompt of a search: the field it searches, its operator and value.
    /// </summary>
    public class SearchDetail
    {
        public int ID { get; set; }
        /// <summary>
        /// The field id the prompt searches.
        /// </summary>
        public int FID { get; set; }
        public int ListID { get; set; }
        public int ListF1 { get; set; }
        public int ListF2 { get; set; }
        public string Prompt { get; set; }
        /// <summary>
        /// A SearchOperator value.
        /// </summary>
        public int Operator { get; set; }
        public string VAL { get; set; }
        public int Prop { get; set; }
        public int FieldType { get; set; }
        public string Mask { get; set; }
        public int Parent { get; set; }
    }
}
