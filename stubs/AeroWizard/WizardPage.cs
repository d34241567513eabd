// Stand-in for the AeroWizard library's WizardPage, written for this project from the calls of Wizard's frmSetup.
using System.Windows.Forms;

namespace AeroWizard
{
    /// <summary>
    /// One page of a WizardControl; Text is the page's heading.
    /// </summary>
    public class WizardPage : Panel
    {
        /// <summary>
        /// Whether the Back button is enabled on this page.
        /// </summary>
        public bool AllowBack { get; set; } = true;

        /// <summary>
        /// Whether the Cancel button is enabled on this page.
        /// </summary>
        public bool AllowCancel { get; set; } = true;

        /// <summary>
        /// Whether the Cancel button is shown on this page.
        /// </summary>
        public bool ShowCancel { get; set; } = true;

        /// <summary>
        /// The page Next goes to; null means the following page in WizardControl.Pages.
        /// </summary>
        public WizardPage NextPage { get; set; }

        /// <summary>
        /// Whether this page ends the wizard: its Next button reads Finish.
        /// </summary>
        public bool IsFinishPage { get; set; }
    }
}
