using System;

namespace Ixretix.Objects
{
    /// <summary>
    /// Indicates that a CustID validation failed because the CustID is already in use in the specified column and table.
    /// </summary>
    public class DuplicateCustIdException : Exception
    {
        /// <summary>
        /// Constructs a default Duplicate Cust ID Exception
        /// </summary>
        public DuplicateCustIdException() : base()
        {

        }
        /// <summary>
        /// Constructs a Duplicate Cust ID Exception with a custom message
        /// </summary>
        /// <param name="message">Custom message to use</param>
        public DuplicateCustIdException(string message) : base(message)
        {

        }
    }
}
