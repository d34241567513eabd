/*
 * Installs and uninstalls the Windows service through the framework installer. InitializeComponent
 * registers a process installer for the LocalSystem account and a service installer with automatic
 * start; the service installer's Committed event starts the service. Install runs the base
 * install, writes the endpoint, credentials and file paths into the service's .config file, and
 * copies a shortcut to the Desktop and Start Menu when asked. Uninstall runs the base uninstall,
 * then reopens the same .config to find and delete the workflows file, the log and both shortcuts,
 * so it relies on the values Install wrote. Every exception is rethrown to the installer.
 */
using Ixretix.Cryptography;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.ServiceProcess;

namespace Ixretix.WELVANIXDirectConnectService
{
    /// <summary>
    /// RunInstaller(true) lets installation tools find and run this class from the assembly.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private ServiceProcessInstaller process;
        private ServiceInstaller service;
        private ServiceProcessInstaller WELVANIXDirectConnectServiceProcessInstaller;
        private ServiceInstaller WELVANIXDirectConnectServiceInstaller;

        /// <summary>
        /// The same file name is the copy source next to the assembly, the target on the Desktop
        /// and Start Menu, and the file deleted on uninstall.
        /// </summary>
        readonly string shortcutFileName = @"WELVANIX DirectConnect.lnk";
        /// <summary>
        /// Passphrase given to StringCipher.Encrypt for the stored password. Reading
        /// EncryptedPassword back needs the same passphrase.
        /// </summary>
        readonly string passwordToken = "<encryption-passphrase>";
        private IContainer components = null;
        System.Configuration.Configuration m_configFile;
        /// <summary>
        /// Set each time AddConfigurationValues or RemoveFiles opens the mapped .config file. It is
        /// null until then.
        /// </summary>
        public System.Configuration.Configuration Configuration
        {
            get { return m_configFile; }
            private set { m_configFile = value; }
        }

        /// <summary>
        /// Executes on service install
        /// </summary>
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Calls parent class's install method
        /// </summary>
        /// <param name="stateSaver"></param>
        public override void Install(System.Collections.IDictionary stateSaver)
        {
            base.Install(stateSaver);
            // A failure here fails the install, and the installer then rolls it back.
            AddConfigurationValues();
            CopyShortcuts();
        }

        /// <summary>
        /// Calls the commit method of the parent class
        /// </summary>
        /// <param name="savedState"></param>
        public override void Commit(System.Collections.IDictionary savedState)
        {
            base.Commit(savedState);
        }

        /// <summary>
        /// Context.Parameters holds the values passed on the install command line. An empty or
        /// missing CAPTUREAPI, USERNAME or PASSWORD falls back to the defaults below. The password,
        /// given or default, is always encrypted before it is stored.
        /// </summary>
        private void AddConfigurationValues()
        {
            try
            {
                //Capture API URL                
                string captureAPIEndpoint = string.IsNullOrEmpty(Context.Parameters["CAPTUREAPI"]) ? @"http://localhost/IxretixCaptureapi" : Context.Parameters["CAPTUREAPI"];

                string username = string.IsNullOrEmpty(Context.Parameters["USERNAME"]) ? @"Username" : Context.Parameters["USERNAME"];
                string encryptedPassword = string.IsNullOrEmpty(Context.Parameters["PASSWORD"]) ? StringCipher.Encrypt("Password", passwordToken) : StringCipher.Encrypt(Context.Parameters["PASSWORD"], passwordToken);
                // The installer supplies assemblypath, and appending .config gives the service's
                // own configuration file, e.g. C:\App\Service.exe becomes
                // C:\App\Service.exe.config.
                string assemblyPath = Context.Parameters["assemblypath"];
                string modAssemblyPath = assemblyPath + ".config";
                System.Configuration.ExeConfigurationFileMap fileMap = new System.Configuration.ExeConfigurationFileMap();
                fileMap.ExeConfigFilename = modAssemblyPath;
                Configuration = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(fileMap, System.Configuration.ConfigurationUserLevel.None);

                // The indexer returns null for a key that is not present, so each of these six
                // keys must already exist in the shipped .config or the assignment throws
                // NullReferenceException. The three paths share one folder under the installing
                // account's LocalApplicationData.
                Configuration.AppSettings.Settings["workflowLogPath"].Value = Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData) + "\\Square 9 Beltanix\\WELVANIX DirectConnect\\" + "WELVANIXDirectConnectLog.log";
                Configuration.AppSettings.Settings["WorkflowsPath"].Value = Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData) + "\\Square 9 Beltanix\\WELVANIX DirectConnect\\" + "Workflows.txt";
                Configuration.AppSettings.Settings["WorkflowsDBPath"].Value = Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData) + "\\Square 9 Beltanix\\WELVANIX DirectConnect\\" + "Workflows.db";
                Configuration.AppSettings.Settings["CaptureApi"].Value = captureAPIEndpoint;
                Configuration.AppSettings.Settings["Username"].Value = username;
                Configuration.AppSettings.Settings["EncryptedPassword"].Value = encryptedPassword;

                // Nothing is written to disk until Save, so an exception above leaves the file
                // unchanged.
                Configuration.Save();
            }
            catch
            {
                throw;
            }
        }
        private void CopyShortcuts()
        {
            try
            {
                //Copy shortcuts to the Desktop and StartMenu
                string assemblyPath = Context.Parameters["assemblypath"];
                string directory = Path.GetDirectoryName(assemblyPath);
                string sourcePath = Path.Combine(directory, shortcutFileName);

                // Any non-empty DESKTOPSHORTCUT value enables the copy. An absent or empty
                // parameter skips it, and so does a missing shortcut next to the assembly.
                string createShortcut = Context.Parameters["DESKTOPSHORTCUT"];

                string desktopDest = Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);

                string destinationPath = Path.Combine(desktopDest, shortcutFileName);
                if (File.Exists(sourcePath) && !string.IsNullOrEmpty(createShortcut))
                {
                    // Overwrite is true, so an existing shortcut of the same name is replaced.
                    File.Copy(sourcePath, destinationPath, true);
                }

                // The key is read with exactly this spelling, so the install command must pass
                // STARTMENUTSHORTCUT for the Start Menu copy to happen.
                string createStartMenuShortcut = Context.Parameters["STARTMENUTSHORTCUT"];
                string startMenuDest = Environment.GetFolderPath(System.Environment.SpecialFolder.StartMenu);

                string startMenuPath = Path.Combine(startMenuDest, shortcutFileName);
                if (File.Exists(sourcePath) && !string.IsNullOrEmpty(createStartMenuShortcut))
                {
                    File.Copy(sourcePath, startMenuPath, true);
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Calls the rollback method of the parent class
        /// </summary>
        /// <param name="savedState"></param>
        public override void Rollback(System.Collections.IDictionary savedState)
        {
            base.Rollback(savedState);
        }

        /// <summary>
        /// Calls the uninstall method of the parent class
        /// </summary>
        /// <param name="savedState"></param>
        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            // The base uninstall runs first. RemoveFiles then reads its paths from the .config, so
            // it works only while that file and its WorkflowsPath and workflowLogPath keys are
            // still present.
            base.Uninstall(savedState);

            try
            {
                RemoveFiles();
            }
            catch (Exception)
            {
                throw;
            }
        }
        private void RemoveFiles()
        {
            string assemblyPath = Context.Parameters["assemblypath"];
            string modAssemblyPath = assemblyPath + ".config";
            System.Configuration.ExeConfigurationFileMap fileMap = new System.Configuration.ExeConfigurationFileMap();
            fileMap.ExeConfigFilename = modAssemblyPath;
            Configuration = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(fileMap, System.Configuration.ConfigurationUserLevel.None);

            string filePath = Configuration.AppSettings.Settings["WorkflowsPath"].Value;
            string logPath = Configuration.AppSettings.Settings["workflowLogPath"].Value;

            string desktopDest = Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);

            string desktopDestinationPath = Path.Combine(desktopDest, shortcutFileName);

            string startMenuDest = Environment.GetFolderPath(System.Environment.SpecialFolder.StartMenu);

            string startMenuPath = Path.Combine(startMenuDest, shortcutFileName);
            // Each delete is guarded by File.Exists, so files that are already gone are skipped
            // rather than raising an error.
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
            if (File.Exists(logPath))
            {
                File.Delete(logPath);
            }

            if (File.Exists(desktopDestinationPath))
            {
                File.Delete(desktopDestinationPath);
            }

            if (File.Exists(startMenuPath))
            {
                File.Delete(startMenuPath);
            }
        }
        /// <summary>
        /// Runs after the install commits and starts the service under the name the service
        /// installer registered. A start failure is rethrown to the installer.
        /// </summary>
        private void WELVANIXDirectConnectServiceInstaller_Committed(object sender, System.Configuration.Install.InstallEventArgs e)
        {
            var serviceInstaller = (ServiceInstaller)sender;

            try
            {
                using (var serviceController = new ServiceController(serviceInstaller.ServiceName))
                {
                    serviceController.Start();
                }
            }
            catch (Exception ex)
            {
                throw (ex);
            }
        }

        private void WELVANIXDirectConnectServiceProcessInstaller_AfterInstall(object sender, System.Configuration.Install.InstallEventArgs e)
        {

        }

        /// <summary>
        /// Disposes of the installer components
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // components is never assigned here, so it stays null and only base.Dispose does work.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Registers the service to run as LocalSystem, so Username and Password stay null, and to
        /// start automatically. Both installers join Installers, so the base Install, Commit and
        /// Uninstall run them.
        /// </summary>
        private void InitializeComponent()
        {
            this.WELVANIXDirectConnectServiceProcessInstaller = new ServiceProcessInstaller();
            this.WELVANIXDirectConnectServiceInstaller = new ServiceInstaller();
            // 
            // WELVANIXDirectConnectServiceProcessInstaller
            // 
            this.WELVANIXDirectConnectServiceProcessInstaller.Account = ServiceAccount.LocalSystem;
            this.WELVANIXDirectConnectServiceProcessInstaller.Password = null;
            this.WELVANIXDirectConnectServiceProcessInstaller.Username = null;
            this.WELVANIXDirectConnectServiceProcessInstaller.AfterInstall += new InstallEventHandler(this.WELVANIXDirectConnectServiceProcessInstaller_AfterInstall);
            // 
            // WELVANIXDirectConnectServiceInstaller
            // 
            this.WELVANIXDirectConnectServiceInstaller.Description = "Square 9 GC WELVANIX DirectConnect";
            this.WELVANIXDirectConnectServiceInstaller.ServiceName = "GlobalCapture WELVANIX DirectConnect Service";
            this.WELVANIXDirectConnectServiceInstaller.StartType = ServiceStartMode.Automatic;
            this.WELVANIXDirectConnectServiceInstaller.Committed += new InstallEventHandler(this.WELVANIXDirectConnectServiceInstaller_Committed);
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new Installer[] {
                this.WELVANIXDirectConnectServiceProcessInstaller,
                this.WELVANIXDirectConnectServiceInstaller});
        }
    }
}
