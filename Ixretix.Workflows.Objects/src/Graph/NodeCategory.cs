namespace Ixretix.Workflows.Objects.Graph
{
    /// <summary>
    /// Node category numbers stored (as strings) in WorkflowNode.Category.
    /// </summary>
    public enum NodeCategory
    {
        Initiator = 2,
        Email = 3,
        Move = 4,
        SetField = 5,
        Conditional = 6,
        Wait = 7,
        End = 10,
        Queue = 11,
        QueueAction = 12,
        ExportData = 13
    }
}
