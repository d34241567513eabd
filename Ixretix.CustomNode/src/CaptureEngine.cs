using Ixretix.CustomNode.Helpers;

namespace Ixretix.CustomNode
{
    /// <summary>
    /// Represents a Square 9 Workflow engine that is executing a capture process. This class gives access to engine-specific functions and information it's running on, as well as the databases it's accessing.
    /// </summary>
    public class CaptureEngine : Engine
    {
        /// <summary>
        /// Adds nothing to Engine; it exists so capture nodes expose a distinct engine type.
        /// </summary>
        internal CaptureEngine(BaseHelper helper) : base(helper) { }
    }
}
