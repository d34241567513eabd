/*
 * Enters a document into a queue node of the workflow graph and picks the node that runs next. On
 * first entry, when the process has no queue yet, it writes a "Queue Entered" audit entry to the
 * document. That entry goes through a connection built from the capture service's portal
 * information, and later runs skip the write. It then always rebuilds the process's queue record
 * from this node and collects its action edges. It returns the target of a non-action edge, or an
 * empty key with status Queued when there is none.
 */
using System;
using System.Collections.Generic;
using Ixretix.Objects;
using Ixretix.CaptureConnector;
using System.Threading;
using System.Xml.Serialization;
using Ixretix.Workflows.Logic;
using Ixretix.Workflows.Objects.Nodes;
using Ixretix.Workflows.Objects.Graph;
using System.Configuration;

namespace Ixretix.Workflows.Objects.Nodes
{
    public class InitQueue : Queue
    {
        public InitQueue(string Key) : base(Key) { }

        public override String Execute(ref ProcessContainer Processor)
        {
            if (Processor.Process.Queue == null)
            {
                LogEntry log = new LogEntry()
                {
                    DatabaseID = Processor.Process.SSDocument.SSDBID,
                    ArchiveID = Processor.Process.SSDocument.SSArchiveID,
                    DocumentID = Processor.Process.SSDocument.SSDocumentID,
                    Message = "Queue Entered: " + this.Title,
                    UserName = Thread.CurrentPrincipal.Identity.Name,
                    Time = System.DateTime.Now
                };
                // The service client and the portal lookup sit outside the try block, so a failure
                // here propagates without the process status being changed.
                var api = new CaptureApi(System.Configuration.ConfigurationManager.AppSettings["CaptureApi"], Processor.Process.Username, Processor.Process.Password);
                Ixretix.Objects.BatchConnection info = api.Requests.Portals.GetPortalConnectionInformation(Processor.GSPortalID);
                var ss = new ApiConnector.IxretixApi(info, true);
                string LicenseToken = string.Empty;
                try
                {
                    LicenseToken = Processor.Process.LicenseToken;
                    var securityID = ss.Requests.Documents.GetDocumentSecureID(Processor.Process.SSDocument.SSDBID, Processor.Process.SSDocument.SSArchiveID, Processor.Process.SSDocument.SSDocumentID, LicenseToken);
                    ss.Requests.Documents.WriteDocumentAuditLogEntry(Processor.Process.SSDocument.SSDBID, Processor.Process.SSDocument.SSArchiveID, Processor.Process.SSDocument.SSDocumentID, log, LicenseToken, securityID);
                }
                catch (Exception e)
                {
                    // An expired license keeps its own status and is rethrown as is; every other
                    // failure marks the process Error before it is rethrown.
                    if (e is LicenseExpiredException)
                    {
                        Processor.Process.Status = DocumentStatus.LicenseExpired;
                        throw;
                    }
                    Processor.Process.Status = DocumentStatus.Error;
                    throw e;
                }
            }
            // This replaces any existing queue record, so actions gathered on an earlier run are
            // discarded and rebuilt from the current edges.
            Processor.Process.Queue = new Workflows.Objects.Queued()
            {
                Key = this.Key,
                Name = this.Title,
                UsersAndGroups = this.UsersAndGroups,
                Actions = new List<Workflows.Objects.APIModels.Action>()
            };
            bool next = true;
            string nextInLine = "";
            foreach (WorkflowEdge connection in this.Edges)
            {
                // TargetNodeType is a string, so the enum's integer value is compared in text
                // form.
                if (connection.TargetNodeType.Equals(((int)NodeCategory.QueueAction).ToString()))
                {
                    Processor.Process.Queue.Actions.Add(new Workflows.Objects.APIModels.Action { Key = connection.TargetNode });
                }
                else
                {
                    // When several edges lead to non-action nodes, the last one in Edges wins.
                    // Example: edges to action A and to node X give Actions [A] and a return of X,
                    // and the status is left unchanged.
                    nextInLine = connection.TargetNode;
                    next = false;
                }
            }
            if (next)
            {
                // The audit entry records the status as it was before it is set to Queued below.
                this.OnLogHistory(new AuditArgs(this.Title, this.Category, $"No Queue process detected, document queued", Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue?.Name, true));
                Processor.Process.Status = DocumentStatus.Queued;
                return nextInLine; //Object could be queued already, the main Process Object can decide how to best handle these cases.
            }
            return nextInLine;
        }
    }
}
