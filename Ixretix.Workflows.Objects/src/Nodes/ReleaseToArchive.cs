using Ixretix.Workflows.Objects.Graph;

namespace Ixretix.Workflows.Objects.Nodes
{
    /// <summary>
    /// Releases the process's file and properties into an archive of a repository instance.
    /// </summary>
    public class ReleaseToArchive : WorkflowNode
    {
        /// <summary>
        /// A node with no key.
        /// </summary>
        public ReleaseToArchive()
        {
        }

        /// <summary>
        /// A node with the given key.
        /// </summary>
        public ReleaseToArchive(string Key) : base(Key)
        {
        }

        public int InstanceId { get; set; }
        public int DbId { get; set; }
        public int ArchiveId { get; set; }
        /// <summary>
        /// Create a sub-archive named by TargetProperty.
        /// </summary>
        public bool SpawnNewArchive { get; set; }
        /// <summary>
        /// Property whose value names the sub-archive.
        /// </summary>
        public int TargetProperty { get; set; }
        /// <summary>
        /// Delete the process's files after the release.
        /// </summary>
        public bool DeleteFiles { get; set; }
    }
}
