using System;
using System.Diagnostics;

namespace Ixretix.OCR.Zonal
{
    /// <summary>
    /// Handle of one loaded OCR engine that the workflow engine lends to a node run (see
    /// ProcessContainer.OCRLoader). Ixretix.OCR's readers take it. The engine is tesseract, run
    /// as a command, reading English.
    /// </summary>
    public class AbbyyLoader
    {
        /// <summary>
        /// Recognises Image (an image file, or a text file listing images one a line) and writes
        /// OutputBase plus one file per format: "txt", "tsv", "hocr" or "pdf" (searchable).
        /// Throws with the engine's message when it fails.
        /// </summary>
        public void Recognize(string Image, string OutputBase, params string[] Formats)
        {
            // tesseract gets the paths as Mono maps them (MONO_IOMAP does not reach its arguments).
            string image = Image.Replace('\\', System.IO.Path.DirectorySeparatorChar), output = OutputBase.Replace('\\', System.IO.Path.DirectorySeparatorChar);
            ProcessStartInfo info = new ProcessStartInfo("tesseract", "\"" + image + "\" \"" + output + "\" " + string.Join(" ", Formats)) { UseShellExecute = false, RedirectStandardError = true };
            using (Process process = Process.Start(info))
            {
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException("tesseract failed: " + error.Trim());
            }
        }
    }
}
