using System;

namespace Ixretix.Objects
{
    /// <summary>
    /// Indicates that an action failed because the user doesn't have sufficient administrative permissions
    /// </summary>
    public class SSAdminPermissionsException : Exception
    {
        /// <summary>
        /// Constructs a default SS Admin Permissions Exception
        /// </summary>
        public SSAdminPermissionsException() : base()
        {

        }
        /// <summary>
        /// Constructs an SS Admin Permissions Exception with a custom message
        /// </summary>
        /// <param name="message">Custom message to use</param>
        public SSAdminPermissionsException(string message) : base(message)
        {

        }
    }
}
