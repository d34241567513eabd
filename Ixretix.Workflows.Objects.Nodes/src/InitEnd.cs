/*
 * Ends a workflow: marks the process Completed and detaches it from its queue, and for a global
 * action writes a "GlobalAction Ended" audit entry on the linked document before logging
 * completion and running the base node's Execute.
 */
using System;
using System.Collections.Generic;

using Ixretix.Workflows.Objects;
using Ixretix.Workflows.Objects.Properties;
using Ixretix.Workflows.Objects.Graph;
using System.ComponentModel;

namespace Ixretix.Workflows.Objects.Nodes
{
    public class InitEnd : WorkflowNode
    {
        /// <summary>
        /// The Default Contructor
        /// </summary>
        public InitEnd()
        {
            this.Title = "End";
        }

        /// <summary>
        /// The Constructor with the key
        /// </summary>
        /// <param name="Key"></param>
        public InitEnd(string Key) : base(Key)
        {
            this.Title = "End";
        }
        /// <summary>
        /// Marks the process as completed and, for global actions, writes an audit log entry to the document
        /// </summary>
        /// <param name="Processor">The process the activity is performing on</param>
        /// <returns>The response to the execution</returns>
        public override string Execute(ref ProcessContainer Processor)
        {
            // Completed is set first; a failure in the audit step overwrites it with Paused or
            // Failed.
            Processor.Process.Status = Process.ProcStatus.Completed;
            // Because Queue is cleared here, the final history entry always gets an empty queue
            // name.
            Processor.Process.Queue = null;
            if (Processor.Process.ProcessType == Process.ProcessTypes.GlobalAction)
            {
                Ixretix.Objects.LogEntry log = new Ixretix.Objects.LogEntry()
                {
                    DatabaseID = Processor.Process.SSDocument.SSDBID,
                    ArchiveID = Processor.Process.SSDocument.SSArchiveID,
                    DocumentID = Processor.Process.SSDocument.SSDocumentID,
                    Message = "GlobalAction Ended: " + Processor.Process.WorkflowName,
                    UserName = System.Threading.Thread.CurrentPrincipal.Identity.Name,
                    Time = DateTime.Now
                };

                // Connects with the process's own username and password, looks up the portal
                // connection for GSPortalID, and builds the document API from it.
                CaptureConnector.CaptureApi appApi = new CaptureConnector.CaptureApi(System.Configuration.ConfigurationManager.AppSettings["CaptureApi"], Processor.Process.Username, Processor.Process.Password, false);
                Ixretix.Objects.BatchConnection bcon = appApi.Requests.Portals.GetPortalConnectionInformation(Processor.GSPortalID);
                Ixretix.ApiConnector.IxretixApi api = new ApiConnector.IxretixApi(bcon, true);

                string token = string.Empty;

                try
                {
                    // The license token is used both to fetch the document's secure id and to
                    // write the entry, together with that id.
                    token = Processor.Process.LicenseToken;
                    var secureId = api.Requests.Documents.GetDocumentSecureID(Processor.Process.SSDocument.SSDBID, Processor.Process.SSDocument.SSArchiveID, Processor.Process.SSDocument.SSDocumentID, token);

                    api.Requests.Documents.WriteDocumentAuditLogEntry(Processor.Process.SSDocument.SSDBID, Processor.Process.SSDocument.SSArchiveID, Processor.Process.SSDocument.SSDocumentID, log, token, secureId);
                }
                catch (Exception ex)
                {
                    // An expired license pauses the process and rethrows with the original stack;
                    // any other error marks it Failed and throws it again. Either way the
                    // completion log and base.Execute are skipped.
                    if (ex is Ixretix.Objects.LicenseExpiredException)
                    {
                        Processor.Process.Status = Process.ProcStatus.Paused;
                        throw;
                    }
                    else
                    {
                        Processor.Process.Status = Process.ProcStatus.Failed;
                        throw ex;
                    }
                }
            }

            OnLogHistory(new Ixretix.Workflows.Objects.Graph.AuditArgs(this.Title, this.Category, "End node execution complete", Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
            return base.Execute(ref Processor);
        }
    }
}
