/*
 * Base for initiator processors: it keeps the given process and workflow data access objects and
 * the workflow, and each subclass starts the workflow through InitWorkflow.
 */
using Ixretix.Workflows.DataAccess;
using Ixretix.Workflows.Logic;
using Ixretix.Workflows.Objects;
using Ixretix.Workflows.ProcessEngine;
using System.Configuration;

namespace Ixretix.Workflows.Engine.Processors.Initiators
{
    public abstract class InitiatorProcessor : Processor
    {
        public Workflow Workflow;
        public HistoryLogger HistoryLogger = new HistoryLogger();
        /// <summary>
        /// This is built for each instance from the basePath app setting before the constructor
        /// body runs, and a missing key passes null.
        /// </summary>
        public BatchLogic BatchLogic = new BatchLogic(ConfigurationManager.AppSettings["basePath"]);
        public Processes ProcessDb;
        public DataAccess.Workflows WorkflowDb;
        public abstract void InitWorkflow();

        public InitiatorProcessor(Processes processDb, DataAccess.Workflows workflowDb, Workflow workflow)
        {
            ProcessDb = processDb;
            WorkflowDb = workflowDb;
            Workflow = workflow;
        }
    }
}
