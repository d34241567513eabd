using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Ixretix.AuthenticationSettings;
using NUnit.Framework;
using Wizard;

namespace Ixretix.DirectConnect.Tests
{
    /// <summary>
    /// Runs the wizard on the X display in DISPLAY, or on an Xvfb (:97) that it starts when DISPLAY is unset.
    /// </summary>
    [Apartment(ApartmentState.STA)]
    public class WizardTests
    {
        private Process xvfb;

        [OneTimeSetUp]
        public void Display()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            {
                xvfb = Process.Start(new ProcessStartInfo("Xvfb", ":97 -screen 0 1024x768x24") { UseShellExecute = false });
                Thread.Sleep(1000);
                Environment.SetEnvironmentVariable("DISPLAY", ":97");
            }
        }

        [OneTimeTearDown]
        public void StopDisplay()
        {
            xvfb?.Kill();
        }

        private static T Get<T>(frmSetup form, string field)
        {
            return (T)typeof(frmSetup).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        [Test]
        public void FinishSavesTheEngineSettingsAndAccountAndStartsTheEngine()
        {
            string url = StandIns.Url.GetLeftPart(UriPartial.Authority);
            string importBase = Path.Combine(Path.GetTempPath(), "dc-wizard-" + Guid.NewGuid().ToString("N"));
            using (frmSetup form = new frmSetup())
            {
                form.Show();
                Get<TextBox>(form, "txtUrl").Text = url;
                Get<TextBox>(form, "txtStartFolder").Text = importBase;
                Get<NumericUpDown>(form, "nudInterval").Value = 2;
                Get<TextBox>(form, "txtUser").Text = "admin";
                Get<TextBox>(form, "txtPassword").Text = "admin";
                Button next = (Button)form.Controls.Find("nextButton", true)[0];
                for (int page = 0; page < 6; page++)
                {
                    next.PerformClick();
                    Application.DoEvents();
                }
            }

            Configuration config = ConfigurationManager.OpenExeConfiguration(Path.Combine(TestContext.CurrentContext.TestDirectory, "directconnectservice.exe"));
            Assert.That(config.AppSettings.Settings["IxretixApi"].Value, Is.EqualTo(url + "/ixretixapi/"));
            Assert.That(config.AppSettings.Settings["ImportBase"].Value, Is.EqualTo(importBase));
            Assert.That(config.AppSettings.Settings["SweepInterval"].Value, Is.EqualTo("120000"));
            using (AuthenticationSettingsManager manager = new AuthenticationSettingsManager())
            {
                Assert.That(manager.GetStoredAdminUser(), Is.EqualTo(@"admin\admin"));
                Assert.That(manager.GetStoredAdminPassword(), Is.EqualTo("admin"));
            }
            // The engine, started as a console program with the saved settings, sweeps the new folder and so creates
            // the folders of the archives it may upload to.
            string archive = Path.Combine(importBase, StandIns.DbName, "Invoices");
            for (int i = 0; i < 100 && !Directory.Exists(archive); i++)
            {
                Thread.Sleep(200);
            }
            foreach (Process engine in Process.GetProcessesByName("directconnectservice"))
            {
                engine.Kill();
            }
            Assert.That(Directory.Exists(archive), Is.True);
        }
    }
}
