/*
 * Exception type that adds no fields or logic; each constructor only forwards its arguments to
 * Exception.
 */
using System;

namespace Ixretix.Objects
{
    public class UpdateSessionInvalidActionException : Exception
    {
        public UpdateSessionInvalidActionException() 
        { }
        public UpdateSessionInvalidActionException(string message)
            : base(message)
        { }
        /// <summary>
        /// The wrapped exception stays reachable through InnerException.
        /// </summary>
        public UpdateSessionInvalidActionException(string message, Exception inner) 
            : base(message, inner)
        { }
    }
}
