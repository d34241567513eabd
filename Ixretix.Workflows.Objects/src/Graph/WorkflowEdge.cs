namespace Ixretix.Workflows.Objects.Graph
{
    /// <summary>
    /// A link from one node to the node with key TargetNode.
    /// </summary>
    public class WorkflowEdge
    {
        /// <summary>
        /// An edge with no target.
        /// </summary>
        public WorkflowEdge()
        {
        }

        /// <summary>
        /// An edge to the node with the given key and category.
        /// </summary>
        public WorkflowEdge(string targetNode, string targetNodeType)
        {
            TargetNode = targetNode;
            TargetNodeType = targetNodeType;
        }

        /// <summary>
        /// Key of the node the edge leads to.
        /// </summary>
        public string TargetNode { get; set; }

        /// <summary>
        /// Category of the node the edge leads to.
        /// </summary>
        public string TargetNodeType { get; set; }
    }
}
