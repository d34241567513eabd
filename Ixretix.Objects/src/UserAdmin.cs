using System.Collections.Generic;

namespace Ixretix.Objects
{
    /// <summary>
    /// A user or group as the user administration lists it.
    /// </summary>
    public class SecuredGroup
    {
    }

    /// <summary>
    /// Secured users and groups.
    /// </summary>
    public class SecuredGroupsList : List<SecuredGroup>
    {
    }

    /// <summary>
    /// A node of the security tree (databases, archives, searches).
    /// </summary>
    public class SecurityNode
    {
    }

    /// <summary>
    /// Permissions to set for users on targets (archives, databases or searches).
    /// </summary>
    public class PostSecurity
    {
        public List<SecurityUser> users { get; set; }
        public List<SecurityTarget> targets { get; set; }
        /// <summary>
        /// The permission values by name (level, view, type, remove, license, ...).
        /// </summary>
        public Dictionary<string, object> permissions { get; set; }
    }

    /// <summary>
    /// A user or group (type) that permissions are set for.
    /// </summary>
    public class SecurityUser
    {
        public string name { get; set; }
        public int type { get; set; }
    }

    /// <summary>
    /// The item permissions are set on, with its database.
    /// </summary>
    public class SecurityTarget
    {
        public int id { get; set; }
        public int database { get; set; }
    }

    /// <summary>
    /// A user name and password.
    /// </summary>
    public class UserPass
    {
        public string name { get; set; }
        public string password { get; set; }
    }
}
