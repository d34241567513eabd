using System;

namespace Ixretix.Objects
{
    /// <summary>
    /// Indicates that no licence is free because all licences are in use
    /// </summary>
    public class AllLicensesInUseException : Exception
    {
        /// <summary>
        /// Constructs a default All Licenses In Use Exception
        /// </summary>
        public AllLicensesInUseException() : base()
        {

        }
        /// <summary>
        /// Constructs an All Licenses In Use Exception with a custom message
        /// </summary>
        /// <param name="message">Custom message to use</param>
        public AllLicensesInUseException(string message) : base(message)
        {

        }
    }
}
