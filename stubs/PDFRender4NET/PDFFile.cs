// Stand-in for the O2S PDFRender4NET renderer, written for this project from the callers in Ixretix.Workflows.Objects.Nodes (not the
// vendor's code): the page count comes from pdfinfo and page images from pdftoppm (poppler-utils).
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;

namespace O2S.Components.PDFRender4NET
{
    /// <summary>
    /// An open PDF whose pages can be drawn as bitmaps.
    /// </summary>
    public class PDFFile : IDisposable
    {
        private string path;

        /// <summary>
        /// Opens the PDF at Path and counts its pages.
        /// </summary>
        public static PDFFile Open(string Path)
        {
            // pdfinfo and pdftoppm get the path as Mono maps it (MONO_IOMAP does not reach their arguments).
            PDFFile file = new PDFFile { path = Path.Replace('\\', System.IO.Path.DirectorySeparatorChar) };
            file.PageCount = int.Parse(Regex.Match(Run("pdfinfo", "\"" + file.path + "\""), @"^Pages:\s+(\d+)", RegexOptions.Multiline).Groups[1].Value);
            return file;
        }

        /// <summary>
        /// Number of pages.
        /// </summary>
        public int PageCount { get; private set; }

        /// <summary>
        /// Draws page Page (from 0) at Dpi dots per inch.
        /// </summary>
        public Bitmap GetPageImage(int Page, float Dpi)
        {
            string prefix = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            try
            {
                Run("pdftoppm", "-r " + Dpi + " -f " + (Page + 1) + " -l " + (Page + 1) + " -singlefile -png \"" + path + "\" \"" + prefix + "\"");
                // The bitmap keeps reading its stream, so the stream stays open with it.
                return new Bitmap(new MemoryStream(File.ReadAllBytes(prefix + ".png")));
            }
            finally
            {
                File.Delete(prefix + ".png");
            }
        }

        /// <summary>
        /// Closes the PDF; nothing is held open between calls.
        /// </summary>
        public void Dispose()
        {
            path = null;
        }

        private static string Run(string program, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException(program + " failed: " + error.Trim());
                return output;
            }
        }
    }
}
