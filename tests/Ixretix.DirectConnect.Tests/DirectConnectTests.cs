using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using DirectConnectService;
using Ixretix.ApiConnector;
using NUnit.Framework;

namespace Ixretix.DirectConnect.Tests
{
    public class DirectConnectTests
    {
        /// <summary>
        /// One timed sweep, as the engine's timer runs it.
        /// </summary>
        private static void Sweep()
        {
            typeof(DirectConnectService.DirectConnect).GetMethod("FolderSweepTimer_Elapsed", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { null, null });
        }

        private static string Value(Dictionary<int, string> doc, int field)
        {
            return doc.TryGetValue(field, out string value) ? value : null;
        }

        /// <summary>
        /// The XML snapshot attached to a mail.
        /// </summary>
        private static string Attachment(string mail)
        {
            Match match = Regex.Match(mail, @"filename=""?tmp\w+\.xml""?\r\n\r\n([A-Za-z0-9+/=\r\n]+)");
            return match.Success ? Encoding.UTF8.GetString(Convert.FromBase64String(match.Groups[1].Value)) : "";
        }

        [Test]
        public void SweepIndexesIdleFilesOfArchivesThatAllowUpload()
        {
            string idle = StandIns.Drop("Invoices", "a.pdf");
            string fresh = StandIns.Drop("Invoices", "b.new");
            File.SetLastWriteTime(fresh, DateTime.Now);
            string locked = StandIns.Drop("Locked", "c.pdf");

            Sweep();

            Assert.That(File.Exists(idle), Is.False);
            Dictionary<int, string> doc = StandIns.Documents(StandIns.Invoices).Single(d => Value(d, StandIns.Extension) == ".pdf");
            Assert.That(Value(doc, StandIns.EnteredBy), Is.EqualTo("DirectConnect Import"));
            Assert.That(DateTime.Parse(Value(doc, StandIns.Entered)), Is.EqualTo(DateTime.Now).Within(TimeSpan.FromMinutes(1)));
            Assert.That(File.Exists(fresh), Is.True);
            Assert.That(File.Exists(locked), Is.True);
            Assert.That(StandIns.Documents(StandIns.Locked), Is.Empty);
        }

        [Test]
        public void ProcessXmlStoresTheDocumentInTheArchiveNamed()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "invoice 42");
            string bare = Path.GetTempFileName();
            File.WriteAllText(bare, "receipt");
            string xml = "<Import><Archive Connection=\"" + StandIns.Db + "\" Name=\"Invoices\"><Document><DocFile FileLoc=\"" + file + "\" /><Fields>" +
                "<Field Name=\"Entered\" /><Field Name=\"EnteredBy\" /><Field Name=\"Extension\" /><Field Name=\"Title\">Invoice 42</Field><Field Name=\"Notes\" /></Fields></Document>" +
                "<Document><DocFile FileLoc=\"" + bare + "\" /></Document></Archive></Import>";
            IxretixApi api = StandIns.Api();
            string token = api.Requests.Licenses.GetLicense(false).Token;

            new Processor(token).ProcessXml(new ImportUtility(token).LoadXmlString(xml));

            Assert.That(File.Exists(file) || File.Exists(bare), Is.False);
            Assert.That(StandIns.Documents(StandIns.Invoices).Count(d => Value(d, StandIns.Title) == "Invoice 42" && Value(d, StandIns.Extension) == ".tmp"), Is.EqualTo(1));
        }

        [Test]
        public void FailedSweepMailsTheErrorWithTheImportSnapshot()
        {
            DateTime start = DateTime.UtcNow.AddSeconds(-1);
            string file = StandIns.Drop("Contracts", "d.pdf");

            Sweep();

            string mail = Directory.GetFiles(StandIns.MailFolder, "*.eml").Where(f => File.GetLastWriteTimeUtc(f) >= start).Select(File.ReadAllText)
                .Single(m => Attachment(m).Contains(Path.Combine(StandIns.DbName, "Contracts", "_d.pdf")));
            Assert.That(mail, Does.Contain("Subject: DirectConnect import error"));
            Assert.That(mail, Does.Contain("required fields"));
            Assert.That(File.Exists(Path.Combine(Path.GetDirectoryName(file), "_d.pdf")), Is.True);
        }

        [Test]
        public void SyncArchivesMirrorsTheArchiveTreeAsFolders()
        {
            IxretixApi api = StandIns.Api();
            string token = api.Requests.Licenses.GetLicense(false).Token;
            api.Requests.Archives.CreateOrUpdateArchive(StandIns.Db, new Ixretix.Objects.Archive { Name = "Signed", Parent = StandIns.Contracts }, new int[0], token);
            api.Requests.Licenses.ReleaseLicense(token);

            typeof(DirectConnectService.DirectConnect).GetMethod("SyncArchives", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

            string db = Path.Combine(Path.GetFullPath(System.Configuration.ConfigurationManager.AppSettings["ImportBase"]), StandIns.DbName);
            Assert.That(Directory.Exists(Path.Combine(db, "Locked")), Is.True);
            Assert.That(Directory.Exists(Path.Combine(db, "Contracts", "Signed")), Is.True);
        }

        [Test]
        public void CreateNewArchiveByNameMakesTheSubArchiveOnce()
        {
            IxretixApi api = StandIns.Api();
            string token = api.Requests.Licenses.GetLicense(false).Token;
            ImportUtility utility = new ImportUtility(token);

            string id = utility.CreateNewArchiveByName("Batch 7", StandIns.Db, StandIns.Invoices);
            Assert.That(utility.CreateNewArchiveByName("batch 7", StandIns.Db, StandIns.Invoices), Is.EqualTo(id));
            Ixretix.Objects.Archive sub = api.Requests.Archives.GetArchiveList(StandIns.Db, StandIns.Invoices, token).Archives.Single();
            Assert.That(sub.Id + "/" + sub.Name + "/" + sub.Permissions, Is.EqualTo(id + "/Batch 7/2"));
        }
    }
}
