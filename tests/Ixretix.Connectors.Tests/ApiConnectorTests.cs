using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ixretix.ApiConnector;
using Ixretix.Objects;
using NUnit.Framework;

namespace Ixretix.Connectors.Tests
{
    /// <summary>
    /// The jobs of Ixretix.ApiConnector against the stand-in: each test builds on a database with one
    /// archive of two fields, made through the connector's own admin calls.
    /// </summary>
    [TestFixture]
    public class ApiConnectorTests
    {
        private IxretixApi api;
        private string token;
        private int db, archive, invoiceField, customerField;

        [SetUp]
        public void CreateArchive()
        {
            api = new IxretixApi(StandIn.User, StandIn.Password);
            token = api.Requests.Licenses.GetLicense().Token;
            db = api.Requests.Admin.CreateAdminDatabase(new AdminDatabase { Name = "Accounts" }, token).ID;
            invoiceField = api.Requests.Admin.CreateAdminField(db, new AdminField { Name = "Invoice", Type = "Character" }, token).ID;
            customerField = api.Requests.Admin.CreateAdminField(db, new AdminField { Name = "Customer", Type = "Character" }, token).ID;
            archive = api.Requests.Archives.CreateOrUpdateArchive(db, new Archive { Name = "Invoices" }, new[] { invoiceField, customerField }, token);
        }

        private int Import(string text, string invoice, string customer)
        {
            string path = StandIn.TempFile(text);
            string uploaded = api.Requests.Uploads.UploadFile(db, archive, path, token);
            var fields = new List<FieldItem> { new FieldItem { ID = invoiceField, VAL = invoice }, new FieldItem { ID = customerField, VAL = customer } };
            return api.Requests.Documents.IndexDocument(db, archive, fields, uploaded, token, true).Single();
        }

        [Test]
        public void ConnectsAndFindsNoFeatureLicensed()
        {
            Assert.That(api.Requests.Admin.TestConnection(), Is.True);
            Assert.That(api.Requests.Admin.GetGSWVersion(), Is.EqualTo(new Version(5, 2, 1, 0)));
            Assert.That(api.Requests.Admin.IsFeatureLicensed("DataXchange"), Is.False);
            Assert.That(api.Requests.Admin.GetFeatures(token), Is.Empty);
        }

        [Test]
        public void AdministersFields()
        {
            AdminField field = api.Requests.Admin.GetAdminField(db, invoiceField, token);
            field.Name = "Invoice No";
            api.Requests.Admin.UpdateAdminField(db, field, token);
            Assert.That(api.Requests.Admin.GetAdminField(db, invoiceField, token).Name, Is.EqualTo("Invoice No"));
            api.Requests.Admin.DeleteAdminField(db, customerField, token);
            Assert.That(api.Requests.Admin.GetAllAdminFields(db, token).Select(f => f.ID), Is.EqualTo(new[] { invoiceField }));
            Assert.That(api.Requests.Admin.ContentIndexRebuild(db, archive, token, new ArchiveCount()), Is.True);
        }

        [Test]
        public void BrowsesDatabasesArchivesAndFields()
        {
            int child = api.Requests.Archives.CreateOrUpdateArchive(db, new Archive { Name = "2024", Parent = archive }, new[] { invoiceField }, token);
            Assert.That(api.Requests.Databases.GetDatabasesList().Databases.Select(d => d.Id), Has.Member(db));
            Assert.That(api.Requests.Archives.GetArchiveList(db, token).Archives.Select(a => a.Name), Is.EqualTo(new[] { "Invoices", "2024" }));
            Assert.That(api.Requests.Archives.GetArchiveList(db, archive, token).Archives.Single().Id, Is.EqualTo(child));
            Assert.That(api.Requests.Archives.GetArchiveFields(db, child, token).Single().ID, Is.EqualTo(invoiceField));
        }

        [Test]
        public void ReadsDynamicLists()
        {
            Import("a", "1", "North Ltd");
            Import("b", "2", "South Ltd");
            Assert.That(api.Requests.Lists.GetDynamicList(db, customerField, "north", "", token).Items, Is.EqualTo(new[] { "North Ltd" }));
        }

        [Test]
        public void UploadsInChunksAndIndexes()
        {
            string text = new string('x', 200) + "end";
            int doc = Import(text, "INV-7", "Acme");
            string secureId = api.Requests.Documents.GetDocumentSecureID(db, archive, doc, token);
            byte[] file = api.Requests.Documents.GetDocumentFile(db, archive, doc, Documents.GetDocumentType.File, token, secureId);
            Assert.That(System.Text.Encoding.UTF8.GetString(file), Is.EqualTo(text));
        }

        [Test]
        public void UploadsToAnInbox()
        {
            api.Requests.Admin.CreateAdminInbox(new AdminInbox { Name = "Scans" }, token);
            int inbox = api.Requests.Inboxes.GetInboxes().Inboxes.Last().Id;
            string uploaded = api.Requests.Uploads.UploadFile(inbox, StandIn.TempFile("scan"), token);
            api.Requests.Inboxes.AddDocumentToInbox(inbox, uploaded);
            Assert.That(api.Requests.Inboxes.GetInbox(inbox).Name, Is.EqualTo("Scans"));
        }

        [Test]
        public void ReadsADocument()
        {
            int doc = Import("hello", "INV-1", "Acme");
            string secureId = api.Requests.Documents.GetDocumentSecureID(db, archive, doc, token);
            Doc record = api.Requests.Documents.GetDocumentRecord(db, archive, doc, token, secureId);
            Assert.That(record.Fields.Single(f => f.ID == customerField).VAL, Is.EqualTo("Acme"));
            Assert.That(api.Requests.Documents.GetFieldIndexData(db, archive, doc, token, secureId).Count, Is.EqualTo(2));
            Assert.That(api.Requests.Documents.GetDocumentSize(db, archive, doc, secureId, token), Is.EqualTo(5));
            Assert.That(api.Requests.Documents.GetDocumentLockdownStatus(db, archive, doc), Is.False);
        }

        [Test]
        public void ChangesAndMovesADocument()
        {
            int doc = Import("hello", "INV-2", "Acme");
            int target = api.Requests.Archives.CreateOrUpdateArchive(db, new Archive { Name = "Paid" }, new[] { invoiceField, customerField }, token);
            string secureId = api.Requests.Documents.GetDocumentSecureID(db, archive, doc, token);
            api.Requests.Documents.UpdateDocumentData(db, archive, doc, new List<FieldItem> { new FieldItem { ID = customerField, VAL = "Beta" } }, token, secureId);
            api.Requests.Documents.WriteDocumentAuditLogEntry(db, archive, doc, new LogEntry { Message = "checked", UserName = "test", Time = DateTime.Now }, token, secureId);
            Assert.That(api.Requests.Documents.MoveDocument(db, archive, doc, target, token, secureId), Is.EqualTo(doc));
            Doc moved = api.Requests.Documents.GetDocumentRecord(db, target, doc, token, secureId);
            Assert.That(moved.Fields.Single(f => f.ID == customerField).VAL, Is.EqualTo("Beta"));
        }

        [Test]
        public void RunsASavedSearch()
        {
            int doc = Import("hello", "INV-3", "Acme");
            Import("other", "INV-4", "Other");
            api.Requests.Admin.CreateAdminSearch(db, new AdminSearch { Name = "By customer", Archives = new List<int> { archive },
                Parameters = new List<AdminParameter> { new AdminParameter { Field = customerField, Prompt = "Customer" } } }, token);
            Search search = api.Requests.Searches.GetArchiveSearches(db, archive, token).Single();
            Result result = api.Requests.Searches.RunSearch(db, archive, search.Id, search.Hash, token, new Dictionary<int, string> { { 1, "acme" } }, 1, 10, true);
            Assert.That(result.Docs.Select(d => d.Id), Is.EqualTo(new[] { doc }));
            Assert.That(api.Requests.Documents.GetCompleteDocumentRecord(db, archive, doc, search.Id, token).Id, Is.EqualTo(doc));
        }

        [Test]
        public void TempFilesAndOcr()
        {
            string name = api.Requests.Uploads.PostFile(StandIn.TempFile("cached"));
            string local = api.Requests.Uploads.GetTempfile(name, Path.GetTempPath(), false);
            Assert.That(File.ReadAllText(local), Is.EqualTo("cached"));
            Assert.Throws<ApiException>(() => api.Requests.Documents.PostDocumentWords("missing.pdf", new OcrSettings(), 1));
            Data words = api.Requests.Documents.PostDocumentWords(api.Requests.Uploads.PostFile(StandIn.TextPdf("INVOICE ALPHA", "RECEIPT OMEGA")), new OcrSettings(), 1);
            Assert.That(words.Words.Select(w => w.Text), Is.EqualTo(new[] { "INVOICE", "ALPHA" }));
            Assert.That(words.Words[1].Left, Is.GreaterThan(words.Words[0].Right));
        }

        [Test]
        public void KeepsGlobalFormsDates()
        {
            DateTime date = new DateTime(2024, 5, 6, 7, 8, 9);
            api.Requests.GlobalForms.PostLastSubmissionDate("Claims", date, token);
            Assert.That(api.Requests.GlobalForms.GetLastSubmissionDate("Claims", token), Is.EqualTo(date));
        }

        [Test]
        public void ReleasedLicenseRaisesChangeAndExpires()
        {
            string kept = api.Requests.Licenses.GetLicense(true).Token;
            Assert.That(api.Requests.Licenses.GetLicense(kept, true).Token, Is.EqualTo(kept));
            string changedTo = null;
            api.Requests.Licenses.LicenseTokenChanged += (sender, e) => changedTo = e.NewLicenseToken;
            api.Requests.Licenses.ReleaseLicense(kept);
            Assert.That(changedTo, Is.Empty);
            Assert.Throws<LicenseExpiredException>(() => api.Requests.Admin.GetAllAdminDatabases(kept));
            Assert.Throws<LicenseExpiredException>(() => api.Requests.Archives.GetArchiveList(db, kept));
        }

        [Test]
        public void AdministersUsersAndSecurity()
        {
            string name = "clerk" + db;
            Assert.That(api.Requests.UserAdmin.PostS9User(new UserPass { name = name, password = "one" }, token), Is.Empty);
            api.Requests.UserAdmin.UpdateS9UserPassword(new UserPass { name = name, password = "two" }, name, token);
            Assert.Throws<ApiException>(() => new IxretixApi(StandIn.Url, name, "one").Requests.Licenses.GetLicense());
            Assert.That(new IxretixApi(StandIn.Url, name, "two").Requests.Licenses.GetLicense().Token, Is.Not.Empty);
            var security = Newtonsoft.Json.JsonConvert.DeserializeObject<PostSecurity>("{\"users\":[{\"name\":\"" + name + "\",\"type\":1}],\"targets\":[{\"id\":" + archive + ",\"database\":" + db + "}],\"permissions\":{\"level\":524287}}");
            Assert.That(api.Requests.UserAdmin.PostArchiveSecurity(security, token), Is.Not.Empty);
            Assert.That(api.Requests.UserAdmin.GetUserArchiveSecurity(db, archive, name, token), Is.EqualTo(524287));
            api.Requests.UserAdmin.DeleteS9User(name, token);
            Assert.Throws<NotFoundException>(() => api.Requests.UserAdmin.GetUserRecipient(db, name, token));
        }

        [Test]
        public void OtherErrorsAreApiExceptions()
        {
            Assert.Throws<ApiException>(() => api.Requests.Admin.ManualRegistration(new Registration(), token));
            Assert.Throws<ApiException>(() => new IxretixApi(StandIn.Url, "nobody", "x").Requests.Databases.GetDatabasesList());
        }
    }
}
