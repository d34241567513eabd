/*
 * Starts the upgrade utility as a single-instance Windows Forms app. A named mutex stops a second
 * copy, and the version of SSInterface.exe, found through a registry value, must be at least 4.5.2
 * before the form opens. Any exception while reading that version is swallowed, so the form still
 * runs.
 */
using System;
using System.Globalization;
using System.Windows.Forms;
using System.Threading;
using System.IO;

namespace DocumentWorkflowUpgradeUtility
{
    internal static class Program
    {

        private static Mutex singleton = new Mutex(true, "WorkflowXChangeUpgradeUtility");

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {

        // The zero timeout makes this test non-blocking: false means another process owns the
        // name.
        if (!singleton.WaitOne(TimeSpan.Zero, true))
            {
                MessageBox.Show("Application is already running. Only one instance of this application is allowed.", "Work XChange Upgrade Utility", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }


            // ensure GA running at least 4.5.2
            try
            {
                string AppVersion = UpgradeUtilityForm.GetFileVersion(Path.Combine(UpgradeUtilityForm.GetRegistryValue("GlobalSearch", "ApLoc"), "SSInterface.exe"));
                // Compare each version part as a number so that multi-digit parts order correctly.
                Version installedVersion = new Version(AppVersion);
                // For example, 4.10.0 passes because minor 10 exceeds 5. A two-part 4.5 has an
                // undefined build, which ranks below 2, so it is rejected.
                if (installedVersion < new Version(4, 5, 2))
                {
                    MessageBox.Show("Utility requires GlobalSearch 4.5.2 or higher.", "Work XChange Upgrade Utility", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

            }
            catch {}

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new UpgradeUtilityForm());

        }

    }
}
