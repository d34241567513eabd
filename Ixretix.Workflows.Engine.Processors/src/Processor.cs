namespace Ixretix.Workflows.Engine.Processors
{
    /// <summary>
    /// Common base of the engine's processors (workflow runners and initiators).
    /// </summary>
    public abstract class Processor
    {
    }
}
