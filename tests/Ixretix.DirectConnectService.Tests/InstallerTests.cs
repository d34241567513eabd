using System;
using System.Configuration;
using System.Configuration.Install;
using System.IO;
using System.Reflection;
using Ixretix.Cryptography;
using Ixretix.WELVANIXDirectConnectService;
using NUnit.Framework;

namespace Ixretix.DirectConnectService.Tests
{
    /// <summary>
    /// The service's installer steps as its Install/Uninstall run them, with the parameters in its Context and the
    /// exe's config copied into a folder of its own. Install and Uninstall themselves start with the service
    /// installer's, which needs the SCM (Mono: NotImplementedException), so the steps are called directly.
    /// </summary>
    [TestFixture]
    public class InstallerTests
    {
        private static void Step(ProjectInstaller installer, string name)
        {
            typeof(ProjectInstaller).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(installer, null);
        }

        [Test]
        public void InstallWritesTheSettingsAndUninstallRemovesTheFiles()
        {
            string exe = Path.Combine(StandIns.Folder(), "Ixretix.WELVANIXDirectConnectService.exe");
            File.Copy(Path.Combine(TestContext.CurrentContext.TestDirectory, "Ixretix.WELVANIXDirectConnectService.exe.config"), exe + ".config");
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(exe), "WELVANIX DirectConnect.lnk"), "shortcut");
            string shortcut = Path.Combine(Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Desktop)).FullName, "WELVANIX DirectConnect.lnk");
            File.Delete(shortcut);
            ProjectInstaller installer = new ProjectInstaller { Context = new InstallContext() };
            installer.Context.Parameters["assemblypath"] = exe;
            installer.Context.Parameters["CAPTUREAPI"] = "http://capture.example/api";
            installer.Context.Parameters["USERNAME"] = "ann";
            installer.Context.Parameters["PASSWORD"] = "secret";
            installer.Context.Parameters["DESKTOPSHORTCUT"] = "1";

            Step(installer, "AddConfigurationValues");
            Step(installer, "CopyShortcuts");
            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = exe + ".config" }, ConfigurationUserLevel.None);
            Assert.That(config.AppSettings.Settings["CaptureApi"].Value, Is.EqualTo("http://capture.example/api"));
            Assert.That(config.AppSettings.Settings["Username"].Value, Is.EqualTo("ann"));
            Assert.That(StringCipher.Decrypt(config.AppSettings.Settings["EncryptedPassword"].Value, "<encryption-passphrase>"), Is.EqualTo("secret"));
            Assert.That(File.Exists(shortcut), Is.True);

            string workflows = config.AppSettings.Settings["WorkflowsPath"].Value;
            Directory.CreateDirectory(Path.GetDirectoryName(workflows));
            File.WriteAllText(workflows, "[]");
            Step(installer, "RemoveFiles");
            Assert.That(File.Exists(workflows) || File.Exists(shortcut), Is.False);
        }
    }
}
