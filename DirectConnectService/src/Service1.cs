/*
 * Runs the importer as a Windows service named "DirectConnect Import Engine", whose start and stop
 * are handed to DirectConnect.Start and DirectConnect.Stop. The installer class registers the
 * service to start automatically under LocalSystem.
 */
using System.Configuration.Install;
using System.ServiceProcess;
using System.Xml.Serialization;

namespace DirectConnectService
{
    class DirectConnectService : ServiceBase
    {
        public DirectConnectService()
        {
            // This must equal the installer's ServiceName so the service control manager can match
            // the running service to its registration.
            ServiceName = "DirectConnect Import Engine";
        }

        protected override void OnStart(string[] args)
        {
            // The service arguments are passed through unchanged.
            DirectConnect.Start(args);
        }

        protected override void OnStop()
        {
            DirectConnect.Stop();
        }
    }

    [System.ComponentModel.RunInstaller(true)]
    public class DirectConnectServiceInstaller : Installer
    {
        public DirectConnectServiceInstaller()
        {
            var processInstaller = new ServiceProcessInstaller();
            var serviceInstaller = new ServiceInstaller();

            //# Service Account Information
           processInstaller.Account = ServiceAccount.LocalSystem;
           // LocalSystem needs no credentials, so the username and password are cleared.
           processInstaller.Username = null;
           processInstaller.Password = null;

            //# Service Information
            serviceInstaller.DisplayName = "DirectConnect Import Engine";
            serviceInstaller.ServiceName = "DirectConnect Import Engine";
            serviceInstaller.Description = "File system synchronization service, used for importing documents into the cloud ECM repository.";
            serviceInstaller.StartType = ServiceStartMode.Automatic;

            // Both installers are required: one sets the process account and the other registers
            // the service itself.
            this.Installers.Add(processInstaller);
            this.Installers.Add(serviceInstaller);

        }
    }

}
