using Ixretix.Workflows.Objects.Graph;

namespace Ixretix.Workflows.Objects.Nodes
{
    /// <summary>
    /// Writes the document's field values (and optionally the process properties) to a CSV file or a SQL table.
    /// </summary>
    public class ExportData : WorkflowNode
    {
        /// <summary>
        /// A node with no key.
        /// </summary>
        public ExportData()
        {
        }

        /// <summary>
        /// A node with the given key.
        /// </summary>
        public ExportData(string Key) : base(Key)
        {
        }

        public DestinationTypes DestinationType { get; set; }
        /// <summary>
        /// CSV file, or connection string for a SQL destination.
        /// </summary>
        public string ExportPath { get; set; }
        public bool AppendExisting { get; set; }
        public bool IncludeHeaders { get; set; }
        public bool IncludeProperties { get; set; }
    }
}
