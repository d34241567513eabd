/*
 * Abstract base for the import processors. Subclasses implement InitWorkflow and share the
 * workflow, capture client, batch ID, import settings and logger held here. UpdateWorkflow saves a
 * workflow through a new DataAccess and logs a failure instead of throwing it.
 */
using Ixretix.CaptureConnector;
using Ixretix.Workflows.ProcessEngine;
using Ixretix.Workflows.Objects;

namespace Ixretix.WELVANIXDirectConnectService
{
    internal abstract class BaseInputProcessor
    {
        public UtilityWorkflow Workflow { get; set; }
        internal string batchId;
        internal CaptureApi captureApi;
        internal CustomImportSettings CustomImportSettings;
        internal HistoryLogger historyLogger = new HistoryLogger();
        internal abstract void InitWorkflow();

        internal void UpdateWorkflow(UtilityWorkflow workflow)
        {
            DataAccess dataAccess = new DataAccess();

            try
            {
                dataAccess.UpdateWorkflow(workflow);
            }
            catch (System.Exception e)
            {
                historyLogger.VerboseLogging(System.DateTime.Now.ToString() + " Unable to update workflow: " + e.Message);
            }
        }
    }
}
