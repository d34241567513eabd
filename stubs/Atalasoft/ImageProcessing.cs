// Stand-in replacement of the Atalasoft DotImage/DotPdf SDK, written from the callers in
// Ixretix.Imaging.ATK (not the vendor's code). This file: the image-processing commands, done plainly
// on 24-bit pixels (Otsu binarising, 3x3 median, small-blob removal, border and colour crop, projection
// deskew, right-angle rotation, resampling and thumbnails).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using Atalasoft.Imaging.ImageProcessing.Document;
using GdiFormat = System.Drawing.Imaging.PixelFormat;

namespace Atalasoft.Imaging.ImageProcessing
{
    /// <summary>
    /// The result of a command.
    /// </summary>
    public class ImageResults
    {
        internal ImageResults(AtalaImage image)
        {
            Image = image;
        }

        /// <summary>
        /// The resulting image (a new image; the source is left as it was).
        /// </summary>
        public AtalaImage Image { get; }
    }

    /// <summary>
    /// Base of the commands.
    /// </summary>
    public abstract class ImageCommand
    {
        /// <summary>
        /// Runs the command on the image.
        /// </summary>
        public ImageResults Apply(AtalaImage image)
        {
            return new ImageResults(Run(image));
        }

        internal abstract AtalaImage Run(AtalaImage image);

        /// <summary>
        /// Processed pixels back in the source's pixel format.
        /// </summary>
        internal static AtalaImage Back(Pixels p, AtalaImage source)
        {
            Bitmap bmp = p.ToBitmap();
            if (source.PixelFormat == PixelFormat.Pixel24bppBgr)
                return new AtalaImage(bmp);
            AtalaImage result = new AtalaImage(Raster.Convert(bmp, source.PixelFormat), source.PixelFormat);
            bmp.Dispose();
            return result;
        }

        /// <summary>
        /// Resizes to the size, in the source's pixel format; the resolution stays, so the page gets smaller.
        /// </summary>
        internal static AtalaImage Resize(AtalaImage source, Size size)
        {
            if (size.Width <= 0 || size.Height <= 0)
                throw new ArgumentException("The target size must not be empty");
            Bitmap bmp = new Bitmap(size.Width, size.Height, GdiFormat.Format24bppRgb);
            bmp.SetResolution(source.Bitmap.HorizontalResolution, source.Bitmap.VerticalResolution);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(source.Bitmap, new Rectangle(0, 0, size.Width, size.Height));
            }
            return Back(Pixels.Of(bmp), source);
        }
    }

    /// <summary>
    /// Resampling methods.
    /// </summary>
    public enum ResampleMethod
    {
        Default
    }

    /// <summary>
    /// Resizes to DestSize, or, when MaxSize is set, so that the longer side is MaxSize.
    /// </summary>
    public class ResampleCommand : ImageCommand
    {
        /// <summary>
        /// The length of the longer side (takes precedence when set).
        /// </summary>
        public int MaxSize { get; set; }

        /// <summary>
        /// The target size.
        /// </summary>
        public Size DestSize { get; set; }

        /// <summary>
        /// The interpolation (bicubic).
        /// </summary>
        public ResampleMethod Method { get; set; }

        internal override AtalaImage Run(AtalaImage image)
        {
            Size size = DestSize;
            if (MaxSize > 0)
            {
                double scale = (double)MaxSize / Math.Max(image.Width, image.Height);
                size = new Size((int)(image.Width * scale), (int)(image.Height * scale));
            }
            return Resize(image, size);
        }
    }

    /// <summary>
    /// Makes thumbnails that fit a box, keeping the aspect ratio; small images are not enlarged.
    /// </summary>
    public class Thumbnail
    {
        private readonly Size box;

        /// <summary>
        /// A thumbnail maker for the box.
        /// </summary>
        public Thumbnail(Size size)
        {
            box = size;
        }

        /// <summary>
        /// The thumbnail of one page of a file.
        /// </summary>
        public AtalaImage Create(string fileName, int frame)
        {
            using (AtalaImage image = new AtalaImage(fileName, frame, null))
            {
                return Create(image);
            }
        }

        /// <summary>
        /// The thumbnail of an image, as 24-bit colour.
        /// </summary>
        public AtalaImage Create(AtalaImage image)
        {
            double scale = Math.Min(1.0, Math.Min((double)box.Width / image.Width, (double)box.Height / image.Height));
            Size size = new Size(Math.Max(1, (int)Math.Round(image.Width * scale)), Math.Max(1, (int)Math.Round(image.Height * scale)));
            return ImageCommand.Resize(image.GetChangedPixelFormat(PixelFormat.Pixel24bppBgr), size);
        }
    }
}

namespace Atalasoft.Imaging.ImageProcessing.Document
{
    /// <summary>
    /// Speed against quality of the speck removal (the stand-in runs the same way at each).
    /// </summary>
    public enum RunSpeed
    {
        Best,
        Fast,
        Faster,
        Fastest
    }

    /// <summary>
    /// Base of the document commands: they work on 1-bit images, or on any image when allowed.
    /// </summary>
    public abstract class DocumentCommand : ImageCommand
    {
        /// <summary>
        /// Lets the command work on images that are not 1-bit.
        /// </summary>
        public bool ApplyToAnyPixelFormat { get; set; }

        internal override AtalaImage Run(AtalaImage image)
        {
            if (!ApplyToAnyPixelFormat && image.PixelFormat != PixelFormat.Pixel1bppIndexed)
                throw new ArgumentException(GetType().Name + " works on 1-bit images unless ApplyToAnyPixelFormat is set");
            return Back(Process(Pixels.Of(image.Bitmap)), image);
        }

        internal abstract Pixels Process(Pixels p);

        /// <summary>
        /// The bounding rectangle of the pixels that pass the test, or the whole image when none do.
        /// </summary>
        internal static Rectangle Bounds(Pixels p, Func<int, int, bool> keep)
        {
            int left = p.Width, top = p.Height, right = -1, bottom = -1;
            for (int y = 0; y < p.Height; y++)
                for (int x = 0; x < p.Width; x++)
                    if (keep(x, y))
                    {
                        left = Math.Min(left, x);
                        right = Math.Max(right, x);
                        top = Math.Min(top, y);
                        bottom = Math.Max(bottom, y);
                    }
            return right < 0 ? new Rectangle(0, 0, p.Width, p.Height) : Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
        }
    }

    /// <summary>
    /// Turns the image into 1-bit black and white at the Otsu threshold (colour is dropped).
    /// </summary>
    public class BinarizeCommand : ImageCommand
    {
        internal override AtalaImage Run(AtalaImage image)
        {
            Pixels p = Pixels.Of(image.Bitmap);
            int[] histogram = new int[256];
            for (int y = 0; y < p.Height; y++)
                for (int x = 0; x < p.Width; x++)
                    histogram[p.Luma(x, y)]++;
            double total = p.Width * (double)p.Height, sum = Enumerable.Range(0, 256).Sum(i => (double)i * histogram[i]);
            double sumBack = 0, weightBack = 0, best = -1;
            int threshold = 128;
            for (int t = 0; t < 256; t++)
            {
                weightBack += histogram[t];
                sumBack += (double)t * histogram[t];
                double weightFore = total - weightBack;
                if (weightBack == 0 || weightFore == 0)
                    continue;
                double between = weightBack * weightFore * Math.Pow(sumBack / weightBack - (sum - sumBack) / weightFore, 2);
                if (between > best)
                {
                    best = between;
                    threshold = t + 1;
                }
            }
            return new AtalaImage(Raster.ToBitonal(p, threshold), PixelFormat.Pixel1bppIndexed);
        }
    }

    /// <summary>
    /// 3x3 median filter on each colour channel.
    /// </summary>
    public class DocumentMedianCommand : DocumentCommand
    {
        internal override Pixels Process(Pixels p)
        {
            Pixels result = new Pixels(p.Width, p.Height) { DpiX = p.DpiX, DpiY = p.DpiY };
            byte[] window = new byte[9];
            for (int y = 0; y < p.Height; y++)
                for (int x = 0; x < p.Width; x++)
                    for (int c = 0; c < 3; c++)
                    {
                        int n = 0;
                        for (int dy = -1; dy <= 1; dy++)
                            for (int dx = -1; dx <= 1; dx++)
                            {
                                int xx = Math.Min(p.Width - 1, Math.Max(0, x + dx)), yy = Math.Min(p.Height - 1, Math.Max(0, y + dy));
                                window[n++] = p.Data[yy * p.Stride + xx * 3 + c];
                            }
                        Array.Sort(window);
                        result.Data[y * result.Stride + x * 3 + c] = window[4];
                    }
            return result;
        }
    }

    /// <summary>
    /// Paints white every dark blob (8-connected) whose bounding box lies between the minimum and
    /// maximum object sizes.
    /// </summary>
    public class SpeckRemovalCommand : DocumentCommand
    {
        /// <summary>
        /// The largest blob removed.
        /// </summary>
        public Size MaxObjectSize { get; set; } = new Size(8, 8);

        /// <summary>
        /// The smallest blob removed.
        /// </summary>
        public Size MinObjectSize { get; set; }

        /// <summary>
        /// Speed against quality.
        /// </summary>
        public RunSpeed SpeedFactor { get; set; }

        internal override Pixels Process(Pixels p)
        {
            bool[] dark = p.Dark();
            bool[] seen = new bool[dark.Length];
            List<int> blob = new List<int>();
            Stack<int> todo = new Stack<int>();
            for (int start = 0; start < dark.Length; start++)
            {
                if (!dark[start] || seen[start])
                    continue;
                blob.Clear();
                todo.Push(start);
                seen[start] = true;
                int left = p.Width, top = p.Height, right = 0, bottom = 0;
                while (todo.Count > 0)
                {
                    int i = todo.Pop();
                    blob.Add(i);
                    int x = i % p.Width, y = i / p.Width;
                    left = Math.Min(left, x);
                    right = Math.Max(right, x);
                    top = Math.Min(top, y);
                    bottom = Math.Max(bottom, y);
                    for (int dy = -1; dy <= 1; dy++)
                        for (int dx = -1; dx <= 1; dx++)
                        {
                            int xx = x + dx, yy = y + dy, j = yy * p.Width + xx;
                            if (xx >= 0 && yy >= 0 && xx < p.Width && yy < p.Height && dark[j] && !seen[j])
                            {
                                seen[j] = true;
                                todo.Push(j);
                            }
                        }
                }
                int w = right - left + 1, h = bottom - top + 1;
                if (w <= MaxObjectSize.Width && h <= MaxObjectSize.Height && w >= MinObjectSize.Width && h >= MinObjectSize.Height)
                    foreach (int i in blob)
                        p.Set(i % p.Width, i / p.Width, 255, 255, 255);
            }
            return p;
        }
    }

    /// <summary>
    /// Cuts off dark borders: edge rows and columns that are more than half dark.
    /// </summary>
    public class AutoBorderCropCommand : DocumentCommand
    {
        internal override Pixels Process(Pixels p)
        {
            bool[] dark = p.Dark();
            Func<int, int, int, int, bool> mostlyDark = (x0, y0, dx, dy) =>
            {
                int count = 0, n = dx == 1 ? p.Width : p.Height;
                for (int k = 0; k < n; k++)
                    if (dark[(y0 + k * dy) * p.Width + x0 + k * dx])
                        count++;
                return count * 2 > n;
            };
            int top = 0, bottom = p.Height - 1, left = 0, right = p.Width - 1;
            while (top < bottom && mostlyDark(0, top, 1, 0)) top++;
            while (bottom > top && mostlyDark(0, bottom, 1, 0)) bottom--;
            while (left < right && mostlyDark(left, 0, 0, 1)) left++;
            while (right > left && mostlyDark(right, 0, 0, 1)) right--;
            return p.Crop(Rectangle.FromLTRB(left, top, right + 1, bottom + 1));
        }
    }

    /// <summary>
    /// Crops to the content: the margin of OverrideColor around it is cut off.
    /// </summary>
    public class AutoCropCommand : DocumentCommand
    {
        /// <summary>
        /// An instance that works on any pixel format.
        /// </summary>
        public AutoCropCommand()
        {
            ApplyToAnyPixelFormat = true;
        }

        /// <summary>
        /// The margin colour.
        /// </summary>
        public Color OverrideColor { get; set; } = Color.White;

        internal override Pixels Process(Pixels p)
        {
            return p.Crop(Bounds(p, (x, y) =>
            {
                int i = y * p.Stride + x * 3;
                return Math.Abs(p.Data[i] - OverrideColor.B) + Math.Abs(p.Data[i + 1] - OverrideColor.G) + Math.Abs(p.Data[i + 2] - OverrideColor.R) > 96;
            }));
        }
    }

    /// <summary>
    /// Straightens the page: finds the angle (within 10 degrees) at which the dark pixels fall into the
    /// sharpest rows and turns the page back by it.
    /// </summary>
    public class AutoDeskewCommand : DocumentCommand
    {
        internal override Pixels Process(Pixels p)
        {
            List<Point> points = new List<Point>();
            int step = Math.Max(1, (int)Math.Sqrt(p.Width * (double)p.Height / 250000));
            for (int y = 0; y < p.Height; y += step)
                for (int x = 0; x < p.Width; x += step)
                    if (p.Luma(x, y) < 128)
                        points.Add(new Point(x, y));
            double bestAngle = 0, bestScore = -1;
            int diagonal = (int)Math.Sqrt(p.Width * (double)p.Width + p.Height * (double)p.Height);
            for (int tenths = -100; tenths <= 100; tenths += 2)
            {
                double a = tenths / 10.0 * Math.PI / 180, sin = Math.Sin(a), cos = Math.Cos(a);
                int[] rows = new int[2 * diagonal + 2];
                foreach (Point pt in points)
                    rows[(int)(pt.Y * cos - pt.X * sin) + diagonal]++;
                double score = rows.Sum(r => (double)r * r);
                if (score > bestScore + 1e-6 || (Math.Abs(score - bestScore) < 1e-6 && Math.Abs(tenths) < Math.Abs(bestAngle * 10)))
                {
                    bestScore = score;
                    bestAngle = tenths / 10.0;
                }
            }
            if (Math.Abs(bestAngle) < 0.2)
                return p;
            using (Bitmap source = p.ToBitmap())
            using (Bitmap turned = new Bitmap(p.Width, p.Height, GdiFormat.Format24bppRgb))
            {
                turned.SetResolution(p.DpiX, p.DpiY);
                using (Graphics g = Graphics.FromImage(turned))
                {
                    g.Clear(Color.White);
                    g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                    g.TranslateTransform(p.Width / 2f, p.Height / 2f);
                    g.RotateTransform((float)-bestAngle);
                    g.TranslateTransform(-p.Width / 2f, -p.Height / 2f);
                    g.DrawImage(source, new Rectangle(0, 0, p.Width, p.Height));
                }
                return Pixels.Of(turned);
            }
        }
    }
}

namespace Atalasoft.Imaging.ImageProcessing.Transforms
{
    /// <summary>
    /// Turns the image clockwise by a multiple of 90 degrees.
    /// </summary>
    public class RotateCommand : ImageCommand
    {
        /// <summary>
        /// The clockwise angle in degrees: 0, 90, 180 or 270.
        /// </summary>
        public double Angle { get; set; }

        internal override AtalaImage Run(AtalaImage image)
        {
            RotateFlipType type;
            switch (((int)Angle % 360 + 360) % 360)
            {
                case 0:
                    type = RotateFlipType.RotateNoneFlipNone;
                    break;
                case 90:
                    type = RotateFlipType.Rotate90FlipNone;
                    break;
                case 180:
                    type = RotateFlipType.Rotate180FlipNone;
                    break;
                case 270:
                    type = RotateFlipType.Rotate270FlipNone;
                    break;
                default:
                    throw new ArgumentException("The stand-in turns by multiples of 90 degrees only");
            }
            Bitmap bmp = (Bitmap)image.Bitmap.Clone();
            bmp.RotateFlip(type);
            return new AtalaImage(bmp, image.PixelFormat);
        }
    }
}
