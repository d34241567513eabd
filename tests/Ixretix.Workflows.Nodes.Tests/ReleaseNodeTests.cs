using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using Ixretix.Objects;
using Ixretix.Workflows.Objects;
using Ixretix.Workflows.Objects.Nodes;
using Newtonsoft.Json.Linq;
using Ixretix.Workflows.Objects.Properties;
using NUnit.Framework;
using PdfSharp.Pdf.IO;
using static Ixretix.Workflows.Nodes.Tests.Fixtures;

namespace Ixretix.Workflows.Nodes.Tests
{
    /// <summary>
    /// Jobs of the nodes that hand a process's result on: release, e-mail (to the SMTP sink, stubs/Smtp,
    /// which keeps each message in /tmp/ixretix-smtp) and export, each run through NodeExecute.OverrideExecute.
    /// </summary>
    [TestFixture]
    public class ReleaseNodeTests
    {
        [Test]
        public void ReleaseToFileMergesAndCopiesThePages()
        {
            ProcessContainer c = Fixtures.Capture(new Property { ID = 0, Name = "Batch ID", Value = "B1", SourceType = 2 },
                new Property { ID = -4, Name = "File Name", SourceType = 2 }, new Property { ID = -6, Name = "Release Path", SourceType = 2 });
            c.Process.FilePages = Pages(2);
            string target = Folder();

            Assert.That(Run(new ReleaseToFile { Key = "r", ExportPath = target, fileName = "invoice", Edges = { To("n") } }, c), Is.EqualTo("n"));
            string released = c.Process.Properties.Single(p => p.ID == -6).Value;
            Assert.That(released, Is.EqualTo(Path.Combine(target, "invoice.pdf")));
            Assert.That(PdfReader.Open(released, PdfDocumentOpenMode.Import).PageCount, Is.EqualTo(2));

            string outside = Pdf(Path.Combine(Folder(), "outside.pdf"), true);
            c.Process.Properties.Single(p => p.ID == -1).Value = outside;
            c.Process.FilePages = Pages(2);
            File.Move(c.Process.FilePages[1].Path, c.Process.FilePages[1].Path = Path.ChangeExtension(c.Process.FilePages[1].Path, ".tif"));
            Run(new ReleaseToFile { Key = "r", ExportPath = Folder(), fileName = "mixed", Edges = { To("n") } }, c);
            Assert.That(File.Exists(outside), Is.True);
        }

        [Test]
        public void ReleaseToArchiveIndexesTheMergedFile()
        {
            Repository repo = new Repository("INV-12");
            int archive = repo.NewArchive("Released");
            Put("captureapi/field/" + (Base + 12), "{'Name':'Invoice','Type':'Character','Length':20,'List':{}}");
            ProcessContainer c = Fixtures.Capture(new Property { ID = 1, FieldID = Base + 12, Name = "Invoice", Value = "INV-12A" });
            c.Process.FilePages = Pages(2);

            Assert.That(Run(new ReleaseToArchive { Key = "a", InstanceId = repo.Portal, DbId = repo.Db, ArchiveId = archive, Edges = { To("n") } }, c), Is.EqualTo("n"));
            int search = repo.Api.Requests.Admin.CreateAdminSearch(repo.Db, new AdminSearch { Name = "All", Archives = new List<int> { archive } }, repo.Token).ID;
            string hash = repo.Api.Requests.Searches.GetSearch(repo.Db, search, repo.Token).Hash;
            Result found = repo.Api.Requests.Searches.RunSearch(repo.Db, archive, search, hash, repo.Token, new Dictionary<int, string>(), 1, 0, false);
            Assert.That(found.Docs.Single().Fields.Single(f => f.ID == repo.Invoice).VAL, Is.EqualTo("INV-12A"));
        }

        [Test]
        public void ReleaseToInboxAddsTheMergedFile()
        {
            Repository repo = new Repository("INV-12");
            int inbox = Base + 12;
            Put("api/admin/inboxes/" + inbox, "{'ID':" + inbox + ",'Name':'Scans'}");
            ProcessContainer c = Fixtures.Capture();
            c.Process.FilePages = Pages(2);

            Assert.That(Run(new ReleaseToInbox { Key = "i", InstanceId = repo.Portal, InboxId = inbox, Edges = { To("n") } }, c), Is.EqualTo("n"));
            using (WebClient web = new WebClient())
            {
                web.Headers[HttpRequestHeader.Authorization] = "Basic YWRtaW46YWRtaW4=";
                Assert.That(JObject.Parse(web.DownloadString(Url + "api/inboxes/" + inbox))["Files"].Single().ToString(), Does.EndWith(".pdf"));
            }
        }

        [Test]
        public void EmailSendsTheDocumentToTheUsersAddress()
        {
            Repository repo = new Repository("INV-13");
            string user = "mail" + Base;
            Put("api/admin/users", "{'name':'" + user + "','password':'pw','email':'" + user + "@example.com'}", "POST");
            string subject = "Invoice ready " + Base;
            Email email = new Email { Key = "m", To = user, From = "engine@example.com", Subject = subject, Body = "See attached.", attachDocLink = true, Edges = { To("n") } };

            Assert.That(Run(email, repo.Container()), Is.EqualTo("n"));
            string sent = Directory.GetFiles(Path.Combine(Path.GetTempPath(), "ixretix-smtp")).Select(File.ReadAllText).Single(m => m.Contains(subject));
            Assert.That(sent, Does.Contain(user + "@example.com"));
            Assert.That(sent, Does.Contain("application/pdf"));
        }

        [Test]
        public void ExportDataWritesTheRecordAsCsv()
        {
            Repository repo = new Repository("INV-14");
            string csv = Path.Combine(Folder(), "export.csv");

            Assert.That(Run(new ExportData { Key = "x", DestinationType = DestinationTypes.File, ExportPath = csv, IncludeHeaders = true, Edges = { To("n") } }, repo.Container()), Is.EqualTo("n"));
            string[] lines = File.ReadAllLines(csv);
            Assert.That(lines[0], Does.Contain("Invoice"));
            Assert.That(lines[1], Does.Contain("INV-14"));

            string connection = "Data Source=127.0.0.1,1433;Initial Catalog=Exports" + Base + ";User ID=sa;Password=x";
            Assert.That(Run(new ExportData { Key = "x", DestinationType = DestinationTypes.Database, ExportPath = connection, Edges = { To("n") } }, repo.Container()), Is.EqualTo("n"));
            using (SqlConnection sql = new SqlConnection(connection))
            {
                sql.Open();
                Assert.That(new SqlCommand("SELECT Field" + repo.Invoice + " FROM s9GlobalExports", sql).ExecuteScalar(), Is.EqualTo("INV-14"));
            }
        }
    }
}
