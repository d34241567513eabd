using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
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
            int big = Insert(Db, "insert into ssArchiveWorkflows (ArchiveID, WFName, WFDescription, SetFields) values (@p0, 'Big invoices', 'Amount of 1000 or more', 1)", "ssArchiveWorkflows", InvoicesId);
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
}
