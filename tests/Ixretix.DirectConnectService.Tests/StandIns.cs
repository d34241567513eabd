using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using NUnit.Framework;

namespace Ixretix.DirectConnectService.Tests
{
    /// <summary>
    /// Starts two instances of the stubs/IxretixApi (as stubs/start.sh builds it) of the tests' own: 5086 (the App.config's capture API,
    /// so no other suite's workflows are listed to the service) and 5089, which reports the old capture version
    /// 2.3.0. Stops them after the tests.
    /// </summary>
    [SetUpFixture]
    public class StandIns
    {
        public const string Url = "http://127.0.0.1:5086/captureapi/";
        public const string OldUrl = "http://127.0.0.1:5089/captureapi";
        private static Process current, old;

        [OneTimeSetUp]
        public void Start()
        {
            Directory.SetCurrentDirectory(TestContext.CurrentContext.TestDirectory);
            foreach (string folder in new[] { "DirectConnect", "folders" }.Where(Directory.Exists))
                Directory.Delete(folder, true);
            current = Run(5086, "3.0.0");
            old = Run(5089, "2.3.0");
            Send("portal/1", "{\"Name\":\"Portal 1\"}");
        }

        [OneTimeTearDown]
        public void Stop()
        {
            foreach (Process server in new[] { current, old }.Where(p => p != null))
            {
                server.Kill();
                server.WaitForExit();
            }
        }

        private static Process Run(int port, string version)
        {
            if (PortOpen(port))
                return null;
            string root = TestContext.CurrentContext.TestDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs")))
                root = Path.GetDirectoryName(root);
            string dll = Path.Combine(root, "stubs", "IxretixApi", "bin", "Debug", "net10.0", "IxretixApiStandIn.dll");
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "\"" + dll + "\" " + port) { UseShellExecute = false };
            start.Environment["IXRETIX_CAPTURE_VERSION"] = version;
            Process server = Process.Start(start);
            for (int i = 0; i < 100 && !PortOpen(port); i++)
                Thread.Sleep(200);
            return server;
        }

        private static bool PortOpen(int port)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    client.Connect("127.0.0.1", port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Stores data in the capture stand-in (PUT), or reads it back (GET) as JSON.
        /// </summary>
        public static JToken Send(string path, string json = null)
        {
            using (WebClient web = new WebClient())
            {
                web.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:admin"));
                web.Headers[HttpRequestHeader.ContentType] = "application/json";
                return JToken.Parse(json == null ? web.DownloadString(Url + path) : web.UploadString(Url + path, "PUT", json));
            }
        }

        /// <summary>
        /// Stores a published capture workflow on portal 1 holding the DirectConnect node with the given settings
        /// (JSON members of Setting) and the properties batch, file path, file name and the given ones; returns its id.
        /// </summary>
        public static string Workflow(string settings, params string[] properties)
        {
            string id = ObjectIdText();
            string props = string.Join(",", new[] { "0:Batch ID", "-1:File Path", "-4:File Name" }.Concat(properties.Select((p, i) => (i + 1) + ":" + p))
                .Select(p => "{\"ID\":" + p.Split(':')[0] + ",\"Name\":\"" + p.Substring(p.IndexOf(':') + 1) + "\",\"SourceType\":1}"));
            Send("workflow/" + id, "{\"Name\":\"WF " + id + "\",\"PortalID\":1,\"Published\":true,\"SaveDate\":\"2026-01-01T00:00:00\",\"Properties\":[" + props + "],"
                + "\"Nodes\":{\"dc\":{\"$type\":\"Ixretix.Workflows.Objects.Nodes.CustomAssembly, Ixretix.Workflows.Objects\",\"Key\":\"dc\",\"Title\":\"DirectConnect\","
                + "\"AssemblyID\":\"WELVANIXDirectConnect\",\"NodeType\":5,\"Frequency\":60,\"Settings\":{" + settings + "}}}}");
            return id;
        }

        /// <summary>
        /// The processes the service posted to portal 1 for the workflow.
        /// </summary>
        public static JToken[] Processes(string workflowId)
        {
            return Send("portal/1/process").Where(p => (string)p["WorkflowID"] == workflowId).ToArray();
        }

        /// <summary>
        /// The value of the named property of a posted process.
        /// </summary>
        public static JToken Property(JToken process, string name)
        {
            return process["Properties"].First(p => (string)p["Name"] == name);
        }

        /// <summary>
        /// A new empty folder under the test directory.
        /// </summary>
        public static string Folder()
        {
            return Directory.CreateDirectory(Path.Combine(TestContext.CurrentContext.TestDirectory, "folders", Guid.NewGuid().ToString("N"))).FullName;
        }

        private static string ObjectIdText()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 24);
        }
    }
}
