using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Ixretix.Workflows.Objects;
using Ixretix.Workflows.Objects.Graph;
using Ixretix.Workflows.Objects.Nodes;
using Ixretix.Workflows.Objects.Properties;
using NUnit.Framework;
using static Ixretix.Workflows.Nodes.Tests.Fixtures;

namespace Ixretix.Workflows.Nodes.Tests
{
    /// <summary>
    /// Jobs of the nodes that work on a capture process's files, each node run through
    /// NodeExecute.OverrideExecute. The licence-gated kinds stop at their check: the stand-in licenses nothing.
    /// </summary>
    [TestFixture]
    public class DocumentNodeTests
    {
        [Test]
        public void InputInitiatorTurnsAMailIntoAPdf()
        {
            string eml = Path.Combine(Folder(), "note.eml");
            File.WriteAllText(eml, "From: a@example.com\r\nTo: b@example.com\r\nSubject: Hello\r\n\r\nBody text\r\n");
            ProcessContainer c = Fixtures.Capture(new Property { ID = -1, Name = "File Path", Value = eml, SourceType = 2 });

            Assert.That(Run(new FileInputInitiator { Key = "in", ConvertEmailToPDF = true, Edges = { To("n") } }, c), Is.EqualTo("n"));
            string pdf = c.Process.Properties[0].Value;
            Assert.That(Path.GetExtension(pdf), Is.EqualTo(".pdf"));
            Assert.That(File.Exists(pdf) && !File.Exists(eml), Is.True);
            Assert.That(c.Process.PageCount, Is.GreaterThanOrEqualTo(1));

            // The next step reads the PDF where the initiator left it.
            c.Process.TargetFile = new Page(1, pdf);
            Assert.That(Run(new DataExtraction { Key = "x", Edges = { To("n") } }, c), Is.EqualTo("n"));
            Assert.That(File.ReadAllText(Path.ChangeExtension(pdf, ".ocr")), Does.Contain("Hello"));
        }

        [Test]
        public void ConversionMakesATiffAndStopsAtThePdfLicence()
        {
            ProcessContainer c = Fixtures.Capture();
            c.Process.FilePages = Pages(1);

            Assert.That(Run(new Conversion { Key = "c", Type = 0, Edges = { To("n") } }, c), Is.EqualTo("n"));
            Assert.That(Path.GetExtension(c.Process.FilePages.Single().Path), Does.StartWith(".tif"));
            Assert.That(File.Exists(c.Process.FilePages[0].Path), Is.True);

            Assert.That(Run(new Conversion { Key = "c", Type = 1, Edges = { To("n") } }, c), Is.EqualTo(""));
            Assert.That(c.Process.Status, Is.EqualTo(Node.Statuses.Error));

            // Every page of a multi-page source reaches the TIFF pages.
            ProcessContainer twoPages = Fixtures.Capture();
            twoPages.Process.FilePages = new List<Page> { new Page(1, Pdf(Path.Combine(Folder(), "two.pdf"), true, true)) };
            Run(new Conversion { Key = "c", Type = 0, Edges = { To("n") } }, twoPages);
            Assert.That(twoPages.Process.FilePages.Count, Is.EqualTo(2));
        }

        [Test]
        public void ImageCleanUpReplacesThePage()
        {
            ProcessContainer c = Fixtures.Capture();
            c.Process.FilePages = Pages(1);
            string before = c.Process.FilePages[0].Path;

            Assert.That(Run(new ImageCleanUp { Key = "i", Rotate = 1, Edges = { To("n") } }, c), Is.EqualTo("n"));
            string after = c.Process.FilePages[0].Path;
            Assert.That(after, Is.Not.EqualTo(before));
            Assert.That(File.Exists(after) && !File.Exists(before), Is.True);

            c.Process.FilePages = new List<Page> { new Page(1, Pdf(Path.Combine(Folder(), "two.pdf"), true, true)) };
            Run(new ImageCleanUp { Key = "i", Rotate = 1, Edges = { To("n") } }, c);
            Assert.That(new Ixretix.Imaging.ATK.PdfDoc().GetPageCount(c.Process.FilePages[0].Path), Is.EqualTo(2));
        }

        [Test]
        public void SeparationSplitsByCountAndStopsAtTheBarcodeLicence()
        {
            ProcessContainer c = Fixtures.Capture();
            c.Process.FilePages = Pages(4);
            c.Process.PageCount = 4;
            List<Process> children = new List<Process>();

            Assert.That(Run(new Separation { Key = "s", Type = 2, PageCount = 2, Edges = { To("n") } }, c, children), Is.EqualTo("n"));
            Assert.That(c.Process.FilePages.Select(p => Path.GetFileName(p.Path)), Is.EqualTo(new[] { "1.pdf", "2.pdf" }));
            Assert.That(children.Single().FilePages.Select(p => p.Index), Is.EqualTo(new[] { 1, 2 }));
            Assert.That(Path.GetFileName(children[0].FilePages[0].Path), Is.EqualTo("3.pdf"));

            Assert.That(Run(new Separation { Key = "s", Type = 1, Edges = { To("n") } }, c), Is.EqualTo(""));
            Assert.That(c.Process.Status, Is.EqualTo(Node.Statuses.NodeError));

            // A blank page splits; an image page, never blank, stays in its document.
            string folder = Folder();
            string jpg = Path.Combine(folder, "2.jpg");
            using (System.Drawing.Bitmap photo = new System.Drawing.Bitmap(40, 40))
                photo.Save(jpg, System.Drawing.Imaging.ImageFormat.Jpeg);
            c.Process.FilePages = new List<Page> { new Page(1, Pdf(Path.Combine(folder, "1.pdf"), true)), new Page(2, jpg),
                new Page(3, Pdf(Path.Combine(folder, "3.pdf"), false)), new Page(4, Pdf(Path.Combine(folder, "4.pdf"), true)) };
            Run(new Separation { Key = "s", Type = 0, BlankThreshold = "5", Edges = { To("n") } }, c, children);
            Assert.That(c.Process.FilePages.Select(p => Path.GetFileName(p.Path)), Is.EqualTo(new[] { "1.pdf", "2.jpg" }));
        }

        [Test]
        public void DeletePagesRemovesAllPagesAndStopsAtTheBarcodeLicence()
        {
            ProcessContainer c = Fixtures.Capture();
            c.Process.FilePages = Pages(2);
            string folder = Path.GetDirectoryName(c.Process.FilePages[0].Path);

            Assert.That(Run(new DeletePages { Key = "d", Type = 2, Edges = { To("n") } }, c), Is.EqualTo("n"));
            Assert.That(c.Process.FilePages, Is.Empty);
            Assert.That(Directory.Exists(folder), Is.False);

            Assert.That(Run(new DeletePages { Key = "d", Type = 1, Edges = { To("n") } }, c), Is.EqualTo(""));
            Assert.That(c.Process.Status, Is.EqualTo(Node.Statuses.Failed));

            ProcessContainer blank = Fixtures.Capture();
            blank.Process.FilePages = new List<Page> { new Page(1, Pdf(Path.Combine(Folder(), "1.pdf"), false, true, true)) };
            Assert.That(Run(new DeletePages { Key = "d", Type = 0, ColorDropout = true, BlankThreshold = "5", Edges = { To("n") } }, blank), Is.EqualTo("n"));
            Assert.That(PdfSharp.Pdf.IO.PdfReader.Open(blank.Process.FilePages.Single().Path, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import).PageCount, Is.EqualTo(2));
        }

        [Test]
        public void ExtractionReadsPagesAndLooksUpFields()
        {
            ProcessContainer c = Fixtures.Capture();
            c.Process.TargetFile = Pages(1)[0];
            Assert.That(Run(new DataExtraction { Key = "x", Edges = { To("n") } }, c), Is.EqualTo("n"));
            Assert.That(File.Exists(Path.ChangeExtension(c.Process.TargetFile.Path, ".ocr")), Is.True);

            Repository repo = new Repository();
            string table = "Vendors" + Base;
            string connection = "Data Source=127.0.0.1,1433;Initial Catalog=NodeTests;User ID=sa;Password=x";
            using (SqlConnection sql = new SqlConnection(connection))
            {
                sql.Open();
                new SqlCommand("CREATE TABLE " + table + " (Code varchar(20), Name varchar(50)); INSERT INTO " + table + " VALUES ('V1', 'Acme'), ('V2', 'Globex')", sql).ExecuteNonQuery();
            }
            ProcessContainer d = Fixtures.Capture(new Property { ID = 1, Name = "Code", Value = "V2", Confidence = 100, SourceType = 1, PortalID = repo.Portal, DBID = repo.Db, FieldID = repo.Invoice },
                new Property { ID = 2, Name = "Vendor", SourceType = 1, PortalID = repo.Portal, DBID = repo.Db, FieldID = repo.Invoice });
            DXC dxc = new DXC { Key = "l", Confidence = 50, ConnectionString = connection, TableName = table, Edges = { To("n") },
                FieldMaps = new List<DXCField> { new DXCField { ID = 1, Column = "Code" }, new DXCField { ID = 2, Column = "Name" } } };
            Assert.That(Run(dxc, d), Is.EqualTo("n"));
            Assert.That(d.Process.Properties[1].Value, Is.EqualTo("Globex"));

            ProcessContainer e = repo.Container();
            Assert.That(Run(new CallAssembly { Key = "a", Edges = { To("n") } }, e), Is.EqualTo(""));
            Assert.That(e.Process.Status, Is.EqualTo(Node.Statuses.Error));
            ProcessContainer f = Fixtures.Capture();
            Assert.That(Run(new CallAssembly { Key = "a", Edges = { To("n") } }, f), Is.EqualTo(""));
            Assert.That(f.Process.Status, Is.EqualTo(Node.Statuses.Error));
        }
        [Test]
        public void TemplateOcrReadsOnlyTheTemplatesPages()
        {
            System.Guid template = System.Guid.NewGuid();
            Put("captureapi/template/" + template, "{'TemplateID':'" + template + "','OcrTemplateZones':[{'Pages':'2'}]}");
            ProcessContainer c = Fixtures.Capture();
            c.Process.FilePages = Pages(2);
            c.Process.PageCount = 2;
            c.Templates.Add(template.ToString());

            Assert.That(Run(new TemplateOCR { Key = "t", Edges = { To("n") } }, c), Is.EqualTo("n"));
            Assert.That(c.Process.FilePages.Select(p => File.Exists(Path.ChangeExtension(p.Path, ".ocr"))), Is.EqualTo(new[] { false, true }));
        }
    }
}
