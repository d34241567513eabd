using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ixretix.ApiConnector;
using FieldList = Ixretix.Objects.FieldList;
using Ixretix.Workflows.Objects;
using Ixretix.Workflows.Objects.Graph;
using Ixretix.Workflows.Objects.Nodes;
using Ixretix.Workflows.Objects.Properties;
using NUnit.Framework;
using CaptureApi = Ixretix.CaptureConnector.CaptureApi;
using ValidationNode = Ixretix.Workflows.Objects.Nodes.Validation;

namespace Ixretix.Workflows.Logic.Tests
{
    /// <summary>
    /// The rule branches the jobs rest on: each graph check's error, each label form, each field
    /// type's validation, and the PDF page tests the document steps use.
    /// </summary>
    [TestFixture]
    public class RuleTests
    {
        static readonly string Capture = System.Configuration.ConfigurationManager.AppSettings["CaptureApi"];

        static WorkflowEdge To(string key)
        {
            return new WorkflowEdge(key, "");
        }

        [Test]
        public void GraphChecksReportEachError()
        {
            Workflow wf = new Workflow { Type = 1 };
            wf.Nodes["i"] = new Initiator { Key = "i" };
            wf.Nodes["m1"] = new Move { Key = "m1", Title = "Twin", Edges = { To("e") } };
            wf.Nodes["m2"] = new Move { Key = "m2", Title = "Twin", Edges = { To("e") } };
            wf.Nodes["q"] = new Queue { Key = "q", Title = "Idle" };
            wf.Nodes["c"] = new Conditional { Key = "c", Title = "Check", Conditions = new List<Condition>(), Edges = { To("e") } };
            wf.Nodes["v"] = new ValidationNode { Key = "v", Title = "Check", Actions = new List<ValidationAction> { new ValidationAction { ValidStorage = true } } };
            wf.Nodes["f"] = new FileInputInitiator { Key = "f", Title = "Inbox", Frequency = 1, SourcePath = "/in", Edges = { To("m1") } };
            wf.Nodes["r"] = new ReleaseToFile { Key = "r", Title = "Files", Edges = { To("e") } };
            wf.Nodes["e"] = new End { Key = "e" };
            Workflow published = new Workflow { Id = "5f1a2b3c4d5e6f7a8b9c0d1e", Published = true };
            published.Nodes["f"] = new FileInputInitiator { Key = "f", SourcePath = "/in" };

            var errors = new WorkflowLogic().ValidateWorkflowData(wf, new List<FullCustomAssemblyConfig>(), new List<Workflow> { published });
            Assert.That(errors["i"], Is.EqualTo("Frequency Required,Initiator Requires Title,Unlinked Node Detected"));
            Assert.That(errors["m2"], Is.EqualTo("Unique Node Names Required,UnLinked Node Detected"));
            Assert.That(errors["q"], Is.EqualTo("Empty Queue Detected,UnLinked Node Detected"));
            Assert.That(errors["c"], Is.EqualTo("No Conditions Defined,Unlinked Node Detected,UnLinked Node Detected"));
            Assert.That(errors["v"], Does.StartWith("Unique Node Names Required,Unlinked Node Detected,Template Validation Action Requires a Classify Node."));
            Assert.That(errors["f"], Is.EqualTo("Duplicate Import Location Detected"));
            Assert.That(errors["r"], Is.EqualTo("Export Path Invalid"));
            Assert.That(new WorkflowLogic().ValidateWorkflowData(new Workflow(), null, new List<Workflow>())["general"], Is.EqualTo("End Node Required,Initiator Node Required"));
        }

        [Test]
        public void NodeReentryFollowsFirstEdgesAndStopsOnRejectsAndCycles()
        {
            Workflow wf = JobTests.Linear();
            Assert.That(WorkflowLogic.CertianNodeReentry(wf, "i", "e"), Is.True);
            wf.Nodes["m"].Category = "19";
            Assert.That(WorkflowLogic.CertianNodeReentry(wf, "i", "e"), Is.False);
            wf.Nodes["m"].Category = "3";
            wf.Nodes["m"].Edges[0] = To("i");
            Assert.That(WorkflowLogic.CertianNodeReentry(wf, "i", "e"), Is.False);
        }

        [Test]
        public void EachLabelFormIsReplaced()
        {
            string user = "u" + Guid.NewGuid().ToString("N");
            Fixtures.Put("api/admin/users", "{'name':'" + user + "','password':'pw','email':'" + user + "@example.com'}", "POST");
            Process process = new Process { ProcessType = 1, Username = "admin", Password = "admin", Properties = {
                new Property { ID = 1, Name = "KNOWN", Value = "yes", Confidence = 87 },
                new Property { ID = 2, Name = "Lines", Type = PropertyType.Number, MValue = new List<FieldValue> { new FieldValue("1"), new FieldValue("2", 60), new FieldValue("6") } },
                new Property { ID = 3, Name = "Grid", Type = PropertyType.Table, TableFields = new Dictionary<int, List<FieldValue>> { { 7, new List<FieldValue> { new FieldValue("a"), new FieldValue("b") } } } } } };

            Assert.That(ReplacementLogic.Parse("{P_KNOWN} {P_KNOWN_CONFIDENCE} {p_lines_LENGTH}", process), Is.EqualTo("yes 87 3"));
            Assert.That(ReplacementLogic.Parse("{P_Lines_SUM}", process), Is.EqualTo("9"));
            Assert.That(ReplacementLogic.Parse("{P_Lines_AVG}", process), Is.EqualTo("3"));
            Assert.That(ReplacementLogic.Parse("{P_Lines[1]} {P_Lines[1]_CONFIDENCE} {P_Grid[7][1]} {P_Gone}", process), Is.EqualTo("2 60 b {P_Gone}"));
            Assert.That(ReplacementLogic.Parse("{U_" + user + "_email}", process), Is.EqualTo(user + "@example.com"));
            Assert.That(DateTime.Parse(ReplacementLogic.Parse("{NOW} + 1", process)).ToUniversalTime(), Is.EqualTo(DateTime.UtcNow.AddDays(1)).Within(TimeSpan.FromMinutes(1)));
            Assert.That(DateTime.Parse(ReplacementLogic.Parse("{TODAY}", process)).Date, Is.EqualTo(DateTime.Now.Date));

            // A name holding the prefix keeps it, and date math reads the value with its field's mask.
            int f = Fixtures.Base + 260;
            Fixtures.Put("captureapi/field/" + f, "{'Name':'Due','Type':'Date','Format':'dd/MM/yyyy'}");
            process.Properties.Add(new Property { ID = 4, Name = "STOP_DATE", FieldID = f, Value = "28/08/2019", Type = PropertyType.Date });
            Assert.That(ReplacementLogic.Parse("{P_STOP_DATE} + 5", new ProcessContainer(process, new KeyValuePair<int, Ixretix.OCR.Zonal.AbbyyLoader>(), "engine", 1)), Is.EqualTo("02/09/2019"));
        }

        [Test]
        public void RepositoryFieldLabelReadsTheDocument()
        {
            IxretixApi api = new IxretixApi(Fixtures.Url, "admin", "admin");
            string token = api.Requests.Licenses.GetLicense().Token;
            int db = api.Requests.Admin.CreateAdminDatabase(new Ixretix.Objects.AdminDatabase { Name = "Accounts" }, token).ID;
            int field = api.Requests.Admin.CreateAdminField(db, new Ixretix.Objects.AdminField { Name = "REF_Invoice", Type = "Character" }, token).ID;
            int archive = api.Requests.Archives.CreateOrUpdateArchive(db, new Ixretix.Objects.Archive { Name = "Invoices" }, new[] { field }, token);
            string path = Path.Combine(Fixtures.Folder(), "scan.txt");
            File.WriteAllText(path, "scan");
            string uploaded = api.Requests.Uploads.UploadFile(db, archive, path, token);
            int doc = api.Requests.Documents.IndexDocument(db, archive, new List<Ixretix.Objects.FieldItem> { new Ixretix.Objects.FieldItem { ID = field, VAL = "INV-9" } }, uploaded, token, true).Single();
            int portal = Fixtures.Base + 300;
            Fixtures.Put("captureapi/portal/" + portal, "{'Id':" + portal + ",'URL':'" + Fixtures.Url + "','User':'admin','Pass':'admin'}");
            string wfId = new DataAccess.Workflows().InsertWorkflow(new Workflow { Name = "Repository" + portal, GSPortalID = portal });
            Process process = new Process { ProcessType = 1, Username = "admin", Password = "admin", WorkflowID = wfId, SSDocument = new Document(db, archive, doc), LicenseToken = token };

            Assert.That(ReplacementLogic.Parse("Invoice {F_REF_Invoice}", process), Is.EqualTo("Invoice INV-9"));
        }

        [Test]
        public void EachFieldTypeIsValidated()
        {
            FieldList list = new FieldList { Values = new List<string> { "North", "South" } };
            Assert.That(FieldLogic.ValidField("F", PropertyType.Character, null, 1, "", list), Is.Empty);
            Assert.That(FieldLogic.ValidField("F", PropertyType.Character, "toolong", 3, "", null), Does.Contain("Failed length validation"));
            Assert.That(FieldLogic.ValidField("F", PropertyType.Character, "north", 9, "", list), Is.Empty);
            Assert.That(FieldLogic.ValidField("F", PropertyType.Character, "West", 9, "", list), Does.Contain("Failed list validation"));
            Assert.That(FieldLogic.ValidField("F", PropertyType.Number, "-12", 9, "", null), Is.Empty);
            Assert.That(FieldLogic.ValidField("F", PropertyType.Number, "1.5", 9, "", null), Does.Contain("numeric"));
            Assert.That(FieldLogic.ValidField("F", PropertyType.Date, "12/31/2026", 20, "MM/dd/yyyy", null), Is.Empty);
            Assert.That(FieldLogic.ValidField("F", PropertyType.Date, "31/31/2026", 20, "MM/dd/yyyy", null), Does.Contain("date"));
            Assert.That(FieldLogic.ValidField("F", PropertyType.Decimal, "12.50", 20, "", null), Is.Empty);
            Assert.That(FieldLogic.ValidField("F", PropertyType.Decimal, "12.x", 20, "", null), Does.Contain("decimal"));
            Assert.That(FieldLogic.ValidField("F", PropertyType.Button, "1", 20, "", null), Does.Contain("unknown type"));
            Assert.That(new[] { "Character", "Integer", "Numeric", "Date", "Decimal" }.Select(FieldLogic.StringType),
                Is.EqualTo(new[] { PropertyType.Character, PropertyType.Number, PropertyType.Number, PropertyType.Date, PropertyType.Decimal }));
        }

        [Test]
        public void ListMultiValueAndTableFieldsAreValidated()
        {
            int f = Fixtures.Base + 250;
            Fixtures.Put("captureapi/list/" + f, "{'Values':['North','South']}");
            Fixtures.Put("captureapi/field/" + (f + 1), "{'Name':'Region','Type':'Character','Length':20,'MultiValue':true,'List':{'Type':'dropdown','ListId':" + f + "}}");
            Fixtures.Put("captureapi/field/" + (f + 2), "{'Name':'Qty','Type':'Numeric','Length':20,'List':{}}");
            Fixtures.Put("captureapi/tablefield/" + (f + 3), "{'Fields':[" + (f + 2) + "]}");
            Process process = new Process { Properties = {
                new Property { ID = 1, Name = "Region", FieldID = f + 1, MValue = new List<FieldValue> { new FieldValue("North"), new FieldValue("East") } },
                new Property { ID = 2, Name = "Lines", Type = PropertyType.Table, FieldID = f + 3,
                    TableFields = new Dictionary<int, List<FieldValue>> { { f + 2, new List<FieldValue> { new FieldValue("7"), new FieldValue("x") } } } } } };

            string message = FieldLogic.InvalidFields(new CaptureApi(Capture, "admin", "admin"), process);
            Assert.That(message.Split('\n').Where(l => l != "").Select(l => l.Substring(0, l.IndexOf(" | Error"))),
                Is.EqualTo(new[] { "Property: Region | Value: East", "TableField Row: 2 | Property: Lines | Value: x" }));
        }

        [Test]
        public void PdfPagesAreTestedForInkCopiedAndMerged()
        {
            string dir = Fixtures.Folder();
            string pdf = Fixtures.Pdf(Path.Combine(dir, "mixed.pdf"), true, false);
            Imaging.PdfDoc doc = new Imaging.PdfDoc();
            doc.OpenPdfRenderer(pdf);
            Assert.That(new[] { doc.PageCount(), doc.IsBlank(1), doc.IsBlank(1, 1, false), doc.IsBlank(50, 0, true) }, Is.EqualTo(new[] { 2, 0, 1, 1 }));
            doc.ClosePdfRenderer();

            Assert.That(doc.CopyPages(pdf, new[] { 1, 0, 1 }, Path.Combine(dir, "copy.pdf")), Is.EqualTo(0));
            Assert.That(doc.MergeFiles(new List<string> { pdf, Path.Combine(dir, "copy.pdf") }, Path.Combine(dir, "all.pdf")), Is.EqualTo(0));
            Assert.That(new Imaging.ATK.PdfDoc().GetPageCount(Path.Combine(dir, "all.pdf")), Is.EqualTo(5));
            Assert.That(doc.MergeFiles(new List<string> { Path.Combine(dir, "none.pdf") }, Path.Combine(dir, "bad.pdf")), Is.EqualTo(-1));
            Assert.That(doc.ErrorDetail, Is.Not.Empty);
        }
    }
}
