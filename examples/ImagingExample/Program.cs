using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Ixretix.Imaging.ATK;

namespace ImagingExample
{
    /// <summary>
    /// Runs a few Ixretix.Imaging.ATK calls on a TIFF given as the argument, or on a 2-page TIFF it makes.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string dir = Path.Combine(Path.GetTempPath(), "ImagingExample");
            Directory.CreateDirectory(dir);
            TiffDoc tiff = new TiffDoc();
            string source = args.Length > 0 ? args[0] : Path.Combine(dir, "sample.tif");
            if (args.Length == 0)
            {
                List<string> pages = new List<string>();
                foreach (Color color in new[] { Color.SteelBlue, Color.Firebrick })
                {
                    using (Bitmap page = new Bitmap(400, 300))
                    {
                        using (Graphics g = Graphics.FromImage(page))
                        {
                            g.Clear(Color.White);
                            g.FillEllipse(new SolidBrush(color), 50, 50, 300, 200);
                        }
                        pages.Add(tiff.WriteTiff(page, Path.Combine(dir, color.Name + ".tif")));
                    }
                }
                Console.WriteLine("Merged into " + source + ": " + tiff.MergeFiles(pages, source, true));
            }
            Console.WriteLine("Pages: " + tiff.GetTiffPageCount(source));

            string pdf = Path.ChangeExtension(source, ".pdf");
            Console.WriteLine("TiffToPDF " + pdf + ": " + tiff.TiffToPDF(source, pdf) + " (0 is success), PDF pages: " + new PdfDoc().GetPageCount(pdf));

            string cleaned = tiff.WritePage(tiff.GetBitmapPage(source, 0), Path.Combine(dir, "cleaned.tif"), ImageTransform.ColorDrop | ImageTransform.Rotate90);
            Console.WriteLine("Page 1 without colour, turned left: " + cleaned);

            using (Bitmap thumb = new Bitmap(tiff.GetThumbnailJpg(source, 0)))
            {
                Console.WriteLine("Thumbnail: " + thumb.Width + "x" + thumb.Height);
            }
        }
    }
}
