using System.Collections.Generic;
using Ixretix.Capture.Objects.Models;
using Ixretix.Workflows.Objects.Graph;

namespace Ixretix.Workflows.Objects.Nodes
{
    /// <summary>
    /// Holds the process for a user to check its fields, then takes the action the user (or a timer) picks.
    /// </summary>
    public class Validation : WorkflowNode
    {
        /// <summary>
        /// A node with no key.
        /// </summary>
        public Validation()
        {
        }

        /// <summary>
        /// A node with the given key.
        /// </summary>
        public Validation(string Key) : base(Key)
        {
        }

        public List<ValidationAction> Actions { get; set; }
        /// <summary>
        /// Users and groups who may validate.
        /// </summary>
        public List<SecuredUser> SecuredUsers { get; set; }
        /// <summary>
        /// Fields shown to the user.
        /// </summary>
        public List<ShownField> ShownFields { get; set; }
    }
}
