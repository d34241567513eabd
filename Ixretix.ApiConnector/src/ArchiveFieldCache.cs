/*
 * Keeps a shared in-process cache of field lists for each archive, portal and database triple,
 * storing every entry under a fresh GUID string key. Lookups and removals scan all entries for a
 * matching triple and act on the first match only. GetArchiveFields returns null when nothing
 * matches or when the match has outlived the FieldTimeout setting, and in the expired case it also
 * drops that entry. AddArchive always inserts and never replaces an existing entry.
 */
using Ixretix.Objects;
using Ixretix.ApiConnector;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Security.Cryptography;

namespace Ixretix.ApiConnector
{
    public static class ArchiveFieldCache
    {
        /// <summary>
        /// Keys are random GUID strings, so a key says nothing about the archive, and adding the
        /// same triple twice yields two entries.
        /// </summary>
        public static ConcurrentDictionary<string, EngineArchiveFields> ArchivesFields = new ConcurrentDictionary<string, EngineArchiveFields>();


        public class EngineArchiveFields
        {
            private DateTime LastUpdate { get; set; }

            public int ArchiveID { get; set; }
            public int PortalID { get; set; }
            public int DatabaseID { get; set; }
            public List<Field> Fields { get; set; }
            public bool Expired
            {
                get
                {
                    // FieldTimeout is read as minutes, and a missing or empty setting makes every
                    // entry count as expired. For example, with "30" and a LastUpdate of 10:00
                    // UTC, the entry is expired after 10:30 UTC. A non-numeric value makes
                    // Convert.ToInt32 throw.
                    string fieldtimeout = ConfigurationManager.AppSettings["FieldTimeout"];
                    if (String.IsNullOrEmpty(fieldtimeout)) return true;
                    else return (LastUpdate.AddMinutes(Convert.ToInt32(fieldtimeout)) < DateTime.UtcNow);
                }
            }

            public EngineArchiveFields(int ArchiveID, int PortalID, int DatabaseID, List<Field> Fields)
            {

                this.ArchiveID = ArchiveID;
                this.PortalID = PortalID;
                this.DatabaseID = DatabaseID;
                this.Fields = Fields;
                this.LastUpdate = DateTime.UtcNow;
            }

            /// <summary>
            /// LastUpdate stays at DateTime.MinValue here.
            /// </summary>
            public EngineArchiveFields() { }

        }

        public static EngineArchiveFields GetArchiveFields(int ArchiveID, int PortalID, int DatabaseID)
        {

            var EngineArchiveFields = ArchivesFields.Where(x => x.Value.DatabaseID == DatabaseID && x.Value.ArchiveID == ArchiveID && x.Value.PortalID == PortalID).FirstOrDefault();
            // With no match, FirstOrDefault yields a default pair whose Value is null, so null is
            // returned.
            if (EngineArchiveFields.Value == null || !EngineArchiveFields.Value.Expired)
                return EngineArchiveFields.Value;

            RemoveField(EngineArchiveFields.Key);
            return null;

        }

        public static void AddArchive(int ArchiveID, int PortalID, int DatabaseID, List<Field> Fields)
        {
            try
            {
                ArchivesFields.TryAdd(Guid.NewGuid().ToString(), new EngineArchiveFields(ArchiveID, PortalID, DatabaseID, Fields));
            }
            catch
            {
            }
        }

        public static void RemoveField(string key)
        {
            try
            {
                EngineArchiveFields temp = new EngineArchiveFields();
                ArchivesFields.TryRemove(key, out temp);
            }
            catch
            {
            }
        }

        public static void RemoveField(int ArchiveID, int PortalID, int DatabaseID)
        {

            // Only the first matching entry is removed, and any further entries for the same
            // triple stay.
            var engineArchiveFields = ArchivesFields.Where(x => x.Value.DatabaseID == DatabaseID && x.Value.ArchiveID == ArchiveID && x.Value.PortalID == PortalID).FirstOrDefault();
            if (engineArchiveFields.Value != null)
                RemoveField(engineArchiveFields.Key);

        }
    }
}
