using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using DocumentWorkflow = DocumentWorkflowUpgradeUtility.DWObjects.DocumentWorkflow;

namespace DocumentWorkflowUpgradeUtility
{
    #region ArchivePanel
    /// <summary>
    /// One archive inside a database card: the name of the new workflow, the publish option and a
    /// grid of the archive's old workflows. Only workflows that pass validation can be ticked.
    /// </summary>
    internal class ArchivePanel
    {
        #region Properties
        internal Panel Panel { get; }
        internal DataGridView DwfGrid { get; }
        internal TextBox WorkflowNameTxtBox { get; }
        internal ToolTip WorkflowNameTooltip { get; }
        internal int ArchiveId { get; }
        internal string ArchiveName { get; }
        // variable to hold the no of workflow selected for import
        internal int ImportCheckedCount { get; private set; }
        #endregion
        #region Fields
        private Database _db;
        private readonly CheckBox _publishChk;
        private readonly Action _importCountChangedCallback;
        private readonly Action _licenseAvailChangeCallback;
        private readonly Action _checkInvalidCallback;
        #endregion
        #region Constructor
        internal ArchivePanel(Database db, List<DocumentWorkflow> dwfs, int archiveId, string archiveName, bool allowPublish,
            Action importCountChangedCallback, Action licenseAvailChangeCallback, Action checkInvalidCallback)
        {
            _db = db;
            ArchiveId = archiveId;
            ArchiveName = archiveName;
            _importCountChangedCallback = importCountChangedCallback;
            _licenseAvailChangeCallback = licenseAvailChangeCallback;
            _checkInvalidCallback = checkInvalidCallback;

            Panel = new Panel()
            {
                Name = "archivePanel" + archiveId,
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(3, 0, 3, 7),
                Size = new Size(515, 30)
            };
            Label archiveLbl = new Label()
            {
                Name = "archivePanelLabel" + archiveId,
                Text = archiveName,
                Location = new Point(5, 5),
                Size = new Size(150, 20),
                TextAlign = ContentAlignment.MiddleLeft
            };
            WorkflowNameTxtBox = new TextBox()
            {
                Name = "archivePanelWorkflowName" + archiveId,
                Text = db.FindUniqueGAWorkflowName(archiveName + " Action"),
                Location = new Point(160, 5),
                Size = new Size(250, 20)
            };
            WorkflowNameTooltip = new ToolTip();
            _publishChk = new CheckBox()
            {
                Name = "archivePanelPublish" + archiveId,
                Text = "Publish",
                Location = new Point(420, 5),
                Size = new Size(85, 20),
                Enabled = allowPublish
            };
            DwfGrid = new DataGridView()
            {
                Name = "archivePanelGrid" + archiveId,
                Location = new Point(5, 30),
                Width = 503,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                ScrollBars = ScrollBars.None,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = 22,
                BackgroundColor = SystemColors.Window
            };
            DwfGrid.Columns.Add(new DataGridViewCheckBoxColumn() { Name = "importCol", HeaderText = "Import", Width = 50 });
            DwfGrid.Columns.Add(new DataGridViewTextBoxColumn() { Name = "idCol", ValueType = typeof(int), Visible = false });
            DwfGrid.Columns.Add(new DataGridViewTextBoxColumn() { Name = "nameCol", HeaderText = "Work XChange Workflow", Width = 180, ReadOnly = true });
            DwfGrid.Columns.Add(new DataGridViewTextBoxColumn() { Name = "statusCol", HeaderText = "Status", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, ReadOnly = true });

            // A tick is committed at once, so the counters follow every click.
            DwfGrid.CellContentClick += (object sender, DataGridViewCellEventArgs e) =>
            {
                DwfGrid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            DwfGrid.CellValueChanged += (object sender, DataGridViewCellEventArgs e) =>
            {
                if (e.RowIndex >= 0 && DwfGrid.Columns[e.ColumnIndex].Name == "importCol")
                {
                    CountChecked();
                }
            };
            WorkflowNameTxtBox.TextChanged += (object sender, EventArgs e) => _checkInvalidCallback.Invoke();
            _publishChk.CheckedChanged += (object sender, EventArgs e) => _licenseAvailChangeCallback.Invoke();

            Panel.Controls.Add(archiveLbl);
            Panel.Controls.Add(WorkflowNameTxtBox);
            Panel.Controls.Add(_publishChk);
            Panel.Controls.Add(DwfGrid);
            FillRows(dwfs);
        }
        #endregion
        #region Methods
        /// <summary>
        /// Refills the grid with the archive's current workflows after a reload; ticks are cleared
        /// and the name is proposed again, since the previous one may now be taken.
        /// </summary>
        internal void UpdateRows(List<DocumentWorkflow> dwfs, Database db, bool allowPublish)
        {
            _db = db;
            _publishChk.Enabled = allowPublish;
            if (!allowPublish)
            {
                _publishChk.Checked = false;
            }
            WorkflowNameTxtBox.Text = db.FindUniqueGAWorkflowName(ArchiveName + " Action");
            FillRows(dwfs);
        }
        /// <summary>
        /// The new workflow is published when the option is ticked and workflows are ticked for import.
        /// </summary>
        internal bool IsPublish()
        {
            return _publishChk.Enabled && _publishChk.Checked && ImportCheckedCount > 0;
        }
        internal string GetWorkflowName()
        {
            return WorkflowNameTxtBox.Text.Trim();
        }
        /// <summary>
        /// One row per workflow with its validation messages; a workflow that is invalid, already
        /// converted or not supported cannot be ticked.
        /// </summary>
        private void FillRows(List<DocumentWorkflow> dwfs)
        {
            DwfGrid.Rows.Clear();
            foreach (DocumentWorkflow dwf in dwfs)
            {
                List<string> messages = new List<string>();
                foreach (KeyValuePair<string, string> message in _db.ValidateDocumentWorkflow(dwf))
                {
                    messages.Add(message.Value);
                }
                string status = dwf.DWStatus == Enums.ConvertToGAStatus.Ok ? "Ready" : dwf.DWStatus.ToString();
                if (messages.Count > 0)
                {
                    status += ": " + string.Join("; ", messages);
                }
                int index = DwfGrid.Rows.Add(false, dwf.ID, dwf.Name, status);
                if (dwf.DWStatus != Enums.ConvertToGAStatus.Ok)
                {
                    DwfGrid.Rows[index].Cells["importCol"].ReadOnly = true;
                    DwfGrid.Rows[index].DefaultCellStyle.ForeColor = Color.Gray;
                }
                DwfGrid.Rows[index].Cells["statusCol"].ToolTipText = status;
            }
            DwfGrid.Height = DwfGrid.ColumnHeadersHeight + DwfGrid.RowTemplate.Height * DwfGrid.Rows.Count + 2;
            Panel.Height = DwfGrid.Bottom + 5;
            CountChecked(false);
        }
        private void CountChecked(bool notify = true)
        {
            ImportCheckedCount = 0;
            foreach (DataGridViewRow row in DwfGrid.Rows)
            {
                if ((bool)row.Cells["importCol"].Value)
                {
                    ImportCheckedCount++;
                }
            }
            if (notify)
            {
                _importCountChangedCallback.Invoke();
                _checkInvalidCallback.Invoke();
            }
        }
        #endregion
    }
    #endregion
}
