/*
 * Distinct exception type with no added state, so callers can catch it separately from other
 * Exception subclasses.
 */
using System;

namespace Ixretix.Objects
{
    public class UpdateSessionExistsException : Exception
    {
        public UpdateSessionExistsException()
        { }
        public UpdateSessionExistsException(string message)
            : base(message)
        { }
        public UpdateSessionExistsException(string message, Exception inner)
            : base(message, inner)
        { }
    }
}
