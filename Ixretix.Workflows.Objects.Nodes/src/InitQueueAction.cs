/*
 * Records that the document is leaving a queue, and which action moved it. Two audit entries are
 * written to the document through its portal's API. The second entry reuses the first LogEntry
 * object with only its message changed. On success the process is marked successful and its wait
 * state is cleared, and the returned edge comes from base.Execute.
 */
using Newtonsoft.Json;
using Ixretix;
using Ixretix.ApiConnector;
using Ixretix.CaptureConnector;
using Ixretix.Mail;
using Ixretix.Objects;
using Ixretix.Validation;
using Ixretix.Workflows.Logic;
using Ixretix.Workflows.Objects;
using Ixretix.Workflows.Objects.Graph;
using Ixretix.Workflows.Objects.Properties;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Xml.Schema;

namespace Ixretix.Workflows.Objects.Nodes
{
    public class InitQueueAction : QueueAction
    {
        public InitQueueAction(string Key)
            : base(Key)
        {
        }

        #region Methods

        public override string Execute(ref ProcessContainer Processor)
        {
            LogEntry LogAction = new LogEntry
            {
                DatabaseID = Processor.Process.SSDocument.SSDBID,
                ArchiveID = Processor.Process.SSDocument.SSArchiveID,
                DocumentID = Processor.Process.SSDocument.SSDocumentID,
                Message = "Queue Left: " + Processor.Process.Queue.Name,
                Time = DateTime.Now
            };

            string LogActionMessage = string.Empty;

            // A system action is logged under the current thread principal. Any other action is
            // logged under the process's last acting user, together with the action's title.
            if (Type == ActionType.System)
            {
                LogAction.UserName = Thread.CurrentPrincipal.Identity.Name;
                LogActionMessage = "Action Taken: System Action";
            }
            else
            {
                LogAction.UserName = Processor.Process.LastActionUser;
                LogActionMessage = "Action Taken: " + Title;
            }

            CaptureApi batchApi = new CaptureApi(ConfigurationManager.AppSettings["CaptureApi"], Processor.Process.Username, Processor.Process.Password);
            BatchConnection batchConnection = batchApi.Requests.Portals.GetPortalConnectionInformation(Processor.GSPortalID);
            IxretixApi api = new IxretixApi(batchConnection);
            string token = string.Empty;

            try
            {
                token = Processor.Process.LicenseToken;
                // The document's secure ID is required for both audit writes. The queue-left entry
                // is always written first and the action entry second.
                string SecureID = api.Requests.Documents.GetDocumentSecureID(Processor.Process.SSDocument.SSDBID, Processor.Process.SSDocument.SSArchiveID,
                    Processor.Process.SSDocument.SSDocumentID, token);

                //Write Queue enter/leave action
                api.Requests.Documents.WriteDocumentAuditLogEntry(Processor.Process.SSDocument.SSDBID, Processor.Process.SSDocument.SSArchiveID,
                    Processor.Process.SSDocument.SSDocumentID, LogAction, token, SecureID);

                //Write action taken
                LogAction.Message = LogActionMessage;
                api.Requests.Documents.WriteDocumentAuditLogEntry(Processor.Process.SSDocument.SSDBID, Processor.Process.SSDocument.SSArchiveID,
                    Processor.Process.SSDocument.SSDocumentID, LogAction, token, SecureID);
            }
            catch (Exception e)
            {
                // An expired license becomes license-invalid. Any other error marks the process
                // failed before it is rethrown.
                if (e is LicenseExpiredException)
                {
                    Processor.Process.Status = EngineConstants.STATUS_LICENSE_INVALID;
                    throw;
                }
                else
                {
                    Processor.Process.Status = EngineConstants.STATUS_FAILED;
                    throw e;
                }
            }

            Processor.Process.Status = EngineConstants.STATUS_SUCCESS;
            // Clears the wait count and resets WaitStart to DateTime.MinValue, so the process
            // leaves the queue with no wait pending.
            Processor.Process.Wait = 0;
            Processor.Process.WaitStart = new DateTime();

            return base.Execute(ref Processor);

        }
        #endregion
    }
}
