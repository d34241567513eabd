using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using Ixretix.CustomNode;
using Ixretix.Workflows.Objects;
using Ixretix.Workflows.Objects.Nodes;
using Ixretix.Workflows.Objects.Properties;
using Microsoft.CSharp;
using NUnit.Framework;
using static Ixretix.Workflows.Nodes.Tests.Fixtures;
using CustomAssemblyNode = Ixretix.Workflows.Objects.Nodes.CustomAssembly;

namespace Ixretix.Workflows.Nodes.Tests
{
    /// <summary>
    /// A custom node package served by the capture API stand-in, run by InitCustomAssembly in its own
    /// AppDomain through the Loader and the engine's helpers.
    /// </summary>
    [TestFixture]
    public class CustomNodeTests
    {
        const string Source = @"
public class Stamp : Ixretix.CustomNode.CaptureNode
{
    public override void Run()
    {
        Process.Properties.SetSingleProperty(""Vendor"", Settings.GetStringSetting(""Name"") + "" "" + Process.Properties.GetSingleValue(""Ref""));
        Process.Document.MovePage(2, 0);
        LogHistory(""stamped"");
        SetNextNodeByLinkName(""done"");
    }
}";

        [Test]
        public void CustomNodeRunsInItsOwnDomainAndChoosesTheLink()
        {
            string id = "stamp" + Base;
            Upload(id, Package(id));
            CustomAssemblyNode node = new CustomAssemblyNode { Key = "c", Title = "Stamp", AssemblyID = id, NodeType = NodeType.CustomAssembly, Edges = { To("x") },
                Settings = new Dictionary<string, Setting> { { "Name", new Setting { Type = SettingType.String, StringValue = "Acme" } } },
                Links = new Dictionary<string, string> { { "done", "e" } } };
            ProcessContainer c = Fixtures.Capture(new Property { ID = 1, Name = "Ref", Value = "AB" }, new Property { ID = 2, Name = "Vendor" });
            c.Process.FilePages = Pages(3);
            c.Workflow = new Workflow { Name = "Custom" };
            c.Workflow.Nodes["c"] = node;

            Assert.That(Run(node, c), Is.EqualTo("e"));
            Assert.That(c.Process.Properties[1].Value, Is.EqualTo("Acme AB"));
            Assert.That(c.Process.History.Single().Message, Is.EqualTo("stamped"));
            Assert.That(c.Process.FilePages.Select(p => Path.GetFileName(p.Path) + p.Index), Is.EqualTo(new[] { "3.pdf1", "1.pdf2", "2.pdf3" }));
            Assert.That(System.AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "Stamp"), Is.False);
        }

        /// <summary>
        /// A .s9n package: config.json naming the node's assembly, compiled here, under node/.
        /// </summary>
        private static byte[] Package(string id)
        {
            string folder = Folder();
            string dll = Path.Combine(folder, "Stamp.dll");
            CompilerParameters options = new CompilerParameters(new[] { "System.dll", typeof(CaptureNode).Assembly.Location }, dll);
            CompilerResults built = new CSharpCodeProvider().CompileAssemblyFromSource(options, Source);
            Assert.That(built.Errors.HasErrors, Is.False);
            using (MemoryStream stream = new MemoryStream())
            {
                using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create))
                {
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry("config.json").Open()))
                        writer.Write("{\"AssemblyID\":\"" + id + "\",\"NodeType\":" + (int)NodeType.CustomAssembly + ",\"PrimaryAssembly\":\"Stamp.dll\"}");
                    zip.CreateEntryFromFile(dll, "node/Stamp.dll");
                }
                return stream.ToArray();
            }
        }

        private static void Upload(string id, byte[] package)
        {
            using (WebClient web = new WebClient())
            {
                web.Headers[HttpRequestHeader.Authorization] = "Basic " + System.Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:admin"));
                web.UploadData(Url + "captureapi/customnode/" + id, "PUT", package);
            }
        }
    }
}
