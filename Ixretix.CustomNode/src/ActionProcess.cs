using Ixretix.CustomNode.Helpers;

namespace Ixretix.CustomNode
{
    /// <summary>
    /// Represents a Square 9 Workflow process that is executing an ActionNode. This process class also contains the ActionDocument class. This class gives access to properties, documents, and functions of the executing process.
    /// </summary>
    public class ActionProcess : Process
    {
        /// <summary>
        /// Gets the ActionDocument that the process is operating on.
        /// </summary>
        public ActionDocument Document { get; set; }

        /// <summary>
        /// The document wraps the same helper as the process, so both read the same process state.
        /// </summary>
        internal ActionProcess(ProcessHelper helper) : base(helper)
        {
            Document = new ActionDocument(helper);
        }
    }
}
