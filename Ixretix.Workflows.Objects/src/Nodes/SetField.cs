using System.Collections.Generic;
using Ixretix.Workflows.Objects.Graph;

namespace Ixretix.Workflows.Objects.Nodes
{
    /// <summary>
    /// Sets or replaces document field values. The designer of older workflows gives one field (ID, NewValue); newer ones give a list of Operations.
    /// </summary>
    public class SetField : WorkflowNode
    {
        /// <summary>
        /// A node with no key.
        /// </summary>
        public SetField()
        {
        }

        /// <summary>
        /// A node with the given key.
        /// </summary>
        public SetField(string Key) : base(Key)
        {
        }

        /// <summary>
        /// Field set by the single-field form.
        /// </summary>
        public int ID { get; set; }
        /// <summary>
        /// Value set by the single-field form.
        /// </summary>
        public string NewValue { get; set; }
        public List<SetFieldOperation> Operations { get; set; }
    }
}
