using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace Ixretix.Workflows.Objects.APIModels
{
    /// <summary>
    /// The list form of a registered service engine.
    /// </summary>
    [BsonIgnoreExtraElements]
    public class ServiceEngine
    {
        /// <summary>
        /// The MongoDB _id as a string.
        /// </summary>
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string ID { get; set; }
        public string ServiceName { get; set; }
        public int Type { get; set; }
    }
}
