using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Ixretix.ApiConnector;
using Ixretix.Objects;
using Ixretix.Workflows.Engine.Processors;
using Ixretix.Workflows.Objects;
using Ixretix.Workflows.Objects.Graph;
using Ixretix.OCR.Zonal;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Document = Ixretix.Workflows.Objects.Document;
using Process = Ixretix.Workflows.Objects.Process;

namespace Ixretix.Workflows.Nodes.Tests
{
    /// <summary>
    /// Test data put into the stand-ins (bash stubs/start.sh), PDFs made with PDFsharp, and the host's step:
    /// a node mapped by NodeExecute.OverrideExecute and run.
    /// </summary>
    public static class Fixtures
    {
        public const string Url = "http://127.0.0.1:5080/";

        /// <summary>
        /// A base for record IDs, new for each run, so runs sharing the stand-in do not meet.
        /// </summary>
        public static readonly int Base = new Random().Next(1000, 20000) * 100;

        /// <summary>
        /// Runs the node as the engine does: maps it to its runnable kind and executes it.
        /// </summary>
        public static string Run(WorkflowNode node, ProcessContainer container)
        {
            return NodeExecute.OverrideExecute(node).Execute(ref container);
        }

        /// <summary>
        /// Runs the node as Run does, collecting the subprocesses it raises.
        /// </summary>
        public static string Run(WorkflowNode node, ProcessContainer container, List<Process> subprocesses)
        {
            WorkflowNode runnable = NodeExecute.OverrideExecute(node);
            runnable.Subprocess += (sender, process) => subprocesses.Add(process);
            return runnable.Execute(ref container);
        }

        /// <summary>
        /// The given number of one-page PDFs in a new folder, as process pages.
        /// </summary>
        public static List<Page> Pages(int count)
        {
            string folder = Folder();
            return Enumerable.Range(1, count).Select(i => new Page(i, Pdf(Path.Combine(folder, i + ".pdf"), true))).ToList();
        }

        /// <summary>
        /// An edge to the node with the given key.
        /// </summary>
        public static WorkflowEdge To(string key, string type = "")
        {
            return new WorkflowEdge(key, type);
        }

        /// <summary>
        /// Stores a record the code only reads (capture fields, lists, portals, users).
        /// </summary>
        public static void Put(string path, string json, string method = "PUT")
        {
            using (WebClient web = new WebClient())
            {
                web.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:admin"));
                web.Headers[HttpRequestHeader.ContentType] = "application/json";
                web.UploadData(Url + path, method, Encoding.UTF8.GetBytes(json.Replace('\'', '"')));
            }
        }

        /// <summary>
        /// A new empty folder.
        /// </summary>
        public static string Folder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ixretix-node-tests", Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>
        /// A PDF with one page per entry: true draws a black box over a third of the page, false leaves it white.
        /// </summary>
        public static string Pdf(string path, params bool[] inked)
        {
            using (PdfDocument doc = new PdfDocument())
            {
                foreach (bool ink in inked)
                {
                    PdfPage page = doc.AddPage();
                    if (ink)
                        using (XGraphics g = XGraphics.FromPdfPage(page))
                            g.DrawRectangle(XBrushes.Black, 0, 0, page.Width.Point, page.Height.Point / 3);
                }
                doc.Save(path);
            }
            return path;
        }

        /// <summary>
        /// A capture process with the given properties, on the engine's account.
        /// </summary>
        public static ProcessContainer Capture(params Objects.Properties.Property[] properties)
        {
            Process process = new Process { ID = Base, ProcessType = 2, Username = "admin", Password = "admin", ThreadToken = "t", Properties = properties.ToList(), SSDocument = new Document(0, 0, 0) };
            if (!process.Properties.Any(p => p.ID == -1))
                process.Properties.Add(new Objects.Properties.Property { ID = -1, Name = "File Path", Value = "", SourceType = 2 });
            return new ProcessContainer(process, new KeyValuePair<int, AbbyyLoader>(0, new AbbyyLoader()), "engine", 1);
        }
    }

    /// <summary>
    /// A document in the document API stand-in: database, archive with the fields Invoice and Amount, one
    /// indexed document, and a capture portal pointing at it.
    /// </summary>
    public class Repository
    {
        public readonly IxretixApi Api = new IxretixApi(Fixtures.Url, "admin", "admin");
        public readonly string Token;
        public readonly int Db, Invoice, Amount, Archive, Doc, Portal;

        /// <summary>
        /// Makes the records; the document's Invoice is the given value.
        /// </summary>
        public Repository(string invoice = "INV-1")
        {
            Token = Api.Requests.Licenses.GetLicense().Token;
            Db = Api.Requests.Admin.CreateAdminDatabase(new AdminDatabase { Name = "Accounts" }, Token).ID;
            Invoice = Api.Requests.Admin.CreateAdminField(Db, new AdminField { Name = "Invoice", Type = "Character", Length = 20, List = new AdminList() }, Token).ID;
            Amount = Api.Requests.Admin.CreateAdminField(Db, new AdminField { Name = "Amount", Type = "Decimal", Length = 20, List = new AdminList() }, Token).ID;
            Archive = NewArchive("Invoices");
            string path = Fixtures.Pdf(Path.Combine(Fixtures.Folder(), "scan.pdf"), true);
            string uploaded = Api.Requests.Uploads.UploadFile(Db, Archive, path, Token);
            Doc = Api.Requests.Documents.IndexDocument(Db, Archive, new List<FieldItem> { new FieldItem { ID = Invoice, VAL = invoice }, new FieldItem { ID = Amount, VAL = "" } }, uploaded, Token, true).Single();
            Portal = Fixtures.Base + new Random().Next(1, 99);
            Fixtures.Put("captureapi/portal/" + Portal, "{'Id':" + Portal + ",'URL':'" + Fixtures.Url + "','User':'admin','Pass':'admin'}");
        }

        /// <summary>
        /// A new archive of the database holding both fields.
        /// </summary>
        public int NewArchive(string name)
        {
            return Api.Requests.Archives.CreateOrUpdateArchive(Db, new Ixretix.Objects.Archive { Name = name }, new[] { Invoice, Amount }, Token);
        }

        /// <summary>
        /// A GlobalAction process on the document, run for the portal.
        /// </summary>
        public ProcessContainer Container()
        {
            Process process = new Process { ID = Fixtures.Base, ProcessType = 1, Username = "admin", Password = "admin", WorkflowName = "Repository", WorkflowID = "repository", SSDocument = new Document(Db, Archive, Doc), LicenseToken = Token };
            return new ProcessContainer(process, new KeyValuePair<int, AbbyyLoader>(0, new AbbyyLoader()), "engine", 1, Portal);
        }

        /// <summary>
        /// The document's current field values by field ID.
        /// </summary>
        public Dictionary<int, string> Fields(int archive = 0)
        {
            archive = archive == 0 ? Archive : archive;
            string secure = Api.Requests.Documents.GetDocumentSecureID(Db, archive, Doc, Token);
            return Api.Requests.Documents.GetFieldIndexData(Db, archive, Doc, Token, secure).ToDictionary(f => f.ID, f => f.VAL);
        }
    }
}
