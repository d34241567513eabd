using System.Collections.Generic;
using Ixretix.Objects.Enumerations;

namespace Ixretix.Objects
{
    /// <summary>
    /// A connection of the batch (capture) side: its server URL, login and users.
    /// </summary>
    public class BatchConnection
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Type { get; set; }
        public string User { get; set; }
        public string Pass { get; set; }
        public string URL { get; set; }
        public List<BatchUser> BatchUsers { get; set; }
    }

    /// <summary>
    /// A user or group of a batch connection and its security level.
    /// </summary>
    public class BatchUser
    {
        public string User { get; set; }
        public int Type { get; set; }
        public int SecurityLevel { get; set; }
    }

    /// <summary>
    /// The batch security of a database per user group.
    /// </summary>
    public class BatchSecurity
    {
        public List<BatchSecurityGroup> Groups { get; set; }
    }

    /// <summary>
    /// The security level of one user group on one connection.
    /// </summary>
    public class BatchSecurityGroup
    {
        public string UserGroup { get; set; }
        public string Connection { get; set; }
        public DatabaseSecurity SecurityLevel { get; set; }
    }
}
