using Ixretix.Workflows.Objects.Graph;

namespace Ixretix.Workflows.Objects.Nodes
{
    /// <summary>
    /// Sends an e-mail about the document, optionally with the document attached.
    /// </summary>
    public class Email : WorkflowNode
    {
        /// <summary>
        /// A node with no key.
        /// </summary>
        public Email()
        {
        }

        /// <summary>
        /// A node with the given key.
        /// </summary>
        public Email(string Key) : base(Key)
        {
        }

        public string From { get; set; }
        public string To { get; set; }
        public string CC { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        /// <summary>
        /// Attach the document (or a link to it).
        /// </summary>
        public bool attachDocLink { get; set; }
        /// <summary>
        /// Burn the annotations into the attachment.
        /// </summary>
        public bool withAnnotations { get; set; }
        /// <summary>
        /// Attach the document in black and white.
        /// </summary>
        public bool convertToBW { get; set; }
    }
}
