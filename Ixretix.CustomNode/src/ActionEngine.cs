using Ixretix.CustomNode.Helpers;
using System.Net.Http;

namespace Ixretix.CustomNode
{
    /// <summary>
    /// Represents a Square 9 Workflow engine that is executing an action. This class gives access to engine-specific functions and information it's running on, as well as the databases it's accessing.
    /// </summary>
    public class ActionEngine : Engine
    {
        /// <summary>
        /// Kept here because the base class's helper is private and GsPortalId is needed below.
        /// </summary>
        private BaseHelper Helper { get; set; }

        internal ActionEngine(BaseHelper helper) : base(helper)
        {
            Helper = helper;
        }

        /// <summary>
        /// Creates an HttpClient enabled for the Ixretix Api request.
        /// </summary>
        /// <returns>An HttpClient enabled for the Ixretix Api request.</returns>
        public HttpClient GetIxretixApiClient() => GetIxretixApiClient(Helper.GsPortalId);
    }
}
