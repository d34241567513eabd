using System;
using System.IO;
using System.Net;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Ixretix.Workflows.Logic.Tests
{
    /// <summary>
    /// Test data: records put into the API stand-in (bash stubs/start.sh) and PDFs made with PDFsharp.
    /// </summary>
    public static class Fixtures
    {
        public const string Url = "http://127.0.0.1:5080/";

        /// <summary>
        /// A base for record IDs, new for each run, so runs sharing the stand-in do not meet.
        /// </summary>
        public static readonly int Base = new Random().Next(1000, 20000) * 100;

        /// <summary>
        /// Stores a record the code only reads (capture fields, lists, templates, users).
        /// </summary>
        public static void Put(string path, string json, string method = "PUT")
        {
            using (WebClient web = new WebClient())
            {
                web.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:admin"));
                web.Headers[HttpRequestHeader.ContentType] = "application/json";
                web.UploadData(Url + path, method, Encoding.UTF8.GetBytes(json.Replace('\'', '"')));
            }
        }

        /// <summary>
        /// A new empty folder.
        /// </summary>
        public static string Folder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "LogicTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// A PDF with one page per entry: true draws a black box over a third of the page, false
        /// leaves it white.
        /// </summary>
        public static string Pdf(string path, params bool[] inked)
        {
            using (PdfDocument doc = new PdfDocument())
            {
                foreach (bool ink in inked)
                {
                    PdfPage page = doc.AddPage();
                    if (ink)
                        using (XGraphics g = XGraphics.FromPdfPage(page))
                            g.DrawRectangle(XBrushes.Black, 0, 0, page.Width.Point, page.Height.Point / 3);
                }
                doc.Save(path);
            }
            return path;
        }
    }
}
