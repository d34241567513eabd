/*
 * Builds and maintains a WinForms card for one database, with a fixed 30-pixel bar on top and,
 * below it, one ArchivePanel per archive that holds any of the database's document workflows.
 * CreateCard groups the workflows by archive ID and stacks the child panels, summing their
 * heights. ReCreateDWFGrid applies a reloaded database by removing, updating or adding child
 * panels and adjusting the height. The children call back into ImportCountChanged and
 * CheckInvalidArchivePanels, and both of those forward to the license callback so the owner can
 * refresh. ImportToGA reads each child grid's checked rows, converts them into one workflow per
 * archive and logs the outcome.
 */
using Ixretix.Objects;
using Ixretix.Workflows.Objects;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Drawing;
using System.Windows.Forms;
using Workflow = Ixretix.Workflows.Objects.Workflow;

namespace DocumentWorkflowUpgradeUtility
{
    #region DatabasePanel
    internal class DatabasePanel
    {
        #region Properties
        internal Database Db { get; set; }
        // variable to hold the no of workflow selected for Publish
        internal int PublishCheckedCount { get; set; }
        // variable to hold the no of workflow selected for import
        internal int ImportCheckedCount { get; set; }
        /// <summary>
        /// Set only by the constructor, so it is the same Panel object for the life of this card.
        /// </summary>
        internal Panel Card { get; }
        /// <summary>
        /// Created only when the database has at least one workflow; its height is kept equal to
        /// the sum of the child panel heights plus their margins.
        /// </summary>
        internal DWFlowLayout MainPanel { get; set; }
        /// <summary>
        /// Keyed by archive ID, so each archive has at most one child panel.
        /// </summary>
        internal Dictionary<int, ArchivePanel> ArchivePanelList { get; set; }
        #endregion
        #region Fields
        /// <summary>
        /// True only when GA is licensed and publishes remain, e.g. PublishAllowed 5 with Published
        /// 4 gives true, Published 5 gives false.
        /// </summary>
        private bool _allowPublish;
        /// <summary>
        /// Supplies the up and down arrow images for the collapse button.
        /// </summary>
        private ComponentResourceManager _Resources = new ComponentResourceManager(typeof(UpgradeUtilityForm));
        /// <summary>
        /// Tracks whether MainPanel is shown; the collapse handler and ReCreateDWFGrid both flip
        /// it.
        /// </summary>
        private bool _isExpanded = true;
        // Messages Label
        private Label _selectedCountLbl;
        private Button _collapseBtn;
        /// <summary>
        /// Invoked after every count change and name check so the owner can recompute license
        /// availability.
        /// </summary>
        private readonly Action _licenseAvailChangeCallback;
        #endregion
        #region Constructor
        /// <summary>
        /// Builds the whole card at once; after this returns, Card and, when workflows exist,
        /// MainPanel are populated.
        /// </summary>
        internal DatabasePanel(Database db, Action licenseAvailChangeCallback, GALicense licenseInfo)
        {
            UpgradeUtilityForm uUtilForm = new UpgradeUtilityForm();
            ArchivePanelList = new Dictionary<int, ArchivePanel>();
            _licenseAvailChangeCallback = licenseAvailChangeCallback;
            _allowPublish = (licenseInfo.GALicensed && licenseInfo.PublishAllowed > 0 && (licenseInfo.PublishAllowed > licenseInfo.Published));
            Db = db;
            ImportCheckedCount = 0;
            Card = CreateCard();
        }
        #endregion
        #region Methods
        #region Drawing - Create, Update
        /// <summary>
        /// The bar is built first because it creates _selectedCountLbl, which ImportCountChanged
        /// writes to near the end of this method.
        /// </summary>
        private Panel CreateCard()
        {
            Panel barPanel = CreateBarPanel();

            Panel newDBPanel = new Panel()
            {
                Name = "dbPanelCard" + Db.Id,
                BorderStyle = BorderStyle.FixedSingle,
                TabIndex = 0
            };

            // Starts at the bar's 30-pixel height and grows by MainPanel's height.
            int panelHeight = 30; //Indexing purpose. Initialized with initial size

            // Create the Data Grid Workflow List for this Database
            if (Db.DocWorkflowList.Count > 0)
            {
                MainPanel = new DWFlowLayout
                {
                    AutoScroll = false,
                    Size = new Size(525, 0), //Initializing with #0 height, height will increased later according to the content
                    Location = new Point(0, 30)
                };

                // Groups workflows by ArchiveID, e.g. workflows in archives 3, 3 and 7 give two
                // lists, one with two entries and one with one.
                Dictionary<int, List<DocumentWorkflowUpgradeUtility.DWObjects.DocumentWorkflow>> dwfArchiveList =
                    new Dictionary<int, List<DocumentWorkflowUpgradeUtility.DWObjects.DocumentWorkflow>>();

                //LoadArchive
                foreach (var dwf in Db.DocWorkflowList.Values)
                {
                    if (!dwfArchiveList.ContainsKey(dwf.ArchiveID))
                    {
                        dwfArchiveList.Add(dwf.ArchiveID, new List<DocumentWorkflowUpgradeUtility.DWObjects.DocumentWorkflow>());
                    }
                    dwfArchiveList[dwf.ArchiveID].Add(dwf);
                }
                foreach (var item in dwfArchiveList)
                {
                    Archive archive = Db.GetArchive(item.Key);
                    // The child gets ImportCountChanged and CheckInvalidArchivePanels as
                    // callbacks, so its checkbox and name edits report back to this card.
                    ArchivePanel arcPanel = new ArchivePanel(Db, item.Value, archive.Id, archive.Name, _allowPublish, ImportCountChanged, _licenseAvailChangeCallback, CheckInvalidArchivePanels);

                    MainPanel.Controls.Add(arcPanel.Panel);

                    ArchivePanelList.Add(archive.Id, arcPanel);
                    // Each child adds its height plus a 7-pixel margin, e.g. two 100-pixel panels
                    // make MainPanel 214 tall.
                    MainPanel.Height += arcPanel.Panel.Size.Height + 7; // 7-Margin Bottom Of ArchivePanel
                }

                newDBPanel.Controls.Add(MainPanel);
                panelHeight += MainPanel.Size.Height;
                // Sets the label text and notifies the owner once all children exist.
                ImportCountChanged();
            }

            newDBPanel.Controls.Add(barPanel);
            // With no workflows the card is only the 30-pixel bar.
            newDBPanel.Size = new Size(525, panelHeight);

            return newDBPanel;
        }
        /// <summary>
        /// Recomputes the total from every child's ImportCheckedCount rather than adjusting
        /// incrementally, so any child change yields a consistent sum, e.g. 2 + 1 checked out of 5
        /// shows "3 of 5".
        /// </summary>
        internal void ImportCountChanged()
        {
            ImportCheckedCount = 0;
            foreach (ArchivePanel ap in ArchivePanelList.Values)
            {
                ImportCheckedCount += ap.ImportCheckedCount;
            }
            _selectedCountLbl.Text = $"{ImportCheckedCount} of {Db.DocWorkflowList.Count} Work XChange Workflows Selected";
            _licenseAvailChangeCallback.Invoke();
        }
        /// <summary>
        /// Lays out the name label, the count label and, only when workflows exist, the collapse
        /// button at the right edge.
        /// </summary>
        private Panel CreateBarPanel()
        {
            Panel barPanel = new Panel()
            {
                Name = "dbPanelBar" + Db.Id,
                Location = new Point(0, 0),
                Size = new Size(525, 30),
                Padding = new Padding(5),
                TabIndex = 0
            };

            //Database Label
            Label databaseLbl = new Label()
            {
                Name = "dbPanelDbLabel" + Db.Id,
                Text = Db.Name,
                Location = new Point(8, 0),
                Size = new Size(130, 30),
                TextAlign = ContentAlignment.MiddleLeft,
            };

            //Work Xchange Workflows Counts Label
            _selectedCountLbl = new Label()
            {
                Name = "dbPanelSelectedInfo" + Db.Id,
                Text = "",
                Location = new Point(120, 0),       //Initial Location 120 (Before Right DB-to-GA Button)
                Size = new Size(265, 30),           //Initial Size 265 (Before Right DB-to-GA Button)
                TextAlign = ContentAlignment.MiddleCenter,
            };

            // Collapse button to collapse/expand ArchivCard
            if (Db.DocWorkflowList.Count > 0)
            {
                _collapseBtn = new Button()
                {
                    Name = "dbPanelCollapseButton" + Db.Id,
                    Image = (Image)_Resources.GetObject("upArrow.Image"),
                    Location = new Point(480, 4),
                    Size = new Size(35, 20),
                    TabIndex = 0,
                    TextImageRelation = TextImageRelation.ImageAboveText,
                    UseVisualStyleBackColor = false,
                };
                _collapseBtn.FlatAppearance.BorderSize = 0;
                _collapseBtn.FlatStyle = FlatStyle.Flat;
                // Reads MainPanel's height before hiding it, so expanding restores the card to
                // that height plus the 30-pixel bar.
                _collapseBtn.Click += (object sender, EventArgs e) =>
                {
                    int gridHeight = MainPanel.Size.Height;
                    if (_isExpanded)
                    {
                        _collapseBtn.Image = (Image)_Resources.GetObject("downArrow.Image");
                        MainPanel.Hide();
                        Card.Size = new Size(525, 30);
                    }
                    else
                    {
                        _collapseBtn.Image = (Image)_Resources.GetObject("upArrow.Image");
                        MainPanel.Show();
                        Card.Size = new Size(525, gridHeight + 30);
                    }
                    _isExpanded = !_isExpanded;
                };
                barPanel.Controls.Add(_collapseBtn);
            }
            else
            {
                // With no workflows there is no button or MainPanel, and this text stays in place
                // because CreateCard does not call ImportCountChanged in this case.
                _selectedCountLbl.Text = "No Workflow Available For Import";
            }

            barPanel.Controls.Add(databaseLbl);
            barPanel.Controls.Add(_selectedCountLbl);

            return barPanel;
        }
        /// <summary>
        /// Swaps in the reloaded database, recomputes the publish flag from the new license and
        /// resizes the card to the rebuilt grid.
        /// </summary>
        internal void Reload(Database db, GALicense licenseInfo)
        {
            Db = db;
            _allowPublish = (licenseInfo.GALicensed && licenseInfo.PublishAllowed > 0 && (licenseInfo.PublishAllowed > licenseInfo.Published));
            int panelHeight = 30;

            ReCreateDWFGrid();
            panelHeight += MainPanel.Size.Height;

            Card.Size = new Size(525, panelHeight);
        }
        private void ReCreateDWFGrid()
        {
            // Captured before any child changes, so re-expanding uses the height MainPanel had
            // while hidden.
            int gridHeight = MainPanel.Size.Height;

            // A hidden grid is shown again, so a reload always ends expanded.
            if (!_isExpanded)
            {
                _collapseBtn.Image = (Image)_Resources.GetObject("upArrow.Image");
                MainPanel.Show();
                Card.Size = new Size(525, gridHeight + 30);
                _isExpanded = !_isExpanded;
            }

            if (Db.DocWorkflowList.Count > 0)
            {
                // Dictionary<archive_id, list<dwf>>
                Dictionary<int, List<DocumentWorkflowUpgradeUtility.DWObjects.DocumentWorkflow>> dwfArchiveList =
                    new Dictionary<int, List<DocumentWorkflowUpgradeUtility.DWObjects.DocumentWorkflow>>();

                // lista of dwg by archive
                foreach (var dwf in Db.DocWorkflowList.Values)
                {
                    if (!dwfArchiveList.ContainsKey(dwf.ArchiveID))
                    {
                        dwfArchiveList.Add(dwf.ArchiveID, new List<DocumentWorkflowUpgradeUtility.DWObjects.DocumentWorkflow>());
                    }
                    dwfArchiveList[dwf.ArchiveID].Add(dwf);
                }

                // remove archive not in list anymore
                List<int> removeList = new List<int>();
                // Keys are collected first and removed afterwards, because removing from a
                // Dictionary while enumerating it throws InvalidOperationException.
                foreach (var item in ArchivePanelList)
                {
                    if (!dwfArchiveList.ContainsKey(item.Key))
                    {
                        // Subtracts the panel height and its 7-pixel margin, matching what was
                        // added when the panel was created.
                        MainPanel.Height -= item.Value.Panel.Size.Height + 7; // 7-Margin Bottom Of ArchivePanel
                        MainPanel.Controls.Remove(item.Value.Panel);
                        removeList.Add(item.Key);
                    }
                }
                for (int i = 0; i < removeList.Count; i++)
                {
                    ArchivePanelList.Remove(removeList[i]);
                }

                // update with new list of data
                foreach (var item in dwfArchiveList)
                {
                    // remove archive panel to update
                    if (ArchivePanelList.ContainsKey(item.Key))
                    {
                        // The existing panel's height is subtracted before UpdateRows and its new
                        // height added after, so the stored margin remains counted once.
                        ArchivePanel ap = ArchivePanelList[item.Key];
                        MainPanel.Height -= ap.Panel.Size.Height;
                        // update content
                        ap.UpdateRows(item.Value, Db, _allowPublish);
                        //Recalculate the ArchiveGrid height
                        MainPanel.Height += ap.Panel.Size.Height;
                    }
                    else
                    {
                        // An archive new to this reload gets a panel built exactly as in
                        // CreateCard.
                        Archive archive = Db.GetArchive(item.Key);
                        ArchivePanel arcPanel = new ArchivePanel(Db, item.Value, archive.Id, archive.Name, _allowPublish, ImportCountChanged, _licenseAvailChangeCallback, CheckInvalidArchivePanels);
                        ArchivePanelList.Add(archive.Id, arcPanel);
                        MainPanel.Controls.Add(arcPanel.Panel);
                        MainPanel.Height += arcPanel.Panel.Size.Height + 7; // 7-Margin Bottom Of ArchivePanel
                    }
                }
            }
            // Runs even when the workflow list is empty, refreshing the label and notifying the
            // owner.
            ImportCountChanged();
        }
        #endregion
        /// <summary>
        /// Returns the number of archives skipped for exceeding the limit; validation errors are
        /// only logged, and an exception stops the loop and propagates.
        /// </summary>
        internal int ImportToGA(string ssMasterConnectionString, Action<string, Color> Log)
        {
            int failures = 0;
            if (Db.DocWorkflowList.Count > 0)
            {
                int maxWorkflows;
                // Falls back to 25 when the setting is missing or not an integer.
                if (!int.TryParse(ConfigurationManager.AppSettings["maxWorkflows"], out maxWorkflows)) { maxWorkflows = 25; }
                foreach (var ap in ArchivePanelList)
                {
                    ArchivePanel ArcPanel = ap.Value;
                    List<DocumentWorkflowUpgradeUtility.DWObjects.DocumentWorkflow> selectedDWFs = new List<DocumentWorkflowUpgradeUtility.DWObjects.DocumentWorkflow>();
                    foreach (DataGridViewRow row in ArcPanel.DwfGrid.Rows)
                    {
                        // The importCol cell is cast to bool and idCol is used as the key into the
                        // database's workflow list.
                        bool isImport = (bool)row.Cells["importCol"].Value;
                        DocumentWorkflowUpgradeUtility.DWObjects.DocumentWorkflow selectedDWF =
                            Db.DocWorkflowList[(int)row.Cells["idCol"].Value];

                        if (isImport)
                        {
                            selectedDWFs.Add(selectedDWF);
                        }
                    }
                    // E.g. 30 checked rows with a limit of 25 logs the archive as terminated,
                    // counts one failure and moves on to the next archive.
                    if (selectedDWFs.Count > maxWorkflows)
                    {
                        failures++;
                        Log($"[{ap.Value.ArchiveName}] Importing terminated, limit of {maxWorkflows} Workflow XChange workflows exceeded.", Color.Firebrick);
                    }
                    else if (selectedDWFs.Count > 0)
                    {
                        // Initialized before the try so the catch block always has a workflow to
                        // pass to DeleteGA and name in its message.
                        Workflow GAWf = new Workflow();
                        try
                        {
                            Archive archive = Db.GetArchive(ArcPanel.ArchiveId);
                            List<string> roles = Db.GetArchiveSecurity(ArcPanel.ArchiveId, ssMasterConnectionString);

                            // The name typed in the child panel is passed with 0 to
                            // FindUniqueGAWorkflowName, and the returned name is used for the
                            // conversion and in the log.
                            string GAWfName = Db.FindUniqueGAWorkflowName(ArcPanel.GetWorkflowName(),0);
                            DWConverter converter = new DWConverter(Db, archive, roles, selectedDWFs, GAWfName, ArcPanel.IsPublish());
                            GAWf = converter.GAWorkflow;
                            // A non-empty result is logged with one red line per key and message
                            // pair instead of the success line.
                            Dictionary<string, string> validateErr = Db.PostSaveActionWorkflow(converter.GAWorkflow);
                            if (validateErr.Count > 0)
                            {
                                foreach (var msgPair in validateErr)
                                {
                                    Log("[" + archive.Name + "] (" + msgPair.Key + ") " + msgPair.Value, Color.Firebrick);
                                }
                            }
                            else
                            {
                                Log("Created " + GAWfName + " for archive " + archive.Name, Color.Green);
                            }
                        }
                        catch (Exception ex)
                        {
                            // If the converter had not yet produced a workflow, the default
                            // Workflow created above is what gets passed here.
                            Db.DeleteGA(GAWf);
                            throw new Exception("An error occurred while converting " + GAWf.Name + ": " + ex.Message);
                        }
                    }

                }
            }
            return failures;
        }
        internal bool HasGrid()
        {
            // False when the dictionary is null or has no child panels.
            return ((ArchivePanelList != null) && (ArchivePanelList.Count > 0));
        }
        /// <summary>
        /// Every name box is first reset to the default color with its tooltips cleared, so only
        /// the current problems stay marked.
        /// </summary>
        internal void CheckInvalidArchivePanels()
        {
            foreach (ArchivePanel archPanel in ArchivePanelList.Values)
            {
                if (archPanel.WorkflowNameTxtBox != null)
                {
                    archPanel.WorkflowNameTooltip.RemoveAll();
                    archPanel.WorkflowNameTxtBox.BackColor = SystemColors.Window; //default textbox color
                    // Panels with nothing checked are never flagged, whatever their name text.
                    if (archPanel.ImportCheckedCount != 0)
                    {
                        if (string.IsNullOrEmpty(archPanel.WorkflowNameTxtBox.Text))
                        {
                            archPanel.WorkflowNameTxtBox.BackColor = Color.Red;//div  for required field
                            archPanel.WorkflowNameTooltip.SetToolTip(archPanel.WorkflowNameTxtBox, "GlobalAction workflow name must be defined");
                        }
                        else if (IsWorkflowNameInvalid(GetAllWorkflowNames(), archPanel.WorkflowNameTxtBox.Text))
                        {
                            archPanel.WorkflowNameTxtBox.BackColor = Color.Red;//div  for required field
                            archPanel.WorkflowNameTooltip.SetToolTip(archPanel.WorkflowNameTxtBox, "GlobalAction workflow name already exists");
                        }
                    }
                }
            }

            // The owner is notified after the whole pass, once all child panels carry their
            // current state.
            _licenseAvailChangeCallback.Invoke();
        }
        /// <summary>
        /// Collects trimmed names only from panels that have a name box and at least one checked
        /// import.
        /// </summary>
        internal List<string> GetAllWorkflowNames()
        {
            List<string> allWorkflowNames = new List<string>();
            foreach (ArchivePanel archPanel in ArchivePanelList.Values)
            {
                if (archPanel.WorkflowNameTxtBox != null && archPanel.ImportCheckedCount > 0)
                    allWorkflowNames.Add(archPanel.WorkflowNameTxtBox.Text.Trim());
            }
            return allWorkflowNames;
        }
        internal bool IsWorkflowNameInvalid(List<string> workflowNames, string thisWorkflowName)
        {
            // A name appears in the list once for its own panel, so a count above 1 means another
            // checked panel uses it, e.g. two checked panels both named "A" give a count of 2 and
            // both are flagged.
            if (string.IsNullOrEmpty(thisWorkflowName) || !Db.IsUniqueGAWorkflowName(thisWorkflowName) || workflowNames.FindAll(x => x == thisWorkflowName).Count > 1)
                return true;
            return false;
        }
        #endregion
    }
    #endregion
}
