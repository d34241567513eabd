/*
 * Runs a single-instance WCF service that schedules workflow imports. It fetches workflows from
 * the capture API, merges them with the stored ones through DataAccess, and keeps one timer for
 * each published workflow that has a source path. StartService starts a retry timer that loads and
 * schedules workflows until that succeeds, and an update timer that refreshes workflows and
 * reschedules idle timers. Each timer firing checks its workflow and hands it to a file or data
 * processor on a background task, limited by a semaphore. Public operations ping the server,
 * trigger runs, change source paths and settings, and report failures as ServiceFault faults.
 */
using Ixretix.CaptureConnector;
using Ixretix.Workflows.ProcessEngine;
using Ixretix.Workflows.Objects.Graph;
using Ixretix.Cryptography;
using Ixretix.Workflows.Objects;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;

namespace Ixretix.WELVANIXDirectConnectService
{
    /// <summary>
    /// With InstanceContextMode.Single one instance serves every call, so the fields below are
    /// shared by service calls and by timer callbacks on thread-pool threads.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class WELVANIXDirectConnectWCFService : ICTSDirectConnectWCFService
    {
        /// <summary>
        /// Key used with StringCipher.Decrypt for the configured password, both at startup and in
        /// UpdateServiceSettings.
        /// </summary>
        private const string passphrase = "<encryption-passphrase>";
        /// <summary>
        /// In-memory workflow list. Loads and updates replace it as a whole, and the public
        /// operations that take a workflow ID search it.
        /// </summary>
        private List<UtilityWorkflow> AllWorkflows = new List<UtilityWorkflow>();
        private CaptureApi captureApi = null;
        private string captureAPIEndpoint = ConfigurationManager.AppSettings["CaptureApi"];
        private string customAssemblyId = ConfigurationManager.AppSettings["CustomImportAssemblyID"];
        private DataAccess dataAccess = new DataAccess();
        private HistoryLogger historyLogger = new HistoryLogger();
        /// <summary>
        /// Capture server versions at or below this one are refused; for example, 2.3.0 fails and
        /// 2.3.1 passes.
        /// </summary>
        private readonly Version incompatibleVersion = new Version("2.3.0");
        /// <summary>
        /// Published workflows that have a source path, newest SaveDate first. It stays null until
        /// the first successful load, and RunPublishedWorkflows treats null as not ready.
        /// </summary>
        private List<UtilityWorkflow> PublishedWorkflows;
        /// <summary>
        /// One WorkflowTimer per scheduled workflow ID. Code that adds, finds or removes entries
        /// locks on this list.
        /// </summary>
        private List<WorkflowTimer> Timers = new List<WorkflowTimer>();
        /// <summary>
        /// Configured hours converted to milliseconds; for example, 2 gives 2*60*60*1000 =
        /// 7,200,000. The product fits in an int only up to 596 hours.
        /// </summary>
        private int updateFrequency = Convert.ToInt32(ConfigurationManager.AppSettings["UpdateFrequency"])*60*60*1000;
        private Timer updateTimer;
        private Timer retryTimer;
        private string workflowLogPath = ConfigurationManager.AppSettings["workflowLogPath"];
        /// <summary>
        /// Five-minute period at which RetryWorkflows repeats until loading succeeds.
        /// </summary>
        private TimeSpan retryFrequency = new TimeSpan(0, 5, 0);

        private int taskLimit;
        /// <summary>
        /// Caps how many processor InitWorkflow calls run at once across all workflows; both its
        /// initial and its maximum count equal taskLimit.
        /// </summary>
        private SemaphoreSlim semaphore;

        /// <summary>
        /// Initialize runs first, so a failed version check or client setup throws before any timer
        /// exists. The retry timer fires at once and repeats until RetryWorkflows stops it. The
        /// update timer first fires one full update period later.
        /// </summary>
        public void StartService()
        {
            Initialize();

            retryTimer = new Timer(RetryWorkflows, null, TimeSpan.Zero, retryFrequency);
            updateTimer = new Timer(UpdateAndRunWorkflows, null, updateFrequency, updateFrequency);
        }

        private void Initialize()
        {
            if (string.IsNullOrEmpty(captureAPIEndpoint))
            {
                // Fallback endpoint used when the CaptureApi setting is missing or empty.
                captureAPIEndpoint = "http://localhost/IxretixCaptureapi";
            }

            // The password is kept encrypted in config and decrypted only here. The same client is
            // handed to dataAccess, so both use one endpoint and one set of credentials.
            captureApi = new CaptureApi(
                captureAPIEndpoint,
                ConfigurationManager.AppSettings["Username"],
                StringCipher.Decrypt(ConfigurationManager.AppSettings["EncryptedPassword"], passphrase), 
                true
            );
            dataAccess.CaptureApi = captureApi;
            
            // Creates the folder of the workflow log path before the logger creates its file.
            string workflowLogDir = Path.GetDirectoryName(workflowLogPath);
            Directory.CreateDirectory(workflowLogDir);
            
            historyLogger.CreateLogFile();

            // A missing or non-numeric TaskLimit becomes 1. A parsed value of 0 or less makes the
            // SemaphoreSlim constructor throw.
            if (!int.TryParse(ConfigurationManager.AppSettings["TaskLimit"], out taskLimit))
                taskLimit = 1;

            semaphore = new SemaphoreSlim(taskLimit, taskLimit);

            // Runs last because it needs the client built above to ask the server for its version.
            CheckGCVersion();
        }

        private Version GetGCVersion()
        {
            // Asks the server for its version through the registration requests. Any exception
            // goes on to CheckGCVersion or Ping.
            Version gcVersion = captureApi.Requests.Registration.GetGCVersion();
            return gcVersion;
        }

        private void CheckGCVersion()
        {
            Version gcVersion = GetGCVersion();
            if (gcVersion <= incompatibleVersion)
                throw new Exception($"Version {gcVersion} of GlobalCapture installed. Please update GlobalCapture in order to proceed.");
        }

        /// <summary>
        /// Fetches workflows from the capture API and converts them to UtilityWorkflow objects.
        /// Exceptions go on to the caller.
        /// </summary>
        private List<UtilityWorkflow> GetWorkflows()
        {
            List<Workflow> workflowsFromCapture = captureApi.Requests.Workflows.GetWELVANIXDirectConnectWorkflows();

            List<UtilityWorkflow> workflows = dataAccess.ConvertToUtilityWorkflows(workflowsFromCapture);
            return workflows;
        }

        /// <summary>
        /// Returns false only when the API fetch fails. If merging with stored workflows fails, or
        /// rereading them fails, the error is logged and loading still completes; a failed reread
        /// leaves an empty list.
        /// </summary>
        private bool LoadPublishedWorkflows()
        {
            List<UtilityWorkflow> workflowsFromCapture = null;

            try
            {
                historyLogger.VerboseLogging(System.DateTime.Now.ToString() + " Getting workflows from CaptureAPI.");
                workflowsFromCapture = GetWorkflows();
                historyLogger.VerboseLogging(System.DateTime.Now.ToString() + $" Successfully returned {workflowsFromCapture.Count} workflows from CaptureAPI.");
            }
            catch (Exception e)
            {
                historyLogger.VerboseLogging(System.DateTime.Now.ToString() + " Unable to get workflows from CaptureAPI: " + e.Message);
                return false;
            }

            if (workflowsFromCapture != null)
            {
                try
                {
                    // Stored workflows keep their local properties by being mapped onto the
                    // fetched ones before the result is saved.
                    var existingWorkflows = dataAccess.GetUtilityWorkflows();
                    var mappedWorkflows = dataAccess.MapCurrentWorkflowsToCaptureWorkflows(existingWorkflows, workflowsFromCapture);
                    dataAccess.UpdateWorkflows(mappedWorkflows);
                }
                catch (Exception e)
                {
                    historyLogger.VerboseLogging(System.DateTime.Now.ToString() + " Unable to map current workflows properties to capture workflows: " + e.Message);
                }
            }

            try
            {
                // After saving, the list is reread from storage and also set as dataAccess's
                // current set.
                AllWorkflows = dataAccess.GetUtilityWorkflows();
                dataAccess.CurrentWorkflows = AllWorkflows;
            }
            catch (Exception e)
            {
                historyLogger.VerboseLogging(System.DateTime.Now.ToString() + " An error has occurred: " + e.Message);
                AllWorkflows = new List<UtilityWorkflow>();
                dataAccess.CurrentWorkflows = AllWorkflows;
            }

            // Only published workflows with a non-empty source path are scheduled, ordered with
            // the most recently saved first.
            PublishedWorkflows = AllWorkflows.Where(wf => wf.Published && !string.IsNullOrEmpty(wf.SourcePath)).OrderByDescending(wf => wf.SaveDate).ToList();
            historyLogger.VerboseLogging(System.DateTime.Now.ToString() + $" Successfully loaded {PublishedWorkflows.Count} workflows for import.");
            return true;
        }

        /// <summary>
        /// Timer callback. The state object is the workflow the timer was created with and may be
        /// out of date, so the stored copy is reread by ID first.
        /// </summary>
        private void RunWorkflowImport(object state)
        {
            UtilityWorkflow workflow = (UtilityWorkflow)state;

            var currentWorkflow = dataAccess.GetUtilityWorkflowById(workflow.ID);

            // An existing but empty source folder only records the poll time, and the timer keeps
            // its schedule. A folder that does not exist does not stop the run at this point.
            if (System.IO.Directory.Exists(currentWorkflow.SourcePath) && System.IO.Directory.GetFiles(currentWorkflow.SourcePath).Length == 0)
            {
                historyLogger.VerboseLogging(System.DateTime.Now.ToString() + " There are no files to import for workflow " + currentWorkflow.Name + ".");
                currentWorkflow.LastPoll = DateTime.Now;
                dataAccess.UpdateWorkflow(currentWorkflow);
                return;
            }

            WorkflowTimer timerInfo;
            lock (Timers)
            {
                timerInfo = Timers.FirstOrDefault(t => t.ID == workflow.ID);
                // A timer already removed from the list no longer schedules this workflow.
                if (timerInfo == null)
                    return;
                // Pausing the timer stops it from firing again while this run is in progress. It
                // is re-armed at the end.
                timerInfo.Timer.Change(System.Threading.Timeout.InfiniteTimeSpan, System.Threading.Timeout.InfiniteTimeSpan);
                timerInfo.IsExecuting = true;
            }

            try
            {
                // A cleared source path ends scheduling for this workflow: the timer is disposed
                // and dropped instead of being re-armed.
                if (string.IsNullOrEmpty(currentWorkflow.SourcePath))
                {
                    lock (Timers)
                    {
                        timerInfo.IsExecuting = false;
                        timerInfo.Timer.Dispose();
                        Timers.Remove(timerInfo);
                    }

                    return;
                }

                historyLogger.VerboseLogging(System.DateTime.Now.ToString() + " Getting workflow " + currentWorkflow.Name + " from CaptureAPI");

                // The fresh definition from the server is the basis for the run. SourcePath and
                // LastPoll are copied over from the stored copy.
                Workflow captureWorkflow = captureApi.Requests.Workflows.GetWorkflowById(currentWorkflow.ID, currentWorkflow.PortalID);

                historyLogger.VerboseLogging(System.DateTime.Now.ToString() + " Successfully returned " + captureWorkflow.Name + " from CaptureAPI");

                if (captureWorkflow == null)
                {
                    throw new Exception("Unable to get workflow from Capture server");
                }

                var wf = new UtilityWorkflow(captureWorkflow, customAssemblyId);

                var customSettings = wf.ImportSettings;
                if (currentWorkflow.SourcePath != null)
                {
                    wf.SourcePath = currentWorkflow.SourcePath;
                }
                if (currentWorkflow.LastPoll != null)
                {
                    wf.LastPoll = currentWorkflow.LastPoll;
                }

                // Nodes whose Category equals the configured custom assembly ID count as import
                // nodes, and a workflow may have at most one.
                if (captureWorkflow.Nodes.Values.Where(n => n.Category == customAssemblyId).Count() > 1)
                {
                    throw new Exception("Workflow has more than one custom import node");
                }

                if (customSettings == null)
                {
                    throw new Exception("Unable to find custom import node");
                }
                // The uniqueness check reads the stored workflows. Another published workflow of
                // the same import type on this path turns the run into an error.
                if (HasUniqueImport(wf.ID, wf.SourcePath))
                {
                    FileInputProcessor fileProcessor;
                    DataInputProcessor dataProcessor;

                    switch (customSettings.ImportType)
                    {
                        case ImportType.File:
                            fileProcessor = new FileInputProcessor(captureApi, wf);
                            // The processor runs on a background task, so this callback returns
                            // without waiting. The semaphore limits concurrent InitWorkflow calls,
                            // exceptions from them are discarded, and Release in finally keeps the
                            // count balanced.
                            Task.Factory.StartNew(() =>
                            {
                                try
                                {
                                    semaphore.Wait();
                                    fileProcessor.InitWorkflow();
                                }
                                catch (Exception)
                                {
                                }
                                finally
                                {
                                    semaphore.Release();
                                }
                            });
                            // If the processor's workflow is not published, the timer is left
                            // paused in the list. The workflow is not polled again until a later
                            // reschedule removes this idle timer.
                            if (!fileProcessor.Workflow.Published)
                            {
                                timerInfo.IsExecuting = false;
                                return;
                            }
                            break;
                        case ImportType.DataAndDocs:
                            dataProcessor = new DataInputProcessor(captureApi, wf);
                            Task.Factory.StartNew(() =>
                            {
                                try
                                {
                                    semaphore.Wait();
                                    dataProcessor.InitWorkflow();
                                }
                                catch (Exception)
                                {
                                }
                                finally
                                {
                                    semaphore.Release();
                                }
                            });
                            if (!dataProcessor.Workflow.Published)
                            {
                                timerInfo.IsExecuting = false;
                                return;
                            }
                            break;
                    }
                }
                else
                {
                    throw new Exception("Unable to initiate workflow " + wf.Name + ": Duplicate import location detected");
                }
            }
            catch (Exception e)
            {
                // The error is recorded on the state object and saved. That object can be older
                // than the copy reread from storage.
                historyLogger.VerboseLogging(System.DateTime.Now.ToString() + " An error has occurred: " + e.Message);
                workflow.Error = true;
                workflow.ErrorMessage = e.Message;
                try
                {
                    dataAccess.UpdateWorkflow(workflow);
                }
                catch (Exception ex)
                {
                    historyLogger.VerboseLogging(System.DateTime.Now.ToString() + " Unable to update workflow: " + ex.Message);
                }
            }

            // Re-arming with the workflow's frequency puts the next run one full period after this
            // dispatch. IsExecuting therefore covers only this callback, not the background import
            // task.
            timerInfo.Timer.Change(timerInfo.Frequency, timerInfo.Frequency);
            timerInfo.IsExecuting = false;
        }

        /// <summary>
        /// Creates timers for published workflows that have none yet. Returns false only while no
        /// list has been loaded, and true even when the list is empty.
        /// </summary>
        private bool RunPublishedWorkflows(bool runImmediately = false)
        {
            bool workflowsPublished = false;

            if (PublishedWorkflows == null)
                return false;

            if (PublishedWorkflows.Count() == 0)
            {
                historyLogger.VerboseLogging(System.DateTime.Now.ToString() + " Unable to initiate workflows: Workflows have not been mapped or are not published");
            }
            else
            {
                lock (Timers)
                foreach (UtilityWorkflow workflow in PublishedWorkflows)
                {
                    // Any existing timer, running or idle, makes this workflow skip, so existing
                    // schedules stay unchanged.
                    if (Timers.Exists(t => t.ID == workflow.ID))
                    {
                        //workflow import is currently running
                        historyLogger.VerboseLogging(System.DateTime.Now.ToString() + " The import is currently running for workflow " + workflow.Name);
                        continue;
                    }

                    // With runImmediately, every new timer fires at once; otherwise the first run
                    // is timed from LastPoll.
                    if (workflowsPublished || runImmediately)
                    {
                        //if the timers haven't been initialized then set the workflow to import immediately
                        Timer timer = new Timer(RunWorkflowImport, workflow, TimeSpan.Zero, workflow.Frequency);
                        Timers.Add(new WorkflowTimer(timer, workflow.ID, workflow.Frequency));
                    }
                    else
                    {
                        //if the timers have been initialized then calculate when the workflow needs to first be run
                        TimeSpan timeSinceLastPoll = DateTime.Now - workflow.LastPoll;
                        TimeSpan pollFrequency = workflow.Frequency;

                        // Example: with a 30-minute frequency, a last poll 10 minutes ago gives a
                        // first run in 20 minutes, while one 45 minutes ago runs now. A period
                        // that has exactly elapsed takes the else branch with a zero delay.
                        if (pollFrequency < timeSinceLastPoll)
                        {
                            //if the current time minus the last poll is greater than the frequency then immediately import
                            Timer timer = new Timer(RunWorkflowImport, workflow, TimeSpan.Zero, pollFrequency);
                            Timers.Add(new WorkflowTimer(timer, workflow.ID, pollFrequency));
                        }
                        else
                        {
                            TimeSpan timeUntilImport = pollFrequency - timeSinceLastPoll;
                            Timer timer = new Timer(RunWorkflowImport, workflow, timeUntilImport, pollFrequency);
                            Timers.Add(new WorkflowTimer(timer, workflow.ID, pollFrequency));
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// The retry timer stops only after the API fetch succeeded and a published list exists.
        /// Otherwise it fires again after five minutes.
        /// </summary>
        private void RetryWorkflows(object state)
        {
            bool workflowsLoaded = LoadPublishedWorkflows();
            bool timersEnabled = RunPublishedWorkflows(false);

            if (workflowsLoaded && timersEnabled)
            {
                retryTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>
        /// A null state (from the update timer) means API fetch errors are logged and swallowed. A
        /// non-null state (from UpdateWorkflows) rethrows them to the caller. Errors after the
        /// fetch are only logged in either case.
        /// </summary>
        private void UpdateAndRunWorkflows(object state)
        {           
            List<UtilityWorkflow> allWorkflows = null;

            try
            {
                historyLogger.VerboseLogging(System.DateTime.Now.ToString() + " Requesting workflows from Capture API Server");
                allWorkflows = GetWorkflows();
                historyLogger.VerboseLogging(System.DateTime.Now.ToString() + $" Successfully returned {allWorkflows.Count} workflows from CaptureAPI.");
            }
            catch (Exception e)
            {
                historyLogger.VerboseLogging(System.DateTime.Now.ToString() + " Unable to update workflows: " + e.Message);
                if (state != null)
                {
                    throw;
                }
            }            

            try
            {
                if (allWorkflows != null)
                {
                    //map current workflows properties to capture workflow properties 
                    var currentWokflows = dataAccess.GetUtilityWorkflows();
                    // Here AllWorkflows becomes the mapped list itself rather than a fresh read
                    // from storage.
                    AllWorkflows = dataAccess.MapCurrentWorkflowsToCaptureWorkflows(currentWokflows, allWorkflows);
                    dataAccess.UpdateWorkflows(AllWorkflows);

                    // An empty API result also takes this branch. PublishedWorkflows becomes
                    // empty, so idle timers are removed and no new ones are created.
                    PublishedWorkflows = AllWorkflows.Where(wf => wf.Published && !string.IsNullOrEmpty(wf.SourcePath)).OrderByDescending(wf => wf.SaveDate).ToList();

                    //remove current timers that are not running
                    RemoveNotExecutingTimers();

                    //start timers for remaining workflows
                    RunPublishedWorkflows(false);

                    historyLogger.VerboseLogging(System.DateTime.Now.ToString() + " Workflows updated");
                }
                else if (allWorkflows != null && allWorkflows.Count() == 0)
                {
                    //remove current timers that are not running
                    RemoveNotExecutingTimers();
                    historyLogger.VerboseLogging(System.DateTime.Now.ToString() + " No workflows found");
                }
                else
                {
                    historyLogger.VerboseLogging(System.DateTime.Now.ToString() + " Unable to update workflows");
                }
            }
            catch (Exception e)
            {
                historyLogger.VerboseLogging(System.DateTime.Now.ToString() + " An error has occurred: " + e.Message);
            }
        }

        /// <summary>
        /// Returns whether sourcePath is free for the stored workflow with this ID, judged by that
        /// workflow's stored import type. Unpublished workflows never conflict. Taking the path as
        /// an argument lets a proposed path be checked before it is saved.
        /// </summary>
        private bool HasUniqueImport(string workflowId, string sourcePath)
        {
            var workflows = dataAccess.GetUtilityWorkflows();
            var workflow = workflows.Find(wf => wf.ID == workflowId);
            var importType = workflow.ImportSettings.ImportType;

            switch (importType)
            {
                case ImportType.File:
                    var fileWorkflows = workflows.FindAll(wf =>
                        wf.ID != workflow.ID &&
                        wf.ImportSettings.ImportType == ImportType.File &&
                        wf.Published
                    );
                    foreach (var w in fileWorkflows)
                    {
                        // Paths are compared with ordinal string equality, so a difference in case
                        // or a trailing separator counts as a different location.
                        if (sourcePath == w.SourcePath)
                        {
                            return false;
                        }
                    }
                    return true;
                case ImportType.DataAndDocs:
                    var dataWorkflows = workflows.FindAll(wf =>
                        wf.ID != workflow.ID &&
                        wf.ImportSettings.ImportType == ImportType.DataAndDocs &&
                        wf.Published
                    );
                    foreach (var w in dataWorkflows)
                    {
                        // Data imports conflict only when both the path and the SourceType match;
                        // for example, the same folder with SourceType 1 and SourceType 2 is
                        // allowed.
                        if (sourcePath == w.SourcePath && workflow.ImportSettings.SourceType == w.ImportSettings.SourceType)
                        {
                            return false;
                        }
                    }
                    return true;
            }

            // Any other import type counts as not unique.
            return false;
        }

        /// <summary>
        /// A too-old server version becomes a VERSION ERROR fault, which the first catch rethrows
        /// unchanged. Any other failure, such as an unreachable server, becomes a CONNECTION ERROR
        /// fault.
        /// </summary>
        public bool Ping()
        {
            try
            {
                Version gcVersion = GetGCVersion();
                if(gcVersion <= incompatibleVersion)
                {
                    ServiceFault serviceFault = new ServiceFault();
                    serviceFault.Status = "VERSION ERROR";
                    serviceFault.Message = $"Version {gcVersion} of GlobalCapture installed. Please update GlobalCapture in order to proceed.";
                    serviceFault.Description = $"Version {gcVersion} of GlobalCapture installed. Please update GlobalCapture in order to proceed.";
                    historyLogger.VerboseLogging(System.DateTime.Now.ToString() + $" An error has occurred connecting to the Capture server: Version {gcVersion} of GlobalCapture installed. Please update GlobalCapture in order to proceed.");
                    throw new FaultException<ServiceFault>(serviceFault, new FaultReason("An error has occurred connecting to the Capture server"));
                }
            }
            catch (FaultException<ServiceFault>)
            {
                throw;
            }
            catch (Exception e)
            {
                ServiceFault serviceFault = new ServiceFault();
                serviceFault.Status = "CONNECTION ERROR";
                serviceFault.Message = "An error has occurred connecting to the Capture server";
                serviceFault.Description = e.Message;
                historyLogger.VerboseLogging(System.DateTime.Now.ToString() + " An error has occurred connecting to the Capture server: " + e.Message);
                throw new FaultException<ServiceFault>(serviceFault, new FaultReason("An error has occurred connecting to the Capture server"));
            }
            return true;
        }

        /// <summary>
        /// Replaces the workflow's timer with one that fires at once and then every Frequency,
        /// unless its callback is running now.
        /// </summary>
        public string RunWorkflowImport(string workflowId, bool runImmediately = false)
        {
            lock (Timers)
            {
                var timerInfo = Timers.FirstOrDefault(t => t.ID == workflowId);

                if (timerInfo != null && timerInfo.IsExecuting)
                {
                    historyLogger.VerboseLogging(System.DateTime.Now.ToString() + " The import is currently running");
                    return "The import is currently running";
                }

                //remove the current timer if it exists
                if (timerInfo != null)
                {
                    timerInfo.Timer.Change(Timeout.Infinite, Timeout.Infinite);
                    timerInfo.Timer.Dispose();
                    Timers.Remove(timerInfo);
                }

                //immediately import
                var workflow = AllWorkflows.Find(wf => wf.ID == workflowId);
                // The workflow is taken from the in-memory AllWorkflows list, not from storage,
                // and is used directly as the timer's state.
                Timer timer = new Timer(RunWorkflowImport, workflow, TimeSpan.Zero, workflow.Frequency);
                Timers.Add(new WorkflowTimer(timer, workflow.ID, workflow.Frequency));

                return "Successfully ran workflow";
            }
        }

        /// <summary>
        /// Reloads workflows from storage, not from the API, and starts an immediate run for every
        /// published workflow whose timer was idle or missing. Timers whose callback is running are
        /// kept, and those workflows are skipped.
        /// </summary>
        public string RunAllWorkflows()
        {          
            historyLogger.VerboseLogging(System.DateTime.Now.ToString() + " Running all workflows");

            string response;
            try
            {
                //remove current timers that are not running
                RemoveNotExecutingTimers();

                AllWorkflows = dataAccess.GetUtilityWorkflows();
                PublishedWorkflows = AllWorkflows.Where(wf => wf.Published && !string.IsNullOrEmpty(wf.SourcePath)).OrderByDescending(wf => wf.SaveDate).ToList();

                //start timers for remaining workflows
                RunPublishedWorkflows(true);

                response = "Successfully ran all workflows";
            }
            catch(Exception e)
            {
                historyLogger.VerboseLogging(System.DateTime.Now.ToString() + " Unable to run workflows: " + e.Message);
                response = "Unable to run workflows: " + e.Message;
            }

            return response;
        }

        /// <summary>
        /// Walks the list backwards so that RemoveAt does not shift entries not yet visited; for
        /// example, with four timers, removing index 2 leaves indexes 0 and 1 in place.
        /// </summary>
        private void RemoveNotExecutingTimers()
        {
            lock (Timers)
            for (int i = Timers.Count-1; i >= 0; i--)
            {
                if (!Timers[i].IsExecuting)
                {
                    Timers[i].Timer.Change(Timeout.Infinite, Timeout.Infinite);
                    Timers[i].Timer.Dispose();
                    Timers.RemoveAt(i);
                }
            }
        }

        public string UpdateSourcePathAndUpdateTimer(string workflowId, string sourcePath)
        {
            // An empty sourcePath clears the location, so only a non-empty path gets the duplicate
            // check.
            if (!string.IsNullOrEmpty(sourcePath))
            {
                if (!HasUniqueImport(workflowId, sourcePath))
                {
                    ServiceFault serviceFault = new ServiceFault();
                    serviceFault.Status = "DUPLICATE SOURCEPATH";
                    serviceFault.Message = "Duplicate Import Location Detected";
                    serviceFault.Description = "A duplicate import location has been detected";
                    historyLogger.VerboseLogging(System.DateTime.Now.ToString() + " A duplicate import location has been detected");
                    throw new FaultException<ServiceFault>(serviceFault, new FaultReason("A duplicate import location has been detected"));
                }
            }

            lock (Timers)
            try
            {
                // The path is saved first and then copied to the in-memory workflow, the object
                // that new timers receive as state.
                dataAccess.UpdateWorkflowSourcePath(workflowId, sourcePath);
                var workflow = AllWorkflows.Find(wf => wf.ID == workflowId);
                workflow.SourcePath = sourcePath;
                var timerInfo = Timers.FirstOrDefault(t => t.ID == workflowId);
                if (!String.IsNullOrEmpty(sourcePath))
                {
                    if (workflow.Published) 
                    {
                        // A new timer waits one full frequency before its first run. An existing
                        // timer keeps its schedule.
                        if (timerInfo == null)
                        {
                            Timer timer = new Timer(RunWorkflowImport, workflow, workflow.Frequency, workflow.Frequency);
                            Timers.Add(new WorkflowTimer(timer, workflow.ID, workflow.Frequency));
                        }
                    }
                }
                else
                {
                    // A running callback keeps its timer. Its next firing reads the cleared path
                    // and removes the timer itself.
                    if (timerInfo != null && timerInfo.IsExecuting)
                    {
                        //DO NOTHING
                    }
                    else if (timerInfo != null)
                    {
                        timerInfo.Timer.Change(Timeout.Infinite, Timeout.Infinite);
                        timerInfo.Timer.Dispose();
                        Timers.Remove(timerInfo);
                    }
                }
                return "Import location updated to " + sourcePath;
            }
            catch (FaultException<ServiceFault>)
            {
                throw;
            }
            catch
            {
                // Any other failure, including an unknown workflowId, is returned as a message
                // rather than as a fault.
                return "Unable to update import location";
            }            
        }

        public string UpdateWorkflows()
        {
            try
            {
                // A non-null state makes API fetch failures propagate so they can be returned as a
                // CONNECTION ERROR fault.
                UpdateAndRunWorkflows(new object());
                return "Workflows updated";
            }
            catch (Exception e)
            {
                ServiceFault serviceFault = new ServiceFault();
                serviceFault.Status = "CONNECTION ERROR";
                serviceFault.Message = "An error has occurred connecting to the Capture server";
                serviceFault.Description = e.Message;
                historyLogger.VerboseLogging(System.DateTime.Now.ToString() + " An error has occurred connecting to the Capture server: " + e.Message);
                throw new FaultException<ServiceFault>(serviceFault, new FaultReason("An error has occurred connecting to the Capture server"));
            }
        }

        public List<UtilityWorkflow> GetUtilityWorkflows()
        {
            try
            {
                return dataAccess.GetUtilityWorkflows();
            }
            catch
            {
                // Any failure is replaced by a generic exception, so the original message is not
                // passed on.
                throw new Exception("Unable to get workflows");
            }
        }

        public string GetUtilityWorkflowsJsonString()
        {
            try
            {
                return dataAccess.GetUtilityWorkflowsJsonString();
            }
            catch
            {
                // As with GetUtilityWorkflows, the original error message is replaced.
                throw new Exception("Unable to get workflows");
            }
        }


        /// <summary>
        /// Validation comes before any value is written: the endpoint must be an absolute URI, and
        /// UpdateFrequency a whole number of hours above zero.
        /// </summary>
        public string UpdateServiceSettings(ServiceSettings serviceSettings)
        {
            try
            {
                Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                if (string.IsNullOrEmpty(serviceSettings.CaptureApiEndpoint) || !Uri.IsWellFormedUriString(serviceSettings.CaptureApiEndpoint, UriKind.Absolute))
                {
                    throw new Exception("Invalid WELVANIX DirectConnect GlobalCapture API URL");
                }
                // A failed parse and a value of zero or less both raise the same Invalid Update
                // Frequency error.
                if (!string.IsNullOrEmpty(serviceSettings.CaptureApiEndpoint) && int.TryParse(serviceSettings.UpdateFrequency, out int updateFrequencyHours))
                {
                    if (updateFrequencyHours > 0)
                    {
                        // Config values change in memory only. config.Save runs last, so a failure
                        // before it, for example in Decrypt, leaves the file unchanged.
                        config.AppSettings.Settings["CaptureApi"].Value = serviceSettings.CaptureApiEndpoint;
                        config.AppSettings.Settings["Username"].Value = serviceSettings.Username;
                        config.AppSettings.Settings["EncryptedPassword"].Value = serviceSettings.EncryptedPassword;
                        // The new client is used by this class's own calls and by dataAccess.
                        captureApi = new CaptureApi(
                            serviceSettings.CaptureApiEndpoint,
                            serviceSettings.Username,
                            StringCipher.Decrypt(serviceSettings.EncryptedPassword, passphrase), 
                            true
                        );
                        dataAccess.CaptureApi = captureApi;
                        config.AppSettings.Settings["UpdateFrequency"].Value = updateFrequencyHours.ToString();
                        // Example: 6 hours gives 21,600,000 ms. The update timer restarts, so its
                        // next firing is one new period from now.
                        var updateFrequencyMs = updateFrequencyHours * 60 * 60 * 1000;
                        updateTimer.Change(updateFrequencyMs, updateFrequencyMs);
                        config.Save();
                        historyLogger.VerboseLogging(System.DateTime.Now.ToString() + " Settings have been updated");
                        return "Settings updated";
                    }
                    else
                    {
                        throw new Exception("Invalid Update Frequency");
                    }
                }
                else
                {
                    throw new Exception("Invalid Update Frequency");
                }
            }
            catch (Exception e)
            {
                ServiceFault serviceFault = new ServiceFault();
                serviceFault.Status = "SETTINGS ERROR";
                serviceFault.Message = "An error has occurred updating the service settings";
                serviceFault.Description = e.Message;
                historyLogger.VerboseLogging(System.DateTime.Now.ToString() + " An error has occurred updating the service settings: " + e.Message);
                throw new FaultException<ServiceFault>(serviceFault, new FaultReason("An error has occurred updating the service settings"));

            }
        }

    }
}
