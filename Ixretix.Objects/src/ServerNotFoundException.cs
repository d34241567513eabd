using System;

namespace Ixretix.Objects
{
    /// <summary>
    /// Indicates that the server of a call could not be found
    /// </summary>
    public class ServerNotFoundException : Exception
    {
        /// <summary>
        /// Constructs a default Server Not Found Exception
        /// </summary>
        public ServerNotFoundException() : base()
        {

        }
        /// <summary>
        /// Constructs a Server Not Found Exception with a custom message
        /// </summary>
        /// <param name="message">Custom message to use</param>
        public ServerNotFoundException(string message) : base(message)
        {

        }
    }
}
