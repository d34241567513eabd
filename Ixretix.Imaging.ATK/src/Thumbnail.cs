/*
 * Saves a thumbnail of an image file, a Bitmap or an AtalaImage as JPEG, PNG or TIFF. The public
 * overloads convert their input to an AtalaImage, dispose it afterwards, and pass it to the
 * internal overload. That overload forces the output extension to the enum name and picks the
 * encoder from the same name.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec;
using Atalasoft.Imaging.ImageProcessing;
using Atalasoft.PdfDoc;
using Atalasoft.PdfDoc.Repair;
namespace Ixretix.Imaging.ATK
{
    public static class Thumbnail
    {
        /// <summary>
        /// This is the width of the bounding box; its height is three times this value, so 360.
        /// </summary>
        private static readonly int _thumbnailSize = 120;

        public enum ImageType
        {
            jpg,
            png,
            tif
        }
        
        public static string CreateThumbnail(ImageType FileType, string FilePath, string ThumbnailPath)
        {
            if (File.Exists(FilePath))
            {
                // Only the first frame, index 0, is used.
                using (AtalaImage Image = new AtalaImage(FilePath, 0, null))
                {
                    return CreateThumbnail(FileType, Image, ThumbnailPath);
                }
            }
            else
            {
                throw new FileNotFoundException("No image located at " + FilePath);
            }
        }

        public static string CreateThumbnail(ImageType FileType, Bitmap Image, string ThumbnailPath)
        {
            // A null result throws NullReferenceException below instead of reaching the internal
            // overload.
            AtalaImage ThumbImage = AtalaImage.FromBitmap(Image);
            if (ThumbImage != null)
            {
                using (ThumbImage)
                {
                    return CreateThumbnail(FileType, ThumbImage, ThumbnailPath);
                }
            }
            else
            {
                throw new NullReferenceException("Unable to get Atalaimage from bitmap.");
            }
        }
        
        internal static string CreateThumbnail(ImageType FileType, AtalaImage Image, string ThumbnailPath)
        {
            ///Set extension
            ThumbnailPath = System.IO.Path.ChangeExtension(ThumbnailPath, FileType.ToString());

            Atalasoft.Imaging.ImageProcessing.Thumbnail t = new Atalasoft.Imaging.ImageProcessing.Thumbnail(new System.Drawing.Size(_thumbnailSize, _thumbnailSize * 3));
            using (AtalaImage created = t.Create(Image))
            {
                created.Save(ThumbnailPath.ToString(), GetEncoder(FileType), null);
            }
            return ThumbnailPath;
        } 

        /// <summary>
        /// Maps the enum name to an encoder. Any value whose name is not one of the three members
        /// throws NullReferenceException.
        /// </summary>
        private static ImageEncoder GetEncoder(ImageType filetype)
        {
            switch (filetype.ToString())
            {
                case "tif":
                case "tiff":
                    return new TiffEncoder();
                case "png":
                    return new PngEncoder();
                case "jpeg":
                case "jpg":
                    return new JpegEncoder();
            }

            throw new NullReferenceException("No valid filetype chosen.");
        }
    }
}
