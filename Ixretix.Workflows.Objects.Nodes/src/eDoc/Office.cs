using System;
using System.Diagnostics;
using System.IO;

namespace Ixretix.Imaging.eDoc
{
    /// <summary>
    /// Converts documents with LibreOffice run without a window (soffice --headless). Each run
    /// gets its own profile and output folder, so runs on several threads do not meet.
    /// </summary>
    internal static class Office
    {
        /// <summary>
        /// Converts Source to Target. The format is Target's extension (e.g. "pdf") unless Format
        /// names one ("ext:filter"); InFilter names the import filter, or null to let LibreOffice
        /// choose. Throws with LibreOffice's output when no file comes out.
        /// </summary>
        public static void Convert(string Source, string Target, string Format = null, string InFilter = null)
        {
            // LibreOffice gets the path as Mono maps it (MONO_IOMAP does not reach its arguments).
            Source = Source.Replace('\\', Path.DirectorySeparatorChar);
            string work = Path.Combine(Path.GetTempPath(), "soffice_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            try
            {
                string arguments = "--headless --norestore \"-env:UserInstallation=" + new Uri(Path.Combine(work, "profile")).AbsoluteUri + "\""
                    + (InFilter == null ? "" : " \"--infilter=" + InFilter + "\"")
                    + " --convert-to \"" + (Format ?? Path.GetExtension(Target).TrimStart('.')) + "\" --outdir \"" + work + "\" \"" + Source + "\"";
                ProcessStartInfo info = new ProcessStartInfo("soffice", arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                string output;
                using (Process process = Process.Start(info))
                {
                    output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                    process.WaitForExit();
                }
                string produced = Path.Combine(work, Path.GetFileNameWithoutExtension(Source) + Path.GetExtension(Target));
                if (!File.Exists(produced))
                    throw new InvalidOperationException("LibreOffice could not convert " + Path.GetFileName(Source) + ": " + output.Trim());
                File.Copy(produced, Target, true);
            }
            finally
            {
                Directory.Delete(work, true);
            }
        }
    }
}
