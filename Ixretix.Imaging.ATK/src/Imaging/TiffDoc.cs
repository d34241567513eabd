namespace Ixretix.Imaging
{
    /// <summary>
    /// TIFF work for the workflow steps that test TIFF pages as PDF.
    /// </summary>
    public class TiffDoc
    {
        /// <summary>
        /// Writes every page of the TIFF Source into one PDF at Target; 0 on success.
        /// </summary>
        public int SaveAllAsPdf(string Source, string Target)
        {
            return new ATK.TiffDoc().TiffToPDF(Source, Target);
        }
    }
}
