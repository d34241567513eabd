/*
 * Wraps the imaging toolkit for PDF and other multi-page files. It produces JPEG thumbnail
 * streams, page counts and single pages as bitmaps, writes a bitmap out as a PDF, and splits a PDF
 * into one file per page. The thumbnail, page-count, bitmap and write methods catch failures and
 * return null or 0 instead. SeparatePDF stores the source path and a fresh list in the public
 * fields, and the creator callback reads and extends them while the library splits the document,
 * so one instance should run one separation at a time.
 */
using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec;
using Atalasoft.Imaging.ImageProcessing;
using Atalasoft.PdfDoc;
using Atalasoft.PdfDoc.Repair;
using Ixretix.IO;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security;

namespace Ixretix.Imaging.ATK
{
    public class PdfDoc
    {
        public List<string> paths = new List<string>();
        public string path = string.Empty;

        /// <summary>
        /// Runs once, before the class is first used. It sets the assembly license and registers a
        /// PDF decoder rendering at resolution 300, plus a DWG decoder, so the other methods can
        /// open those formats.
        /// </summary>
        static PdfDoc()
        {
            Atalasoft.Licensing.AtalaLicense.SetAssemblyLicense("YOUR_ATALASOFT_LICENSE_XML");
            RegisteredDecoders.Decoders.Add(new Atalasoft.Imaging.Codec.Pdf.PdfDecoder { Resolution = 300 });
            RegisteredDecoders.Decoders.Add(new Atalasoft.Imaging.Codec.CadCam.DwgDecoder());
        }

        public MemoryStream GetThumbnailJpg(string FilePath, int Page)
        {
            // Uses a default bounding size of 150 by 150.
            return GetThumbnailJpg(FilePath, Page, 150, 150);
        }

        /// <summary>
        /// Returns a JPEG thumbnail with the stream positioned at its start, or null on any failure.
        /// </summary>
        public MemoryStream GetThumbnailJpg(string FilePath, int Page, int Height, int Width)
        {
            try
            {
                // The parameters arrive as Height then Width, while Size takes width first.
                Atalasoft.Imaging.ImageProcessing.Thumbnail tn = new Atalasoft.Imaging.ImageProcessing.Thumbnail(new System.Drawing.Size(Width, Height));
                AtalaImage nMyImage = tn.Create(FilePath, Page);
                MemoryStream ms = new MemoryStream();
                Atalasoft.Imaging.Codec.JpegEncoder jpgEnc = new Atalasoft.Imaging.Codec.JpegEncoder();
                nMyImage.Save(ms, jpgEnc, null);
                nMyImage.Dispose();
                // The stream is rewound so the caller can read the JPEG from its start; the caller
                // owns and disposes it.
                ms.Position = 0;
                return ms;
            }
            catch (Exception exy)
            {
                return null;
            }
        }

        /// <summary>
        /// Saves the transformed image as a PDF and returns outputFile. Returns null if the
        /// transformation yields no image or if anything throws.
        /// </summary>
        public string WritePage(Bitmap filePage, string outputFile, ImageTransform transform, TransformationConfiguration config = null)
        {
            try
            {
                AtalaImage img = Common.ApplyBitmapTransformations(filePage, transform, config);
                if (img == null)
                    return null;

                img.Save(outputFile, new Atalasoft.Imaging.Codec.Pdf.PdfEncoder(), null);
                img.Dispose();

                return outputFile;
            }
            catch (Exception exy)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns 0 on any failure, which callers cannot tell apart from a file with no frames.
        /// </summary>
        public int GetPageCount(string FilePath)
        {
            try
            {
                Atalasoft.Imaging.Codec.ImageInfo info = RegisteredDecoders.GetImageInfo(FilePath);
                return info.FrameCount;
            }
            catch (Exception exy)
            {
                return 0;
            }
        }

        public Bitmap GetBitmapPage(string FilePath, int Page)
        {
            try
            {
                using (AtalaImage nMyImage = new AtalaImage(FilePath, Page, null))
                {
                    return nMyImage.ToBitmap();
                }
            }
            catch (Exception exy)
            {
                return null;
            }
        }

        /// <summary>
        /// Splits the PDF at newPath into one file per page through creator and returns their
        /// paths. On a PdfException the list is reset, a repaired copy named with _repaired is
        /// written beside the source and split instead, and that copy is then deleted. Other
        /// exception types propagate to the caller.
        /// </summary>
        public List<string> SeparatePDF(string newPath)
        {
            paths = new List<string>();
            path = newPath;
            try
            {
                using (FileStream openStream = System.IO.File.Open(newPath, FileMode.Open))
                {
                    Atalasoft.PdfDoc.PdfDocument.Separate(openStream, new PdfStreamCreator(creator), null, null);
                }
            }
            catch (PdfException exy)
            {
                paths = new List<string>();
                using (FileStream openStream = System.IO.File.Open(newPath, FileMode.Open))
                {
                    String repaired = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + "_repaired.pdf");
                    Atalasoft.PdfDoc.PdfDocument doc = new Atalasoft.PdfDoc.PdfDocument(openStream, new RepairOptions());
                    using (FileStream fs = System.IO.File.Create(repaired))
                    {
                        doc.Save(fs);
                        // Rewinds so Separate reads the repaired copy from its start.
                        fs.Seek(0, SeekOrigin.Begin);
                        Atalasoft.PdfDoc.PdfDocument.Separate(fs, new PdfStreamCreator(creator), null, null);
                    }
                    System.IO.File.Delete(repaired);
                }

            }
            return paths;
        }

        /// <summary>
        /// Called by the library for each page. For example, path C:\in\doc.pdf and page 3 create
        /// C:\in\doc_3.pdf. The new path is recorded in paths and the open stream is returned for
        /// that page.
        /// </summary>
        public System.IO.Stream creator(System.IO.Stream st, int page)
        {
            string fullpath = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + "_" + page.ToString() + ".pdf");
            FileStream fs = System.IO.File.Create(fullpath);
            paths.Add(fullpath);
            return fs;
        }

    }
}
