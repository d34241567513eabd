using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using NUnit.Framework;

namespace Ixretix.Workflows.Nodes.Tests
{
    /// <summary>
    /// Starts the SMTP sink (stubs/Smtp, as stubs/start.sh builds it) on 127.0.0.1:2525 when nothing answers there,
    /// and stops it after the tests. The other stand-ins are started by bash stubs/start.sh.
    /// </summary>
    [SetUpFixture]
    public class StandIns
    {
        private static Process smtp;

        [OneTimeSetUp]
        public void Start()
        {
            if (PortOpen(2525))
                return;
            string root = TestContext.CurrentContext.TestDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs")))
                root = Path.GetDirectoryName(root);
            string dll = Path.Combine(root, "stubs", "Smtp", "bin", "Debug", "net10.0", "SmtpSink.dll");
            smtp = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" 2525") { UseShellExecute = false });
            for (int i = 0; i < 100 && !PortOpen(2525); i++)
                Thread.Sleep(200);
        }

        [OneTimeTearDown]
        public void Stop()
        {
            if (smtp == null)
                return;
            smtp.Kill();
            smtp.WaitForExit();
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
    }
}
