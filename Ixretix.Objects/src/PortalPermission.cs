using MongoDB.Bson.Serialization.Attributes;

namespace Ixretix.Objects
{
    /// <summary>
    /// A security record of a portal (kept in the SecuredFlows collection).
    /// </summary>
    [BsonIgnoreExtraElements]
    public class PortalPermission
    {
        public int PortalID { get; set; }
    }
}
