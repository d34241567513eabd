using System;

namespace Ixretix.Imaging.eDoc
{
    /// <summary>
    /// What the document converters share: the conversion through LibreOffice and the reason
    /// for the last failure.
    /// </summary>
    public abstract class OfficeDoc
    {
        /// <summary>
        /// Why the last conversion failed.
        /// </summary>
        public string ErrorInfo { get; set; }

        /// <summary>
        /// Converts Source to the PDF Target with the given import filter (null: by content).
        /// False, with ErrorInfo set, on failure.
        /// </summary>
        protected bool Save(string Source, string Target, string InFilter)
        {
            try
            {
                Office.Convert(Source, Target, "pdf", InFilter);
                return true;
            }
            catch (Exception ex)
            {
                ErrorInfo = ex.Message;
                return false;
            }
        }
    }
}
