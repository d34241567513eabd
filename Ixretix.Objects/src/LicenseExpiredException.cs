using System;

namespace Ixretix.Objects
{
    /// <summary>
    /// Indicates that the licence token of a call has expired or was refused
    /// </summary>
    public class LicenseExpiredException : Exception
    {
        /// <summary>
        /// Constructs a default License Expired Exception
        /// </summary>
        public LicenseExpiredException() : base()
        {

        }
        /// <summary>
        /// Constructs a License Expired Exception with a custom message
        /// </summary>
        /// <param name="message">Custom message to use</param>
        public LicenseExpiredException(string message) : base(message)
        {

        }
    }
}
