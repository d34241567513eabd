using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Ixretix.ApiConnector;
using Ixretix.AuthenticationSettings;
using Ixretix.Objects;
using Newtonsoft.Json.Linq;
using NUnit.Framework;

namespace Ixretix.DirectConnect.Tests
{
    /// <summary>
    /// Uses the API stand-in (at the configured IxretixApi) and the SMTP sink (127.0.0.1:2525, messages in
    /// %TEMP%/ixretix-smtp) when they run, else starts the built stubs; stores the admin account and makes one
    /// database with the archives Invoices (upload allowed), Locked (no upload) and Contracts (a required field).
    /// </summary>
    [SetUpFixture]
    public class StandIns
    {
        public static readonly Uri Url = new Uri(System.Configuration.ConfigurationManager.AppSettings["IxretixApi"]);
        public static readonly string MailFolder = Path.Combine(Path.GetTempPath(), "ixretix-smtp");
        public static readonly string DbName = "DC" + Guid.NewGuid().ToString("N").Substring(0, 6);
        public static int Db, Invoices, Locked, Contracts, Search, Entered, EnteredBy, Extension, Title;
        private static readonly List<Process> started = new List<Process>();

        [OneTimeSetUp]
        public void Start()
        {
            Run(Url.Port, "IxretixApi", "IxretixApiStandIn.dll");
            Run(2525, "Smtp", "SmtpSink.dll");
            using (AuthenticationSettingsManager manager = new AuthenticationSettingsManager())
            {
                manager.SetStoredAdminPassword("admin", "admin", "admin");
            }
            IxretixApi api = Api();
            string token = api.Requests.Licenses.GetLicense(false).Token;
            Db = api.Requests.Admin.CreateAdminDatabase(new AdminDatabase { Name = DbName }, token).ID;
            Entered = Field("Entered", 3, (int)FileProps.FIELDPROPS.FIELD_TIMESTAMP);
            EnteredBy = Field("EnteredBy", 1, (int)FileProps.FIELDPROPS.FIELD_USERSTAMP);
            Extension = Field("Extension", 1, (int)FileProps.FIELDPROPS.FIELD_FILEEXTENTION);
            Title = Field("Title", 1, 0);
            int notes = Field("Notes", 1, 0);
            int number = Field("Number", 1, (int)FileProps.FIELDPROPS.FIELD_REQUIRED);
            Invoices = Archive(api, token, "Invoices", 2, Entered, EnteredBy, Extension, Title, notes);
            Locked = Archive(api, token, "Locked", 1, Entered, Title);
            Contracts = Archive(api, token, "Contracts", 2, number);
            Search = api.Requests.Admin.CreateAdminSearch(Db, new AdminSearch { Name = "All", Archives = new List<int> { Invoices, Locked } }, token).ID;
            api.Requests.Licenses.ReleaseLicense(token);
        }

        [OneTimeTearDown]
        public void Stop()
        {
            started.ForEach(p => p.Kill());
        }

        public static IxretixApi Api()
        {
            return new IxretixApi("admin", "admin", false);
        }

        /// <summary>
        /// The documents of an archive in the stand-in, each as field id to value.
        /// </summary>
        public static List<Dictionary<int, string>> Documents(int archive)
        {
            IxretixApi api = Api();
            string token = api.Requests.Licenses.GetLicense(false).Token;
            string hash = api.Requests.Searches.GetSearch(Db, Search, token).Hash;
            Result result = api.Requests.Searches.RunSearch(Db, archive, Search, hash, token, new Dictionary<int, string>(), 1, 0, false);
            api.Requests.Licenses.ReleaseLicense(token);
            return result.Docs.Select(d => d.Fields.ToDictionary(f => f.ID, f => f.VAL)).ToList();
        }

        /// <summary>
        /// A file in ImportBase/db/archive, last written long enough ago to pass the idle check.
        /// </summary>
        public static string Drop(string archive, string name)
        {
            string dir = Path.Combine(Path.GetFullPath(System.Configuration.ConfigurationManager.AppSettings["ImportBase"]), DbName, archive);
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, "content of " + name);
            File.SetLastWriteTime(path, DateTime.Now.AddMinutes(-1));
            return path;
        }

        private static int Field(string name, int type, int prop)
        {
            using (WebClient web = new WebClient())
            {
                web.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:admin"));
                web.Headers[HttpRequestHeader.ContentType] = "application/json";
                string reply = web.UploadString(new Uri(Url, "api/admin/databases/" + Db + "/fields"), new JObject { ["Name"] = name, ["Type"] = type, ["Prop"] = prop }.ToString());
                return (int)JObject.Parse(reply)["ID"];
            }
        }

        private static int Archive(IxretixApi api, string token, string name, int permissions, params int[] fields)
        {
            return api.Requests.Archives.CreateOrUpdateArchive(Db, new Archive { Name = name, Permissions = permissions }, fields, token);
        }

        private static bool Listening(int port)
        {
            try
            {
                using (new TcpClient("127.0.0.1", port))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        private static void Run(int port, string stub, string dll)
        {
            if (Listening(port))
            {
                return;
            }
            string root = TestContext.CurrentContext.TestDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs")))
            {
                root = Path.GetDirectoryName(root);
            }
            string path = Directory.GetFiles(Path.Combine(root, "stubs", stub, "bin"), dll, SearchOption.AllDirectories).First();
            started.Add(Process.Start(new ProcessStartInfo("dotnet", "\"" + path + "\" " + port) { UseShellExecute = false }));
            for (int i = 0; i < 100 && !Listening(port); i++)
            {
                Thread.Sleep(200);
            }
        }
    }
}
