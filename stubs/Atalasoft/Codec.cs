// Stand-in replacement of the Atalasoft DotImage/DotPdf SDK, written from the callers in
// Ixretix.Imaging.ATK (not the vendor's code). This file: decoders and encoders. TIFF goes through
// BitMiracle.LibTiff.NET (multi-page, Group 4, LZW), JPEG/PNG/BMP/GIF through System.Drawing, PDF pages
// are rasterised by pdftoppm (poppler-utils) and image pages are written as PDF through PDFsharp.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Atalasoft.Imaging.Codec.Pdf;
using BitMiracle.LibTiff.Classic;
using LibTiff = BitMiracle.LibTiff.Classic.Tiff;
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;
using GdiFormat = System.Drawing.Imaging.PixelFormat;

namespace Atalasoft.Imaging.Codec
{
    /// <summary>
    /// What a decoder tells about a file.
    /// </summary>
    public class ImageInfo
    {
        /// <summary>
        /// Number of pages (frames).
        /// </summary>
        public int FrameCount { get; internal set; }
    }

    /// <summary>
    /// Reads one kind of image file.
    /// </summary>
    public abstract class ImageDecoder
    {
        internal abstract bool IsValidFormat(byte[] header);

        internal abstract int FrameCount(string fileName);

        internal abstract Bitmap Read(string fileName, int frame);
    }

    /// <summary>
    /// The decoders in use. TIFF and the common raster formats are there from the start; PDF and DWG
    /// are known only once their decoders are added.
    /// </summary>
    public static class RegisteredDecoders
    {
        /// <summary>
        /// The decoders, tried in order.
        /// </summary>
        public static List<ImageDecoder> Decoders { get; } = new List<ImageDecoder> { new TiffDecoder(), new BitmapDecoder() };

        /// <summary>
        /// Page count of a file.
        /// </summary>
        public static ImageInfo GetImageInfo(string fileName)
        {
            return new ImageInfo { FrameCount = Find(fileName).FrameCount(fileName) };
        }

        /// <summary>
        /// The decoder for the stream's contents, or null; the stream is left where it was.
        /// </summary>
        public static ImageDecoder GetDecoder(Stream stream)
        {
            long start = stream.Position;
            byte[] header = new byte[1024];
            int read = stream.Read(header, 0, header.Length);
            stream.Position = start;
            Array.Resize(ref header, read);
            lock (Decoders)
            {
                return Decoders.FirstOrDefault(d => d.IsValidFormat(header));
            }
        }

        internal static ImageDecoder Find(string fileName)
        {
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                ImageDecoder decoder = GetDecoder(fs);
                if (decoder == null)
                    throw new InvalidDataException("No registered decoder reads " + fileName);
                return decoder;
            }
        }
    }

    /// <summary>
    /// Multi-page TIFF files.
    /// </summary>
    public class TiffDecoder : ImageDecoder
    {
        internal override bool IsValidFormat(byte[] h)
        {
            return h.Length >= 4 && ((h[0] == 'I' && h[1] == 'I' && h[2] == 42 && h[3] == 0) || (h[0] == 'M' && h[1] == 'M' && h[2] == 0 && h[3] == 42));
        }

        internal override int FrameCount(string fileName)
        {
            using (LibTiff tif = TiffCodec.Open(File.ReadAllBytes(fileName)))
            {
                return tif.NumberOfDirectories();
            }
        }

        internal override Bitmap Read(string fileName, int frame)
        {
            using (LibTiff tif = TiffCodec.Open(File.ReadAllBytes(fileName)))
            {
                return TiffCodec.Read(tif, frame);
            }
        }
    }

    /// <summary>
    /// JPEG, PNG, BMP and GIF files (one page) through System.Drawing.
    /// </summary>
    internal class BitmapDecoder : ImageDecoder
    {
        internal override bool IsValidFormat(byte[] h)
        {
            return h.Length >= 4 && ((h[0] == 0xFF && h[1] == 0xD8) || (h[0] == 0x89 && h[1] == 'P' && h[2] == 'N' && h[3] == 'G') || (h[0] == 'B' && h[1] == 'M') || (h[0] == 'G' && h[1] == 'I' && h[2] == 'F'));
        }

        internal override int FrameCount(string fileName)
        {
            return 1;
        }

        internal override Bitmap Read(string fileName, int frame)
        {
            if (frame != 0)
                throw new ArgumentOutOfRangeException(nameof(frame));
            return Raster.Load(File.ReadAllBytes(fileName));
        }
    }

    /// <summary>
    /// Compression of TIFF pages. Group 4 applies to 1-bit pages; other pages are written with LZW.
    /// </summary>
    public enum TiffCompression
    {
        Default,
        Group4FaxEncoding,
        Lzw
    }

    /// <summary>
    /// Writes images to a stream.
    /// </summary>
    public abstract class ImageEncoder
    {
        /// <summary>
        /// Writes every image of the source; each is freed once written.
        /// </summary>
        public void Save(Stream outStream, ImageSource images, ProgressEventHandler progress)
        {
            Write(outStream, Freed(images.Images()));
        }

        internal abstract void Write(Stream outStream, IEnumerable<AtalaImage> images);

        private static IEnumerable<AtalaImage> Freed(IEnumerable<AtalaImage> images)
        {
            foreach (AtalaImage image in images)
            {
                yield return image;
                image.Dispose();
            }
        }
    }

    /// <summary>
    /// Multi-page TIFF. 1-bit pages use Group 4 unless LZW is asked for; other pages are 24-bit LZW.
    /// </summary>
    public class TiffEncoder : ImageEncoder
    {
        /// <summary>
        /// The compression of 1-bit pages.
        /// </summary>
        public TiffCompression Compression { get; set; }

        internal override void Write(Stream outStream, IEnumerable<AtalaImage> images)
        {
            TiffCodec.Write(outStream, images, Compression);
        }
    }

    /// <summary>
    /// JPEG (the first image).
    /// </summary>
    public class JpegEncoder : ImageEncoder
    {
        internal override void Write(Stream outStream, IEnumerable<AtalaImage> images)
        {
            using (Bitmap bmp = Raster.Redraw(images.First().Bitmap, GdiFormat.Format24bppRgb))
            {
                bmp.Save(outStream, ImageFormat.Jpeg);
            }
        }
    }

    /// <summary>
    /// PNG (the first image).
    /// </summary>
    public class PngEncoder : ImageEncoder
    {
        internal override void Write(Stream outStream, IEnumerable<AtalaImage> images)
        {
            images.First().Bitmap.Save(outStream, ImageFormat.Png);
        }
    }

    /// <summary>
    /// TIFF reading and writing on BitMiracle.LibTiff.NET.
    /// </summary>
    internal static class TiffCodec
    {
        static TiffCodec()
        {
            LibTiff.SetErrorHandler(new QuietHandler());
        }

        internal static LibTiff Open(byte[] data)
        {
            LibTiff tif = LibTiff.ClientOpen("tiff", "r", new MemoryStream(data), new TiffStream());
            if (tif == null)
                throw new InvalidDataException("Not a readable TIFF file");
            return tif;
        }

        internal static List<Bitmap> ReadAll(Stream stream)
        {
            MemoryStream ms = new MemoryStream();
            stream.CopyTo(ms);
            using (LibTiff tif = Open(ms.ToArray()))
            {
                return Enumerable.Range(0, tif.NumberOfDirectories()).Select(i => Read(tif, i)).ToList();
            }
        }

        internal static Bitmap Read(LibTiff tif, int frame)
        {
            if (frame < 0 || !tif.SetDirectory((short)frame))
                throw new ArgumentOutOfRangeException(nameof(frame));
            int width = tif.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
            int height = tif.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
            FieldValue[] bits = tif.GetField(TiffTag.BITSPERSAMPLE);
            FieldValue[] samples = tif.GetField(TiffTag.SAMPLESPERPIXEL);
            Bitmap bmp;
            if ((bits == null || bits[0].ToInt() == 1) && (samples == null || samples[0].ToInt() == 1))
            {
                FieldValue[] photometric = tif.GetField(TiffTag.PHOTOMETRIC);
                bool minIsWhite = photometric != null && photometric[0].ToInt() == (int)Photometric.MINISWHITE;
                bmp = new Bitmap(width, height, GdiFormat.Format1bppIndexed);
                BitmapData data = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, GdiFormat.Format1bppIndexed);
                byte[] line = new byte[Math.Max(tif.ScanlineSize(), data.Stride)];
                for (int y = 0; y < height; y++)
                {
                    tif.ReadScanline(line, y);
                    if (minIsWhite)
                        for (int i = 0; i < line.Length; i++)
                            line[i] = (byte)~line[i];
                    Marshal.Copy(line, 0, data.Scan0 + y * data.Stride, data.Stride);
                }
                bmp.UnlockBits(data);
            }
            else
            {
                int[] raster = new int[width * height];
                if (!tif.ReadRGBAImageOriented(width, height, raster, Orientation.TOPLEFT))
                    throw new InvalidDataException("TIFF page " + frame + " cannot be read");
                Pixels p = new Pixels(width, height);
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                    {
                        int v = raster[y * width + x];
                        p.Set(x, y, (byte)LibTiff.GetB(v), (byte)LibTiff.GetG(v), (byte)LibTiff.GetR(v));
                    }
                bmp = p.ToBitmap();
            }
            FieldValue[] xres = tif.GetField(TiffTag.XRESOLUTION);
            FieldValue[] yres = tif.GetField(TiffTag.YRESOLUTION);
            FieldValue[] unit = tif.GetField(TiffTag.RESOLUTIONUNIT);
            float perInch = unit != null && unit[0].ToInt() == (int)ResUnit.CENTIMETER ? 2.54f : 1f;
            if (xres != null && yres != null && xres[0].ToFloat() > 0 && yres[0].ToFloat() > 0)
                bmp.SetResolution(xres[0].ToFloat() * perInch, yres[0].ToFloat() * perInch);
            return bmp;
        }

        internal static void Write(Stream outStream, IEnumerable<AtalaImage> images, TiffCompression compression)
        {
            MemoryStream ms = new MemoryStream();
            using (LibTiff tif = LibTiff.ClientOpen("tiff", "w", ms, new TiffStream()))
            {
                foreach (AtalaImage image in images)
                {
                    Bitmap bmp = image.Bitmap;
                    bool bitonal = bmp.PixelFormat == GdiFormat.Format1bppIndexed;
                    if (!bitonal && bmp.PixelFormat != GdiFormat.Format24bppRgb)
                        bmp = Raster.Redraw(bmp, GdiFormat.Format24bppRgb);
                    tif.SetField(TiffTag.IMAGEWIDTH, bmp.Width);
                    tif.SetField(TiffTag.IMAGELENGTH, bmp.Height);
                    tif.SetField(TiffTag.SUBFILETYPE, FileType.PAGE);
                    tif.SetField(TiffTag.XRESOLUTION, (double)bmp.HorizontalResolution);
                    tif.SetField(TiffTag.YRESOLUTION, (double)bmp.VerticalResolution);
                    tif.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);
                    tif.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                    tif.SetField(TiffTag.ROWSPERSTRIP, bmp.Height);
                    if (bitonal)
                    {
                        Color[] palette = bmp.Palette.Entries;
                        bool whiteIsOne = palette.Length < 2 || palette[1].GetBrightness() > palette[0].GetBrightness();
                        tif.SetField(TiffTag.BITSPERSAMPLE, 1);
                        tif.SetField(TiffTag.SAMPLESPERPIXEL, 1);
                        tif.SetField(TiffTag.PHOTOMETRIC, whiteIsOne ? Photometric.MINISBLACK : Photometric.MINISWHITE);
                        tif.SetField(TiffTag.COMPRESSION, compression == TiffCompression.Lzw ? Compression.LZW : Compression.CCITTFAX4);
                    }
                    else
                    {
                        tif.SetField(TiffTag.BITSPERSAMPLE, 8);
                        tif.SetField(TiffTag.SAMPLESPERPIXEL, 3);
                        tif.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
                        tif.SetField(TiffTag.COMPRESSION, Compression.LZW);
                    }
                    BitmapData data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, bmp.PixelFormat);
                    byte[] line = new byte[data.Stride];
                    for (int y = 0; y < bmp.Height; y++)
                    {
                        Marshal.Copy(data.Scan0 + y * data.Stride, line, 0, data.Stride);
                        if (!bitonal)
                            for (int x = 0; x < bmp.Width; x++)
                            {
                                byte b = line[x * 3];
                                line[x * 3] = line[x * 3 + 2];
                                line[x * 3 + 2] = b;
                            }
                        tif.WriteScanline(line, y);
                    }
                    bmp.UnlockBits(data);
                    if (bmp != image.Bitmap)
                        bmp.Dispose();
                    tif.WriteDirectory();
                }
            }
            byte[] bytes = ms.ToArray();
            outStream.Write(bytes, 0, bytes.Length);
        }

        private class QuietHandler : TiffErrorHandler
        {
            public override void WarningHandler(LibTiff tif, string method, string format, params object[] args)
            {
            }

            public override void WarningHandlerExt(LibTiff tif, object clientData, string method, string format, params object[] args)
            {
            }
        }
    }
}

namespace Atalasoft.Imaging.Codec.Pdf
{
    /// <summary>
    /// PDF pages, rasterised by pdftoppm at Resolution DPI; pages counted through PDFsharp.
    /// </summary>
    public class PdfDecoder : ImageDecoder
    {
        /// <summary>
        /// Rendering resolution in DPI.
        /// </summary>
        public int Resolution { get; set; } = 96;

        internal override bool IsValidFormat(byte[] header)
        {
            return Encoding.ASCII.GetString(header).Contains("%PDF-");
        }

        internal override int FrameCount(string fileName)
        {
            using (PdfSharp.Pdf.PdfDocument doc = PdfReader.Open(fileName, PdfDocumentOpenMode.Import))
            {
                return doc.PageCount;
            }
        }

        internal override Bitmap Read(string fileName, int frame)
        {
            string prefix = Path.Combine(Path.GetTempPath(), "pdfpage" + Guid.NewGuid().ToString("N"));
            Tools.Run("pdftoppm", "-r " + Resolution + " -f " + (frame + 1) + " -l " + (frame + 1) + " -singlefile -png " + Tools.Quote(fileName) + " " + Tools.Quote(prefix));
            try
            {
                Bitmap bmp = Raster.Load(File.ReadAllBytes(prefix + ".png"));
                bmp.SetResolution(Resolution, Resolution);
                return bmp;
            }
            finally
            {
                File.Delete(prefix + ".png");
            }
        }
    }

    /// <summary>
    /// Writes each image as one PDF page of the image's size at its resolution.
    /// </summary>
    public class PdfEncoder : ImageEncoder
    {
        /// <summary>
        /// When set, colour and grey pages are embedded as JPEG instead of lossless PNG.
        /// </summary>
        public bool UseAdvancedImageCompression { get; set; }

        internal override void Write(Stream outStream, IEnumerable<AtalaImage> images)
        {
            using (PdfSharp.Pdf.PdfDocument doc = new PdfSharp.Pdf.PdfDocument())
            {
                foreach (AtalaImage image in images)
                {
                    Bitmap bmp = image.Bitmap;
                    MemoryStream ms = new MemoryStream();
                    if (UseAdvancedImageCompression && bmp.PixelFormat != GdiFormat.Format1bppIndexed)
                        using (Bitmap b24 = Raster.Redraw(bmp, GdiFormat.Format24bppRgb))
                            b24.Save(ms, ImageFormat.Jpeg);
                    else
                        bmp.Save(ms, ImageFormat.Png);
                    ms.Position = 0;
                    PdfSharp.Pdf.PdfPage page = doc.AddPage();
                    page.Width = XUnit.FromPoint(bmp.Width * 72.0 / bmp.HorizontalResolution);
                    page.Height = XUnit.FromPoint(bmp.Height * 72.0 / bmp.VerticalResolution);
                    using (XGraphics gfx = XGraphics.FromPdfPage(page))
                    {
                        gfx.DrawImage(XImage.FromStream(ms), 0, 0, page.Width.Point, page.Height.Point);
                    }
                }
                doc.Save(outStream, false);
            }
        }
    }
}

namespace Atalasoft.Imaging.Codec.CadCam
{
    /// <summary>
    /// Recognises DWG drawings; the stand-in has no DWG renderer, so reading one throws.
    /// </summary>
    public class DwgDecoder : ImageDecoder
    {
        internal override bool IsValidFormat(byte[] header)
        {
            return header.Length >= 4 && Encoding.ASCII.GetString(header, 0, 4) == "AC10";
        }

        internal override int FrameCount(string fileName)
        {
            return 1;
        }

        internal override Bitmap Read(string fileName, int frame)
        {
            throw new NotSupportedException("DWG drawings are not rendered by this stand-in: " + fileName);
        }
    }
}

namespace Atalasoft.Imaging.Codec.Tiff
{
    /// <summary>
    /// A page of a TiffDocument.
    /// </summary>
    public class TiffPage
    {
        internal readonly AtalaImage Image;

        /// <summary>
        /// A page holding the image.
        /// </summary>
        public TiffPage(AtalaImage image)
        {
            Image = image;
        }
    }

    /// <summary>
    /// A multi-page TIFF as a list of pages.
    /// </summary>
    public class TiffDocument
    {
        /// <summary>
        /// An empty document.
        /// </summary>
        public TiffDocument()
        {
        }

        /// <summary>
        /// Reads every page of the TIFF in the stream.
        /// </summary>
        public TiffDocument(Stream stream)
        {
            Pages.AddRange(TiffCodec.ReadAll(stream).Select(b => new TiffPage(new AtalaImage(b))));
        }

        /// <summary>
        /// The pages in order.
        /// </summary>
        public List<TiffPage> Pages { get; } = new List<TiffPage>();

        /// <summary>
        /// Writes the pages to a file.
        /// </summary>
        public void Save(string fileName)
        {
            using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                TiffCodec.Write(fs, Pages.Select(p => p.Image), TiffCompression.Default);
            }
        }
    }

    /// <summary>
    /// An image directory (page) of a TiffFile.
    /// </summary>
    public class TiffDirectory
    {
        internal readonly AtalaImage Image;

        /// <summary>
        /// A directory holding the image.
        /// </summary>
        public TiffDirectory(AtalaImage image)
        {
            Image = image;
        }
    }

    /// <summary>
    /// A TIFF file edited directory by directory.
    /// </summary>
    public class TiffFile
    {
        /// <summary>
        /// The directories in order.
        /// </summary>
        public List<TiffDirectory> Images { get; } = new List<TiffDirectory>();

        /// <summary>
        /// Reads every directory of the TIFF in the stream.
        /// </summary>
        public void Read(Stream stream)
        {
            Images.AddRange(TiffCodec.ReadAll(stream).Select(b => new TiffDirectory(new AtalaImage(b))));
        }

        /// <summary>
        /// Writes the directories to a file.
        /// </summary>
        public void Save(string fileName)
        {
            using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                TiffCodec.Write(fs, Images.Select(d => d.Image), TiffCompression.Default);
            }
        }
    }
}
