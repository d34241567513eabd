using System;
using System.Collections.Generic;
using System.IO;
using Ixretix.ApiConnector;
using Ixretix.Objects;

namespace ApiConnectorExample
{
    /// <summary>
    /// Files a document through the web API: signs in, sets up an archive, uploads and indexes a file
    /// (the first argument, or a small text file), reads the record back and releases the licence.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            IxretixApi api = new IxretixApi("admin", "admin");
            string token = api.Requests.Licenses.GetLicense().Token;
            int db = api.Requests.Admin.CreateAdminDatabase(new AdminDatabase { Name = "Example" }, token).ID;
            int field = api.Requests.Admin.CreateAdminField(db, new AdminField { Name = "Title", Type = "Character" }, token).ID;
            int archive = api.Requests.Archives.CreateOrUpdateArchive(db, new Archive { Name = "Letters" }, new[] { field }, token);

            string path = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "example-letter.txt");
            if (args.Length == 0) File.WriteAllText(path, "Dear reader, ...");
            string uploaded = api.Requests.Uploads.UploadFile(db, archive, path, token);
            int doc = api.Requests.Documents.IndexDocument(db, archive, new List<FieldItem> { new FieldItem { ID = field, VAL = Path.GetFileName(path) } }, uploaded, token)[0];

            string secureId = api.Requests.Documents.GetDocumentSecureID(db, archive, doc, token);
            Doc record = api.Requests.Documents.GetDocumentRecord(db, archive, doc, token, secureId);
            Console.WriteLine("Document " + record.Id + " in archive " + archive + ": Title=" + record.Fields[0].VAL
                + ", " + api.Requests.Documents.GetDocumentSize(db, archive, doc, secureId, token) + " bytes");
            api.Requests.Licenses.ReleaseLicense(token);
        }
    }
}
