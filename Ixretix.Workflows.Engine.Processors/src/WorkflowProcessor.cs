/*
 * Abstract base for processors that run a workflow from its current node; the default run does
 * nothing.
 */
using Ixretix.Workflows.Objects;
using System;

namespace Ixretix.Workflows.Engine.Processors
{
    public abstract class WorkflowProcessor : Processor
    {

        public virtual void RunWorkflowFromCurrentNodeAsync(Workflow workflow, ProcessContainer Processor, Action<ProcessContainer> Callback)
        {

        }
    }
}
