using Ixretix.Workflows.Objects.Graph;

namespace Ixretix.Workflows.Objects.Nodes
{
    /// <summary>
    /// Classifies the document against the OCR templates.
    /// </summary>
    public class TemplateOCR : WorkflowNode
    {
        /// <summary>
        /// A node with no key.
        /// </summary>
        public TemplateOCR()
        {
        }

        /// <summary>
        /// A node with the given key.
        /// </summary>
        public TemplateOCR(string Key) : base(Key)
        {
        }
    }
}
