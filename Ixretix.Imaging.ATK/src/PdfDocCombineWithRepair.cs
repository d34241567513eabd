/*
 * Merges several PDFs into one, opening each input with optional user and owner passwords and
 * repair options. The path overloads open the inputs as read-only shared streams, create the
 * output file, and call the stream overloads; every input stream is closed even if the merge
 * throws. Pages are copied in input order, and the result is saved as PDF/A only when every input
 * reports PDF/A compatibility.
 */
using Atalasoft.PdfDoc;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Ixretix.Imaging.ATK
{
    public static class PdfDocCombineWithRepair
    {
        private static string file;
        public static void Combine(string outFile, string[] inFiles, Atalasoft.PdfDoc.Repair.RepairOptions repairOpts)
        {
            Combine(null, null, outFile, inFiles, repairOpts);
        }
        public static void Combine(string userPass, string ownerPass, string outFile, string[] inFiles, Atalasoft.PdfDoc.Repair.RepairOptions repairOpts)
        {
            // With null or empty input the method returns without creating outFile.
            if (inFiles == null || inFiles.Length == 0) return;
            List<Stream> streams = new List<Stream>();
            try
            {
                foreach (string path in inFiles)
                {
                    streams.Add(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read));
                }
                // FileMode.Create truncates any existing output file.
                using (System.IO.FileStream fs = new System.IO.FileStream(outFile, System.IO.FileMode.Create))
                {
                    Combine(userPass, ownerPass, fs, streams.ToArray(), repairOpts);
                }
            }
            finally
            {
                foreach (Stream stream in streams)
                {
                    stream.Close();
                    stream.Dispose();
                }
            }
        }
        public static void Combine(Stream outStream, Stream[] streams, Atalasoft.PdfDoc.Repair.RepairOptions repairOpts)
        {
            Combine(null, null, outStream, streams, repairOpts);
        }
        public static void Combine(string userPass, string ownerPass, Stream outStream, Stream[] streams, Atalasoft.PdfDoc.Repair.RepairOptions repairOpts)
        {
            List<PdfDocument> docs = new List<PdfDocument>();
            foreach (Stream inStream in streams)
            {
                // Each input is rewound first, so streams that were already read can be passed in.
                inStream.Seek(0, SeekOrigin.Begin);
                docs.Add(new PdfDocument(userPass, ownerPass, inStream, null, repairOpts));
            }
            PdfDocument targetDoc = new PdfDocument();
            foreach (PdfDocument doc in docs)
            {
                foreach (PdfPage page in doc.Pages)
                {
                    targetDoc.Pages.Add(page);
                }
            }
            // Writing begins at the start of outStream.
            outStream.Seek(0, SeekOrigin.Begin);
            PdfSaveOptions opts = new PdfSaveOptions()
            {
                PdfASavingBehavior = docs.Any(d => !d.IsPdfACompatible()) ? Atalasoft.PdfDoc.PdfA.PdfASavingBehavior.DoNotSavePdfA : Atalasoft.PdfDoc.PdfA.PdfASavingBehavior.SavePdfA
            };
            targetDoc.Save(outStream, opts);
            targetDoc.Close();
            // Source documents are closed only after the merged document has been saved.
            foreach (PdfDocument doc in docs)
            {
                doc.Close();
            }
        }
    }
}
