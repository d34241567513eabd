using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec.Tiff;
using BitMiracle.LibTiff.Classic;
using Ixretix.Imaging.ATK;
using NUnit.Framework;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Ixretix.Tests.Imaging
{
    /// <summary>
    /// One test per job of Ixretix.Imaging.ATK, on a 3-page TIFF (1-bit, red, blue pages), a 2-page
    /// PDF and a colour JPEG made for each test; the results are opened again and checked.
    /// </summary>
    [TestFixture]
    public class ImagingTests
    {
        private string dir;
        private string tiff;
        private string pdf;
        private string jpeg;

        [SetUp]
        public void MakeFiles()
        {
            dir = Path.Combine(Path.GetTempPath(), "ImagingTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            tiff = Path.Combine(dir, "three.tif");
            TiffDocument doc = new TiffDocument();
            doc.Pages.Add(new TiffPage(AtalaImage.FromBitmap(Page(200, 300, Color.Black)).GetChangedPixelFormat(Atalasoft.Imaging.PixelFormat.Pixel1bppIndexed)));
            doc.Pages.Add(new TiffPage(AtalaImage.FromBitmap(Page(200, 300, Color.Red))));
            doc.Pages.Add(new TiffPage(AtalaImage.FromBitmap(Page(240, 320, Color.Blue))));
            doc.Save(tiff);
            pdf = MakePdf("two.pdf", null, null);
            jpeg = Path.Combine(dir, "colour.jpg");
            Page(300, 200, Color.Green).Save(jpeg, ImageFormat.Jpeg);
        }

        [TearDown]
        public void DeleteFiles()
        {
            Directory.Delete(dir, true);
        }

        [Test]
        public void CountsPages()
        {
            Assert.That(new TiffDoc().GetTiffPageCount(tiff), Is.EqualTo(3));
            Assert.That(new PdfDoc().GetPageCount(pdf), Is.EqualTo(2));
            Assert.That(new TiffDoc().GetTiffPageCount(jpeg), Is.EqualTo(1));
            Assert.That(new TiffDoc().GetTiffPageCount(Path.Combine(dir, "missing.tif")), Is.EqualTo(0));
        }

        [Test]
        public void ReadsOnePageOrASet()
        {
            TiffDoc td = new TiffDoc();
            Assert.That(td.GetBitmapPage(tiff, 2).Size, Is.EqualTo(new Size(240, 320)));
            Assert.That(new PdfDoc().GetBitmapPage(pdf, 1).Size, Is.EqualTo(new Size(600, 900)));
            Assert.That(Tiff(Path.Combine(dir, td.GetTiffPage(tiff, 1, dir))), Is.EqualTo(new[] { "200x300x24" }));
            Assert.That(Tiff(Path.Combine(dir, td.GetTiffPage(tiff, new[] { 0, 2 }, dir))), Is.EqualTo(new[] { "200x300x1", "240x320x24" }));
            Assert.That(td.GetTiffPage(tiff, 3, dir), Is.Null);
        }

        [Test]
        public void SplitsTiffAndPdfIntoPages()
        {
            List<string> pages = new TiffDoc().SplitAllPages(tiff, dir, true, true);
            Assert.That(pages.Select(Path.GetFileName), Is.EqualTo(new[] { "1.tiff", "2.tiff", "3.tiff" }));
            Assert.That(pages.Select(p => Tiff(p).Single()), Is.EqualTo(new[] { "200x300x1", "200x300x24", "240x320x24" }));
            Assert.That(File.Exists(tiff), Is.False);

            List<string> parts = new PdfDoc().SeparatePDF(pdf);
            Assert.That(parts.Select(Path.GetFileName), Is.EqualTo(new[] { "two_0.pdf", "two_1.pdf" }));
            Assert.That(parts.Select(p => Pdf(p).Single()), Is.EqualTo(new[] { "144x216", "144x216" }));
            parts = new PdfDoc().SeparatePDF(Damaged());
            Assert.That(parts.Select(Path.GetFileName), Is.EqualTo(new[] { "damaged_0.pdf", "damaged_1.pdf" }));
            Assert.That(parts.Select(p => Pdf(p).Single()), Is.EqualTo(new[] { "144x216", "144x216" }));
        }

        [Test]
        public void DeletesPages()
        {
            string target = Path.Combine(dir, "kept.tif");
            Assert.That(new TiffDoc().DeleteTiffPages(tiff, target, new[] { 0, 2 }), Is.True);
            Assert.That(Tiff(target), Is.EqualTo(new[] { "200x300x24" }));

            new TiffDoc().DeleteTiffPages(tiff, new[] { 1 });
            Assert.That(Tiff(tiff), Is.EqualTo(new[] { "200x300x1", "240x320x24" }));
        }

        [Test]
        public void WritesCleanedPages()
        {
            Bitmap page = new TiffDoc().GetBitmapPage(tiff, 2);
            string dropped = new TiffDoc().WritePage(page, Path.Combine(dir, "dropped.tif"), ImageTransform.ColorDrop | ImageTransform.Rotate90);
            Assert.That(Tiff(dropped), Is.EqualTo(new[] { "320x240x1" }));
            string cropped = new TiffDoc().WritePage(page, Path.Combine(dir, "cropped.tif"), ImageTransform.CropWhite);
            Assert.That(Tiff(cropped), Is.EqualTo(new[] { "120x106x24" }));

            ImageTransform all = ImageTransform.IterativeDeskew | ImageTransform.Despeckle | ImageTransform.MedianFilter | ImageTransform.CropBlack;
            string written = new PdfDoc().WritePage(page, Path.Combine(dir, "clean.pdf"), all, new TransformationConfiguration());
            Assert.That(Pdf(written), Is.EqualTo(new[] { "173x230" }));
        }

        [Test]
        public void MergesImagesToTiffOrPdf()
        {
            Merge merge = new Merge { ImageEncoder = Encoders.LZW };
            string merged = Path.Combine(dir, "merged.tif");
            Assert.That(merge.MergeImages(new List<string> { tiff, jpeg }, merged), Is.True);
            Assert.That(Tiff(merged), Is.EqualTo(new[] { "200x300x1", "200x300x24", "240x320x24", "300x200x24" }));

            merge.ImageEncoder = Encoders.ePDF;
            Assert.That(merge.MergeImages(new List<string> { pdf, tiff }, Path.Combine(dir, "merged.pdf")), Is.True);
            Assert.That(Pdf(Path.Combine(dir, "merged.pdf")), Is.EqualTo(new[] { "144x216", "144x216", "144x216", "144x216", "173x230" }));

            merge.ImageEncoder = (Encoders)99;
            Assert.That(merge.MergeImages(new List<string> { tiff }, merged), Is.True);
            Assert.That(new FileInfo(merged).Length, Is.EqualTo(0));
        }

        [Test]
        public void MergesAsPdfsRepairingDamagedFiles()
        {
            List<string> files = new List<string> { tiff, Damaged() };
            string merged = Path.Combine(dir, "merged.pdf");
            Assert.That(new Merge().MergeAsPdfs(files, merged), Is.True);
            Assert.That(files[0], Is.EqualTo(Path.ChangeExtension(tiff, ".pdf")));
            Assert.That(Pdf(merged), Is.EqualTo(new[] { "144x216", "144x216", "173x230", "144x216", "144x216" }));
        }

        [Test]
        public void CombineKeepsPdfAOnlyWhenEveryInputIsPdfA()
        {
            string pdfA = Path.Combine(dir, "a.pdf");
            using (PdfDocument source = PdfReader.Open(pdf, PdfDocumentOpenMode.Import))
            using (PdfDocument doc = new PdfDocument())
            {
                doc.AddPage(source.Pages[0]);
                doc.SetPdfA();
                doc.Save(pdfA);
            }
            Func<string, bool> isPdfA = path =>
            {
                using (PdfDocument doc = PdfReader.Open(path, PdfDocumentOpenMode.Import))
                    return Encoding.UTF8.GetString(doc.Internals.Catalog.Elements.GetDictionary("/Metadata")?.Stream.UnfilteredValue ?? new byte[0]).Contains("pdfaid:part");
            };
            string both = Path.Combine(dir, "both.pdf");
            PdfDocCombineWithRepair.Combine(both, new[] { pdfA, pdfA }, new Atalasoft.PdfDoc.Repair.RepairOptions());
            Assert.That(isPdfA(both), Is.True);
            string mixed = Path.Combine(dir, "mixed.pdf");
            PdfDocCombineWithRepair.Combine(mixed, new[] { pdfA, pdf }, new Atalasoft.PdfDoc.Repair.RepairOptions());
            Assert.That(isPdfA(mixed), Is.False);
            Assert.That(Pdf(mixed).Length, Is.EqualTo(3));
        }

        [Test]
        public void MergesPdfFormsRenamingClashingFields()
        {
            string merged = Path.Combine(dir, "forms.pdf");
            string[] files = { MakePdf("a.pdf", "Name", "/Tx"), MakePdf("b.pdf", "Name", "/Tx"), MakePdf("c.pdf", "Name", "/Btn"), MakePdf("d.pdf", "City", "/Tx") };
            PdfFormElementCombine.MergePdfsWithFormsConflicResolution(files, merged);
            using (PdfDocument doc = PdfReader.Open(merged, PdfDocumentOpenMode.Import))
            {
                Assert.That(doc.PageCount, Is.EqualTo(8));
                Assert.That(doc.AcroForm.Fields.Names, Is.EqualTo(new[] { "Name", "newName", "City" }));
            }
        }

        [Test]
        public void ConvertsTiffToPdfScaledDown()
        {
            TiffDoc td = new TiffDoc();
            Assert.That(td.TiffToPDF(tiff, Path.Combine(dir, "full.pdf")), Is.EqualTo(0));
            Assert.That(Pdf(Path.Combine(dir, "full.pdf")), Is.EqualTo(new[] { "144x216", "144x216", "173x230" }));

            string settings = Path.Combine(Path.GetDirectoryName(typeof(TiffDoc).Assembly.Location), "IPSettings.xml");
            File.WriteAllText(settings, "<ImageProcessorSettings><Scale>50</Scale><MaxSize>0</MaxSize><DefaultMode>Scale</DefaultMode></ImageProcessorSettings>");
            try
            {
                Assert.That(td.TiffToPDF(tiff, Path.Combine(dir, "half.pdf"), true), Is.EqualTo(0));
                Assert.That(Pdf(Path.Combine(dir, "half.pdf")), Is.EqualTo(new[] { "72x108", "72x108", "86x115" }));
            }
            finally
            {
                File.Delete(settings);
            }
        }

        [Test]
        public void MakesThumbnails()
        {
            MemoryStream stream = new TiffDoc().GetThumbnailJpg(tiff, 1);
            Assert.That(stream.Position, Is.EqualTo(0));
            using (Bitmap jpg = new Bitmap(stream))
                Assert.That(jpg.Size, Is.EqualTo(new Size(100, 150)));
            using (Bitmap jpg = new Bitmap(new PdfDoc().GetThumbnailJpg(pdf, 0, 60, 60)))
                Assert.That(jpg.Size, Is.EqualTo(new Size(40, 60)));
            using (Image png = Image.FromFile(new TiffDoc().CreatePngThumbnail(jpeg, dir, 0, 60, 60)))
                Assert.That(png.Size, Is.EqualTo(new Size(60, 40)));
            string thumb = Ixretix.Imaging.ATK.Thumbnail.CreateThumbnail(Ixretix.Imaging.ATK.Thumbnail.ImageType.jpg, tiff, Path.Combine(dir, "t.tif"));
            Assert.That(Path.GetFileName(thumb), Is.EqualTo("t.jpg"));
            using (Image jpg = Image.FromFile(thumb))
                Assert.That(jpg.Size, Is.EqualTo(new Size(120, 180)));
        }

        [Test]
        public void BurnsAnnotationsKeepingEachPageFormat()
        {
            string anno = Annotations("anno.ssa", "<RectangleAnnotation Bounds=\"120,200,40,40\" Fill=\"#FF000000\" />", "<RectangleAnnotation Bounds=\"150,250,30,30\" Fill=\"#FF00FF00\" />", "");
            string burned = new Burn().BurnAnnotations(tiff, anno);
            Assert.That(Tiff(burned), Is.EqualTo(new[] { "200x300x1", "200x300x24", "240x320x24" }));
            Assert.That(new TiffDoc().GetBitmapPage(burned, 0).GetPixel(130, 210).ToArgb(), Is.EqualTo(Color.Black.ToArgb()));
            Assert.That(new TiffDoc().GetBitmapPage(burned, 1).GetPixel(160, 260).ToArgb(), Is.EqualTo(Color.Lime.ToArgb()));

            string pdfAnno = Annotations("pdf.ssa", "", "<RectangleAnnotation Bounds=\"400,600,100,100\" Fill=\"#FFFF0000\" />");
            string burnedPdf = new Burn().BurnAnnotations(pdf, pdfAnno);
            Assert.That(Pdf(burnedPdf), Is.EqualTo(new[] { "144x216", "144x216" }));
            Assert.That(new PdfDoc().GetBitmapPage(burnedPdf, 1).GetPixel(450, 650).ToArgb(), Is.EqualTo(Color.Red.ToArgb()));
            // A viewer holding the source open for reading does not stop the burn.
            using (File.OpenRead(jpeg))
                Assert.That(Tiff(new Burn().BurnAnnotations(jpeg, Annotations("jpeg.ssa", ""))).Length, Is.EqualTo(1));
        }

        [Test]
        public void EditsAnnotationFiles()
        {
            MergeAnnotations edit = new MergeAnnotations();
            string first = Path.Combine(dir, "first.ssa");
            Assert.That(edit.CreateEmptyAnnotationFile(first, 2), Is.Empty);
            string second = Annotations("second.ssa", "<RectangleAnnotation Bounds=\"1,2,3,4\" />");
            edit.AnnotationFiles = new List<string> { "2|" + first, "1|" + second };
            edit.MergedAnnoFile = Path.Combine(dir, "merged.ssa");
            Assert.That(edit.Merge(), Is.Empty);
            Assert.That(Layers(edit.MergedAnnoFile), Is.EqualTo(new[] { 0, 0, 1 }));

            string part = edit.CreatNewAnnotationFile(edit.MergedAnnoFile, new[] { 2, 0 });
            Assert.That(Layers(part), Is.EqualTo(new[] { 1, 0 }));
            Assert.That(edit.InsertAnnoFile(edit.MergedAnnoFile, part, 1), Is.Empty);
            Assert.That(Layers(edit.MergedAnnoFile), Is.EqualTo(new[] { 0, 1, 0, 0, 1 }));
        }

        private static Bitmap Page(int width, int height, Color color)
        {
            Bitmap bmp = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            bmp.SetResolution(100, 100);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.FillRectangle(new SolidBrush(color), 20, 20, width / 2, height / 3);
            }
            return bmp;
        }

        private string MakePdf(string name, string field, string type)
        {
            string path = Path.Combine(dir, name);
            using (PdfDocument doc = new PdfDocument())
            {
                for (int i = 0; i < 2; i++)
                {
                    PdfPage page = doc.AddPage();
                    page.Width = XUnit.FromPoint(144);
                    page.Height = XUnit.FromPoint(216);
                    using (XGraphics g = XGraphics.FromPdfPage(page))
                        g.DrawRectangle(XBrushes.DarkBlue, 20, 20 + i * 40, 80, 40);
                }
                if (field != null)
                {
                    PdfDictionary widget = new PdfDictionary(doc);
                    widget.Elements["/Type"] = new PdfName("/Annot");
                    widget.Elements["/Subtype"] = new PdfName("/Widget");
                    widget.Elements["/FT"] = new PdfName(type);
                    widget.Elements["/T"] = new PdfString(field);
                    widget.Elements["/Rect"] = new PdfArray(doc, new PdfReal(10), new PdfReal(10), new PdfReal(100), new PdfReal(30));
                    doc.Internals.AddObject(widget);
                    doc.Pages[0].Elements["/Annots"] = new PdfArray(doc, widget.Reference);
                    PdfDictionary form = new PdfDictionary(doc);
                    form.Elements["/Fields"] = new PdfArray(doc, widget.Reference);
                    doc.Internals.AddObject(form);
                    doc.Internals.Catalog.Elements["/AcroForm"] = form.Reference;
                }
                doc.Save(path);
            }
            return path;
        }

        /// <summary>
        /// The 2-page PDF cut off before its cross-reference table.
        /// </summary>
        private string Damaged()
        {
            string damaged = Path.Combine(dir, "damaged.pdf");
            string text = Encoding.GetEncoding("ISO-8859-1").GetString(File.ReadAllBytes(pdf));
            File.WriteAllBytes(damaged, Encoding.GetEncoding("ISO-8859-1").GetBytes(text.Substring(0, text.LastIndexOf("xref"))));
            return damaged;
        }

        /// <summary>
        /// An annotation file with one LayerData per page holding the given items.
        /// </summary>
        private string Annotations(string name, params string[] layers)
        {
            string path = Path.Combine(dir, name);
            new MergeAnnotations().CreateEmptyAnnotationFile(path, layers.Length);
            XmlDocument xml = new XmlDocument();
            xml.Load(path);
            XmlNodeList data = xml.GetElementsByTagName("LayerData");
            for (int i = 0; i < layers.Length; i++)
                if (layers[i].Length > 0)
                    data[i].InnerXml = layers[i];
            xml.Save(path);
            return path;
        }

        /// <summary>
        /// The number of items in each LayerData of an annotation file.
        /// </summary>
        private static int[] Layers(string path)
        {
            XmlDocument xml = new XmlDocument();
            xml.Load(path);
            return xml.GetElementsByTagName("LayerData").Cast<XmlNode>().Select(n => n.ChildNodes.OfType<XmlElement>().Count()).ToArray();
        }

        /// <summary>
        /// "WxHxBits" for each page of a TIFF, read with LibTiff.
        /// </summary>
        private static string[] Tiff(string path)
        {
            List<string> pages = new List<string>();
            using (BitMiracle.LibTiff.Classic.Tiff t = BitMiracle.LibTiff.Classic.Tiff.Open(path, "r"))
            {
                do
                {
                    int bits = t.GetField(TiffTag.BITSPERSAMPLE)[0].ToInt() * t.GetField(TiffTag.SAMPLESPERPIXEL)[0].ToInt();
                    pages.Add(t.GetField(TiffTag.IMAGEWIDTH)[0].ToInt() + "x" + t.GetField(TiffTag.IMAGELENGTH)[0].ToInt() + "x" + bits);
                }
                while (t.ReadDirectory());
            }
            return pages.ToArray();
        }

        /// <summary>
        /// "WxH" in points for each page of a PDF, read with PDFsharp.
        /// </summary>
        private static string[] Pdf(string path)
        {
            using (PdfDocument doc = PdfReader.Open(path, PdfDocumentOpenMode.Import))
                return doc.Pages.Cast<PdfPage>().Select(p => Math.Round(p.Width.Point) + "x" + Math.Round(p.Height.Point)).ToArray();
        }
    }
}
