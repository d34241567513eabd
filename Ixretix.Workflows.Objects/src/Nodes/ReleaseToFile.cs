using Ixretix.Workflows.Objects.Graph;

namespace Ixretix.Workflows.Objects.Nodes
{
    /// <summary>
    /// Copies the process's file to a folder.
    /// </summary>
    public class ReleaseToFile : WorkflowNode
    {
        /// <summary>
        /// A node with no key.
        /// </summary>
        public ReleaseToFile()
        {
        }

        /// <summary>
        /// A node with the given key.
        /// </summary>
        public ReleaseToFile(string Key) : base(Key)
        {
        }

        public string ExportPath { get; set; }
        /// <summary>
        /// Name of the file written; may hold replacements.
        /// </summary>
        public string fileName { get; set; }
        public bool Overwrite { get; set; }
        /// <summary>
        /// Delete the process's files after the release.
        /// </summary>
        public bool DeleteFiles { get; set; }
    }
}
