namespace Ixretix.Workflows.Logic
{
    /// <summary>
    /// Process status numbers under the names the process rules and the nodes use; the one set
    /// is Graph.Node.Statuses (Queued 1, Locked 2, Processing 5, InitImaging, PostImaging, ...).
    /// </summary>
    public class ProcessStatus : Objects.Graph.Node.Statuses
    {
    }

    /// <summary>
    /// Process status numbers under the names the validation permissions use (Validating 9).
    /// </summary>
    public class Status : Objects.Graph.Node.Statuses
    {
    }
}
