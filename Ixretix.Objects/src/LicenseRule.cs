/*
 * Describes one license rule as a data contract carrying seven settable values.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Ixretix.Objects.Enumerations;

namespace Ixretix.Objects
{
    /// <summary>
    /// DataMember on every property puts all seven in data contract output, JSON included;
    /// Serializable also opens the class to runtime serialization.
    /// </summary>
    [DataContract()]
    [Serializable()]
    public class LicenseRule
    {
        [DataMember()]
        public Int32 IID { get; set; }
        [DataMember()]
        public LicenseRuleType Type { get; set; }
        [DataMember()]
        public string Name { get; set; }
        [DataMember()]
        public Int32 MaxTime { get; set; }
        [DataMember()]
        public Int32 MaxTimeType { get; set; }
        [DataMember()]
        public Int32 MaxTimeLastAccessed { get; set; }
        [DataMember()]
        public Int32 MaxTimeLastAccessedType { get; set; }

    }
}
