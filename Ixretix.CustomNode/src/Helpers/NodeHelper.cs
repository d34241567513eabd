/*
 * Extends BaseHelper with an engine token, history logging and choosing the next node by link or
 * node name.
 */
namespace Ixretix.CustomNode.Helpers
{
    public abstract class NodeHelper : BaseHelper
    {
        public abstract string EngineToken { get; }

        public abstract void LogHistory(string message);

        public abstract void SetNextNodeByLinkName(string name);

        public abstract void SetNextNodeByNodeName(string name);
	}
}
