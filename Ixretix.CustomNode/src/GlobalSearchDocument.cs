namespace Ixretix.CustomNode
{
    /// <summary>
    /// Represents an action document that needs to be imported into GlobalSearch.
    /// </summary>
    public class GlobalSearchDocument
    {
        /// <summary>
        /// Container for a staged document that is being imported into a GlobalSearch database. 
        /// </summary>
        /// <param name="archiveId">The StateId that the staged document has.</param>
        /// <param name="documentId">The DocumentId that the staged document has.</param>
        public GlobalSearchDocument(int archiveId, int documentId)
        {
            // The archive id comes first; swapping it with the document id stages the wrong record
            // without any error.
            ArchiveId = archiveId;
            DocumentId = documentId;
        }

        /// <summary>
        /// StateId that the staged document has.
        /// </summary>
        public int ArchiveId { get; set; }

        /// <summary>
        /// DocumentId that the staged document has.
        /// </summary>
        public int DocumentId { get; set; }
    }
}
