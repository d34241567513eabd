namespace Ixretix.Imaging.eDoc
{
    /// <summary>
    /// Spreadsheets (.xls, .xlsx, .ods, .csv …) to PDF.
    /// </summary>
    public class ExcelDoc : OfficeDoc
    {
        /// <summary>
        /// Writes every sheet of Source as the PDF Target. False, with ErrorInfo set, on failure.
        /// </summary>
        public bool SaveAllAsPdf(string Source, string Target)
        {
            return Save(Source, Target, null);
        }
    }
}
