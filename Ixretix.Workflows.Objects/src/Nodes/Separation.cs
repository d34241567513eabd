using Ixretix.Workflows.Objects.Graph;

namespace Ixretix.Workflows.Objects.Nodes
{
    /// <summary>
    /// Splits the process into documents: Type 0 every PageCount pages, 1 at barcodes, 2 at blank pages.
    /// </summary>
    public class Separation : WorkflowNode
    {
        /// <summary>
        /// A node with no key.
        /// </summary>
        public Separation()
        {
        }

        /// <summary>
        /// A node with the given key.
        /// </summary>
        public Separation(string Key) : base(Key)
        {
        }

        public int Type { get; set; }
        /// <summary>
        /// Pages per document.
        /// </summary>
        public int PageCount { get; set; }
        /// <summary>
        /// Share of ink below which a page counts as blank.
        /// </summary>
        public string BlankThreshold { get; set; }
        public bool ColorDropout { get; set; }
        /// <summary>
        /// Pages come in front/back pairs.
        /// </summary>
        public bool Duplex { get; set; }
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
        /// Start of the barcode text that marks a separator.
        /// </summary>
        public string Prefix { get; set; }
    }
}
