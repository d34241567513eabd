namespace Ixretix.Workflows.Objects.APIModels
{
    /// <summary>
    /// A user action offered by a queue: the key of the node it leads to.
    /// </summary>
    public class Action
    {
        public string Key { get; set; }
    }
}
