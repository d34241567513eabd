using System.Collections.Generic;

namespace Ixretix.Imaging.eDoc
{
    /// <summary>
    /// File extensions (upper case, with the dot) the converters take, by kind.
    /// </summary>
    public class SupportedImageTypes
    {
        public List<string> SupportedWordFormats = new List<string> { ".DOC", ".DOCX", ".DOCM", ".DOT", ".DOTX", ".RTF", ".ODT" };
        public List<string> SupportedExcelFormats = new List<string> { ".XLS", ".XLSX", ".XLSM", ".XLT", ".XLTX", ".ODS", ".CSV" };
        /// <summary>
        /// Binary presentations.
        /// </summary>
        public List<string> SupportedPowerPointFormats = new List<string> { ".PPT" };
        /// <summary>
        /// Open XML presentations.
        /// </summary>
        public List<string> SupportedPowerPointFormatsEx = new List<string> { ".PPTX" };
        /// <summary>
        /// Outlook messages.
        /// </summary>
        public List<string> SupportedEmailFormats = new List<string> { ".MSG" };
        /// <summary>
        /// Internet messages.
        /// </summary>
        public List<string> SupportedEmailFormatsEml = new List<string> { ".EML" };
    }
}
