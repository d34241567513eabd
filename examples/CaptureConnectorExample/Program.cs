using System;
using System.Configuration;
using System.IO;
using Ixretix.CaptureConnector;

namespace CaptureConnectorExample
{
    /// <summary>
    /// Talks to the capture API: its version, a feature licence check, the DirectConnect workflows and an
    /// upload of a file (the first argument, or a small text file).
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            CaptureApi capture = new CaptureApi(ConfigurationManager.AppSettings["CaptureApi"], "admin", "admin");
            Console.WriteLine("Capture version " + capture.Requests.Registration.GetGCVersion());
            Console.WriteLine("Barcode feature licensed: " + capture.Requests.Licenses.CheckFeaturesLicense("BCO"));
            Console.WriteLine("DirectConnect workflows: " + capture.Requests.Workflows.GetWELVANIXDirectConnectWorkflows().Count);

            string path = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "example-scan.txt");
            if (args.Length == 0) File.WriteAllText(path, "scanned page");
            Console.WriteLine("Uploaded to " + capture.Requests.Uploads.UploadFile(path, true));
        }
    }
}
