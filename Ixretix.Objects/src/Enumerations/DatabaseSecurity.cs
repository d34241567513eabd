using System;

namespace Ixretix.Objects.Enumerations
{
    /// <summary>
    /// Security bits of a user group on the batch connections of a database.
    /// </summary>
    [Flags]
    public enum DatabaseSecurity
    {
        /// <summary>
        /// The group may use every connection.
        /// </summary>
        AllConnectionsSecurity = 1
    }
}
