using System.IO;
using System.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace AsTK
{
    /// <summary>
    /// Page edits on a PDF file, through PDFsharp; the file itself is left unchanged.
    /// </summary>
    public class PageManager
    {
        private readonly string path;

        /// <summary>
        /// Works on the PDF at FilePath.
        /// </summary>
        public PageManager(string FilePath)
        {
            path = FilePath;
        }

        /// <summary>
        /// The PDF without the given pages (from 0), as a new document in memory.
        /// </summary>
        public MemoryStream DeletePages(int[] Pages)
        {
            MemoryStream result = new MemoryStream();
            using (PdfDocument source = PdfReader.Open(path, PdfDocumentOpenMode.Import))
            using (PdfDocument target = new PdfDocument())
            {
                for (int i = 0; i < source.PageCount; i++)
                    if (!Pages.Contains(i))
                        target.AddPage(source.Pages[i]);
                target.Save(result, false);
            }
            return result;
        }
    }
}
