using System;
using System.Collections.Generic;
using Ixretix.Workflows.Objects.Properties;
using MongoDB.Bson.Serialization.Attributes;

namespace Ixretix.Workflows.Objects
{
    /// <summary>
    /// A validated document kept for later template learning (collection "ValidationResults"):
    /// its pages, the templates it was classified with and its field results.
    /// </summary>
    [BsonIgnoreExtraElements]
    public class ValidResult
    {
        /// <summary>
        /// An empty result.
        /// </summary>
        public ValidResult()
        {
        }

        /// <summary>
        /// A result created now with the given ID, templates, pages and field results.
        /// </summary>
        public ValidResult(string id, List<string> classifiedTemplates, List<Page> filePages, List<Property> fieldResults)
        {
            ID = id;
            ClassifiedTemplates = classifiedTemplates;
            FilePages = filePages;
            FieldResults = fieldResults;
            DateCreated = DateTime.Now;
        }

        [BsonId]
        public string ID { get; set; }
        public List<string> ClassifiedTemplates { get; set; }
        public List<Page> FilePages { get; set; }
        public List<Property> FieldResults { get; set; }
        public DateTime DateCreated { get; set; }
    }

    /// <summary>
    /// A field to look for in stored validation results.
    /// </summary>
    public class FieldAnalysis
    {
        public int PortalID { get; set; }
        public int DBID { get; set; }
        public int FieldID { get; set; }
        /// <summary>
        /// Set for a table field, which must also match on the table property type.
        /// </summary>
        public bool TableField { get; set; }
    }

    /// <summary>
    /// Whether a stored result is classified with a template now and was before.
    /// </summary>
    public class ClassifyResult
    {
        public string ResultID { get; set; }
        public bool CurrentlyClassified { get; set; }
        public bool PreviouslyClassified { get; set; }
    }

    /// <summary>
    /// A process's ID with the users its notations give access.
    /// </summary>
    public class NotationProcess
    {
        public int ProcessId { get; set; }
        public List<Capture.Objects.Models.SecuredUser> SecuredUsers { get; set; }
    }
}
