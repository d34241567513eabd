using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Linq;
using Ixretix.Objects;

namespace Ixretix.CaptureConnector
{
    /// <summary>
    /// Process-wide portal cache with random GUID keys; found by scanning values on PortalID.
    /// </summary>
    public static class PortalCache
    {
        public static ConcurrentDictionary<string, EnginePortal> Portals = new ConcurrentDictionary<string, EnginePortal>();

        public static EnginePortal GetPortal(int PortalID)
        {
            // A linear scan; if a portal was added more than once, the first match wins.
            var kv = Portals.Where(x => x.Value.PortalID == PortalID).FirstOrDefault();

            // Returns null on a miss and the cached portal while it is still fresh.
            if (kv.Value == null || !kv.Value.Expired)
                return kv.Value;

            // A stale entry is evicted and reported as a miss so the caller fetches the portal
            // again.
            RemovePortal(kv.Key);
            
            return null;
        }

        public static void AddPortal(int PortalID, BatchConnection Portal)
        {
            try
            {
                // A unique GUID key per add means re-adding a portal creates another entry rather
                // than refreshing the old one.
                Portals.TryAdd(Guid.NewGuid().ToString(), new EnginePortal(PortalID, Portal));
            }
            catch
            {
            }
        }

        public static void RemovePortal(string key)
        {
            try
            {
                Portals.TryRemove(key, out EnginePortal Portal);
            }
            catch
            {
            }
        }

        public class EnginePortal
        {
            private DateTime LastUpdate { get; set; }

            public int PortalID { get; set; }

            public BatchConnection Portal { get; set; }

            public bool Expired
            {
                get
                {
                    // PortalTimeout is in minutes and read on each check. Missing or empty means
                    // always expired; a non-numeric value throws.
                    var timeout = ConfigurationManager.AppSettings["PortalTimeout"];

                    if (String.IsNullOrEmpty(timeout))
                        return true;

                    // Example: added at 08:00 UTC with PortalTimeout 30, the entry is stale after
                    // 08:30 UTC.
                    return (LastUpdate.AddMinutes(Convert.ToInt32(timeout)) < DateTime.UtcNow);
                }
            }

            public EnginePortal(int PortalID, BatchConnection Portal)
            {
                this.PortalID = PortalID;
                this.Portal = Portal;
                LastUpdate = DateTime.UtcNow;
            }

            /// <summary>
            /// Leaves LastUpdate at DateTime.MinValue, so any entry built this way is already
            /// expired.
            /// </summary>
            public EnginePortal()
            { }
        }
    }
}
