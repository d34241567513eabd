using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using Ixretix.Capture.Objects.Models;
using Ixretix.Imaging.ATK;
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
    /// One test per job of Ixretix.Workflows.Logic, through its own classes, on processes and workflows made
    /// here, with the capture API on the API stand-in and MongoDB on its stand-in.
    /// </summary>
    [TestFixture]
    public class JobTests
    {
        static readonly string Capture = System.Configuration.ConfigurationManager.AppSettings["CaptureApi"];

        static WorkflowEdge To(string key)
        {
            return new WorkflowEdge(key, "");
        }

        /// <summary>
        /// Initiator -> Move -> End, all titled and linked.
        /// </summary>
        public static Workflow Linear()
        {
            Workflow wf = new Workflow { Name = "Linear" };
            wf.Nodes["i"] = new Initiator { Key = "i", Title = "Start", Frequency = 5, Edges = { To("m") } };
            wf.Nodes["m"] = new Move { Key = "m", Title = "Move", Edges = { To("e") } };
            wf.Nodes["e"] = new End { Key = "e", Title = "End" };
            return wf;
        }

        [Test]
        public void ValidatesAWorkflowGraphBeforePublishing()
        {
            Assert.That(new WorkflowLogic().ValidateWorkflowData(Linear(), new List<FullCustomAssemblyConfig>(), new List<Workflow>()), Is.Empty);

            Workflow broken = Linear();
            broken.Nodes.Remove("e");
            Assert.That(new WorkflowLogic().ValidateWorkflowData(broken, new List<FullCustomAssemblyConfig>(), new List<Workflow>()),
                Is.EqualTo(new Dictionary<string, string> { { "general", "End Node Required" } }));
        }

        [Test]
        public void ListsSecuredQueuesAndFiresQueueActions()
        {
            int db = Fixtures.Base + 12;
            Workflow wf = new Workflow { Name = "Queues" + db, DBID = db, Published = true };
            wf.Nodes["q1"] = new Queue { Key = "q1", Title = "Review", UsersAndGroups = new List<string> { "ops" } };
            wf.Nodes["q2"] = new Queue { Key = "q2", Title = "Managers", UsersAndGroups = new List<string> { "managers" } };
            string wfId = new DataAccess.Workflows().InsertWorkflow(wf);
            IPrincipal ops = new GenericPrincipal(new GenericIdentity(@"corp\ops"), new string[0]);
            IPrincipal other = new GenericPrincipal(new GenericIdentity(@"corp\other"), new string[0]);

            var queues = new WorkflowLogic("corp").GetSecuredQueueNodes(db, ops);
            Assert.That(queues[wfId].Select(q => q.Key), Is.EqualTo(new[] { "q1" }));
            Assert.That(new WorkflowLogic("corp").GetSecuredQueueNodes(db, other), Is.Empty);
            Assert.That(new WorkflowLogic().GetSecuredQueueNodes(db, new GenericPrincipal(new GenericIdentity("ops"), new string[0]))[wfId].Select(q => q.Key), Is.EqualTo(new[] { "q1" }));

            var processes = new DataAccess.Processes();
            int id = processes.InsertProcess(new Process { WorkflowID = wfId, CurrentNode = "q1", Status = ProcessStatus.Queued,
                Queue = new Queued { Key = "q1", UsersAndGroups = new List<string> { "ops" } } });
            processes.InsertProcess(new Process { WorkflowID = wfId, CurrentNode = "q1", Status = ProcessStatus.Queued });
            ProcessLogic logic = new ProcessLogic("corp");

            Assert.That(logic.GetSecuredQueuedProcesses(ops, wfId, "q1").Select(p => p.ID), Is.EqualTo(new[] { id }));
            Assert.That(logic.GetActionsWithPermissions(id, ops).ProcessID, Is.EqualTo(id));
            Assert.That(logic.GetActionsWithPermissions(id, other), Is.Null);
            Assert.Throws<Exception>(() => logic.FireActionWithPermissions("approve", other, id));
            logic.FireActionWithPermissions("approve", ops, id);
            Process fired = processes.GetProcessById(id);
            Assert.That(new object[] { fired.CurrentNode, fired.Status, fired.LastActionUser }, Is.EqualTo(new object[] { "approve", ProcessStatus.Processing, @"corp\ops" }));
        }

        [Test]
        public void ResolvesPermissionsOfUsersGroupsAndNotations()
        {
            var entries = new List<SecuredUser>
            {
                new SecuredUser("clerks", UserOrGroupTypes.Group, Permissions.Read),
                new SecuredUser("{P_Approver}", UserOrGroupTypes.UserNotation, Permissions.Read)
            };
            Process process = new Process { Properties = { new Property { ID = 1, Name = "Approver", Value = "jdoe" } } };

            Assert.That(SecurityLogic.GetPermissions(@"CORP\JDoe", null, entries, process), Is.EqualTo(Permissions.Read));
            Assert.That(SecurityLogic.GetPermissions("asmith", new[] { "Clerks" }, entries, process), Is.EqualTo(Permissions.Read));
            Assert.That(SecurityLogic.GetPermissions("asmith", new[] { "Sales" }, entries, process), Is.EqualTo(Permissions.NoAccess));
            Assert.Throws<Exception>(() => SecurityLogic.GetPermissions("jdoe", null, entries));
        }

        [Test]
        public void StoresAValidationSampleWithItsThumbnails()
        {
            string page = Path.Combine(Fixtures.Folder(), "1.tif");
            using (System.Drawing.Bitmap scan = new System.Drawing.Bitmap(80, 100))
                scan.Save(page, System.Drawing.Imaging.ImageFormat.Tiff);
            File.WriteAllText(Path.ChangeExtension(page, "ocr"), "INV-1");
            Process process = new Process { Properties = { new Property { ID = -4, Value = Guid.NewGuid().ToString() } }, FilePages = { new Page(1, page) } };
            process.ID = new DataAccess.Processes().InsertProcess(process);

            new ProcessLogic("corp").InsertValidationProcess(process);
            Page stored = new DataAccess.ValidationResults().GetResultByID(process.Properties[0].Value).FilePages.Single();
            Assert.That(File.Exists(stored.Path) && File.Exists(stored.Thumbnail), Is.True);
        }

        [Test]
        public void ReplacesLabelsAndDoesArithmetic()
        {
            Process process = new Process { ID = 42, LastActionUser = "jdoe", SSDocument = new Document(3, 4, 5),
                Properties = { new Property { ID = 1, Name = "A", Value = "2", Type = PropertyType.Number },
                               new Property { ID = 2, Name = "B", Value = "3", Type = PropertyType.Number } } };

            Assert.That(ReplacementLogic.HasReplacements("Invoice {P_A}"), Is.True);
            Assert.That(ReplacementLogic.Parse("{PROCESSID}/{LASTUSERMODIFIED}: [{P_A}+{P_B}]", process), Is.EqualTo("42/jdoe: [5]"));
            Assert.That(ReplacementLogic.Parse("{DOCUMENTLINK}", process), Is.EqualTo("http://127.0.0.1:5080/ixretixweb/index.html#/direct?db=3&a=4&d=5"));
        }

        [Test]
        public void ValidatesAndNormalisesFieldValues()
        {
            int f = Fixtures.Base + 150;
            Fixtures.Put("captureapi/field/" + (f + 1), "{'Name':'Due','Type':'Date','Format':'MM/dd/yyyy','Length':20,'List':{}}");
            Fixtures.Put("captureapi/field/" + (f + 2), "{'Name':'Count','Type':'Numeric','Length':20,'List':{}}");
            Process process = new Process { ProcessType = 1, Properties = {
                new Property { ID = 1, Name = "Due", Type = PropertyType.Date, FieldID = f + 1, Value = "12/25/2026" },
                new Property { ID = 2, Name = "Count", Type = PropertyType.Number, FieldID = f + 2, Value = "abc" } } };

            Assert.That(FieldLogic.TryValidateFields(new CaptureApi(Capture, "admin", "admin"), process, out string message), Is.True);
            Assert.That(message, Is.EqualTo("Property: Count | Value: abc | Error: Count field value: 'abc' failed to match field type numeric.\n"));
            Assert.That(process.Properties[0].Value, Is.EqualTo(Validation.Dates.Validate("12/25/2026", "MM/dd/yyyy").Iso));
        }

        [Test]
        public void MovesCoordinatesAfterRotateWhitelistAndReorder()
        {
            Property prop = new Property { Page = 1, Left = 100, Right = 300, Top = 50, Bottom = 150 };
            FieldLogic.CleanUpExtractedProperties(new List<Property> { prop }, ImageTransform.FIX_90, 1, 800, 1000);
            Assert.That(new[] { prop.Top, prop.Bottom, prop.Left, prop.Right }, Is.EqualTo(new[] { 700, 900, 50, 150 }));
            FieldLogic.CleanUpExtractedProperties(new List<Property> { prop }, ImageTransform.WHITELIST, 1, 800, 1000);
            Assert.That(new[] { prop.Page, prop.Top, prop.Right }, Is.EqualTo(new[] { 0, 0, 0 }));

            Process process = new Process { FilePages = { new Page(3, "c"), new Page(1, "a"), new Page(2, "b") }, Properties = {
                new Property { Page = 3, MValue = new List<FieldValue> { new FieldValue("x") { Page = 1 } } },
                new Property { Page = 5, Left = 9 } } };
            ProcessLogic.ReorderPages(process);
            Assert.That(new[] { process.Properties[0].Page, process.Properties[0].MValue[0].Page, process.Properties[1].Page, process.Properties[1].Left },
                Is.EqualTo(new[] { 1, 2, 0, 0 }));
            Assert.That(process.FilePages.Select(p => p.Index + p.Path), Is.EqualTo(new[] { "1c", "2a", "3b" }));
        }

        [Test]
        public void FillsSystemFields()
        {
            int f = Fixtures.Base + 170;
            string[] kinds = { "pageCount", "fileType", "indexedBy", "dateEntered" };
            for (int i = 0; i < kinds.Length; i++)
                Fixtures.Put("captureapi/field/" + (f + i), "{'Name':'" + kinds[i] + "','Type':'Character','Length':50,'SystemField':'" + kinds[i] + "','List':{}}");
            string pdf = Fixtures.Pdf(Path.Combine(Fixtures.Folder(), "two.pdf"), true, false);
            Process process = new Process { ProcessType = 1, Username = "admin", Password = "admin" };
            process.Properties.Add(new Property { ID = -1, Value = pdf });
            for (int i = 0; i < kinds.Length; i++)
                process.Properties.Add(new Property { ID = i + 1, FieldID = f + i, SourceType = FieldSource.AdminField });
            ProcessContainer container = new ProcessContainer(process) { ServiceName = "Engine1" };

            SystemFields.UpdateSystemFields(container, SystemFields.SystemFieldTypes.FilePath);
            Assert.That(process.Properties.Skip(1).Select(p => p.Value), Is.EqualTo(new[] { "2", ".pdf", null, null }));
            SystemFields.UpdateSystemFields(container, SystemFields.SystemFieldTypes.All);
            Assert.That(process.Properties[3].Value, Is.EqualTo("Engine1"));
            Assert.That(DateTime.Parse(process.Properties[4].Value).ToUniversalTime(), Is.EqualTo(DateTime.UtcNow).Within(TimeSpan.FromMinutes(1)));
            Assert.That(process.Properties.Skip(1).All(p => p.Confidence == 100));
        }

        [Test]
        public void WorksOutOcrPagesAndLoadsTemplates()
        {
            Guid primary = Guid.NewGuid(), a = Guid.NewGuid(), b = Guid.NewGuid(), group = Guid.NewGuid();
            Fixtures.Put("captureapi/template/" + primary, "{'TemplateID':'" + primary + "','OcrTemplateZones':[{'Pages':'1'}]}");
            Fixtures.Put("captureapi/templategroup/" + group, "{'TemplateBinds':[{'Priority':0,'TemplateID':'" + primary + "'}," +
                "{'Priority':2,'TemplateID':'" + b + "','OcrTemplate':{'TemplateID':'" + b + "','OcrTemplateZones':[]}}," +
                "{'Priority':1,'TemplateID':'" + a + "','OcrTemplate':{'TemplateID':'" + a + "','OcrTemplateZones':[{'Pages':'2-3','BarCode':true}]}}]}");

            List<OcrTemplate> templates = OCRLogic.LoadTemplateList(new List<string> { "g-" + group }, new CaptureApi(Capture, "admin", "admin"));
            Assert.That(templates.Select(t => t.TemplateID), Is.EqualTo(new[] { a, b }));
            Assert.That(templates.SelectMany(t => t.OcrTemplateZones.Select(z => z.TemplateID == t.TemplateID && t.PrimaryTemplateID == primary)), Is.All.True);
            Assert.That(OCRLogic.AnalyzePageRange(templates, 5, ""), Is.EquivalentTo(new[] { 1 }));

            Workflow wf = new Workflow { Name = "Sampling" + Guid.NewGuid().ToString("N") };
            wf.Nodes["v"] = new ValidationNode { Key = "v", Actions = new List<ValidationAction> { new ValidationAction { ValidStorage = true } } };
            new DataAccess.Workflows().InsertWorkflow(wf);
            Assert.That(OCRLogic.AnalyzePageRange(templates, 3, wf.Name), Is.EquivalentTo(new[] { 1, 2, 3 }));
        }

        [Test]
        public void SplitsDocumentsIntoPagesWithThumbnails()
        {
            string dir = Fixtures.Folder();
            string pdf = Fixtures.Pdf(Path.Combine(dir, "scan.pdf"), true, false);

            List<string> files = DocumentLogic.SplitPdf(pdf);
            Assert.That(files.Select(Path.GetFileName), Is.EqualTo(new[] { "scan_0001.pdf", "scan_0002.pdf" }));
            Assert.That(files.Select(p => new PdfDoc().GetPageCount(p)), Is.EqualTo(new[] { 1, 1 }));

            List<Page> pages = DocumentLogic.ConverttoPages(files, true, 5);
            Assert.That(pages.Select(p => p.Index), Is.EqualTo(new[] { 5, 6 }));
            Assert.That(pages.All(p => File.Exists(p.Thumbnail)));
            Assert.That(DocumentLogic.GetAttachments("a.pdf;b;c.tif"), Is.EqualTo(new[] { "a.pdf", "b", "c.tif" }));
            Assert.That(DocumentLogic.RenameFileName(files[0]), Is.EqualTo(Path.Combine(dir, "scan_2.pdf")));
        }

        [Test]
        public void KeepsCaptureBatchFolders()
        {
            string root = Fixtures.Folder();
            string source = Path.Combine(Fixtures.Folder(), "_scan.tif");
            File.WriteAllText(source, "page");
            BatchLogic batch = new BatchLogic(root);

            string id = batch.CreateProcessDirectory();
            string first = batch.CreateBatchItem(id, source, true);
            string second = batch.CreateBatchItem(id, source, true);
            Assert.That(new[] { first, second }.Select(Path.GetFileName), Is.EqualTo(new[] { "scan.tif", "scan_1.tif" }));
            Assert.That(File.ReadAllText(second), Is.EqualTo("page"));
            Assert.That(batch.CreateBatchItem(id, source + ".gone", false), Is.Null);
            Assert.That(batch.ErrorDetail, Does.Contain("does not exists"));
            batch.DeleteBatchPath(id);
            Assert.That(File.Exists(first), Is.False);
        }

        [Test]
        public void CopiesIndexValuesIntoProperties()
        {
            List<Property> props = new List<Property> { new Property { Name = "Invoice" }, new Property { Name = "Vendor", Value = "old" } };
            ProcessLogic.ExtractPropsFromIndexes(new Dictionary<string, string> { { "INVOICE", "42" }, { "vendor", "new" } }, props);
            Assert.That(props.Select(p => p.Value), Is.EqualTo(new[] { "42", "old" }));
        }
    }
}
