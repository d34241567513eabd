namespace Ixretix.Imaging.eDoc
{
    /// <summary>
    /// Word processor documents (.doc, .docx, .rtf, .odt …) to PDF.
    /// </summary>
    public class WordDoc : OfficeDoc
    {
        /// <summary>
        /// Writes every page of Source as the PDF Target. False, with ErrorInfo set, on failure.
        /// </summary>
        public bool SaveAllAsPdf(string Source, string Target)
        {
            return Save(Source, Target, null);
        }
    }
}
