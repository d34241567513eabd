using Ixretix.Logging;

namespace Ixretix.Objects
{
    /// <summary>
    /// The registration of a product on a server.
    /// </summary>
    public class Registration
    {
        public int UID { get; set; }
        public string RegNumber { get; set; }
        public string Serial { get; set; }
        public RegType RegType { get; set; }
        /// <summary>
        /// The product prefix, e.g. GCE.
        /// </summary>
        public string Product { get; set; }
    }
}
