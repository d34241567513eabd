using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using Ixretix.DataAccess;
using Ixretix.Objects;

namespace DataAccessExample
{
    /// <summary>
    /// Files a document in an archive database: makes a field and an archive, stores the file (the first argument,
    /// or a small text file) with a field value, and lists the archive's documents.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string db = ConfigurationManager.ConnectionStrings["Archive"].ConnectionString;
            string store = Path.Combine(Path.GetTempPath(), "example-archive-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(store);

            Ixretix.DataAccess.Fields fields = new Ixretix.DataAccess.Fields { DbConnectionString = db };
            fields.OpenConnection();
            int title = fields.CreateField(new Field { Name = "Title", Type = 1, Size = 100 });
            fields.CloseConnection();
            Archives archives = new Archives { DbConnectionString = db };
            archives.OpenConnection();
            int archive = archives.CreateNewArchive(new Archive { Name = "Letters", BasePath = store, FullTextPath = store });
            archives.AddFieldToArchive(archive, title);
            archives.CloseConnection();

            string path = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "example-letter.txt");
            if (args.Length == 0) File.WriteAllText(path, "Dear reader, ...");
            DocFile file = new DocFile("example") { DbConnectionString = db };
            file.OpenConnection();
            int doc = file.NewFile(archive, path);
            file.UpdateFieldsItem(archive, doc, new NameValueCollection { { "Field" + title, Path.GetFileName(path) } });
            Console.WriteLine("Stored document " + doc + " as " + file.DocFilePath(archive, doc));
            file.CloseConnection();

            Documents documents = new Documents { DbConnectionString = db };
            documents.OpenConnection();
            foreach (Doc d in documents.DocumentListByArchive(archive, 1, 10).Docs)
                Console.WriteLine("Archive " + archive + ", document " + d.Id + ": Title=" + d.Fields[0].VAL);
            documents.CloseConnection();
        }
    }
}
