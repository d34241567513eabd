using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using Ixretix.DataAccess;
using Ixretix.Objects;
using Ixretix.Objects.Docusign;
using Ixretix.Objects.Enumerations;
using NUnit.Framework;

namespace Ixretix.DataAccess.Tests
{
    /// <summary>
    /// Registry, settings, security, users, audit, connections, packages, envelopes, lookups, workflows, XOML
    /// files and server discovery of Ixretix.DataAccess against the stand-in.
    /// </summary>
    [TestFixture]
    public class AdminTests : ArchiveSetup
    {
        private int Register()
        {
            DataConnections registry = new DataConnections();
            string name = new SqlConnectionStringBuilder(Db).InitialCatalog;
            registry.NewDatabase(StandIn.Sys, name, Db);
            return registry.DatabaseIDbyString(StandIn.Sys, Db);
        }

        [Test]
        public void RegistersDatabasesAndReadsSystemSettings()
        {
            DataConnections registry = new DataConnections();
            int id = Register();
            registry.NewDatabase(StandIn.Sys, new SqlConnectionStringBuilder(Db).InitialCatalog, "ignored");
            Assert.That(registry.DatabaseConnectionString(StandIn.Sys, id), Is.EqualTo(new[] { new SqlConnectionStringBuilder(Db).InitialCatalog, Db }));
            Assert.That(registry.Databases(StandIn.Sys).Databases.Select(d => d.Id), Does.Contain(id));
            string setting = "Setting" + id;
            StandIn.Exec(StandIn.Sys, "insert into ssSystem (Description, Value) values (@p0, 'on')", setting);
            Assert.That(registry.GetSystemValue(StandIn.Sys, setting), Is.EqualTo("on"));
            string server = new SqlConnectionStringBuilder(StandIn.Sys).DataSource;
            using (SqlConnection master = new SqlConnection(registry.GetSQLMasterConnectionString(server, new AdminAuth { Type = "sql", User = "sa", Pass = "x" })))
            {
                master.Open();
                Assert.That(master.Database, Is.EqualTo("master"));
            }
        }

        [Test]
        public void KeepsInboxAndArchiveOptions()
        {
            DataConnections settings = new DataConnections();
            Assert.That(settings.GetArchiveInboxOptions(Db, (int)EInboxArchive.Inbox).Id, Is.EqualTo(1));
            settings.UpdatessInfoFolderOptions(Db, (int)EInboxArchive.Inbox, 4);
            StandIn.Exec(Db, "insert into ssInboxes (Name, Path) values ('Scans', @p0)", Store);
            InboxList inboxes = settings.GetInboxes(Db);
            Assert.That(inboxes.InboxOptions, Is.EqualTo(5));
            Assert.That(inboxes.Inboxes.Single().Path, Is.EqualTo(Store));
            settings.UpdatessInfoFolderOptions(Db, (int)EInboxArchive.Inbox, 0);
            settings.UpdatessInfoFolderOptions(Db, (int)EInboxArchive.Inbox, 0);
            Assert.That(settings.GetArchiveInboxOptions(Db, (int)EInboxArchive.Inbox).Id, Is.EqualTo(4));
            settings.GetArchiveInboxOptions(Db, 0);
            Archives archives = new Archives { DbConnectionString = Db };
            archives.OpenConnection();
            Assert.That(archives.Options(), Is.EqualTo(Archives.ArchiveOptions.ShowSecuredArchives));
            archives.CloseConnection();
        }

        [Test]
        public void SecuresArchivesAndSearchesForGroups()
        {
            Security security = new Security { DbConnectionString = Db };
            security.OpenConnection();
            FolderSecurity folder = new FolderSecurity { FolderId = ArchiveId, FolderType = 2, Items = new List<FolderSecurityItem> { new FolderSecurityItem { Name = "Clerks", SecurityLevel = 3 }, new FolderSecurityItem { Name = "Auditors", SecurityLevel = 16, Type = 1 } } };
            Assert.That(security.SetFolderSecurity(folder).OK, Is.True);
            Assert.That(security.GetFolderSecurity(ArchiveId, 2).Items.Select(i => i.Name), Is.EquivalentTo(new[] { "Clerks", "Auditors" }));
            Assert.That(security.SetFolderSecurity(new FolderSecurity { FolderId = 7, FolderType = 1, Items = new List<FolderSecurityItem> { new FolderSecurityItem { Name = "Mailroom", SecurityLevel = 1 } } }).OK, Is.True);
            Assert.That(security.GetFolderSecurity(7, 1).Items.Single().Name, Is.EqualTo("Mailroom"));
            Assert.That(security.GetViewGroups(7, Security.PermissionType.Inbox).Single().User, Is.EqualTo("Mailroom"));
            Assert.That(security.GetViewGroups(ArchiveId, Security.PermissionType.Archive).Single().User, Is.EqualTo("Clerks"));
            Assert.That(security.GetPrintGroups(ArchiveId), Is.EqualTo(new[] { "Auditors" }));
            Assert.That(DAUserAdmin.SetSearchSecurity(Db, new List<Ixretix.Objects.Security> { new Ixretix.Objects.Security { ArchiveId = 40, User = "Clerks", Type = 2 } }), Is.EqualTo(1));
            Assert.That(security.GetViewGroups(40, Security.PermissionType.SecuredSearch).Single().Type, Is.EqualTo(2));
            security.CloseConnection();

            IPrincipal clerk = new GenericPrincipal(new GenericIdentity(@"IXRETIX\jdoe"), new[] { @"IXRETIX\Clerks" });
            IPrincipal guest = new GenericPrincipal(new GenericIdentity(@"IXRETIX\guest"), new string[0]);
            Assert.That(security.ArchivePermissions(Db, ArchiveId, clerk), Is.EqualTo(3));
            Assert.That(security.ArchivePermissions(Db, ArchiveId, guest), Is.EqualTo(0));
            DAUserAdmin.UnsecureUserOrGroup(StandIn.Sys, Db, "Clerks", "none");
            Assert.That(security.ArchivePermissions(Db, ArchiveId, clerk), Is.EqualTo(0));
        }

        [Test]
        public void SetsTheBatchSecurityOfGroups()
        {
            string group = "Scanners" + ArchiveId + Guid.NewGuid().ToString("N");
            StandIn.Exec(StandIn.Sys, "insert into ssConnections (ConnectionName, GroupName, SecurityLevel) values ('Accounts', @p0, 2)", group);
            Security security = new Security { DbConnectionString = StandIn.Sys };
            security.OpenConnection();
            BatchSecurity wanted = new BatchSecurity { Groups = new List<BatchSecurityGroup> { new BatchSecurityGroup { UserGroup = group, SecurityLevel = DatabaseSecurity.AllConnectionsSecurity } } };
            Assert.That(security.SetBatchSecurity(wanted).OK, Is.True);
            Assert.That((int)security.GetBatchSecurity(group).Groups.Single().SecurityLevel, Is.EqualTo(3));
            security.CloseConnection();
        }

        [Test]
        public void AdministersWebLoginUsers()
        {
            string roles = StandIn.NewDatabase("IxRoles");
            Assert.That(DAUserAdmin.createRolesUser(roles, "IXRETIX", "jdoe", "hash1", "jdoe@example.com"), Is.EqualTo(1));
            Assert.That(DAUserAdmin.updateRolesPassword(roles, "IXRETIX", "jdoe", "hash2"), Is.EqualTo(1));
            Assert.That(DAUserAdmin.updateRolesUser(roles, "IXRETIX", new RolesUser { UserName = "jdoe", Email = "j@example.com", HashedPassword = "hash3" }), Is.EqualTo(1));
            Assert.That(DAUserAdmin.deleteRolesUser(roles, "IXRETIX", "jdoe"), Is.EqualTo(1));
            Assert.That(DAUserAdmin.updateRolesPassword(roles, "IXRETIX", "jdoe", "hash4"), Is.EqualTo(-1));
        }

        [Test]
        public void LogsAuditEntriesAndMovesThemWithTheDocument()
        {
            int db = Register();
            DAAudit audit = new DAAudit();
            audit.AddItem(new LogEntry { DatabaseID = db, ArchiveID = ArchiveId, DocumentID = 1, Message = "Stored", UserName = "jdoe" });
            audit.AddItem(new LogEntry { DatabaseID = db, ArchiveID = ArchiveId, DocumentID = 2, OldArchiveID = ArchiveId, OldDocID = 1, Message = "Moved", UserName = "jdoe" });
            Assert.That(audit.GetAuditHistory(1, ArchiveId, db), Is.Empty);
            Assert.That(audit.GetAuditHistory(2, ArchiveId, db).Select(e => e.Message), Is.EquivalentTo(new[] { "Stored", "Moved" }));
            audit.UpdateAuditHistoryID(3, 2, ArchiveId, ArchiveId, db);
            Security security = new Security { DbConnectionString = Db };
            security.OpenConnection();
            DocumentHistory history = security.GetArchiveDocumentHistory(ArchiveId, 1, 10, new List<string> { "3" });
            security.CloseConnection();
            Assert.That(history.Total, Is.EqualTo(2));
            Assert.That(history.Items.Select(h => h.Document_ID), Is.EqualTo(new[] { 3, 3 }));
        }

        [Test]
        public void AdministersBatchConnectionsAndTheWhiteList()
        {
            BatchAdmin batches = new BatchAdmin(Db);
            int id = batches.CreateBatchConnection(new BatchConnection { Name = "Scanner", User = "scan", Pass = "pw", URL = "http://127.0.0.1/a", Type = 1 });
            batches.CreateBatchUser(new BatchUser { User = "Clerks", SecurityLevel = 3 }, id);
            BatchConnection read = batches.GetBatchConnectionByID(id);
            Assert.That(read.URL, Is.EqualTo("http://127.0.0.1/a"));
            Assert.That(read.BatchUsers.Single().User, Is.EqualTo("Clerks"));
            read.URL = "http://127.0.0.1/b";
            batches.UpdateBatchConnection(read);
            Assert.That(batches.GetWhiteList(), Is.EqualTo(new[] { "http://127.0.0.1/b" }));
            batches.DeleteBatchUsers(id);
            batches.DeleteBatchConnection(id);
            Assert.That(batches.GetBatchConnections(), Is.Empty);
            Assert.That(batches.GetWhiteList(), Is.Empty);
        }

        [Test]
        public void KeepsApplicationPackages()
        {
            DAApplicationPackages packages = new DAApplicationPackages(Db);
            Assert.That(packages.GetPackages(), Is.Empty);
            packages.InsertPackage(4, "Invoices.pkg");
            ApplicationPackage package = packages.GetPackages().Single();
            Assert.That(package.PackageName, Is.EqualTo("Invoices.pkg"));
            packages.DeletePackage(package.ID);
            Assert.That(packages.GetPackages(), Is.Empty);
        }

        [Test]
        public void TracksDocuSignEnvelopes()
        {
            DADocuSign docuSign = new DADocuSign(Db);
            Envelope envelope = new Envelope { Token = "t1", EnvelopeID = "e1", DatabaseID = 4, ArchiveID = ArchiveId, DocumentID = 9 };
            docuSign.InsertEnvelope(envelope);
            Assert.That(docuSign.GetEnvelopes().Single().DocumentID, Is.EqualTo(9));
            docuSign.RemoveEnvelope(envelope);
            Assert.That(docuSign.GetEnvelopes(), Is.Empty);
        }

        [Test]
        public void KeepsDataXChangeSources()
        {
            string customers = StandIn.NewDatabase("Customers");
            DADataXChange dxc = new DADataXChange(Db);
            DataXChangeSource source = new DataXChangeSource { ArchiveID = ArchiveId, SourceName = "Customers", ConnectionString = "Provider=SQLOLEDB;" + customers, TableName = "Customers" };
            source.ID = dxc.InsertDXCSource(source);
            source.Mapping = new List<DataXChangeMapping> { new DataXChangeMapping { FieldID = InvoiceField, SourceField = "Invoice" }, new DataXChangeMapping { FieldID = AmountField, SourceField = "Amount" } };
            dxc.InsertDXCMapping(source);
            Assert.That(dxc.GetDXCSources(ArchiveId).Single().SourceName, Is.EqualTo("Customers"));
            DataXChangeSource read = dxc.GetDXCSource(source.ID);
            Assert.That(read.ConnectionString, Is.EqualTo(source.ConnectionString));
            Assert.That(read.Mapping.Select(m => m.SourceField), Is.EqualTo(new[] { "Invoice", "Amount" }));
            // RunDataXChange queries the source through System.Data.OleDb, which Mono does not implement: its
            // OleDbConnection throws NotImplementedException and its finalizer then ends the process, so the
            // lookup itself is not run here.
        }

        [Test]
        public void FindsTheWorkflowsWhoseCriteriaADocumentMeets()
        {
            int doc = StoreDocument("pallets", "INV-1", 10);
            StandIn.Exec(Db, "update ssArchives set WFEnabled = 1 where IID = @p0; "
                + "insert into ssArchiveWorkflows (ArchiveID, WFName, WFDescription) values (@p0, 'Approve', 'first invoice'); insert into ssWFCriteria (WorkflowID, FieldID, Operator, Value) values (1, @p1, 1, 'INV-1'); "
                + "insert into ssArchiveWorkflows (ArchiveID, WFName, WFDescription) values (@p0, 'Remind', 'large invoices'); insert into ssWFCriteria (WorkflowID, FieldID, Operator, Value) values (2, @p2, 3, '100')",
                ArchiveId, InvoiceField, AmountField);
            Workflows workflows = new Workflows { DbConnectionString = Db };
            workflows.OpenConnection();
            Assert.That(workflows.ArchiveWorkflows(ArchiveId, 0).Select(w => w.Name), Is.EqualTo(new[] { "Approve", "Remind" }));
            Assert.That(workflows.ArchiveWorkflows(ArchiveId, doc).Select(w => w.Name), Is.EqualTo(new[] { "Approve" }));
            workflows.CloseConnection();
        }

        [Test]
        public void ListsTheCaptureWorkflowsThatImportScans()
        {
            string folder = StandIn.NewFolder();
            File.WriteAllText(Path.Combine(folder, "scan.xoml"), "<SequentialWorkflowActivity><ImportScans x:Name=\"importScans1\" /></SequentialWorkflowActivity>");
            File.WriteAllText(Path.Combine(folder, "approve.xoml"), "<SequentialWorkflowActivity><Approve /></SequentialWorkflowActivity>");
            StandIn.Exec(StandIn.Sys, "insert into ssSystem (Description, Value) values ('CaptureWorkflowPath', @p0)", folder);
            List<string> paths = new CaptureWorkflows { DbConnectionString = StandIn.Sys }.GetXOMLPaths(true);
            Assert.That(paths, Does.Contain(Path.Combine(folder, "scan.xoml")));
            Assert.That(paths, Does.Not.Contain(Path.Combine(folder, "approve.xoml")));
        }

        [Test]
        public void FindsTheSqlServerBrowserThatAnswers()
        {
            using (UdpClient browser = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434)))
            {
                browser.BeginReceive(r =>
                {
                    IPEndPoint client = null;
                    browser.EndReceive(r, ref client);
                    byte[] answer = Encoding.ASCII.GetBytes("\x05ServerName;DOCS;InstanceName;ARCHIVE;IsClustered;No;Version;15.0;tcp;1433;;");
                    browser.Send(answer, answer.Length, client);
                }, null);
                Assert.That(SqlBrowser.GetInstances(), Is.EqualTo(new[] { @"DOCS\ARCHIVE" }));
            }
        }
    }
}
