/*
 * Holds a document at a timed wait node across repeated runs. The first run writes a "Wait
 * Entered" audit entry, stores this node's Duration in minutes and the start time on the process,
 * sets a waiting status and calls the base step. Later runs either report the minutes left and
 * return this node's own key so it runs again, or, once the duration has passed, write "Wait
 * Ended". In that case they clear the wait fields, set Processing and call the base step. A Wait
 * of zero or less on the process marks the wait as not yet entered.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Ixretix.CaptureConnector;
using Ixretix.Objects;
using Ixretix.Workflows.Logic;
using Ixretix.Workflows.Objects;
using Ixretix.Workflows.Objects.Graph;

namespace Ixretix.Workflows.Objects.Nodes
{
    public class InitWait : Wait
    {
        public InitWait(string Key) : base(Key)
        {

        }

        public override String Execute(ref ProcessContainer Processor)
        {
            // Message is filled in by whichever branch writes the audit entry.
            LogEntry log = new LogEntry()
            {
                DatabaseID = Processor.Process.SSDocument.SSDBID,
                ArchiveID = Processor.Process.SSDocument.SSArchiveID,
                DocumentID = Processor.Process.SSDocument.SSDocumentID,
                UserName = Thread.CurrentPrincipal.Identity.Name,
                Time = System.DateTime.Now
            };
            try
            {
                CaptureApi api = new CaptureApi(System.Configuration.ConfigurationManager.AppSettings["CaptureApi"], Processor.Process.Username, Processor.Process.Password);
                BatchConnection info = api.Requests.Portals.GetPortalConnectionInformation(Processor.GSPortalID);
                var ss = new ApiConnector.IxretixApi(info, true);
                string LicenseToken = string.Empty;
                LicenseToken = Processor.Process.LicenseToken;
                // A Duration of 0 or less stores a non-positive Wait, so the next run takes the
                // entry branch again and writes another "Wait Entered" entry.
                if (Processor.Process.Wait > 0) //Wait has already been entered
                {
                    // The wait has expired when WaitStart is no later than now minus Wait minutes.
                    // Example: Wait 30 with a start of 10:00 expires at 10:30, where the two times
                    // are equal; at 10:20 the limit is 9:50 and the wait is still active.
                    // ToLocalTime converts a UTC-kind start and leaves a local one unchanged.
                    if (!(Processor.Process.WaitStart.ToLocalTime().CompareTo(DateTime.Now.AddMinutes(-Processor.Process.Wait)) > 0)) //Wait has expired
                    {
                        log.Message = "Wait Ended";
                        var securityID = ss.Requests.Documents.GetDocumentSecureID(Processor.Process.SSDocument.SSDBID, Processor.Process.SSDocument.SSArchiveID, Processor.Process.SSDocument.SSDocumentID, LicenseToken);
                        ss.Requests.Documents.WriteDocumentAuditLogEntry(Processor.Process.SSDocument.SSDBID, Processor.Process.SSDocument.SSArchiveID, Processor.Process.SSDocument.SSDocumentID, log, LicenseToken, securityID);
                        this.OnLogHistory(new AuditArgs(this.Title, this.Category, "Wait expired, continuing", Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : "", true));
                        Processor.Process.Wait = 0;
                        Processor.Process.WaitStart = new DateTime();
                        Processor.Process.Status = DocumentStatus.Processing;
                        return base.Execute(ref Processor);
                    }
                    else //Wait is still active
                    {
                        // The remaining time is the start minus the limit, which is 10 minutes at
                        // 10:20 in the example; the cast truncates, so 9.8 minutes is reported as
                        // 9.
                        var span = Processor.Process.WaitStart.ToLocalTime() - DateTime.Now.AddMinutes(-Processor.Process.Wait);
                        this.OnLogHistory(new AuditArgs(this.Title, this.Category, $"Still waiting for {(int)span.TotalMinutes} minutes", Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : "", true));
                        // The status records whether the wait is happening inside a queue.
                        Processor.Process.Status = Processor.Process.Queue == null ? DocumentStatus.WaitingForEvent : DocumentStatus.QueueEvent;
                        return this.Key; //Self-looping until it expires
                    }
                }
                else //Wait has not yet been entered
                {
                    log.Message = "Wait Entered";
                    var securityID = ss.Requests.Documents.GetDocumentSecureID(Processor.Process.SSDocument.SSDBID, Processor.Process.SSDocument.SSArchiveID, Processor.Process.SSDocument.SSDocumentID, LicenseToken);
                    ss.Requests.Documents.WriteDocumentAuditLogEntry(Processor.Process.SSDocument.SSDBID, Processor.Process.SSDocument.SSArchiveID, Processor.Process.SSDocument.SSDocumentID, log, LicenseToken, securityID);
                    Processor.Process.Wait = this.Duration;
                    Processor.Process.WaitStart = DateTime.Now;
                    Processor.Process.Status = Processor.Process.Queue == null ? DocumentStatus.WaitingForEvent : DocumentStatus.QueueEvent;
                    return base.Execute(ref Processor);
                }
            }
            catch (Exception e)
            {
                // Here the service client and the portal lookup are inside the try block, so their
                // failures also set a status. An expired license keeps its own status and is
                // rethrown as is, and other failures mark the process Error.
                if (e is LicenseExpiredException)
                {
                    Processor.Process.Status = DocumentStatus.LicenseExpired;
                    throw;
                }
                Processor.Process.Status = DocumentStatus.Error;
                throw e;
            }
        }
    }
}
