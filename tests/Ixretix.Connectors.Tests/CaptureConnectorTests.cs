using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using Ixretix.ApiConnector;
using Ixretix.CaptureConnector;
using Ixretix.Objects;
using NUnit.Framework;

namespace Ixretix.Connectors.Tests
{
    /// <summary>
    /// The jobs of Ixretix.CaptureConnector against the stand-in. Data the connector only reads is put
    /// into the stand-in first (StandIn.Put) or made through Ixretix.ApiConnector's admin calls.
    /// </summary>
    [TestFixture]
    public class CaptureConnectorTests
    {
        private readonly string url = ConfigurationManager.AppSettings["CaptureApi"];
        private CaptureApi capture;

        [SetUp]
        public void Connect()
        {
            capture = new CaptureApi(url, StandIn.User, StandIn.Password);
        }

        [Test]
        public void ConnectsWithBasicAnonymousOrEngineToken()
        {
            Assert.That(new CaptureApi(url).Requests.Registration.GetGCVersion(), Is.EqualTo(new Version(3, 0, 0)));
            Assert.Throws<Exception>(() => new CaptureApi(url).Requests.Users.GetUser(StandIn.User));
            Assert.That(new CaptureApi(url, "Engine1", "thread-token", 7).Requests.Users.GetUser(StandIn.User).UserName, Is.EqualTo(StandIn.User));
        }

        [Test]
        public void RegistrationAndFeaturesAreRefused()
        {
            Assert.That(capture.Requests.Registration.GetAllProducts(), Is.Empty);
            Assert.That(capture.Requests.Registration.GCEReRegister("12"), Is.EqualTo(-3));
            Assert.That(capture.Requests.Registration.RegisterProduct("12", "SERIAL", "GCE"), Is.EqualTo(-2));
            Assert.That(capture.Requests.Licenses.CheckFeaturesLicense("CAN"), Is.False);
        }

        [Test]
        public void ReadsUsersAndGroups()
        {
            string name = "jdoe" + Guid.NewGuid().ToString("N");
            StandIn.Put("api/admin/users", "{\"name\":\"" + name + "\",\"password\":\"pw\",\"email\":\"jdoe@example.com\",\"groups\":[\"Scanners\"]}", "POST");
            Assert.That(capture.Requests.Users.GetUser(name).Email, Is.EqualTo("jdoe@example.com"));
            Assert.That(capture.Requests.Users.GetUserGroups(name), Is.EqualTo(new[] { "Scanners" }));
        }

        [Test]
        public void ReadsWorkflows()
        {
            string id = "5f1a2b3c4d5e6f7a8b9c0d1e";
            StandIn.Put("captureapi/workflow/" + id, "{\"Name\":\"Mailroom\",\"PortalID\":1,\"Nodes\":{\"dc\":{\"Key\":\"dc\",\"AssemblyID\":\"WELVANIXDirectConnect\"}}}");
            Assert.That(capture.Requests.Workflows.GetWorkflowById(id, 1).Name, Is.EqualTo("Mailroom"));
            Assert.That(capture.Requests.Workflows.GetWELVANIXDirectConnectWorkflows().Select(w => w.Id), Has.Member(id));
        }

        [Test]
        public void DownloadsCustomNodes()
        {
            byte[] package = Encoding.UTF8.GetBytes("package bytes");
            StandIn.Put("captureapi/customNode/Stamp", package);
            StandIn.Put("captureapi/customNode/Stamp/config", "{\"AssemblyID\":\"Stamp\",\"PrimaryAssembly\":\"Stamp.dll\"}");
            Assert.That(capture.Requests.Nodes.GetCustomNode("Stamp"), Is.EqualTo(package));
            Assert.That(capture.Requests.Nodes.GetCustomNodeConfig("Stamp").PrimaryAssembly, Is.EqualTo("Stamp.dll"));
            Assert.That(capture.Requests.Nodes.GetCustomNodeHash("Stamp"), Is.EqualTo(BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(package)).Replace("-", "")));
        }

        [Test]
        public void KeepsGlobalFormsData()
        {
            DateTime date = new DateTime(2024, 1, 2, 3, 4, 5);
            capture.Requests.GlobalForms.PostGlobalFormLastSubmissionDate(3, "Claim", date);
            Assert.That(capture.Requests.GlobalForms.GetGlobalFormLastSubmissionDate(3, "Claim"), Is.EqualTo(date));
            capture.Requests.GlobalForms.PostGlobalFormsTemplateBytes(3, "Claim", StandIn.TempFile("<form/>"));
            Assert.That(Encoding.UTF8.GetString(capture.Requests.GlobalForms.GetGlobalFormsTemplateBytes(3, "Claim")), Is.EqualTo("<form/>"));
            Assert.That(capture.Requests.GlobalForms.GetGlobalFormsTemplates(3), Is.EqualTo(new[] { "Claim" }));
        }

        [Test]
        public void ReadsFieldsAndCachesPortalFields()
        {
            StandIn.Put("captureapi/field/41", "{\"Name\":\"Batch\",\"Type\":\"Character\"}");
            Assert.That(capture.Requests.Field.GetField(41).Name, Is.EqualTo("Batch"));
            IxretixApi api = new IxretixApi(StandIn.User, StandIn.Password);
            string token = api.Requests.Licenses.GetLicense().Token;
            int db = api.Requests.Admin.CreateAdminDatabase(new AdminDatabase { Name = "Portal db" }, token).ID;
            int field = api.Requests.Admin.CreateAdminField(db, new AdminField { Name = "Amount", Type = "Numeric" }, token).ID;
            Assert.That(capture.Requests.SSAPI.GetField(1, db, field, "thread").Name, Is.EqualTo("Amount"));
            Assert.That(FieldCache.GetField(field, 1, db).Field.Name, Is.EqualTo("Amount"));
        }

        [Test]
        public void UploadsAndPostsAProcessToACachedPortal()
        {
            StandIn.Put("captureapi/portal/9", "{\"Name\":\"Main\",\"URL\":\"" + StandIn.Url + "\",\"User\":\"admin\",\"Pass\":\"admin\"}");
            Assert.That(capture.Requests.Portals.GetPortalConnectionInformation(9).URL, Is.EqualTo(StandIn.Url));
            Assert.That(PortalCache.GetPortal(9).Portal.Name, Is.EqualTo("Main"));
            string uploaded = capture.Requests.Uploads.UploadFile(StandIn.TempFile("scan page"), true);
            Assert.That(File.ReadAllText(uploaded), Is.EqualTo("scan page"));
            var process = new Ixretix.Workflows.Objects.Process { WorkflowName = "Mailroom" };
            Assert.That(capture.Requests.Portals.PostProcess(9, process), Is.GreaterThan(0));
        }

        [Test]
        public void ReadsOcrTemplates()
        {
            Guid id = Guid.NewGuid();
            StandIn.Put("captureapi/template/" + id, "{\"TemplateID\":\"" + id + "\",\"OcrTemplateZones\":[{\"BarCode\":true}]}");
            Assert.That(capture.Requests.Template.GetOcrTemplate(id, false).OcrTemplateZones.Single().BarCode, Is.True);
            Assert.That(capture.Requests.Template.GetOcrTemplates().Select(t => t.TemplateID), Has.Member(id));
        }

        [Test]
        public void MissingItemsAreNotFound()
        {
            Assert.Throws<NotFoundException>(() => capture.Requests.Nodes.GetCustomNode("missing"));
            Assert.Throws<NotFoundException>(() => capture.Requests.Portals.GetPortalConnectionInformation(404));
        }
    }
}
