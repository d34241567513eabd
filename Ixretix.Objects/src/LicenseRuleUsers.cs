/*
 * Pairs a license rule ID with the users attached to it, each user being an ID and a username, all
 * as data contracts.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Ixretix.Objects.Enumerations;

namespace Ixretix.Objects
{
    [DataContract()]
    [Serializable()]
    public class LicenseRuleUsers
    {
        [DataMember()]
        public Int32 RuleID { get; set; }
        /// <summary>
        /// Holds LicenseRuleUser objects rather than plain strings, and is null until assigned.
        /// </summary>
        [DataMember()]
        public List<LicenseRuleUser> Usernames { get; set; }
    }

    [DataContract()]
    [Serializable()]
    public class LicenseRuleUser
    {
        [DataMember()]
        public Int32 IID { get; set; }
        [DataMember()]
        public string Username { get; set; }
    }
}
