using Ixretix.Workflows.Objects.Graph;

namespace Ixretix.Workflows.Objects.Nodes
{
    /// <summary>
    /// Deletes pages: Type 0 blank pages, 1 barcode pages, 2 all pages.
    /// </summary>
    public class DeletePages : WorkflowNode
    {
        /// <summary>
        /// A node with no key.
        /// </summary>
        public DeletePages()
        {
        }

        /// <summary>
        /// A node with the given key.
        /// </summary>
        public DeletePages(string Key) : base(Key)
        {
        }

        public int Type { get; set; }
        /// <summary>
        /// Share of ink below which a page counts as blank.
        /// </summary>
        public string BlankThreshold { get; set; }
        public bool ColorDropout { get; set; }
        /// <summary>
        /// Barcode read directions.
        /// </summary>
        public int Direction { get; set; }
        /// <summary>
        /// Barcode scan interval.
        /// </summary>
        public int ScanInterval { get; set; }
        /// <summary>
        /// Barcode kinds read.
        /// </summary>
        public int Symbology { get; set; }
        /// <summary>
        /// Start of the barcode text that marks a page.
        /// </summary>
        public string Prefix { get; set; }
    }
}
