using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DocumentWorkflowUpgradeUtility;
using Ixretix.DataAccess;
using Ixretix.Objects;
using Ixretix.Workflows.Engine.Processors;
using Ixretix.Workflows.Objects;
using Ixretix.Workflows.Objects.Nodes;
using Microsoft.Win32;
using NUnit.Framework;
using WorkflowStore = Ixretix.Workflows.DataAccess.Workflows;
using Database = DocumentWorkflowUpgradeUtility.Database;

namespace Ixretix.UpgradeUtility.Tests
{
    /// <summary>
    /// The tool's work without its window: the start gate, listing the old workflows and converting them.
    /// </summary>
    [TestFixture]
    public class UpgradeTests
    {
        private static Database Load()
        {
            using (DAInstance instance = new DAInstance(Setup.Server, Setup.User, Setup.Password))
            {
                Database db = instance.GetDatabaseList()[Setup.DbId];
                using (DADatabase daDatabase = new DADatabase(db.ConnectionString))
                {
                    db.DocWorkflowList = daDatabase.GetDocumentWorkflowsList();
                }
                return db;
            }
        }

        [Test]
        public void StartGateStopsWhenTheMainApplicationIsOlderThan452()
        {
            // A main application of version 3.14 (NUnit's assembly stands in for it).
            string old = Path.Combine(Setup.Run, "OldGlobalSearch");
            Directory.CreateDirectory(old);
            File.Copy(typeof(Assert).Assembly.Location, Path.Combine(old, "SSInterface.exe"), true);
            Registry.SetValue(Setup.RegKey, "ApLoc", old);
            List<Form> shown = new List<Form>();
            Thread main = new Thread(() => typeof(UpgradeUtilityForm).Assembly.EntryPoint.Invoke(null, null));
            main.SetApartmentState(ApartmentState.STA);
            try
            {
                main.Start();
                for (int i = 0; i < 300 && shown.Count == 0; i++)
                {
                    Thread.Sleep(100);
                    shown.AddRange(Application.OpenForms.Cast<Form>().Where(f => f.Visible && f.Text == "Work XChange Upgrade Utility"));
                }
                Assert.That(shown, Is.Not.Empty);
                Assert.That(shown.OfType<UpgradeUtilityForm>(), Is.Empty);
                shown[0].Invoke((MethodInvoker)shown[0].Close);
                Assert.That(main.Join(10000), Is.True);
            }
            finally
            {
                Registry.SetValue(Setup.RegKey, "ApLoc", Path.Combine(Setup.Run, "GlobalSearch"));
            }
        }

        [Test]
        public void DatabasesAreListedWithTheirOldWorkflows()
        {
            Database db = Load();

            Assert.That(db.Name, Is.EqualTo(Setup.DbName));
            Assert.That(db.DocWorkflowList.Values.Select(w => w.Name), Is.EquivalentTo(new[] { "Big invoices", "Paid invoices" }));
            DocumentWorkflowUpgradeUtility.DWObjects.DocumentWorkflow big = db.DocWorkflowList.Values.First(w => w.Name == "Big invoices");
            Assert.That(big.ArchiveName, Is.EqualTo("Invoices"));
            Assert.That(big.Criteria.Single().Value, Is.EqualTo("1000"));
            Assert.That(big.SetFields.Single().ID, Is.EqualTo(Setup.InvoiceField));
            Assert.That(big.NotifyTo.Email, Is.EqualTo("jdoe@example.com"));
            db.CacheWorkflowList(new WorkflowStore());
            Assert.That(db.ValidateDocumentWorkflow(big).Select(e => e.Key), Has.No.Member(Constants.STATUS_INVALID));
            big.NotifyTo.Email = "@Field";
            Assert.That(db.ValidateDocumentWorkflow(big).Select(e => e.Value), Has.Member("[Send Email] Email @Field invalid"));
            Assert.That(db.DocWorkflowList.Values.First(w => w.Name == "Paid invoices").MoveToFolderName, Is.EqualTo("Paid"));
        }

        [Test]
        public void UsersLicensedForWorkXChangeOnlyAreLeftOutOfTheQueue()
        {
            Database db = Load();
            Setup.Exec(Setup.Master, "insert into ssUserLicenses (DatabaseName, UserName, LicenseType) values (@p0, 'jdoe', 4)", Setup.DbName);
            try
            {
                Assert.That(db.GetArchiveSecurity(Setup.InvoicesId, Setup.Master), Is.Empty);
            }
            finally
            {
                Setup.Exec(Setup.Master, "delete from ssUserLicenses where DatabaseName = @p0", Setup.DbName);
            }
        }

        [Test]
        public void TickedWorkflowsBecomeOneWorkflowWithItsSearch()
        {
            Database db = Load();
            db.CacheWorkflowList(new WorkflowStore());
            Archive archive = db.GetArchive(Setup.InvoicesId);
            List<string> queue = db.GetArchiveSecurity(Setup.InvoicesId, Setup.Master);
            DWConverter converter = new DWConverter(db, archive, queue, db.DocWorkflowList.Values.ToList(), db.FindUniqueGAWorkflowName("Invoices Action"));
            try
            {
                Assert.That(db.PostSaveActionWorkflow(converter.GAWorkflow), Is.Empty);

                Ixretix.Workflows.Objects.Workflow stored = new WorkflowStore().GetWorkflowById(converter.GAWorkflow.Id);
                Assert.That(stored.Name, Is.EqualTo("Invoices Action"));
                Assert.That(stored.DBID, Is.EqualTo(Setup.DbId));
                // Either criterion or both: one queue per outcome, each offering the matching workflows to the archive's users.
                Assert.That(stored.Nodes.Values.OfType<Queue>().Select(q => q.UsersAndGroups), Has.Exactly(3).EqualTo(new[] { "jdoe" }));
                Assert.That(stored.Nodes.Values.OfType<QueueAction>().Count(), Is.EqualTo(4));
                Assert.That(stored.Nodes.Values.OfType<Email>().Single().To, Is.EqualTo("jdoe@example.com"));
                SetField set = stored.Nodes.Values.OfType<SetField>().Single();
                Assert.That(set.NewValue, Is.EqualTo("checked by {LASTUSERMODIFIED}"));
                Assert.That(stored.Nodes.Values.OfType<Move>().Single().ID, Is.EqualTo(Setup.PaidId));

                int searchId = stored.Nodes.Values.OfType<Initiator>().Single().ID;
                Search search = db.GetSearch(searchId);
                Assert.That(search.Archives.Single().ID, Is.EqualTo(Setup.InvoicesId));
                Assert.That(search.Detail.Select(d => d.VAL), Is.EquivalentTo(new[] { "1000", "PAID" }));
                Assert.That(search.Grouping, Is.EqualTo("1 or 2"));
                Assert.That(Setup.Scalar(Setup.Db, "select count(*) from ssSecurity where FolderID = @p0 and [User] = 'SSAdmin' and [Type] = 2", searchId), Is.EqualTo(1));

                // The converted Set Field step, run by the engine on a document of the archive in the document API.
                Repository repo = new Repository();
                ProcessContainer container = repo.Container();
                Assert.That(NodeExecute.OverrideExecute(set).Execute(ref container), Is.EqualTo(set.Edges.Single().TargetNode));
                Assert.That(repo.Invoice(), Is.EqualTo("checked by jdoe"));
            }
            finally
            {
                db.DeleteGA(converter.GAWorkflow);
            }
        }
    }

    /// <summary>
    /// The tool's window under Xvfb: connecting, the licence, picking workflows and the log. The window is opened once;
    /// its first load (Windows authentication, which Mono cannot give) fails, then Connect logs in with a SQL login.
    /// </summary>
    [TestFixture, Apartment(ApartmentState.STA)]
    public class FormTests
    {
        private UpgradeUtilityForm form;
        private Button connect, import;

        [OneTimeSetUp]
        public void Open()
        {
            form = new UpgradeUtilityForm();
            connect = Setup.Get<Button>(form, "btnConnect");
            import = Setup.Get<Button>(form, "btnImportToGA");
            form.Show();
            Setup.Pump(() => connect.Enabled);
            Setup.Get<TextBox>(form, "txtBoxUserName").Text = Setup.User;
            Setup.Get<TextBox>(form, "txtBoxPassword").Text = Setup.Password;
            Setup.Call(form, "BtnConnect_Click", connect, EventArgs.Empty);
            Setup.Pump(() => Setup.Get<RichTextBox>(form, "txtCurrentStatus").Text.Contains("Finished loading"));
        }

        [OneTimeTearDown]
        public void Close()
        {
            form.Dispose();
        }

        private ArchivePanel Invoices()
        {
            return Setup.Get<List<DatabasePanel>>(form, "dbPanels").Single(p => p.Db.Id == Setup.DbId).ArchivePanelList[Setup.InvoicesId];
        }

        [Test]
        public void RefusedRegistrationLeavesNoLicenceAndNoPublishing()
        {
            GALicense licence = Setup.Get<GALicense>(form, "gaLicense");
            Assert.That(licence.GALicensed, Is.False);
            Assert.That(licence.PublishAllowed, Is.Zero);
            Assert.That(Setup.Get<Label>(form, "valGaLicense").Text, Is.EqualTo("Unregistered"));
            Assert.That(Setup.Get<Label>(form, "labelPublishLicense").Text, Is.EqualTo("Licensed to Publish 0 GlobalAction Workflows"));
            Assert.That(Setup.Get<CheckBox>(Invoices(), "_publishChk").Enabled, Is.False);
        }

        [Test]
        public void TickingCountsAndADuplicateNameBlocksImport()
        {
            DatabasePanel panel = Setup.Get<List<DatabasePanel>>(form, "dbPanels").Single(p => p.Db.Id == Setup.DbId);
            ArchivePanel archive = Invoices();
            archive.DwfGrid.Rows[0].Cells["importCol"].Value = true;
            archive.DwfGrid.Rows[1].Cells["importCol"].Value = true;
            Assert.That(Setup.Get<Label>(panel, "_selectedCountLbl").Text, Is.EqualTo("2 of 2 Work XChange Workflows Selected"));
            Assert.That(import.Enabled, Is.True);

            archive.WorkflowNameTxtBox.Text = "";
            Assert.That(archive.WorkflowNameTxtBox.BackColor, Is.EqualTo(Color.Red));
            Assert.That(import.Enabled, Is.False);
        }

        [Test]
        public void LogReachesStatusAndExternalView()
        {
            RichTextBox external = Setup.Get<RichTextBox>(form, "externalViewTextBox");
            Assert.That(Setup.Get<RichTextBox>(form, "txtCurrentStatus").Text, Does.Contain("Finished loading"));
            Assert.That(external.Text, Does.Contain("Finished loading"));

            System.Windows.Forms.Timer close = new System.Windows.Forms.Timer { Interval = 300 };
            close.Tick += (sender, e) =>
            {
                close.Stop();
                external.FindForm().Close();
            };
            close.Start();
            Setup.Call(form, "PopUpLogsModal", null, EventArgs.Empty);
            Assert.That(external.FindForm(), Is.Not.SameAs(form));
            Assert.That(external.FindForm().Controls.OfType<Label>().Single().Text, Is.EqualTo("History Log:"));
        }
    }
}
