using Ixretix.Workflows.Objects.Graph;

namespace Ixretix.Workflows.Objects.Nodes
{
    /// <summary>
    /// Runs an external program on the process's file.
    /// </summary>
    public class CallAssembly : WorkflowNode
    {
        /// <summary>
        /// A node with no key.
        /// </summary>
        public CallAssembly()
        {
        }

        /// <summary>
        /// A node with the given key.
        /// </summary>
        public CallAssembly(string Key) : base(Key)
        {
        }

        /// <summary>
        /// Path of the program on the engine's machine.
        /// </summary>
        public string ServerPath { get; set; }
        /// <summary>
        /// Merge the pages into one file before the call.
        /// </summary>
        public bool MergeDocuments { get; set; }
    }
}
