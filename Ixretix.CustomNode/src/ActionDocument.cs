using Ixretix.CustomNode.Helpers;

namespace Ixretix.CustomNode
{
    /// <summary>
    /// Represents a Square 9 Workflow document that is being processed by an ActionNode. This class gives access to document-specific properties and functions.
    /// </summary>
    public class ActionDocument
    {
        /// <summary>
        /// Every property reads through this helper on each access, so values are never cached and
        /// reflect the helper's current state.
        /// </summary>
        private ProcessHelper Helper { get; set; }

        /// <summary>
        /// Only the process wrappers in this library construct documents; the helper is shared with
        /// the owning process.
        /// </summary>
        internal ActionDocument(ProcessHelper helper)
        {
            Helper = helper;
        }

        /// <summary>
        /// Gets the identifier used to query for the document when it entered the workflow.
        /// </summary>
        public int DocumentId => Helper.GetDocumentId();

        /// <summary>
        /// Gets the identifier used to query for the document when it left the workflow.
        /// </summary>
        public int ArchiveId => Helper.GetDocumentArchiveId();

        /// <summary>
        /// Gets the identifier of the database that owns the document.
        /// </summary>
        public int DatabaseId => Helper.GetDocumentDatabaseId();
    }
}
