using System;

namespace Ixretix.Objects
{
    /// <summary>
    /// Indicates that a document action failed because the user doesn't have sufficient permissions
    /// </summary>
    public class DocumentPermissionsException : Exception
    {
        /// <summary>
        /// Constructs a default Document Permissions Exception
        /// </summary>
        public DocumentPermissionsException() : base()
        {

        }
        /// <summary>
        /// Constructs a Document Permissions Exception with a custom message
        /// </summary>
        /// <param name="message">Custom message to use</param>
        public DocumentPermissionsException(string message) : base(message)
        {

        }
    }
}
