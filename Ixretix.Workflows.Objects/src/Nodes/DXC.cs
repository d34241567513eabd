using System.Collections.Generic;
using Ixretix.Workflows.Objects.Graph;

namespace Ixretix.Workflows.Objects.Nodes
{
    /// <summary>
    /// Looks up property values in a SQL table (DataXChange) by the properties FieldMaps maps.
    /// </summary>
    public class DXC : WorkflowNode
    {
        /// <summary>
        /// A node with no key.
        /// </summary>
        public DXC()
        {
        }

        /// <summary>
        /// A node with the given key.
        /// </summary>
        public DXC(string Key) : base(Key)
        {
        }

        public List<DXCField> FieldMaps { get; set; }
        /// <summary>
        /// Properties above this confidence are used as keys.
        /// </summary>
        public int Confidence { get; set; }
        public string ConnectionString { get; set; }
        public string TableName { get; set; }
    }
}
