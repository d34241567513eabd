namespace Ixretix.Workflows.Objects.Clarification
{
    /// <summary>
    /// Process type numbers under the name the import services use (see Process.ProcessTypes).
    /// </summary>
    public class ProcessType : Process.ProcessTypes
    {
    }
}
