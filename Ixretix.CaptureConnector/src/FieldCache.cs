/*
 * Caches AdminField objects for the whole process under random GUID keys, so GetField finds an
 * entry by scanning for matching field, portal and database IDs rather than by key. AddField
 * stamps each entry with the current UTC time. GetField removes any match it finds expired and
 * returns null, which leaves the caller to fetch the field again and add it back. Expiry reads the
 * FieldTimeout app setting on every check.
 */
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Linq;
using Ixretix.Objects;

namespace Ixretix.CaptureConnector
{
    public static class FieldCache
    {
        /// <summary>
        /// Adding the same three IDs twice creates two entries, and GetField returns whichever one
        /// the enumeration reaches first.
        /// </summary>
        public static ConcurrentDictionary<string, EngineField> Fields = new ConcurrentDictionary<string, EngineField>();

        public static EngineField GetField(int FieldID, int PortalID, int DatabaseID)
        {
            var kv = Fields.Where(x => x.Value.DatabaseID == DatabaseID && x.Value.FieldID == FieldID && x.Value.PortalID == PortalID).FirstOrDefault();

            // When nothing matches, kv is the default pair with a null Value, so null is returned
            // here as well.
            if (kv.Value == null || !kv.Value.Expired)
                return kv.Value;

            RemoveField(kv.Key);
            
            return null;
        }

        public static void AddField(int FieldID, int PortalID, int DatabaseID, AdminField Field)
        {
            try
            {
                Fields.TryAdd(Guid.NewGuid().ToString(), new EngineField(FieldID, PortalID, DatabaseID, Field));
            }
            catch
            {
            }
        }

        public static void RemoveField(string key)
        {
            try
            {
                Fields.TryRemove(key, out EngineField Field);
            }
            catch
            {
            }
        }

        public class EngineField
        {
            private DateTime LastUpdate { get; set; }

            public int FieldID { get; set; }

            public int PortalID { get; set; }

            public int DatabaseID { get; set; }

            public AdminField Field { get; set; }

            public bool Expired
            {
                get
                {
                    var timeout = ConfigurationManager.AppSettings["FieldTimeout"];

                    // A missing or empty FieldTimeout makes every entry expired, so GetField never
                    // returns a cached field.
                    if (String.IsNullOrEmpty(timeout))
                        return true;

                    // With FieldTimeout "10" and LastUpdate at 12:00 UTC, the entry expires after
                    // 12:10. A non-numeric setting makes Convert.ToInt32 throw.
                    return (LastUpdate.AddMinutes(Convert.ToInt32(timeout)) < DateTime.UtcNow);
                }
            }

            public EngineField(int FieldID, int PortalID, int DatabaseID, AdminField Field)
            {
                this.FieldID = FieldID;
                this.PortalID = PortalID;
                this.DatabaseID = DatabaseID;
                this.Field = Field;
                LastUpdate = DateTime.UtcNow;
            }

            /// <summary>
            /// Leaves LastUpdate at DateTime.MinValue, so an entry built this way reads as expired
            /// whenever a timeout is set.
            /// </summary>
            public EngineField()
            { }
        }
    }
}
