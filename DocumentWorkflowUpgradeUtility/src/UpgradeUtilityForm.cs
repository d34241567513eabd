/*
 * Runs an upgrade tool window: it connects to a SQL instance, lists each database with its
 * workflows as a panel, checks a GlobalAction feature license and imports the checked workflows.
 * Loading and importing run on thread-pool workers (AsyncLoadDbControls,
 * AsyncImportToGlobalAction), which touch controls only through Invoke, while Log may be called
 * from any thread. A load first tests the connection, which stores the master connection string.
 * It then builds the license from the registration and a license file, counts published workflows
 * from mongo, and reconciles the panels with the fresh database list. UpdateLicenseAndImportBtn is
 * handed to each panel as a callback and recomputes license usage and the import button state.
 * Install, web and SQL locations come from registry lookups with fallbacks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Ixretix.DataAccess;
using Ixretix.Objects;
using Ixretix.Serials;
using Microsoft.Win32;
using System.Configuration;
using Ixretix.RegistrationConnector;

namespace DocumentWorkflowUpgradeUtility
{
#region UpgradeUtilityForm
    internal partial class UpgradeUtilityForm : Form
    {
        /// <summary>
        /// Shared between the load worker, which replaces it on each load, and the UI thread, which
        /// reads and updates its Using and Published counts.
        /// </summary>
        GALicense gaLicense;

        /// <summary>
        /// Panels shown in flowLayoutDWF, kept in the same order as the cards. The reconcile step
        /// in AsyncLoadDbControls matches them to databases by Db.Id.
        /// </summary>
        List<DatabasePanel> dbPanels;

        /// <summary>
        /// Set by the connection test in each load and passed to the license check and to every
        /// panel's import, so an import uses the instance from the most recent load.
        /// </summary>
        string ssMasterConnectionString;

        /// <summary>
        /// Created in InitializeForm but never added to the main form. It gets the same log lines
        /// as the status box and is only shown when PopUpLogsModal moves it into a dialog.
        /// </summary>
        private System.Windows.Forms.RichTextBox externalViewTextBox;

        #region Initialization

        internal UpgradeUtilityForm()
        {
            // Builds the designer controls and wires Load to InitializeForm, which then adds the
            // runtime-built controls and starts the first load.
            InitializeComponent();
        }

        /*
            Initialize form elements
        */
        private void InitializeForm(object sender, EventArgs e)
        {
            // The database panel container is built here rather than in the designer. Its
            // top-down, non-wrapping flow stacks one card per database, and AutoScroll handles
            // more cards than fit in 420 pixels.
            this.flowLayoutDWF = new DocumentWorkflowUpgradeUtility.DWFlowLayout()
            {
                Anchor = System.Windows.Forms.AnchorStyles.Top,
                AutoScroll = true,
                AutoScrollMinSize = new System.Drawing.Size(0, 300),
                AutoSize = true,
                FlowDirection = System.Windows.Forms.FlowDirection.TopDown,
                Location = new System.Drawing.Point(285, 14),
                MaximumSize = new System.Drawing.Size(550, 420),
                MinimumSize = new System.Drawing.Size(550, 420),
                Name = "flowLayoutDWF",
                Padding = new System.Windows.Forms.Padding(5),
                Size = new System.Drawing.Size(550, 420),
                TabIndex = 8,
                WrapContents = false
            };

            this.externalViewTextBox = new System.Windows.Forms.RichTextBox()
            {
                TabIndex = 50,
                Location = new System.Drawing.Point(20, 40),
                Size = new System.Drawing.Size(345, 300),
                MaximumSize = new System.Drawing.Size(345, 300),
                MinimumSize = new System.Drawing.Size(345, 300),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                BackColor = System.Drawing.SystemColors.ControlLight,
                BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle,
                Cursor = System.Windows.Forms.Cursors.IBeam,
                Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0),
                ReadOnly = true,
                ScrollBars = RichTextBoxScrollBars.Vertical
            };

            // Only the flow panel joins the form. externalViewTextBox stays unparented until the
            // log dialog is opened.
            this.Controls.Add(this.flowLayoutDWF);
            
            dbPanels = new List<DatabasePanel>();
            
            // Import stays disabled until a load finishes and UpdateLicenseAndImportBtn finds at
            // least one checked workflow.
            btnImportToGA.Enabled = false;

            try
            {
                // Treats a missing SSInterface.exe under the ApLoc install folder as "application
                // not installed". GetRegistryValue throws when ApLoc is absent from every registry
                // key it tries, and that lands in the catch below.
                if (!File.Exists(Path.Combine(GetRegistryValue("GlobalSearch", "ApLoc"), "SSInterface.exe")))
                {
                    Log("Could not find GlobalSearch application", Color.Red);
                    // Returning here skips the SQL lookup and the first load, so no panels appear;
                    // Connect is still enabled and can start a load by hand.
                    return;
                }
            }
            catch (Exception ex)
            {
                Log("An error occured while loading the utility", Color.Red);
                Log(ex.Message, Color.Red);
                return;
            }

            try
            {
                // Prefills the data source with the first match of the registry, web.config and
                // connection-string chain in GetSQLInstance. On failure the box is left empty,
                // which the load reports as "SQL instance not found."
                txtBoxDataSource.Text = GetSQLInstance();
            }
            catch
            {
                txtBoxDataSource.Text = "";
                Log("Failed to retrieve SQL instance", Color.Red);
            }

            //Load Dbs
            LoadDbControls(true);
        }

        //Loading error -> Enable btn and clear flowlayout
        private void LoadingErrored(string msg)
        {
            // Marshals to the UI thread, so worker code can call it directly. It drops every panel
            // and card, so the next load rebuilds all panels from scratch rather than reconciling
            // them.
            this.Invoke((MethodInvoker)(() =>
            {
                Log(msg, Color.Red);
                btnConnect.Enabled = true;
                btnImportToGA.Enabled = false;
                
                // A fresh list, rather than a cleared one, replaces the one that
                // UpdateLicenseAndImportBtn and the import worker iterate.
                dbPanels = new List<DatabasePanel>();
                flowLayoutDWF.Controls.Clear();
            }));
        }
        #endregion

        #region Load Databases
        /// <summary>
        /// Worker body queued by LoadDbControls. The order of steps is connection test, license,
        /// published count, database list, then panel reconcile, and each step that fails reports
        /// through LoadingErrored. Every control read or write goes through Invoke because this
        /// runs off the UI thread.
        /// </summary>
        private void AsyncLoadDbControls(object state)
        {
            try
            {
                // The state is the boxed firstLoad flag from LoadDbControls; a null state counts
                // as a reload, not a first load.
                bool firstLoad = state != null ? (bool)state : false;
                string dataSource = null, userName = null, password = null;
                // The credentials are read from the text boxes on the UI thread, and the copies
                // are used for both DAInstance connections below.
                this.Invoke((MethodInvoker)(() =>
                {
                    labelSqlConnStatus.Text = "";
                    flowLayoutDWF.Enabled = false;
                    dataSource = txtBoxDataSource.Text;
                    userName = txtBoxUserName.Text;
                    password = txtBoxPassword.Text;

                    if (String.IsNullOrEmpty(txtBoxDataSource.Text))
                    {
                        LoadingErrored("SQL instance not found.");
                        return;
                    }
                }));

                // Test connection
                try
                {
                    // This instance only proves the credentials work and yields the master
                    // connection string. It is disposed at once, and a second instance is opened
                    // later to list the databases.
                    using (DAInstance daInstance = new DAInstance(dataSource, userName,
                        password))
                    {
                        ssMasterConnectionString = daInstance.ssMasterConnectionString;
                        Log("SQL connection successful", Color.Black);
                    }
                }
                catch (SqlException ex)
                {
                    // A SqlException stops the load here. Other exception types from this step
                    // fall through to the outer catch, which only logs the message.
                    LoadingErrored("Failed to connect to SQL");
                    this.Invoke((MethodInvoker)(() =>
                    {
                        Log(ex.Message, Color.Red);
                        labelSqlConnStatus.Text = "Connection Failed";
                        labelSqlConnStatus.ForeColor = Color.Red;
                    }));
                    return;
                }
                

                Dictionary<int, Database> dbList = new Dictionary<int, Database>();


                try
                {
                    // GetGALicense wraps any failure in a plain Exception carrying only the
                    // original message.
                    gaLicense = GetGALicense(ssMasterConnectionString);
                }
                catch (Exception e2)
                {
                    this.Invoke((MethodInvoker)(() =>
                    {
                        LoadingErrored("Failed to retrieve registration. Publishing has been disabled.");
                        Log(e2.Message, Color.Red);
                        // Installs a stand-alone license object after a failure so that the
                        // license display and the counting below always have a non-null gaLicense
                        // to work with. Loading continues rather than stopping.
                        gaLicense = new GALicense(false, 0, false);
                    }));
                }

                this.Invoke((MethodInvoker)(() =>
                {
                    if (gaLicense.GALicensed)
                    {
                        valGaLicense.Text = "Licensed";
                    }
                    else
                    {
                        valGaLicense.Text = "Not Licensed";
                        valGaLicense.ForeColor = Color.Red;
                        labelGALicenseStatus.Text = "Not Licensed for GlobalAction";
                        labelGALicenseStatus.ForeColor = Color.Red;
                        // The warning dialog appears only on the first load, not after Connect or
                        // an import.
                        if (firstLoad)
                            MessageBox.Show("No GlobalAction feature license found. You may import Work XChange workflows, but publishing will be disabled.", "Work XChange Upgrade Utility", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                    }

                    // For an unlimited license the Available value is fixed here, because
                    // UpdateLicenseAndImportBtn skips its counting when IsUnlimited is set.
                    if (gaLicense.IsUnlimited)
                    {
                        labelPublishLicense.Text = "Licensed to Publish Unlimited GlobalAction Workflows";
                        valAvailableLicenses.Text = "Unlimited";
                    }
                    else
                    {
                        labelPublishLicense.Text = string.Format("Licensed to Publish {0} GlobalAction Workflows",
                            gaLicense.PublishAllowed);
                    }

                    if (!gaLicense.Registered)
                    {
                        valGaLicense.Text = "Unregistered";
                        valGaLicense.ForeColor = Color.Red;
                    }
                }));

                //Retrieve ga wf
                try
                {
                    Log("Retrieving published GlobalAction workflows...", Color.Black);
                    // Uses the URL from GetMongo, which may come from mongo.xml. Any failure here,
                    // including a GetMongo failure, ends the load with a generic message.
                    Ixretix.Workflows.DataAccess.Workflows wfCollection =
                        new Ixretix.Workflows.DataAccess.Workflows(GetMongo());
                    var wfList = wfCollection.GetPublishedGaWorkflowList();
                    // Published feeds the "limit reached" checks below and in
                    // UpdateLicenseAndImportBtn, and is shown as the Published value.
                    gaLicense.Published = wfList.Count;
                    Log("Published GlobalAction workflows updated", Color.Black);
                }
                catch 
                {
                    LoadingErrored("Failed to connect to mongo and retrieve GlobalAction workflows");
                    return;
                }

                //Show license limit
                if (firstLoad && gaLicense.GALicensed)
                {
                    // Counts as reached when no publishes are allowed at all or when the published
                    // count has caught up. For example, 5 allowed with 5 published gives 5 <= 5,
                    // so the warning shows. Like the earlier dialog, it only appears on the first
                    // load.
                    if (gaLicense.PublishAllowed <= 0 || gaLicense.PublishAllowed <= gaLicense.Published)
                    {
                        this.Invoke((MethodInvoker)(() =>
                        {
                            labelGALicenseStatus.Text = "Publishing License Reached";
                            labelGALicenseStatus.ForeColor = Color.Red;
                            MessageBox.Show("Publishing License Reached/Exceeded. You may import Work XChange workflows, but publishing will be disabled.", "Work XChange Upgrade Utility", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                        }));
                    }
                }

                //Retrieve dbs
                try
                {
                    Log("Loading databases...", Color.Black);
                    using (DAInstance daInstance =
                        new DAInstance(dataSource, userName, password))
                    {
                        // Returns a dictionary keyed by database Id; the panel reconcile below
                        // relies on these keys.
                        dbList = daInstance.GetDatabaseList();
                        this.Invoke((MethodInvoker) (() =>
                        {
                            labelSqlConnStatus.Text = "Connection Successful";
                            labelSqlConnStatus.ForeColor = Color.Empty;
                        }));
                    }

                    //cache ga wf
                    foreach (Database db in dbList.Values)
                    {
                        // Each database gets its own Workflows instance, so GetMongo is read again
                        // per database. Then its document workflow list is loaded through a
                        // connection on that database's own connection string. A failure for any
                        // database aborts the whole load through the catch below.
                        db.CacheWorkflowList(new Ixretix.Workflows.DataAccess.Workflows(GetMongo()));

                        using (var daDatabase = new DADatabase(db.ConnectionString))
                        {
                            db.DocWorkflowList = daDatabase.GetDocumentWorkflowsList();
                        }
                    }

                    Log("Database list updated", Color.Black);
                }
                catch (Exception e2)
                {
                    LoadingErrored("An error occurred while retrieving databases:");
                    this.Invoke((MethodInvoker)(() =>
                    {
                        Log(e2.Message, Color.Red);
                        labelSqlConnStatus.Text = "Connection failed";
                        labelSqlConnStatus.ForeColor = Color.Red;
                    }));
                    return;
                }

                //Load db panels
                this.Invoke((MethodInvoker)(() =>
                {
                    // Layout is suspended while cards are removed, replaced and added, then
                    // resumed once the trailing label is back.
                    flowLayoutDWF.SuspendLayout();

                    //Remove label
                    if (flowLayoutDWF.HasChildren)
                    {
                        // After a previous successful load, the last child is the empty Label
                        // added at the end of this block. It is removed first so that only
                        // database cards are in the container during the reconcile, and re-added
                        // after them.
                        flowLayoutDWF.Controls.RemoveAt(flowLayoutDWF.Controls.Count - 1);
                    }
                    
                    try
                    {
                        Log("Loading database panels...", Color.Black);
                        // Drops panels whose database is no longer listed. The --i cancels the
                        // loop's ++i after a removal. For example, with panels [A, B, C] where B
                        // is gone, at i=1 B is removed and i returns to 0, so the next pass checks
                        // C at index 1.
                        for (int i = 0; i < dbPanels.Count; ++i)
                        {
                            DatabasePanel dbPanel = dbPanels[i];
                            if (!dbList.ContainsKey(dbPanel.Db.Id))
                            {
                                --i;
                                dbPanels.Remove(dbPanel);
                                flowLayoutDWF.Controls.Remove(dbPanel.Card);
                            }
                        }

                        foreach (Database db in dbList.Values)
                        {
                            // Matches on Db.Id. A new Id gets a fresh panel appended at the end of
                            // both the list and the container, keeping the two in step.
                            int index = dbPanels.FindIndex(x => x.Db.Id.Equals(db.Id));
                            if (index < 0)
                            {
                                //Add new panel
                                var newDbPanel = new DatabasePanel(db, UpdateLicenseAndImportBtn, gaLicense);
                                dbPanels.Add(newDbPanel);
                                flowLayoutDWF.Controls.Add(newDbPanel.Card);
                            }
                            else
                            {
                                //Refresh if document workflow list empty or no grids
                                if (db.DocWorkflowList.Count == 0 || !dbPanels[index].HasGrid())
                                {
                                    var childIndex = flowLayoutDWF.Controls.GetChildIndex(dbPanels[index].Card);
                                    flowLayoutDWF.Controls.Remove(dbPanels[index].Card);
                                    dbPanels[index] = new DatabasePanel(db, UpdateLicenseAndImportBtn, gaLicense);
                                    flowLayoutDWF.Controls.Add(dbPanels[index].Card);
                                    flowLayoutDWF.Controls.SetChildIndex(dbPanels[index].Card, childIndex);
                                }
                                else
                                {
                                    // Otherwise the existing panel keeps its controls and
                                    // refreshes from the new Database and license.
                                    dbPanels[index].Reload(db, gaLicense);
                                }
                            }
                        }
                        
                        Log("Database panels updated", Color.Black);
                    }
                    catch (Exception e2)
                    {
                        // A failure while building panels is logged but does not stop the buttons
                        // from being re-enabled below, so some panels may be missing until the
                        // next load.
                        Log("An error has occurred while loading database panels. Some Work XChange workflows may not have been retrieved correctly.", Color.Red);
                        Log(e2.Message, Color.Red);
                    }

                    //Add label
                    flowLayoutDWF.Controls.Add(new System.Windows.Forms.Label());
                    flowLayoutDWF.ResumeLayout();
                    
                    valUsedLicense.Text = gaLicense.Published.ToString();
                    btnConnect.Enabled = true;

                    flowLayoutDWF.Enabled = true;

                    // Runs after Published is shown and the panels exist, so the usage count and
                    // import button state reflect the new panels.
                    UpdateLicenseAndImportBtn();
                    Log("Finished loading", Color.Blue);
                }));
            }
            catch (Exception ex)
            {
                // Catches failures from any step not handled above. It only logs, so buttons
                // disabled by LoadDbControls stay as they were unless LoadingErrored already ran.
                Log("An error occured: " + ex.Message, Color.Red);
            }
        }

        /// <summary>
        /// Disables both buttons before handing off to a pool thread; they are re-enabled by the
        /// worker's final block or by LoadingErrored. firstLoad is boxed as the work item state.
        /// </summary>
        private void LoadDbControls(bool firstLoad = false)
        {
            btnConnect.Enabled = false;
            btnImportToGA.Enabled = false;

            Log("Start loading...", Color.Black);
            ThreadPool.QueueUserWorkItem(AsyncLoadDbControls, firstLoad);
        }
        #endregion

        #region UpdateLicenseAndImportBtn upon change
        /// <summary>
        /// Called after each load and by every DatabasePanel on user changes, on the UI thread. For
        /// limited licenses it counts archive panels marked for publish into gaLicense.Using and
        /// blocks import on over-use or an invalid workflow name. In every case import is enabled
        /// only when at least one workflow is checked.
        /// </summary>
        private void UpdateLicenseAndImportBtn()
        {
            try
            {
                // Unlimited licenses skip all usage counting and limit checks and go straight to
                // the checked-workflow test below.
                if (!gaLicense.IsUnlimited)
                {
                    bool importError = false;
                    var usingCount = 0;
                    foreach (DatabasePanel dbPanel in dbPanels)
                    {
                        foreach (ArchivePanel arPanel in dbPanel.ArchivePanelList.Values)
                        {
                            if (arPanel.IsPublish())
                            {
                                usingCount += 1;
                            }

                            // Only archives with at least one workflow checked for import are
                            // name-checked. The candidate name is compared against all workflow
                            // names that the same database panel knows of.
                            if (arPanel.ImportCheckedCount > 0 && dbPanel.IsWorkflowNameInvalid(
                                dbPanel.GetAllWorkflowNames(),
                                arPanel.GetWorkflowName()))
                            {
                                importError = true;
                            }
                        }
                    }

                    gaLicense.Using = usingCount;
                    // Available is derived inside GALicense, and the value read here reflects the
                    // Using count just assigned.
                    valAvailableLicenses.Text = gaLicense.Available.ToString();

                    // Import is blocked for over-use only when something is set to publish, the
                    // feature is licensed and Available has gone negative. Reaching the limit
                    // exactly, with Available at 0, still allows import.
                    if (gaLicense.Using > 0 && gaLicense.GALicensed && gaLicense.Available < 0)
                    {
                        btnImportToGA.Enabled = false;
                        labelGALicenseStatus.Text = "Available Licenses Exceeded";
                        labelGALicenseStatus.ForeColor = Color.Red;
                    }
                    else
                    {
                        btnImportToGA.Enabled = true;
                        // This branch only updates the status text; import stays enabled, matching
                        // the dialogs that say import is allowed but publishing is not.
                        if (gaLicense.GALicensed && (gaLicense.PublishAllowed <= 0 ||
                            gaLicense.PublishAllowed <= gaLicense.Published))
                        {
                            labelGALicenseStatus.Text = "Publishing License Reached";
                            labelGALicenseStatus.ForeColor = Color.Red;
                        }
                        else
                        {
                            labelGALicenseStatus.Text = "";
                            labelGALicenseStatus.ForeColor = Color.Empty;
                        }
                    }

                    if (importError == true)
                    {
                        btnImportToGA.Enabled = false;
                    }

                    // Once import is blocked by license or name rules, the checked-workflow test
                    // below must not re-enable it, hence the early return.
                    if (btnImportToGA.Enabled == false)
                    {
                        //early return
                        return;
                    }
                }

                var wfChecked = 0;
                foreach (DatabasePanel dbPanel in dbPanels)
                {
                    wfChecked += dbPanel.ImportCheckedCount;
                    // Only needs to know whether any workflow is checked, so the scan stops at the
                    // first panel with a positive count.
                    if (wfChecked > 0)
                    {
                        break;
                    }
                }

                btnImportToGA.Enabled = wfChecked > 0;
            }
            catch (Exception ex)
            {
                Log("An error occured: " + ex.Message, Color.Red);
            }
        }
        #endregion UpdateLicenseAndImportBtn

        #region ConnectBtn

        /// <summary>
        /// A manual reload: firstLoad stays false, so license dialogs are not repeated and existing
        /// panels are reconciled rather than rebuilt.
        /// </summary>
        private void BtnConnect_Click(object sender, EventArgs e)
        {
            Log("Connecting...", Color.Black);
            LoadDbControls();
        }
        #endregion

        #region ImportBtn

        /// <summary>
        /// Worker queued by BtnImportToGlobalAction. It imports each panel that has checked
        /// workflows, then triggers a reload. The panels are iterated off the UI thread, so the
        /// panel list must not be replaced while this runs; the Connect button and panels stay
        /// disabled until the reload finishes.
        /// </summary>
        private void AsyncImportToGlobalAction(object state)
        {
            int popUpMaxExceedError = 0;
            foreach (DatabasePanel dbPanel in dbPanels)
            {
                // Panels with nothing checked are skipped without any log lines.
                if (dbPanel.ImportCheckedCount > 0)
                {
                    this.Invoke((MethodInvoker) (() =>
                    {
                        Log("Starting " + dbPanel.Db.Name + " conversion...", Color.Black);
                    }));

                    try
                    {
                        //Import each panel's wf...
                        popUpMaxExceedError +=
                            dbPanel.ImportToGA(ssMasterConnectionString, Log);
                    }
                    catch (Exception ex)
                    {
                        this.Invoke((MethodInvoker) (() =>
                        {
                            Log("An error occurred while attempting to import:", Color.Red);
                            Log(ex.Message, Color.Red);
                        }));
                    }

                    this.Invoke((MethodInvoker) (() =>
                    {
                        Log(dbPanel.Db.Name + " conversion finished", Color.Black);
                    }));
                }
            }

            this.Invoke((MethodInvoker) (() =>
            {
                if (popUpMaxExceedError > 0)
                {
                    int maxWorkflowCount;
                    // The limit shown comes from the maxWorkflows app setting. A missing or
                    // non-numeric value falls back to 25, and it is used here only for the message
                    // text.
                    if (!Int32.TryParse(ConfigurationManager.AppSettings["maxWorkflows"], out maxWorkflowCount))
                    {
                        maxWorkflowCount = 25;
                    }

                    MessageBox.Show(string.Format(
                        "One or more Archive(s) exceeded the recommended limits of Work XChange workflows for automated conversion.  Automated conversion of more than {0} workflows on any one Archive is strongly discouraged.  If you understand the risks to process performance, automated conversion can be run on Archives that exceed the recommended limits when necessary.  Please contact Software Support for more information.",
                        maxWorkflowCount), "Work XChange Upgrade Utility", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                }

            }));

            // Reloads on the UI thread so the panels and published count reflect what was
            // imported. LoadDbControls queues a new worker, which re-enables the controls at the
            // end.
            this.Invoke((MethodInvoker)(() => LoadDbControls()));
        }
        private void BtnImportToGlobalAction(object sender, EventArgs e)
        {
            // Locks out Connect, Import and the panels so the dbPanels list and its checkboxes
            // stay unchanged while the worker imports.
            btnConnect.Enabled = false;
            btnImportToGA.Enabled = false;
            flowLayoutDWF.Enabled = false;

            ThreadPool.QueueUserWorkItem(AsyncImportToGlobalAction);
        }

        #endregion

        #region License and File Version
        /*
            Retrieve required license for workflows
         */
        private GALicense GetGALicense(string ssMasterCs)
        {
            // Returns one of three shapes. A registration with RegType 0 gets a fixed early
            // result. A registered install gets values from the feature license file, or a zero
            // count when the file is missing. Any error is rethrown as a plain Exception carrying
            // only the message.
            bool isLicensed = false;

            //Get registration
            try
            {
                Log("Checking registration status...", Color.Black);
                Registration reg = GetRegistration(ssMasterCs);
                Log("Registration status updated", Color.Black);

                // Any non-zero RegType counts as licensed.
                if (reg.RegType == 0)
                {
                    isLicensed = false;
                }
                else
                {
                    isLicensed = true;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

            if (!isLicensed)
            {
                return new GALicense(true, 10000, false);
            }

            //Get publish limit
            try
            {
                // The file name is appended straight onto the WebLoc registry value with no
                // separator inserted.
                string licenseFileLocation = GetRegistryValue("GlobalSearch", "WebLoc") + @"bin\ssFeatures.lic";
                if (File.Exists(licenseFileLocation))
                {
                    using (StreamReader reader = new StreamReader(licenseFileLocation))
                    {
                        string line;
                        int publishAllowed = 0;
                        var GaWCount = false;
                        // Reads lines until end of file or the first empty line, so entries after
                        // a blank line are never read.
                        while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                        {
                            // Each line is decrypted into fields, and field 1 selects the entry
                            // type. A GAR entry sets the publish count from field 2, with a later
                            // GAR line overriding an earlier one; a GAW entry sets the flag passed
                            // as the first constructor argument. A line with fewer than 3 fields,
                            // or a non-numeric count, throws and is rewrapped below.
                            string[] proc = SerialGenerator.DecryptFeatureSerial(line);
                            if (proc[1] == "GAR")
                            {
                                publishAllowed = Int32.Parse(proc[2]);
                            }
                            else if (proc[1] == "GAW")
                            {
                                GaWCount = true;
                            }
                        }

                        return new GALicense(GaWCount, publishAllowed, true);
                    }
                }
                else
                {
                    Log("Cannot find Global Action license", Color.Red);
                    return new GALicense(false, 0, true);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /*
            Retrieve the registry value for attribute; throws if the value cannot be found
        */
        internal static string GetRegistryValue(string productRegFolder, string regName)
        {
            // Four keys are tried in order: GlobalSearch, its Wow6432Node mirror, then SmartSearch
            // and its mirror. productRegFolder is not used; the key paths are fixed.
            string gsRegKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\"+@"Ixretix\GlobalSearch";
            string gsx86RegKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\"+@"Ixretix\GlobalSearch";

            string ssRegKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\"+@"Ixretix\SmartSearch";
            string ssx86RegKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\"+@"Ixretix\SmartSearch";

            // Registry.GetValue returns null when the key does not exist, so each miss falls
            // through to the next key.
            string value = (string)Registry.GetValue(gsRegKey, regName, null);

            if (string.IsNullOrEmpty(value))
            {
                value = (string)Registry.GetValue(gsx86RegKey, regName, null);
                if (string.IsNullOrEmpty(value))
                {
                    value = (string)Registry.GetValue(ssRegKey, regName, null);

                    if (string.IsNullOrEmpty(value))
                    {
                        value = (string)Registry.GetValue(ssx86RegKey, regName, "");
                    }
                }
            }

            // A value that is empty in every key is treated the same as a missing one, so callers
            // get either a non-empty string or an exception.
            if (string.IsNullOrEmpty(value))
            {
                throw new Exception($"Unable to get {regName} from registry");
            }

            return value;
        }

        /// <summary>
        /// Fills in the Register paths before asking it for the registration. Only the web
        /// registration path is required, and its failure throws with a "Registration Check:"
        /// prefix. The API, REST and web services paths are optional, and their failures are only
        /// logged.
        /// </summary>
        private Registration GetRegistration(string ssMasterCs)
        {
            Register reg = new Register();

            Admin admin = new Admin();
            admin.DbConnectionString = ssMasterCs;

            try
            {
                admin.OpenConnection();
                reg.webRegPath = admin.GetWebRegPath();
                admin.CloseConnection();
            }
            catch (Exception ex)
            {
                throw new Exception("Registration Check: " + ex.Message);
            }

            try
            {
                reg.APIPath = GetAPIPath(ssMasterCs);
            }
            catch (Exception ex)
            {
                Log("Registration Check: " + ex.Message, Color.Red);
            }

            try
            {
                reg.restPath = GetRestPath(ssMasterCs);
            }
            catch (Exception ex)
            {
                Log("Registration Check: " + ex.Message, Color.Red);
            }
            
            try
            {
                reg.getPath = GetWebServicesPath(ssMasterCs);
            }
            catch (Exception ex)
            {
                Log("Registration Check: " + ex.Message, Color.Red);
            }

            // When no API path was found but the REST folder holds bin/ssgs.ini, the REST path is
            // used as the API path.
            if (string.IsNullOrEmpty(reg.APIPath) && File.Exists(Path.Combine(reg.restPath, "bin/ssgs.ini")))
            {
                reg.APIPath = reg.restPath;
            }

            return reg.GetRegistration("");
        }

        /// <summary>
        /// Prefers the path stored in the master database and falls back to the WebLoc registry
        /// value. It throws only when both lookups fail.
        /// </summary>
        private string GetWebServicesPath(string ssMasterCs)
        {
            try
            {
                Admin admin = new Admin();
                admin.DbConnectionString = ssMasterCs;
                return admin.GetWebServicesPath();
            }
            catch
            {
                try
                {
                    return GetRegistryValue("GlobalSearch", "WebLoc");
                }
                catch
                {
                    throw new Exception("Failed to retrieve web services path");
                }
            }
        }

        private string GetRestPath(string ssMasterCs)
        {
            try
            {
                Admin admin = new Admin();
                admin.DbConnectionString = ssMasterCs;
                return admin.GetRestPath();
            }
            catch
            {
                throw new Exception("Failed to retrieve rest path");
            }
        }

        private string GetAPIPath(string ssMasterCs)
        {
            try
            {
                Admin admin = new Admin();
                admin.DbConnectionString = ssMasterCs;
                return admin.GetWebAPIPath();
            }
            catch
            {
                throw new Exception("Failed to retrieve IxretixApi path");
            }
        }

        //Get sql instance name
        private string GetSQLInstance()
        {
            //Try registry
            try
            {
                return GetRegistryValue("GlobalSearch", "SQLServer");
            }
            catch
            {
                string webLoc = GetRegistryValue("GlobalSearch", "WebLoc");
                try
                {
                    //Try web config database name
                    ExeConfigurationFileMap configFile = new ExeConfigurationFileMap();
                    configFile.ExeConfigFilename = Path.Combine(webLoc, "web.config");
                    Configuration configuration =
                        ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None);
                    // A missing DataBaseName setting makes the indexer return null, and the .Value
                    // access then throws, which moves on to the connection-string attempt.
                    return configuration.AppSettings.Settings["DataBaseName"].Value;
                }
                catch
                {
                    try
                    {
                        //Try connection string
                        ExeConfigurationFileMap configFile = new ExeConfigurationFileMap();
                        configFile.ExeConfigFilename = Path.Combine(webLoc, "web.config");
                        Configuration configuration =
                            ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None);
                        SqlConnectionStringBuilder builder =
                            new SqlConnectionStringBuilder(configuration.ConnectionStrings.ConnectionStrings["GetSys"]
                                .ConnectionString);
                        // Only the server part of the connection string is returned, for example
                        // "srv\inst" from "Data Source=srv\inst;...".
                        return builder.DataSource;
                    }
                    catch
                    {
                        throw new Exception("Failed to retrieve datasource.");
                    }
                }
            }
        }
        #endregion
        #region Logging UI
        /*
            Controls information shown in the 'Status' frame (txtCurrentStatus). Allows accessibility across the application.
        */
        internal void Log(string logText, System.Drawing.Color color)
        {
            // Runs on the UI thread through Invoke, so workers and UI handlers can both call it.
            // Each entry is "time: text" followed by a newline and is written to both the status
            // box and the external view box.
            this.Invoke(((MethodInvoker) delegate
            {
                // With the caret at the end and an empty selection, SelectionColor applies to the
                // text appended next. Restoring ForeColor afterwards keeps the following newline
                // and later text from inheriting the color.
                this.txtCurrentStatus.SelectionStart = this.txtCurrentStatus.TextLength;
                this.txtCurrentStatus.SelectionLength = 0;

                this.txtCurrentStatus.SelectionColor = color;
                this.txtCurrentStatus.AppendText(DateTime.Now.ToShortTimeString() + ": " + logText);
                this.txtCurrentStatus.SelectionColor = this.txtCurrentStatus.ForeColor;

                this.externalViewTextBox.SelectionStart = this.txtCurrentStatus.TextLength;
                this.externalViewTextBox.SelectionLength = 0;

                this.externalViewTextBox.SelectionColor = color;
                this.externalViewTextBox.AppendText(DateTime.Now.ToShortTimeString() + ": " + logText);
                this.externalViewTextBox.SelectionColor = this.txtCurrentStatus.ForeColor;


                this.txtCurrentStatus.AppendText(Environment.NewLine);
                this.externalViewTextBox.AppendText(Environment.NewLine);

                // Only the status box is scrolled to keep the newest line visible.
                this.txtCurrentStatus.ScrollToCaret();
            }));
        }
        
        /*
            Get the file version from current application
        */
        internal static string GetFileVersion(string appPath)
        {
            string version = string.Empty;
            // FileVersion comes from the file's version resource and can be null when the file has
            // none.
            FileVersionInfo serverVersion = FileVersionInfo.GetVersionInfo(appPath);
            version = serverVersion.FileVersion;
            return version;
        }

        private void PopUpLogsModal(object sender, EventArgs e)
        {
            var resources = new ComponentResourceManager(typeof(UpgradeUtilityForm));
            var modalForm = new Form();
            modalForm.Text = "Work XChange Upgrade Utility";
            modalForm.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            modalForm.Size = new Size(400, 400);
            modalForm.MaximumSize = new Size(400, 400);
            modalForm.MinimumSize = new Size(400, 400);

            Label promptLabel = new Label() {Location = new Point(20, 15), Text = "History Log:"};
            modalForm.Controls.Add(promptLabel);
            // Adding the shared box to the dialog's Controls reparents it, so the dialog shows the
            // full history gathered since startup, and new log lines keep going to this same box.
            modalForm.Controls.Add(this.externalViewTextBox);
            modalForm.ShowDialog();
        }
        #endregion

        /// <summary>
        /// Builds the connection URL passed to every Workflows instance. The default is the local
        /// server. When mongo.xml exists under ApLoc, its urlvalue text replaces the default,
        /// trailing slashes are trimmed and "/?safe=true" is appended. Any failure, including a
        /// missing ApLoc, surfaces as "Failed to get mongo location".
        /// </summary>
        internal string GetMongo()
        {
            try
            {
                string mongoUrl = "mongodb://localhost/?safe=true";
                string apLoc = GetRegistryValue("GlobalSearch", "ApLoc");
                if (!string.IsNullOrEmpty(apLoc))
                {
                    if (File.Exists(Path.Combine(apLoc, "mongo.xml")))
                    {
                        XmlDocument mongoConfigFile = new XmlDocument();
                        // With no resolver set, external DTDs or entities referenced by the file
                        // are not fetched during Load.
                        mongoConfigFile.XmlResolver = null;
                        mongoConfigFile.Load(Path.Combine(apLoc, "mongo.xml"));
                        // Selects the text node of urlvalue under mongo.settings anywhere in the
                        // document. If the node is absent, urlval is null and the next line throws
                        // into the catch below.
                        XmlNode urlval = mongoConfigFile.SelectSingleNode("//mongo.settings/urlvalue/text()");
                        if (urlval.Value != null)
                        {
                            apLoc = urlval.Value;
                            // Trimming both slash kinds before appending avoids a doubled
                            // separator, so "host/" becomes "host/?safe=true" and not
                            // "host//?safe=true".
                            apLoc = apLoc.TrimEnd('/', '\\');
                            mongoUrl = apLoc + "/?safe=true";
                        }
                    }
                }
                return mongoUrl;
            }

            catch
            {
                throw new Exception("Failed to get mongo location");
            }
        }
    }
    #endregion
}
