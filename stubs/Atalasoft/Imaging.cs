// Stand-in replacement of the Atalasoft DotImage/DotPdf SDK, written from the callers in
// Ixretix.Imaging.ATK (not the vendor's code). This file: the licence call, the image type and its
// pixel formats, image sources and the raster helpers (System.Drawing on libgdiplus).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Atalasoft.Imaging.Codec;
using GdiFormat = System.Drawing.Imaging.PixelFormat;

namespace Atalasoft.Licensing
{
    /// <summary>
    /// Licence registration. The stand-in records the text it is given and checks nothing.
    /// </summary>
    public static class AtalaLicense
    {
        /// <summary>
        /// The licence texts set so far, in call order.
        /// </summary>
        public static List<string> Licenses { get; } = new List<string>();

        /// <summary>
        /// Records the licence text.
        /// </summary>
        public static void SetAssemblyLicense(string license)
        {
            lock (Licenses)
            {
                Licenses.Add(license);
            }
        }
    }
}

namespace Atalasoft.Imaging
{
    /// <summary>
    /// Progress callback taken by the reading and writing calls (the stand-in reports no progress).
    /// </summary>
    public delegate void ProgressEventHandler(object sender, EventArgs e);

    /// <summary>
    /// Pixel formats. The numbers of the grey and 8-bit formats are the ones the callers cast.
    /// </summary>
    public enum PixelFormat
    {
        Pixel1bppIndexed = 196865,
        Pixel4bppIndexed = 197634,
        Pixel8bppIndexed = 198659,
        Pixel8bppGrayscale = 133248,
        Pixel16bppGrayscale = 1052676,
        Pixel16bppGrayscaleAlpha = 397442,
        Pixel24bppBgr = 137224,
        Pixel32bppBgr = 139273,
        Pixel32bppBgra = 2498570
    }

    /// <summary>
    /// One raster image (one page). Grey formats are held as grey 24-bit bitmaps.
    /// </summary>
    public class AtalaImage : IDisposable
    {
        internal Bitmap Bitmap;
        private PixelFormat format;

        internal AtalaImage(Bitmap bitmap, PixelFormat? format = null)
        {
            // A bitmap without a resolution (libgdiplus leaves new bitmaps at 0) is taken as 96 DPI.
            if (bitmap.HorizontalResolution <= 0 || bitmap.VerticalResolution <= 0)
                bitmap.SetResolution(96, 96);
            Bitmap = bitmap;
            this.format = format ?? Raster.FormatOf(bitmap);
        }

        /// <summary>
        /// Reads one frame (zero-based page) of a file through the registered decoders.
        /// </summary>
        public AtalaImage(string fileName, int frame, ProgressEventHandler progress)
            : this(RegisteredDecoders.Find(fileName).Read(fileName, frame))
        {
        }

        /// <summary>
        /// Width in pixels.
        /// </summary>
        public int Width => Bitmap.Width;

        /// <summary>
        /// Height in pixels.
        /// </summary>
        public int Height => Bitmap.Height;

        /// <summary>
        /// The pixel format.
        /// </summary>
        public PixelFormat PixelFormat => format;

        /// <summary>
        /// Makes an image from a copy of the bitmap.
        /// </summary>
        public static AtalaImage FromBitmap(Bitmap bitmap)
        {
            return new AtalaImage((Bitmap)bitmap.Clone());
        }

        /// <summary>
        /// Returns a copy of the image as a bitmap.
        /// </summary>
        public Bitmap ToBitmap()
        {
            return (Bitmap)Bitmap.Clone();
        }

        /// <summary>
        /// Writes the image to a file with the encoder.
        /// </summary>
        public void Save(string fileName, ImageEncoder encoder, ProgressEventHandler progress)
        {
            using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                Save(fs, encoder, progress);
            }
        }

        /// <summary>
        /// Writes the image to a stream with the encoder; the stream is left after the written bytes.
        /// </summary>
        public void Save(Stream stream, ImageEncoder encoder, ProgressEventHandler progress)
        {
            encoder.Write(stream, new[] { this });
        }

        /// <summary>
        /// Returns a new image converted to the pixel format.
        /// </summary>
        public AtalaImage GetChangedPixelFormat(PixelFormat pixelFormat)
        {
            return new AtalaImage(Raster.Convert(Bitmap, pixelFormat), pixelFormat);
        }

        /// <summary>
        /// Draws on the image in a 24-bit copy and brings the result back to the image's pixel format.
        /// </summary>
        internal void Draw(Action<Graphics> draw)
        {
            Bitmap canvas = Raster.Redraw(Bitmap, GdiFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(canvas))
            {
                g.PageUnit = GraphicsUnit.Pixel;
                draw(g);
            }
            Bitmap old = Bitmap;
            Bitmap = format == PixelFormat.Pixel24bppBgr ? canvas : Raster.Convert(canvas, format);
            old.Dispose();
        }

        /// <summary>
        /// Frees the bitmap.
        /// </summary>
        public void Dispose()
        {
            Bitmap.Dispose();
        }
    }

    /// <summary>
    /// A sequence of images handed to an encoder.
    /// </summary>
    public abstract class ImageSource : IDisposable
    {
        internal abstract IEnumerable<AtalaImage> Images();

        /// <summary>
        /// Releases the source.
        /// </summary>
        public virtual void Dispose()
        {
        }
    }

    /// <summary>
    /// The pages of a list of files, read one at a time when an encoder asks for them.
    /// </summary>
    public class FileSystemImageSource : ImageSource
    {
        private readonly string[] files;
        private readonly bool loadAllFrames;

        /// <summary>
        /// Every frame of every file when loadAllFrames is set, else the first frame of each.
        /// </summary>
        public FileSystemImageSource(string[] files, bool loadAllFrames)
        {
            this.files = files;
            this.loadAllFrames = loadAllFrames;
        }

        internal override IEnumerable<AtalaImage> Images()
        {
            foreach (string file in files)
            {
                int count = loadAllFrames ? RegisteredDecoders.GetImageInfo(file).FrameCount : 1;
                for (int i = 0; i < count; i++)
                {
                    yield return new AtalaImage(file, i, null);
                }
            }
        }
    }

    /// <summary>
    /// 24-bit BGR pixels of an image, for the processing commands.
    /// </summary>
    internal sealed class Pixels
    {
        internal int Width;
        internal int Height;
        internal int Stride;
        internal byte[] Data;
        internal float DpiX = 96;
        internal float DpiY = 96;

        internal Pixels(int width, int height)
        {
            Width = width;
            Height = height;
            Stride = (width * 3 + 3) & ~3;
            Data = new byte[Stride * height];
        }

        internal static Pixels Of(Bitmap bitmap)
        {
            Bitmap b24 = bitmap.PixelFormat == GdiFormat.Format24bppRgb ? bitmap : Raster.Redraw(bitmap, GdiFormat.Format24bppRgb);
            Pixels p = new Pixels(b24.Width, b24.Height) { DpiX = bitmap.HorizontalResolution, DpiY = bitmap.VerticalResolution };
            BitmapData data = b24.LockBits(new Rectangle(0, 0, p.Width, p.Height), ImageLockMode.ReadOnly, GdiFormat.Format24bppRgb);
            for (int y = 0; y < p.Height; y++)
            {
                Marshal.Copy(data.Scan0 + y * data.Stride, p.Data, y * p.Stride, p.Width * 3);
            }
            b24.UnlockBits(data);
            if (b24 != bitmap)
                b24.Dispose();
            return p;
        }

        internal Bitmap ToBitmap()
        {
            Bitmap bmp = new Bitmap(Width, Height, GdiFormat.Format24bppRgb);
            bmp.SetResolution(DpiX, DpiY);
            BitmapData data = bmp.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.WriteOnly, GdiFormat.Format24bppRgb);
            for (int y = 0; y < Height; y++)
            {
                Marshal.Copy(Data, y * Stride, data.Scan0 + y * data.Stride, Width * 3);
            }
            bmp.UnlockBits(data);
            return bmp;
        }

        internal int Luma(int x, int y)
        {
            int i = y * Stride + x * 3;
            return (Data[i] * 114 + Data[i + 1] * 587 + Data[i + 2] * 299) / 1000;
        }

        internal void Set(int x, int y, byte b, byte g, byte r)
        {
            int i = y * Stride + x * 3;
            Data[i] = b;
            Data[i + 1] = g;
            Data[i + 2] = r;
        }

        /// <summary>
        /// True for each pixel darker than mid grey, row by row.
        /// </summary>
        internal bool[] Dark()
        {
            bool[] dark = new bool[Width * Height];
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                    dark[y * Width + x] = Luma(x, y) < 128;
            return dark;
        }

        internal Pixels Crop(Rectangle r)
        {
            Pixels p = new Pixels(r.Width, r.Height) { DpiX = DpiX, DpiY = DpiY };
            for (int y = 0; y < r.Height; y++)
            {
                Buffer.BlockCopy(Data, (r.Y + y) * Stride + r.X * 3, p.Data, y * p.Stride, r.Width * 3);
            }
            return p;
        }
    }

    /// <summary>
    /// Pixel-format conversions and other bitmap helpers.
    /// </summary>
    internal static class Raster
    {
        private static readonly Color[] Vga =
        {
            Color.Black, Color.Maroon, Color.Green, Color.Olive, Color.Navy, Color.Purple, Color.Teal, Color.Silver,
            Color.Gray, Color.Red, Color.Lime, Color.Yellow, Color.Blue, Color.Fuchsia, Color.Aqua, Color.White
        };

        internal static PixelFormat FormatOf(Bitmap bitmap)
        {
            switch (bitmap.PixelFormat)
            {
                case GdiFormat.Format1bppIndexed:
                    return PixelFormat.Pixel1bppIndexed;
                case GdiFormat.Format4bppIndexed:
                    return PixelFormat.Pixel4bppIndexed;
                case GdiFormat.Format8bppIndexed:
                    return bitmap.Palette.Entries.All(c => c.R == c.G && c.G == c.B) ? PixelFormat.Pixel8bppGrayscale : PixelFormat.Pixel8bppIndexed;
                case GdiFormat.Format32bppArgb:
                case GdiFormat.Format32bppPArgb:
                    return PixelFormat.Pixel32bppBgra;
                case GdiFormat.Format32bppRgb:
                    return PixelFormat.Pixel32bppBgr;
                default:
                    return PixelFormat.Pixel24bppBgr;
            }
        }

        /// <summary>
        /// Draws the bitmap on a white bitmap of a non-indexed GDI format.
        /// </summary>
        internal static Bitmap Redraw(Bitmap source, GdiFormat target)
        {
            Bitmap bmp = new Bitmap(source.Width, source.Height, target);
            bmp.SetResolution(source.HorizontalResolution, source.VerticalResolution);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.DrawImage(source, new Rectangle(0, 0, source.Width, source.Height));
            }
            return bmp;
        }

        internal static Bitmap Convert(Bitmap source, PixelFormat target)
        {
            switch (target)
            {
                case PixelFormat.Pixel1bppIndexed:
                    return ToBitonal(Pixels.Of(source), 128);
                case PixelFormat.Pixel4bppIndexed:
                    return ToIndexed(Pixels.Of(source), 4, Vga, (b, g, r) => Nearest(Vga, b, g, r));
                case PixelFormat.Pixel8bppIndexed:
                    Color[] cube = Enumerable.Range(0, 256).Select(i => i < 216 ? Color.FromArgb(i / 36 * 51, i / 6 % 6 * 51, i % 6 * 51) : Color.White).ToArray();
                    return ToIndexed(Pixels.Of(source), 8, cube, (b, g, r) => (r + 25) / 51 * 36 + (g + 25) / 51 * 6 + (b + 25) / 51);
                case PixelFormat.Pixel8bppGrayscale:
                case PixelFormat.Pixel16bppGrayscale:
                case PixelFormat.Pixel16bppGrayscaleAlpha:
                    Pixels p = Pixels.Of(source);
                    for (int y = 0; y < p.Height; y++)
                        for (int x = 0; x < p.Width; x++)
                        {
                            byte l = (byte)p.Luma(x, y);
                            p.Set(x, y, l, l, l);
                        }
                    return p.ToBitmap();
                case PixelFormat.Pixel32bppBgra:
                case PixelFormat.Pixel32bppBgr:
                    return Redraw(source, target == PixelFormat.Pixel32bppBgra ? GdiFormat.Format32bppArgb : GdiFormat.Format32bppRgb);
                default:
                    return Redraw(source, GdiFormat.Format24bppRgb);
            }
        }

        /// <summary>
        /// A 1-bit bitmap: white where the luminance reaches the threshold, black below it.
        /// </summary>
        internal static Bitmap ToBitonal(Pixels p, int threshold)
        {
            return ToIndexed(p, 1, new[] { Color.Black, Color.White }, (b, g, r) => (b * 114 + g * 587 + r * 299) / 1000 >= threshold ? 1 : 0);
        }

        private static Bitmap ToIndexed(Pixels p, int bits, Color[] palette, Func<int, int, int, int> index)
        {
            GdiFormat format = bits == 1 ? GdiFormat.Format1bppIndexed : bits == 4 ? GdiFormat.Format4bppIndexed : GdiFormat.Format8bppIndexed;
            Bitmap bmp = new Bitmap(p.Width, p.Height, format);
            bmp.SetResolution(p.DpiX, p.DpiY);
            ColorPalette pal = bmp.Palette;
            for (int i = 0; i < pal.Entries.Length && i < palette.Length; i++)
                pal.Entries[i] = palette[i];
            bmp.Palette = pal;
            BitmapData data = bmp.LockBits(new Rectangle(0, 0, p.Width, p.Height), ImageLockMode.WriteOnly, format);
            byte[] row = new byte[data.Stride];
            for (int y = 0; y < p.Height; y++)
            {
                Array.Clear(row, 0, row.Length);
                for (int x = 0; x < p.Width; x++)
                {
                    int i = y * p.Stride + x * 3;
                    int bit = x * bits;
                    row[bit / 8] |= (byte)(index(p.Data[i], p.Data[i + 1], p.Data[i + 2]) << (8 - bits - bit % 8));
                }
                Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, data.Stride);
            }
            bmp.UnlockBits(data);
            return bmp;
        }

        private static int Nearest(Color[] palette, int b, int g, int r)
        {
            int best = 0;
            int bestDistance = int.MaxValue;
            for (int i = 0; i < palette.Length; i++)
            {
                int d = (palette[i].R - r) * (palette[i].R - r) + (palette[i].G - g) * (palette[i].G - g) + (palette[i].B - b) * (palette[i].B - b);
                if (d < bestDistance)
                {
                    best = i;
                    bestDistance = d;
                }
            }
            return best;
        }

        /// <summary>
        /// Loads a bitmap from encoded bytes (PNG, JPEG, BMP, GIF).
        /// </summary>
        internal static Bitmap Load(byte[] bytes)
        {
            return new Bitmap(new MemoryStream(bytes));
        }
    }

    /// <summary>
    /// Runs the command-line tools the stand-in hands work to (poppler-utils).
    /// </summary>
    internal static class Tools
    {
        internal static void Run(string program, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            using (Process process = Process.Start(info))
            {
                process.StandardOutput.ReadToEnd();
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException(program + " failed: " + error.Trim());
            }
        }

        /// <summary>
        /// A path argument, quoted, as Mono maps it (MONO_IOMAP does not reach the tools' arguments).
        /// </summary>
        internal static string Quote(string path)
        {
            return "\"" + path.Replace('\\', Path.DirectorySeparatorChar) + "\"";
        }
    }
}
