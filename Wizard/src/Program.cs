namespace Wizard {
    using System;
    using System.Windows.Forms;

    internal static class Program {
        /// <summary>
        /// Opens the setup wizard.
        /// </summary>
        [STAThread]
        private static void Main() {
            Application.Run(new frmSetup());
        }
    }
}
