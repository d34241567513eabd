namespace Ixretix.Capture.Objects.Models
{
    /// <summary>
    /// A user, group or notation and the rights it has.
    /// </summary>
    public class SecuredUser
    {
        /// <summary>
        /// An empty entry.
        /// </summary>
        public SecuredUser()
        {
        }

        /// <summary>
        /// The entry for name, of the given kind, with the given rights.
        /// </summary>
        public SecuredUser(string name, UserOrGroupTypes type, Permissions permissions)
        {
            Name = name;
            Type = type;
            Permissions = permissions;
        }

        /// <summary>
        /// User or group name; for a notation, the text that names the user or group.
        /// </summary>
        public string Name { get; set; }
        public UserOrGroupTypes Type { get; set; }
        public Permissions Permissions { get; set; }
    }

    /// <summary>
    /// Kind of a SecuredUser entry. The notation kinds (resolved per process) come last, from 4;
    /// Field is the node's name for a user notation.
    /// </summary>
    public enum UserOrGroupTypes
    {
        Empty = 0,
        User = 1,
        Group = 2,
        Field = 4,
        UserNotation = 4,
        GroupNotation = 5
    }

    /// <summary>
    /// Rights on a step or document.
    /// </summary>
    [System.Flags]
    public enum Permissions
    {
        NoAccess = 0,
        Read = 1
    }
}
