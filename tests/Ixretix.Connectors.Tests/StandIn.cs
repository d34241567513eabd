using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NUnit.Framework;

namespace Ixretix.Connectors.Tests
{
    /// <summary>
    /// Uses the API stand-in on 127.0.0.1:5080 when it runs (as .ci/run starts it); otherwise starts the built
    /// stubs/IxretixApi with `dotnet IxretixApiStandIn.dll 5080` and stops it after the tests.
    /// </summary>
    [SetUpFixture]
    public class StandIn
    {
        public const string User = "admin";
        public const string Password = "admin";
        public const string Url = "http://127.0.0.1:5080/";
        private static Process server;

        [OneTimeSetUp]
        public void Start()
        {
            if (PortOpen())
                return;
            string root = TestContext.CurrentContext.TestDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs")))
                root = Path.GetDirectoryName(root);
            string dll = Directory.GetFiles(Path.Combine(root, "stubs", "IxretixApi", "bin"), "IxretixApiStandIn.dll", SearchOption.AllDirectories).First();
            server = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" 5080") { UseShellExecute = false });
            for (int i = 0; i < 100 && !PortOpen(); i++)
                Thread.Sleep(200);
        }

        [OneTimeTearDown]
        public void Stop()
        {
            if (server != null)
            {
                server.Kill();
                server.WaitForExit();
            }
        }

        private static bool PortOpen()
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    client.Connect("127.0.0.1", 5080);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Puts data the connectors only read (capture workflows, portals, templates, users with groups) into the stand-in.
        /// </summary>
        public static void Put(string path, string json, string method = "PUT")
        {
            Put(path, Encoding.UTF8.GetBytes(json), method);
        }

        public static void Put(string path, byte[] body, string method = "PUT")
        {
            using (WebClient web = new WebClient())
            {
                web.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(User + ":" + Password));
                web.Headers[HttpRequestHeader.ContentType] = "application/json";
                web.UploadData(Url + path, method, body);
            }
        }

        /// <summary>
        /// A new local file with the given text.
        /// </summary>
        public static string TempFile(string text, string extension = ".txt")
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// A new local PDF with one page per text, printed in large Helvetica.
        /// </summary>
        public static string TextPdf(params string[] pages)
        {
            List<string> objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Count " + pages.Length + " /Kids [" + string.Join(" ", pages.Select((p, i) => (4 + 2 * i) + " 0 R")) + "] >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
            foreach (string page in pages)
            {
                string content = "BT /F1 36 Tf 72 650 Td (" + page + ") Tj ET";
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (objects.Count + 2) + " 0 R >>");
                objects.Add("<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream");
            }
            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            List<int> offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            offsets.ForEach(o => pdf.Append(o.ToString("D10")).Append(" 00000 n \n"));
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return TempFile(pdf.ToString(), ".pdf");
        }
    }
}
