using Ixretix.Workflows.Objects.Graph;

namespace Ixretix.Workflows.Objects.Nodes
{
    /// <summary>
    /// Reads the OCR templates' zones from each page.
    /// </summary>
    public class DataExtraction : WorkflowNode
    {
        /// <summary>
        /// A node with no key.
        /// </summary>
        public DataExtraction()
        {
        }

        /// <summary>
        /// A node with the given key.
        /// </summary>
        public DataExtraction(string Key) : base(Key)
        {
        }
    }
}
