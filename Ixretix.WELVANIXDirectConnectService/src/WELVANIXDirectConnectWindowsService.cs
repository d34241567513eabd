/*
 * Windows service that hosts the WCF contract on a local named pipe. OnStart closes any earlier
 * host, creates one WELVANIXDirectConnectWCFService instance, opens a ServiceHost for it, and only
 * then calls StartService. A failure is logged and rethrown, so the start fails. OnStop closes the
 * host and clears the field. The log file is created once in the constructor, before either runs.
 */
using System.ServiceProcess;
using Ixretix.CaptureConnector;
using Ixretix.Workflows.Objects;
using Ixretix.Workflows.ProcessEngine;
using System;
using System.Linq.Expressions;
using System.ServiceModel;

namespace Ixretix.WELVANIXDirectConnectService

{
    /// <summary>
    /// Main Class of the WELVANIX DirectConnect Windows Service
    /// </summary>
    public class WELVANIXDirectConnectWindowsService : ServiceBase
    {
        /// <summary>
        /// Public and kept across OnStart and OnStop. Null means no host is open.
        /// </summary>
        public ServiceHost serviceHost = null;
        HistoryLogger historyLogger = new HistoryLogger();
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Initial constructor defines the service process
        /// </summary>
        public WELVANIXDirectConnectWindowsService()
        {
            this.InitializeComponent();
            this.historyLogger.CreateLogFile();
        }

        /// <summary>
        /// Starts the Service
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
            // Closing a host left from an earlier start releases the pipe address before a new
            // host binds it.
            if (serviceHost != null)
            {
                serviceHost.Close();
            }

            this.historyLogger.VerboseLogging(DateTime.Now.ToString() + " Starting WELVANIX DirectConnect");

            WELVANIXDirectConnectWCFService service = new WELVANIXDirectConnectWCFService();

            try
            {
                serviceHost = new ServiceHost(service, new Uri("net.pipe://localhost/WELVANIXDirectConnect"));
                serviceHost.AddServiceEndpoint(typeof(ICTSDirectConnectWCFService), new NetNamedPipeBinding(), "service");
                serviceHost.Open();

                // Reached only after Open succeeds, so a failed open never starts the service's
                // work.
                service.StartService();
            }
            catch (Exception ex)
            {
                this.historyLogger.VerboseLogging(DateTime.Now.ToString() + " " + ex.Message);
                // A bare throw keeps the original stack trace and lets the service host report the
                // start as failed.
                throw;
            }
        }
        /// <summary>
        /// Stops the Service
        /// </summary>
        protected override void OnStop()
        {
            // The guard makes a stop without a successful start, or a second stop, do nothing.
            if (serviceHost != null)
            {
                this.historyLogger.VerboseLogging(DateTime.Now.ToString() + " Stopping WELVANIX DirectConnect");
              
                serviceHost.Close();
                serviceHost = null;
            }
        }

        /// <summary>
        /// Disposes of the service components 
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the name of the service
        /// </summary>
        private void InitializeComponent()
        {
            // 
            // WELVANIXDirectConnectWindowsService
            // 
            this.ServiceName = "WELVANIXDirectConnectService";
        }
    }

}
