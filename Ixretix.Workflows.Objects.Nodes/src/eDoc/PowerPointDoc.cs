namespace Ixretix.Imaging.eDoc
{
    /// <summary>
    /// Presentations (.ppt, .pptx) to PDF, one page per slide.
    /// </summary>
    public class PowerPointDoc : OfficeDoc
    {
        /// <summary>
        /// Format of the presentation: binary (.ppt) or Open XML (.pptx). Each has two names.
        /// </summary>
        public enum SlideType
        {
            normal,
            normalXML,
            PowerPoint = normal,
            PowerPointOpenXml = normalXML
        }

        /// <summary>
        /// Writes every slide of Source, read as the given format, as the PDF Target. False,
        /// with ErrorInfo set, on failure.
        /// </summary>
        public bool SaveAllAsPdf(string Source, string Target, SlideType Type)
        {
            return Save(Source, Target, Type == SlideType.PowerPoint ? "MS PowerPoint 97" : "Impress MS PowerPoint 2007 XML");
        }
    }
}
