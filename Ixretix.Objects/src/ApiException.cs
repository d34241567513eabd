using System;

namespace Ixretix.Objects
{
    /// <summary>
    /// Indicates that a call to the document API failed
    /// </summary>
    public class ApiException : Exception
    {
        /// <summary>
        /// Constructs a default Api Exception
        /// </summary>
        public ApiException() : base()
        {

        }
        /// <summary>
        /// Constructs an Api Exception with a custom message
        /// </summary>
        /// <param name="message">Custom message to use</param>
        public ApiException(string message) : base(message)
        {

        }
    }
}
