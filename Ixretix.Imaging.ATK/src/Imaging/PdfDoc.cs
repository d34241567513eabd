using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Ixretix.Imaging
{
    /// <summary>
    /// PDF page work for the workflow steps: page counts, blank-page tests, page copies and
    /// merges. Pages are read and written through PDFsharp; the blank test rasterises the page
    /// with pdftoppm (poppler-utils). Failures return -1 and leave the reason in ErrorDetail.
    /// </summary>
    public class PdfDoc
    {
        PdfDocument document;
        string filePath;

        /// <summary>
        /// Why the last call failed.
        /// </summary>
        public string ErrorDetail { get; set; }

        /// <summary>
        /// Opens a PDF for PageCount and IsBlank; ClosePdfRenderer releases it.
        /// </summary>
        public void OpenPdfRenderer(string FilePath)
        {
            // Kept as Mono maps it, since pdftoppm gets it (MONO_IOMAP does not reach its arguments).
            filePath = FilePath.Replace('\\', Path.DirectorySeparatorChar);
            document = PdfReader.Open(FilePath, PdfDocumentOpenMode.Import);
        }

        /// <summary>
        /// Number of pages of the open PDF.
        /// </summary>
        public int PageCount()
        {
            return document.PageCount;
        }

        /// <summary>
        /// Releases the open PDF.
        /// </summary>
        public void ClosePdfRenderer()
        {
            document?.Dispose();
            document = null;
        }

        /// <summary>
        /// Tests the first page of the open PDF; see IsBlank(float, int, bool).
        /// </summary>
        public int IsBlank(float Threshold)
        {
            return IsBlank(Threshold, 0, false);
        }

        /// <summary>
        /// Tests page Page (zero-based) of the open PDF: 1 when the share of dark pixels, in
        /// percent, is below Threshold, 0 when not, -1 on failure. IgnoreEdges leaves a margin of
        /// a twentieth of the page on each side out of the count (scanner borders).
        /// </summary>
        public int IsBlank(float Threshold, int Page, bool IgnoreEdges)
        {
            string prefix = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            try
            {
                Run("pdftoppm", "-gray -r 50 -f " + (Page + 1) + " -l " + (Page + 1) + " -singlefile \"" + filePath + "\" \"" + prefix + "\"");
                byte[] pgm = File.ReadAllBytes(prefix + ".pgm");
                // Binary PGM: "P5", width, height and maximum value, each followed by one
                // whitespace character, then one byte per pixel.
                int pos = 0;
                int[] header = new int[3];
                for (int i = -1; i < 3; i++)
                {
                    while (char.IsWhiteSpace((char)pgm[pos])) pos++;
                    int start = pos;
                    while (!char.IsWhiteSpace((char)pgm[pos])) pos++;
                    if (i >= 0) header[i] = int.Parse(Encoding.ASCII.GetString(pgm, start, pos - start));
                }
                pos++;
                int width = header[0], height = header[1];
                int mx = IgnoreEdges ? width / 20 : 0, my = IgnoreEdges ? height / 20 : 0;
                long dark = 0, total = 0;
                for (int y = my; y < height - my; y++)
                    for (int x = mx; x < width - mx; x++, total++)
                        if (pgm[pos + y * width + x] < header[2] / 2) dark++;
                return total > 0 && dark * 100.0 / total < Threshold ? 1 : 0;
            }
            catch (Exception ex)
            {
                ErrorDetail = ex.Message;
                return -1;
            }
            finally
            {
                File.Delete(prefix + ".pgm");
            }
        }

        /// <summary>
        /// Copies the given pages (zero-based, in the order given) of Source into a new PDF at
        /// Target. Returns 0, or -1 with ErrorDetail set.
        /// </summary>
        public int CopyPages(string Source, int[] Pages, string Target)
        {
            try
            {
                using (PdfDocument source = PdfReader.Open(Source, PdfDocumentOpenMode.Import))
                using (PdfDocument target = new PdfDocument())
                {
                    foreach (int page in Pages)
                        target.AddPage(source.Pages[page]);
                    target.Save(Target);
                }
                return 0;
            }
            catch (Exception ex)
            {
                ErrorDetail = ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// Writes every page of the PDFs in Files, in order, into one PDF at Target. Returns 0,
        /// or -1 with ErrorDetail set.
        /// </summary>
        public int MergeFiles(List<string> Files, string Target)
        {
            try
            {
                using (PdfDocument target = new PdfDocument())
                {
                    foreach (string file in Files)
                        using (PdfDocument source = PdfReader.Open(file, PdfDocumentOpenMode.Import))
                            foreach (PdfPage page in source.Pages)
                                target.AddPage(page);
                    target.Save(Target);
                }
                return 0;
            }
            catch (Exception ex)
            {
                ErrorDetail = ex.Message;
                return -1;
            }
        }

        static void Run(string program, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardError = true, CreateNoWindow = true };
            using (Process process = Process.Start(info))
            {
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException(program + " failed: " + error.Trim());
            }
        }
    }
}
