using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Ixretix.WELVANIXDirectConnectService;
using Newtonsoft.Json.Linq;
using NUnit.Framework;

namespace Ixretix.DirectConnectService.Tests
{
    /// <summary>
    /// The jobs of the DirectConnect service, through the service class as its WCF host calls it, against the
    /// capture stand-in; the workflows are cached in DirectConnect/Workflows.db under the test directory.
    /// </summary>
    [TestFixture]
    public class ServiceTests
    {
        private const string FileImport = "\"type\":{\"IntValue\":1},\"delimiterString\":{\"StringValue\":\"_\"},\"delimitedProperties\":{\"ListValue\":[\"Vendor\",\"Number\"]},"
            + "\"filterOpts\":{\"IntValue\":2},\"filterValues\":{\"StringValue\":\"tmp\"}";
        private WELVANIXDirectConnectWCFService service;

        [OneTimeSetUp]
        public void StartService()
        {
            service = new WELVANIXDirectConnectWCFService();
            service.StartService();
            for (int i = 0; i < 100 && !File.Exists("DirectConnect/Workflows.txt"); i++)
                Thread.Sleep(100);
        }

        private UtilityWorkflow Stored(string id)
        {
            return service.GetUtilityWorkflows().Single(w => w.ID == id);
        }

        /// <summary>
        /// Syncs, sets the workflow's folder and runs its import now, as a client would; waits for the import's end.
        /// </summary>
        private UtilityWorkflow Import(string id, string folder)
        {
            service.UpdateWorkflows();
            service.UpdateSourcePathAndUpdateTimer(id, folder);
            DateTime start = DateTime.Now.AddSeconds(-1);
            service.RunWorkflowImport(id);
            for (int i = 0; i < 300 && Stored(id).LastPoll < start; i++)
                Thread.Sleep(100);
            return Stored(id);
        }

        [Test]
        public void SyncCachesTheWorkflowsAndKeepsTheLocalFolder()
        {
            string first = StandIns.Workflow("");
            string second = StandIns.Workflow("");
            service.UpdateWorkflows();
            Assert.That(service.GetUtilityWorkflows().Select(w => w.ID), Is.SupersetOf(new[] { first, second }));

            string folder = StandIns.Folder();
            service.UpdateSourcePathAndUpdateTimer(first, folder);
            service.UpdateWorkflows();
            Assert.That(Stored(first).SourcePath, Is.EqualTo(folder));
            Assert.That(JArray.Parse(service.GetUtilityWorkflowsJsonString()).Select(w => (string)w["ID"]), Has.Member(second));
        }

        [Test]
        public void FileImportPostsEachFileWithItsNameParts()
        {
            string id = StandIns.Workflow(FileImport, "Vendor", "Number", "Subject:");
            string folder = StandIns.Folder();
            File.WriteAllText(Path.Combine(folder, "ACME_1001.pdf"), "%PDF-1.4");
            File.WriteAllText(Path.Combine(folder, "Globex_2002.eml"), "From: Ann <ann@example.com>\r\nTo: bob@example.com\r\nSubject: Invoice 77\r\n"
                + "Date: Tue, 01 Dec 2026 10:00:00 +0000\r\n\r\nSee attached.\r\n");
            File.WriteAllText(Path.Combine(folder, "keep.tmp"), "excluded");
            File.WriteAllText(Path.Combine(folder, "KEEP.TMP"), "excluded whatever the case");

            Assert.That(Import(id, folder).Error, Is.False);
            JToken[] processes = StandIns.Processes(id).OrderBy(p => (string)StandIns.Property(p, "File Name")["Value"]).ToArray();
            Assert.That(processes.Select(p => (string)StandIns.Property(p, "File Name")["Value"]), Is.EqualTo(new[] { "ACME_1001", "Globex_2002" }));
            Assert.That(processes.Select(p => (string)StandIns.Property(p, "Vendor")["Value"] + "/" + (string)StandIns.Property(p, "Number")["Value"]), Is.EqualTo(new[] { "ACME/1001", "Globex/2002" }));
            Assert.That((string)StandIns.Property(processes[1], "Subject:")["Value"], Is.EqualTo("Invoice 77"));
            Assert.That(Directory.GetFiles(folder).Select(Path.GetFileName), Is.EquivalentTo(new[] { "keep.tmp", "KEEP.TMP" }));
        }

        [Test]
        public void XmlImportPostsTheListedDocumentsAndMarksAFailedFile()
        {
            string id = StandIns.Workflow("\"type\":{\"IntValue\":2},\"sourceType\":{\"IntValue\":0}", "Vendor", "Tag");
            string folder = StandIns.Folder();
            File.WriteAllText(Path.Combine(folder, "scan.pdf"), "%PDF-1.4");
            File.WriteAllText(Path.Combine(folder, "batch.xml"), "<Import><CaptureFile><Document><DocFile FileLoc=\"" + Path.Combine(folder, "scan.pdf") + "\" />"
                + "<Fields><Field Name=\"Vendor\">Initech</Field><Field Name=\"Tag\">x</Field><Field Name=\"Tag\">y</Field></Fields></Document></CaptureFile></Import>");
            File.WriteAllText(Path.Combine(folder, "bad.xml"), "<Import><Inbox><Document><DocFile FileLoc=\"" + Path.Combine(folder, "gone.pdf") + "\" /></Document></Inbox></Import>");

            Assert.That(Import(id, folder).Error, Is.True);
            JToken process = StandIns.Processes(id).Single();
            Assert.That((string)StandIns.Property(process, "File Name")["Value"], Is.EqualTo("scan"));
            Assert.That((string)StandIns.Property(process, "Vendor")["Value"], Is.EqualTo("Initech"));
            Assert.That(StandIns.Property(process, "Tag")["MValue"].Select(v => (string)v["Value"]), Is.EqualTo(new[] { "x", "y" }));
            Assert.That(Directory.GetFiles(folder).Select(Path.GetFileName), Is.EqualTo(new[] { "Error_bad.xml" }));
        }

        [Test]
        public void CsvImportMapsColumnsByHeader()
        {
            string id = StandIns.Workflow("\"type\":{\"IntValue\":2},\"sourceType\":{\"IntValue\":1},\"header\":{\"BooleanValue\":true}", "Vendor", "Number");
            string folder = StandIns.Folder();
            File.WriteAllText(Path.Combine(folder, "inv.pdf"), "%PDF-1.4");
            File.WriteAllText(Path.Combine(folder, "docs.csv"), "Number,Vendor,File\r\n\"3,003\",Umbrella," + Path.Combine(folder, "inv.pdf") + "\r\n");
            File.WriteAllText(Path.Combine(folder, "blank.csv"), "Number,Vendor,File\r\n\r\n");

            Assert.That(Import(id, folder).Error, Is.False);
            JToken process = StandIns.Processes(id).Single();
            Assert.That((string)StandIns.Property(process, "Vendor")["Value"], Is.EqualTo("Umbrella"));
            Assert.That((string)StandIns.Property(process, "Number")["Value"], Is.EqualTo("3,003"));
            Assert.That(Directory.GetFiles(folder), Is.Empty);
        }

        [Test]
        public void AFolderCanBeSetOnceAndCleared()
        {
            string first = StandIns.Workflow(FileImport);
            string second = StandIns.Workflow(FileImport);
            service.UpdateWorkflows();
            string folder = StandIns.Folder();

            Assert.That(service.UpdateSourcePathAndUpdateTimer(first, folder), Is.EqualTo("Import location updated to " + folder));
            FaultException<ServiceFault> fault = Assert.Throws<FaultException<ServiceFault>>(() => service.UpdateSourcePathAndUpdateTimer(second, folder));
            Assert.That(fault.Detail.Status, Is.EqualTo("DUPLICATE SOURCEPATH"));
            service.UpdateSourcePathAndUpdateTimer(first, "");
            Assert.That(Stored(first).SourcePath, Is.Null);
        }

        [Test]
        public void PingChecksTheServerVersion()
        {
            Assert.That(service.Ping(), Is.True);
            ServiceSettings settings = new ServiceSettings { CaptureApiEndpoint = StandIns.OldUrl, Username = "admin", EncryptedPassword = ConfigurationManager.AppSettings["EncryptedPassword"], UpdateFrequency = "1" };
            try
            {
                service.UpdateServiceSettings(settings);
                FaultException<ServiceFault> fault = Assert.Throws<FaultException<ServiceFault>>(() => service.Ping());
                Assert.That(fault.Detail.Status, Is.EqualTo("VERSION ERROR"));
            }
            finally
            {
                settings.CaptureApiEndpoint = ConfigurationManager.AppSettings["CaptureApi"];
                service.UpdateServiceSettings(settings);
            }
        }

        [Test]
        public void UpdateServiceSettingsRewritesTheConfig()
        {
            ServiceSettings settings = new ServiceSettings { CaptureApiEndpoint = ConfigurationManager.AppSettings["CaptureApi"], Username = "admin", EncryptedPassword = ConfigurationManager.AppSettings["EncryptedPassword"], UpdateFrequency = "3" };
            Assert.That(service.UpdateServiceSettings(settings), Is.EqualTo("Settings updated"));
            Assert.That(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings["UpdateFrequency"].Value, Is.EqualTo("3"));

            settings.UpdateFrequency = "0";
            Assert.That(Assert.Throws<FaultException<ServiceFault>>(() => service.UpdateServiceSettings(settings)).Detail.Description, Is.EqualTo("Invalid Update Frequency"));
        }
    }
}
