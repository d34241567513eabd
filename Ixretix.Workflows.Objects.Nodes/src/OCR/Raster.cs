using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Ixretix.OCR
{
    /// <summary>
    /// Draws PDF pages as images for the OCR engine, with pdftoppm (poppler-utils).
    /// </summary>
    internal static class Raster
    {
        /// <summary>
        /// Draws the pages of Pdf at 300 dpi as "Prefix-N.png" files, all pages or only page
        /// Page (from 0), and returns the files in page order.
        /// </summary>
        public static List<string> Render(string Pdf, string Prefix, int Page = -1)
        {
            // pdftoppm gets the paths as Mono maps them (MONO_IOMAP does not reach its arguments).
            Pdf = Pdf.Replace('\\', Path.DirectorySeparatorChar);
            Prefix = Prefix.Replace('\\', Path.DirectorySeparatorChar);
            string range = Page < 0 ? "" : "-f " + (Page + 1) + " -l " + (Page + 1) + " ";
            ProcessStartInfo info = new ProcessStartInfo("pdftoppm", "-r 300 -png " + range + "\"" + Pdf + "\" \"" + Prefix + "\"") { UseShellExecute = false, RedirectStandardError = true };
            using (Process process = Process.Start(info))
            {
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException("pdftoppm failed: " + error.Trim());
            }
            // pdftoppm pads the page number to the width of the page count ("-1", "-01" …).
            return Directory.GetFiles(Path.GetDirectoryName(Prefix), Path.GetFileName(Prefix) + "-*.png")
                .OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f).Substring(Path.GetFileName(Prefix).Length + 1))).ToList();
        }
    }
}
