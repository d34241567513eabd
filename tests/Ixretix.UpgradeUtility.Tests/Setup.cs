using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Ixretix.ApiConnector;
using Ixretix.Objects;
using Ixretix.Workflows.Objects;
using Microsoft.Win32;
using Process = System.Diagnostics.Process;
using Document = Ixretix.Workflows.Objects.Document;
using NUnit.Framework;

namespace Ixretix.UpgradeUtility.Tests
{
    /// <summary>
    /// Gives the tool what it finds on a server: a display (Xvfb, started here when there is none), the registry
    /// values (Mono keeps the registry in files: MONO_REGISTRY_PATH points at a folder of the test run) with ApLoc
    /// holding the SSInterface.exe stand-in, the system database SSMaster on the SQL Server stand-in, and one
    /// archive database registered there with two old workflows written as plain rows.
    /// </summary>
    [SetUpFixture]
    public class Setup
    {
        private static Process xvfb;
        internal const string RegKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Ixretix\GlobalSearch";
        internal static readonly string Run = TestContext.CurrentContext.TestDirectory;
        internal static string Server = ConfigurationManager.AppSettings["SqlServer"];
        internal static string User = ConfigurationManager.AppSettings["SqlUser"];
        internal static string Password = ConfigurationManager.AppSettings["SqlPassword"];
        internal static string Master, Db, DbName;
        internal static int DbId, InvoicesId, PaidId, InvoiceField, AmountField;

        [OneTimeSetUp]
        public void Start()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            {
                int display = 90 + Process.GetCurrentProcess().Id % 100;
                while (File.Exists("/tmp/.X" + display + "-lock"))
                    display++;
                xvfb = Process.Start(new ProcessStartInfo("Xvfb", ":" + display + " -nolisten tcp -screen 0 1024x768x24") { UseShellExecute = false });
                for (int i = 0; i < 50 && !File.Exists("/tmp/.X11-unix/X" + display); i++)
                    Thread.Sleep(200);
                Environment.SetEnvironmentVariable("DISPLAY", ":" + display);
            }
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Run, "registry"));
            Registry.SetValue(RegKey, "ApLoc", Path.Combine(Run, "GlobalSearch"));
            Registry.SetValue(RegKey, "WebLoc", Path.Combine(Run, "GlobalSearch") + "/");
            Registry.SetValue(RegKey, "SQLServer", Server);

            Master = Connection("SSMaster");
            Exec(Master, "delete from ssSystem where Description in ('WebRegPath', 'RestPath', 'WebAPIPath', 'WebServicesPath')");
            foreach (string path in new[] { "WebRegPath", "RestPath", "WebAPIPath", "WebServicesPath" })
                Exec(Master, "insert into ssSystem (Description, Value) values (@p0, @p1)", path, Path.Combine(Run, "GlobalSearch"));

            DbName = "Upgrade" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Db = Connection(DbName);
            InvoiceField = Insert(Db, "insert into ssCatalog (Name, DataType) values ('Invoice', 1)", "ssCatalog");
            AmountField = Insert(Db, "insert into ssCatalog (Name, DataType) values ('Amount', 2)", "ssCatalog");
            InvoicesId = Insert(Db, "insert into ssArchives (Name) values ('Invoices')", "ssArchives");
            PaidId = Insert(Db, "insert into ssArchives (Name) values ('Paid')", "ssArchives");
            Exec(Db, "insert into ssSecurity (FolderID, [User], SecurityLevel, [Type]) values (@p0, 'jdoe', 1, 0)", InvoicesId);
            int clerk = Insert(Db, "insert into ssUsers (Name, Email) values ('jdoe', 'jdoe@example.com')", "ssUsers");
            int big = Insert(Db, "insert into ssArchiveWorkflows (ArchiveID, WFName, WFDescription, SetFields, NotifyUser, NotifyFrom, NotifyTo, NotifySubject, NotifyBody) " +
                "values (@p0, 'Big invoices', 'Amount of 1000 or more', 1, 1, 'dms@example.com', @p1, 'Big invoice', 'Please check #Invoice#')", "ssArchiveWorkflows", InvoicesId, clerk);
            Exec(Db, "insert into ssWFCriteria (WorkflowID, FieldID, Operator, Value) values (@p0, @p1, 3, '1000')", big, AmountField);
            Exec(Db, "insert into ssWFSetFields (WorkflowID, FieldID, Value) values (@p0, @p1, 'checked by @username')", big, InvoiceField);
            int paid = Insert(Db, "insert into ssArchiveWorkflows (ArchiveID, WFName, WFDescription, MoveToArchive, MoveToArchiveID) values (@p0, 'Paid invoices', 'Move the paid ones', 1, @p1)", "ssArchiveWorkflows", InvoicesId, PaidId);
            Exec(Db, "insert into ssWFCriteria (WorkflowID, FieldID, Operator, Value) values (@p0, @p1, 1, 'PAID')", paid, InvoiceField);
            DbId = Insert(Master, "insert into ssConnectionStrings (Name, ConnectionString) values (@p0, @p1)", "ssConnectionStrings", DbName, "Data Source=server;Initial Catalog=" + DbName);
        }

        [OneTimeTearDown]
        public void Stop()
        {
            Exec(Master, "delete from ssConnectionStrings where ID = @p0", DbId);
            if (xvfb != null)
            {
                xvfb.Kill();
                xvfb.WaitForExit();
            }
        }

        internal static string Connection(string database)
        {
            return new SqlConnectionStringBuilder { DataSource = Server, InitialCatalog = database, UserID = User, Password = Password, MultipleActiveResultSets = true }.ConnectionString;
        }

        internal static object Scalar(string connection, string sql, params object[] values)
        {
            using (SqlConnection conn = new SqlConnection(connection))
            using (SqlCommand cmd = new SqlCommand(sql, conn))
            {
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, values[i]);
                conn.Open();
                return cmd.ExecuteScalar();
            }
        }

        internal static void Exec(string connection, string sql, params object[] values)
        {
            Scalar(connection, sql, values);
        }

        /// <summary>
        /// Runs an insert and returns the table's newest IID.
        /// </summary>
        private static int Insert(string connection, string sql, string table, params object[] values)
        {
            Exec(connection, sql, values);
            return Convert.ToInt32(Scalar(connection, "select max(" + (table == "ssConnectionStrings" ? "ID" : "IID") + ") from " + table));
        }

        /// <summary>
        /// A private member of one of the tool's objects (its controls and handlers are private).
        /// </summary>
        internal static T Get<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        internal static void Call(object owner, string name, params object[] args)
        {
            owner.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(owner, args);
        }

        /// <summary>
        /// Pumps the form's messages (the tool's background work reports through Invoke) until the condition holds.
        /// </summary>
        internal static void Pump(Func<bool> done)
        {
            DateTime end = DateTime.Now.AddSeconds(60);
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }
    }

    /// <summary>
    /// A document of an archive "Invoices" in the document API stand-in, whose fields carry the archive database's
    /// field IDs, and a capture portal pointing at it: what a converted workflow's nodes run on.
    /// </summary>
    internal class Repository
    {
        private const string Url = "http://127.0.0.1:5080/";
        private readonly IxretixApi api = new IxretixApi(Url, "admin", "admin");
        private readonly string token;
        private readonly int db, archive, doc, portal;

        internal Repository()
        {
            token = api.Requests.Licenses.GetLicense().Token;
            db = api.Requests.Admin.CreateAdminDatabase(new AdminDatabase { Name = Setup.DbName }, token).ID;
            Put("api/admin/databases/" + db + "/fields/" + Setup.InvoiceField, "{'Name':'Invoice','Type':'Character','Length':40}");
            Put("api/admin/databases/" + db + "/fields/" + Setup.AmountField, "{'Name':'Amount','Type':'Numeric','Length':20}");
            archive = api.Requests.Archives.CreateOrUpdateArchive(db, new Archive { Name = "Invoices" }, new[] { Setup.InvoiceField, Setup.AmountField }, token);
            string scan = Path.GetTempFileName();
            File.WriteAllText(scan, "scan");
            doc = api.Requests.Documents.IndexDocument(db, archive, new List<FieldItem> { new FieldItem { ID = Setup.InvoiceField, VAL = "INV-1" } },
                api.Requests.Uploads.UploadFile(db, archive, scan, token), token, true).Single();
            portal = new Random().Next(100000, 999999);
            Put("captureapi/portal/" + portal, "{'Id':" + portal + ",'URL':'" + Url + "','User':'admin','Pass':'admin'}");
        }

        /// <summary>
        /// An action process on the document, last worked by jdoe.
        /// </summary>
        internal ProcessContainer Container()
        {
            return new ProcessContainer(new Ixretix.Workflows.Objects.Process { ID = 1, ProcessType = Ixretix.Workflows.Objects.Process.ProcessTypes.GlobalAction, Username = "admin", Password = "admin",
                SSDocument = new Document(db, archive, doc), LicenseToken = token, LastActionUser = "jdoe" }) { GSPortalID = portal };
        }

        /// <summary>
        /// The document's Invoice value.
        /// </summary>
        internal string Invoice()
        {
            string secure = api.Requests.Documents.GetDocumentSecureID(db, archive, doc, token);
            return api.Requests.Documents.GetFieldIndexData(db, archive, doc, token, secure).First(f => f.ID == Setup.InvoiceField).VAL;
        }

        private static void Put(string path, string json)
        {
            using (WebClient web = new WebClient())
            {
                web.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:admin"));
                web.Headers[HttpRequestHeader.ContentType] = "application/json";
                web.UploadString(Url + path, "PUT", json.Replace('\'', '"'));
            }
        }
    }
}
