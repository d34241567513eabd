using Ixretix.Workflows.Objects.Graph;

namespace Ixretix.Workflows.Objects.Nodes
{
    /// <summary>
    /// Cleans up the page images.
    /// </summary>
    public class ImageCleanUp : WorkflowNode
    {
        /// <summary>
        /// A node with no key.
        /// </summary>
        public ImageCleanUp()
        {
        }

        /// <summary>
        /// A node with the given key.
        /// </summary>
        public ImageCleanUp(string Key) : base(Key)
        {
        }

        public bool ColorDrop { get; set; }
        public bool RemoveNoise { get; set; }
        public bool CropBlack { get; set; }
        public bool CropWhite { get; set; }
        public bool Deskew { get; set; }
        public bool Despeckle { get; set; }
        /// <summary>
        /// 1, 2 or 3 turns the pages by 90, 180 or 270 degrees.
        /// </summary>
        public int Rotate { get; set; }
    }
}
