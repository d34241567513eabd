// Stand-in for the AeroWizard library's WizardControl, written for this project from the calls of Wizard's frmSetup:
// shows its pages one at a time under a title bar, with Back, Next/Finish and Cancel buttons.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace AeroWizard
{
    /// <summary>
    /// A page-by-page wizard: Next follows each page's NextPage (or the next page in Pages), Back returns the way
    /// it came, and Finish on the last or finish page raises Finished and closes the form.
    /// </summary>
    public class WizardControl : UserControl, ISupportInitialize
    {
        private readonly PictureBox titleImage = new PictureBox { Location = new Point(8, 8), Size = new Size(32, 32), SizeMode = PictureBoxSizeMode.CenterImage };
        private readonly Label titleLabel = new Label { Location = new Point(48, 8), AutoSize = true, Font = new Font(FontFamily.GenericSansSerif, 12f) };
        private readonly Label pageLabel = new Label { Location = new Point(48, 30), AutoSize = true };
        private readonly Panel body = new Panel { Dock = DockStyle.Fill };
        private readonly Button backButton = new Button { Name = "backButton", Text = "< Back", Anchor = AnchorStyles.Top | AnchorStyles.Right };
        private readonly Button nextButton = new Button { Name = "nextButton", Text = "Next >", Anchor = AnchorStyles.Top | AnchorStyles.Right };
        private readonly Button cancelButton = new Button { Name = "cancelButton", Text = "Cancel", Anchor = AnchorStyles.Top | AnchorStyles.Right };
        private readonly Stack<WizardPage> history = new Stack<WizardPage>();
        private WizardPage current;
        private Icon titleIcon;

        /// <summary>
        /// Raised when Finish is clicked.
        /// </summary>
        public event EventHandler Finished;

        /// <summary>
        /// Builds the title bar, the page area and the button bar.
        /// </summary>
        public WizardControl()
        {
            Panel header = new Panel { Dock = DockStyle.Top, Height = 56 };
            header.Controls.AddRange(new Control[] { titleImage, titleLabel, pageLabel });
            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = 40 };
            footer.Controls.AddRange(new Control[] { backButton, nextButton, cancelButton });
            footer.Layout += (s, e) =>
            {
                cancelButton.Location = new Point(footer.Width - cancelButton.Width - 12, 8);
                nextButton.Location = new Point(cancelButton.Left - nextButton.Width - 6, 8);
                backButton.Location = new Point(nextButton.Left - backButton.Width - 6, 8);
            };
            backButton.Click += (s, e) => ShowPage(history.Pop());
            nextButton.Click += (s, e) => Next();
            cancelButton.Click += (s, e) => FindForm()?.Close();
            Controls.AddRange(new Control[] { body, footer, header });
        }

        /// <summary>
        /// The pages in their default order.
        /// </summary>
        public List<WizardPage> Pages { get; } = new List<WizardPage>();

        /// <summary>
        /// The wizard's title, shown in the title bar.
        /// </summary>
        public string Title
        {
            get { return titleLabel.Text; }
            set { titleLabel.Text = value; }
        }

        /// <summary>
        /// The icon shown in the title bar.
        /// </summary>
        public Icon TitleIcon
        {
            get { return titleIcon; }
            set { titleIcon = value; titleImage.Image = value?.ToBitmap(); }
        }

        /// <summary>
        /// Whether progress is shown in the taskbar button (there is no taskbar progress here: only kept).
        /// </summary>
        public bool ShowProgressInTaskbarIcon { get; set; }

        /// <summary>
        /// When false, the parent form's caption is set to Title.
        /// </summary>
        public bool SuppressParentFormCaptionSync { get; set; }

        /// <summary>
        /// When false, the parent form's icon is set to TitleIcon.
        /// </summary>
        public bool SuppressParentFormIconSync { get; set; }

        /// <summary>
        /// Starts initialisation (nothing is shown until EndInit).
        /// </summary>
        public void BeginInit()
        {
        }

        /// <summary>
        /// Shows the first page.
        /// </summary>
        public void EndInit()
        {
            history.Clear();
            if (Pages.Count > 0)
            {
                ShowPage(Pages[0]);
            }
        }

        /// <summary>
        /// Takes the parent form's caption and icon from Title and TitleIcon unless suppressed.
        /// </summary>
        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            Form form = FindForm();
            if (form != null && !SuppressParentFormCaptionSync)
            {
                form.Text = Title;
            }
            if (form != null && !SuppressParentFormIconSync && TitleIcon != null)
            {
                form.Icon = TitleIcon;
            }
        }

        private bool IsLast(WizardPage page)
        {
            return page.IsFinishPage || (page.NextPage == null && Pages.IndexOf(page) == Pages.Count - 1);
        }

        private void Next()
        {
            if (IsLast(current))
            {
                Finished?.Invoke(this, EventArgs.Empty);
                FindForm()?.Close();
                return;
            }
            history.Push(current);
            ShowPage(current.NextPage ?? Pages[Pages.IndexOf(current) + 1]);
        }

        private void ShowPage(WizardPage page)
        {
            body.Controls.Clear();
            page.Dock = DockStyle.Fill;
            body.Controls.Add(page);
            current = page;
            pageLabel.Text = page.Text;
            backButton.Enabled = page.AllowBack && history.Count > 0;
            cancelButton.Visible = page.ShowCancel;
            cancelButton.Enabled = page.AllowCancel;
            nextButton.Text = IsLast(page) ? "Finish" : "Next >";
        }
    }
}
