using System;
using System.IO;
using System.Linq;
using Ixretix.Imaging;
using Ixretix.Imaging.eDoc;
using Ixretix.OCR;
using Ixretix.OCR.Zonal;

namespace Ixretix.ITPDF
{
    /// <summary>
    /// Turns a scanned document (PDF, TIFF or another image) into a PDF or, through the text
    /// read from it, an editable document.
    /// </summary>
    public class FullPageOcr
    {
        private static readonly string[] Readable = { ".PDF", ".TIF", ".TIFF", ".PNG", ".JPG", ".JPEG", ".BMP", ".GIF" };
        private readonly AbbyyLoader loader;

        /// <summary>
        /// A converter on the given engine.
        /// </summary>
        public FullPageOcr(AbbyyLoader Loader)
        {
            loader = Loader;
        }

        /// <summary>
        /// The file the last OCRDocument wrote, or "" when the input was not a document it reads.
        /// </summary>
        public string OutputFile { get; private set; }

        /// <summary>
        /// Converts InputFile to OutputPath. Type 4 makes a PDF, searchable when Ocr is set, else
        /// the pages as they are. Any other Type makes the editable format named by OutputPath's
        /// extension (.rtf, .docx, .odt, .epub, .xls, .xlsx or .pptx) from the text read. When
        /// OutputPath is InputFile itself, "_ocr" is added to its name. WorkflowName names the
        /// caller's workflow; the engine does not use it.
        /// </summary>
        public void OCRDocument(string InputFile, string OutputPath, string WorkflowName, int Type, bool Ocr)
        {
            OutputFile = "";
            bool pdf = Path.GetExtension(InputFile).ToUpper() == ".PDF";
            if (!Readable.Contains(Path.GetExtension(InputFile).ToUpper()))
                return;
            if (string.Equals(Path.GetFullPath(InputFile), Path.GetFullPath(OutputPath), StringComparison.OrdinalIgnoreCase))
                OutputPath = Path.Combine(Path.GetDirectoryName(OutputPath), Path.GetFileNameWithoutExtension(OutputPath) + "_ocr" + Path.GetExtension(OutputPath));

            if (Type == 4 && !Ocr)
            {
                if (pdf)
                    File.Copy(InputFile, OutputPath, true);
                else if (new TiffDoc().SaveAllAsPdf(InputFile, OutputPath) != 0)
                    throw new InvalidOperationException("Could not write " + OutputPath);
                OutputFile = OutputPath;
                return;
            }

            string work = Path.Combine(Path.GetTempPath(), "fullpage_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            try
            {
                string image = InputFile;
                string text = Path.Combine(work, Path.GetFileNameWithoutExtension(OutputPath));
                if (pdf)
                {
                    // The engine takes a list of page images in a text file.
                    image = Path.Combine(work, "pages.txt");
                    File.WriteAllLines(image, Raster.Render(InputFile, Path.Combine(work, "page")));
                }
                string extension = Path.GetExtension(OutputPath).ToLower();
                if (Type == 4 || extension == ".pptx")
                {
                    loader.Recognize(image, text, "pdf");
                    if (Type == 4)
                        File.Copy(text + ".pdf", OutputPath, true);
                    else
                        Office.Convert(text + ".pdf", OutputPath, null, "impress_pdf_import");
                }
                else if (extension == ".xls" || extension == ".xlsx")
                {
                    // One row per line of text.
                    loader.Recognize(image, text, "txt");
                    File.WriteAllLines(text + ".csv", File.ReadAllLines(text + ".txt").Select(l => "\"" + l.Replace("\f", "").Replace("\"", "\"\"") + "\""));
                    Office.Convert(text + ".csv", OutputPath, null, "CSV:44,34,76");
                }
                else
                {
                    loader.Recognize(image, text, "txt");
                    Office.Convert(text + ".txt", OutputPath, null, "Text (encoded):UTF8");
                }
                OutputFile = OutputPath;
            }
            finally
            {
                Directory.Delete(work, true);
            }
        }
    }
}
