using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Ixretix.DataAccess;
using Ixretix.Objects;
using NUnit.Framework;

namespace Ixretix.DataAccess.Tests
{
    /// <summary>
    /// Uses the SQL Server stand-in named by the GetSys connection string when it runs (as .ci/run starts it);
    /// otherwise starts the built stubs/SqlServer and stops it after the tests.
    /// </summary>
    [SetUpFixture]
    public class StandIn
    {
        private static Process server;
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "ixda-" + Guid.NewGuid().ToString("N").Substring(0, 8));

        /// <summary>The system database.</summary>
        public static string Sys
        {
            get { return ConfigurationManager.ConnectionStrings["GetSys"].ConnectionString; }
        }

        private static int Port
        {
            get { return int.Parse(new SqlConnectionStringBuilder(Sys).DataSource.Split(',')[1]); }
        }

        [OneTimeSetUp]
        public void Start()
        {
            if (PortOpen())
                return;
            string root = TestContext.CurrentContext.TestDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs")))
                root = Path.GetDirectoryName(root);
            string dll = Directory.GetFiles(Path.Combine(root, "stubs", "SqlServer", "bin"), "SqlServerStandIn.dll", SearchOption.AllDirectories).First();
            server = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" " + Port) { UseShellExecute = false });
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
            if (Directory.Exists(Root))
                Directory.Delete(Root, true);
        }

        private static bool PortOpen()
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    client.Connect("127.0.0.1", Port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// A connection string to a new database (the stand-in makes it, with the archive schema, on first login).
        /// </summary>
        public static string NewDatabase(string name)
        {
            return new SqlConnectionStringBuilder(Sys) { InitialCatalog = name + Guid.NewGuid().ToString("N").Substring(0, 8) }.ConnectionString;
        }

        /// <summary>
        /// Writes rows that Ixretix.DataAccess only reads (they come from the product's admin tools): workflows, inboxes, settings.
        /// </summary>
        public static void Exec(string connection, string sql, params object[] values)
        {
            using (SqlConnection conn = new SqlConnection(connection))
            using (SqlCommand cmd = new SqlCommand(sql, conn))
            {
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, values[i]);
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A new folder under the test run's temp folder.
        /// </summary>
        public static string NewFolder()
        {
            string path = Path.Combine(Root, Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(path);
            return path;
        }
    }

    /// <summary>
    /// A new archive database with one archive "Invoices" of two fields (Invoice: text, Amount: number), made
    /// through Ixretix.DataAccess; the archive's files and its full-text index are one folder.
    /// </summary>
    public abstract class ArchiveSetup
    {
        protected string Db, Store;
        protected int ArchiveId, InvoiceField, AmountField;

        [SetUp]
        public void CreateArchive()
        {
            Db = StandIn.NewDatabase("Arc");
            Store = StandIn.NewFolder();
            Fields fields = new Fields { DbConnectionString = Db };
            fields.OpenConnection();
            InvoiceField = fields.CreateField(new Field { Name = "Invoice", Type = 1, Size = 20 });
            AmountField = fields.CreateField(new Field { Name = "Amount", Type = 2 });
            fields.CloseConnection();
            Archives archives = new Archives { DbConnectionString = Db };
            archives.OpenConnection();
            ArchiveId = archives.CreateNewArchive(new Archive { Name = "Invoices", BasePath = Store, FullTextPath = Store });
            archives.AddFieldToArchive(ArchiveId, InvoiceField);
            archives.AddFieldToArchive(ArchiveId, AmountField);
            archives.CloseConnection();
        }

        /// <summary>
        /// Stores a text file as a document with its two field values; returns its id.
        /// </summary>
        protected int StoreDocument(string text, string invoice, int amount)
        {
            string file = Path.Combine(StandIn.NewFolder(), "scan.txt");
            File.WriteAllText(file, text);
            DocFile doc = new DocFile("tester") { DbConnectionString = Db };
            doc.OpenConnection();
            int id = doc.NewFile(ArchiveId, file);
            Assert.That(id, Is.GreaterThan(0), doc.ErrorInfo);
            NameValueCollection values = new NameValueCollection { { "Field" + InvoiceField, invoice }, { "Field" + AmountField, amount.ToString() } };
            Assert.That(doc.UpdateFieldsItem(ArchiveId, id, values), Is.EqualTo(0), doc.ErrorInfo);
            doc.CloseConnection();
            return id;
        }
    }
}
