using Ixretix.Workflows.Objects.Graph;

namespace Ixretix.Workflows.Objects.Nodes
{
    /// <summary>
    /// Converts the process's pages: Type 0 to TIFF, 1 to PDF, and further kinds.
    /// </summary>
    public class Conversion : WorkflowNode
    {
        /// <summary>
        /// A node with no key.
        /// </summary>
        public Conversion()
        {
        }

        /// <summary>
        /// A node with the given key.
        /// </summary>
        public Conversion(string Key) : base(Key)
        {
        }

        public int Type { get; set; }
    }
}
