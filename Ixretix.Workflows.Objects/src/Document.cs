namespace Ixretix.Workflows.Objects
{
    /// <summary>
    /// A repository document by database, archive and document ID.
    /// </summary>
    public class Document
    {
        /// <summary>
        /// No document (all IDs 0).
        /// </summary>
        public Document()
        {
        }

        /// <summary>
        /// The document with the given IDs.
        /// </summary>
        public Document(int databaseId, int archiveId, int documentId)
        {
            SSDBID = databaseId;
            SSArchiveID = archiveId;
            SSDocumentID = documentId;
        }

        public int SSDBID { get; set; }
        public int SSArchiveID { get; set; }
        public int SSDocumentID { get; set; }
    }
}
