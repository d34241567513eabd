using System;

namespace Ixretix.Objects
{
    /// <summary>
    /// Indicates that a requested item could not be found
    /// </summary>
    public class NotFoundException : Exception
    {
        /// <summary>
        /// Constructs a default Not Found Exception
        /// </summary>
        public NotFoundException() : base()
        {

        }
        /// <summary>
        /// Constructs a Not Found Exception with a custom message
        /// </summary>
        /// <param name="message">Custom message to use</param>
        public NotFoundException(string message) : base(message)
        {

        }
    }
}
