namespace Ixretix.Objects.Docusign
{
    /// <summary>
    /// A DocuSign envelope sent for a document, tracked by its token.
    /// </summary>
    public class Envelope
    {
        public string Token { get; set; }
        public string EnvelopeID { get; set; }
        public int DatabaseID { get; set; }
        public int ArchiveID { get; set; }
        public int DocumentID { get; set; }
    }
}
