using System.Collections.Generic;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace Ixretix.Workflows.Objects.APIModels
{
    /// <summary>
    /// The list form of a stored workflow: the same "workflows" document without its nodes.
    /// </summary>
    [BsonIgnoreExtraElements]
    public class Workflow
    {
        /// <summary>
        /// The MongoDB _id as a string.
        /// </summary>
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string ID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int Type { get; set; }
        public int DBID { get; set; }
        public int GSPortalID { get; set; }
        public bool Published { get; set; }
        public List<string> Engines { get; set; }
    }
}
