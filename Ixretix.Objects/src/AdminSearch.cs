using System.Collections.Generic;

namespace Ixretix.Objects
{
    /// <summary>
    /// A saved search as the admin API creates and returns it.
    /// </summary>
    public class AdminSearch
    {
        public int ID { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// The ids of the archives the search runs on.
        /// </summary>
        public List<int> Archives { get; set; }
        public ContentSearch ContentSearch { get; set; }
        public bool DisplayViewTabs { get; set; }
        public bool GrantAll { get; set; }
        public bool ImageXChange { get; set; }
        public bool MultiValue { get; set; }
        public List<AdminParameter> Parameters { get; set; }
        public int Parent { get; set; }
        public string AdvancedGrouping { get; set; }
    }

    /// <summary>
    /// The content-search settings of a search.
    /// </summary>
    public class ContentSearch
    {
        public bool Enabled { get; set; }
        public bool Fuzziness { get; set; }
        public int FuzzinessValue { get; set; }
        public bool Phonics { get; set; }
        public bool Stemming { get; set; }
    }

    /// <summary>
    /// One prompt of an admin search: the field id, its condition (e.g. Equals) and the prompt text.
    /// </summary>
    public class AdminParameter
    {
        public int Field { get; set; }
        public string Condition { get; set; }
        public string Prompt { get; set; }
    }

    /// <summary>
    /// The SMTP server of a database.
    /// </summary>
    public class EmailServer
    {
        public string Server { get; set; }
        public int Port { get; set; }
        public EmailAuth Auth { get; set; }
    }

    /// <summary>
    /// The SMTP login.
    /// </summary>
    public class EmailAuth
    {
        public string User { get; set; }
        public string Password { get; set; }
    }

    /// <summary>
    /// An annotation stamp.
    /// </summary>
    public class Stamp
    {
        public string Text { get; set; }
    }

    /// <summary>
    /// A DataXChange source as the admin API creates and returns it.
    /// </summary>
    public class AdminDataXChange
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string ConnectionString { get; set; }
        public List<AdminDXMapping> Mapping { get; set; }
    }

    /// <summary>
    /// Maps an archive field id to a column of the source.
    /// </summary>
    public class AdminDXMapping
    {
        public int ArchiveField { get; set; }
        public string MappedField { get; set; }
    }
}
