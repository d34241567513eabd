using Ixretix.CustomNode.Helpers;

namespace Ixretix.CustomNode
{
    /// <summary>
    /// Represents a Square 9 Workflow process that is executing a CaptureNode. This process class also contains the CaptureDocument class. This class gives access to properties, documents, and functions of the executing process.
    /// </summary>
    public class CaptureProcess : Process
    {
        /// <summary>
        /// Gets the CaptureDocument that the process is operating on.
        /// </summary>
        public CaptureDocument Document { get; set; }

        /// <summary>
        /// The document shares this helper, so page changes made through it belong to this process.
        /// </summary>
        internal CaptureProcess(ProcessHelper helper) : base(helper)
        {
            Document = new CaptureDocument(helper);
        }
    }
}
