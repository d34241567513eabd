using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace Ixretix.Workflows.Objects
{
    /// <summary>
    /// A workflow engine service registered in MongoDB (collection "serviceengines").
    /// </summary>
    [BsonIgnoreExtraElements]
    public class ServiceEngine
    {
        /// <summary>
        /// The MongoDB _id as a string; set on insert.
        /// </summary>
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string ID { get; set; }
        /// <summary>
        /// Install path of the service, lower case.
        /// </summary>
        public string Path { get; set; }
        /// <summary>
        /// Machine identity the service runs under.
        /// </summary>
        public string UID { get; set; }
        public string ServiceName { get; set; }
        public string Version { get; set; }
        /// <summary>
        /// 1 workflow engine; other numbers other engine kinds.
        /// </summary>
        public int Type { get; set; }
    }
}
