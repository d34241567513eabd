using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec;
using Atalasoft.Imaging.Codec.Pdf;
using Atalasoft.Imaging.Codec.Tiff;
using Atalasoft.Imaging.ImageProcessing;
using Atalasoft.Licensing;
using Ixretix.IO;

namespace Ixretix.Imaging.ATK
{
    /// <summary>
    /// The values are single bits so that several transforms can be combined in one argument, e.g.
    /// Deskew | Despeckle = 3. The later names share the bits of the older ones: Rotate90/FIX_90 turn
    /// the page left (counter-clockwise), as FieldLogic moves field coordinates for FIX_90.
    /// </summary>
    [Flags]
    public enum ImageTransform : int
    {
        Deskew = 1,
        Despeckle = 2,
        CropWhite = 4,
        CropBlack = 8,
        ColorDropout = 16,
        RotateLeft = 32,
        RotateRight = 64,
        RotateFlip = 128,
        MedianFilter = 256,
        IterativeDeskew = 512,
        ROTATE180 = 1024,
        WHITELIST = 2048,
        AUTO_WHITELIST_COORD = 4096,
        None = 0,
        NONE = None,
        ColorDrop = ColorDropout,
        RemoveColor = ColorDropout,
        Rotate90 = RotateLeft,
        Rotate180 = RotateFlip,
        Rotate270 = RotateRight,
        FIX_90 = Rotate90,
        FIX_180 = Rotate180,
        FIX_270 = Rotate270
    }

    /// <summary>
    /// Output of Merge.MergeImages: TIFF (Group 4 for 1-bit pages; LZW asks for LZW) or PDF.
    /// </summary>
    public enum Encoders
    {
        tiffEncoder,
        pdfEncoder,
        TIFF,
        Tiff = TIFF,
        eTIFF = TIFF,
        ghtTIF = TIFF,
        CCITT4,
        LZW,
        PDF,
        ePDF = PDF,
        ghtPDF = PDF
    }

    public class TiffDoc
    {
        static TiffDoc()
        {
            // The license and the decoder registration must be in place before any DotImage call.
            // A static constructor runs them once, before the first TiffDoc member is used.
            AtalaLicense.SetAssemblyLicense(@"<?xml version='1.0' encoding='utf-8'?>
                <License>
                  <Assembly>Atalasoft.dotImage.Barcoding.Reading</Assembly>
                  <Assembly>Atalasoft.dotImage.Barcoding.Writing</Assembly>
                  <Assembly>Atalasoft.dotImage.Dicom</Assembly>
                  <Assembly>Atalasoft.dotImage</Assembly>
                  <Assembly>Atalasoft.dotImage.FormsProcessing</Assembly>
                  <Assembly>Atalasoft.DotTwain</Assembly>
                  <Assembly>Atalasoft.dotImage.Dwg</Assembly>
                  <Assembly>Atalasoft.dotImage.Jbig2</Assembly>
                  <Assembly>Atalasoft.dotImage.Jpeg2000</Assembly>
                  <Assembly>Atalasoft.dotImage.Ocr</Assembly>
                  <Assembly>Atalasoft.dotImage.Pdfium</Assembly>
                  <Version>11.2</Version>
                  <Name>YOUR_LICENSE_NAME</Name>
                  <ServerCPUs>3200</ServerCPUs>
                  <ServerIP>*</ServerIP>
                  <PublicKey>YOUR_LICENSE_PUBLIC_KEY</PublicKey>
                  <Flag name='Standard' />
                  <Flag name='AdvancedDocClean' />
                  <Flag name='PdfTranslator' />
                  <Flag name='All1Dand2D' />
                  <Flag name='Document' />
                  <Flag name='v2Signature' />
                  <Signature>YOUR_LICENSE_SIGNATURE</Signature>
                </License>");
            // Registering the PDF decoder lets GetImageInfo, AtalaImage and FileSystemImageSource
            // read PDF input, rasterized at 300 DPI. This is why MergeFiles can accept PDF
            // sources.
            RegisteredDecoders.Decoders.Add(new PdfDecoder()
            {
                Resolution = 300
            });
        }

        /// <summary>
        /// Get a page of a MultiPage Tiff file as a stream. 
        /// </summary>
        /// <param name="FilePath">File source file path to the original .tiff file. </param>
        /// <param name="Page">Page of the .tiff file to extract or select. </param>
        /// <returns>Stream that represents memory stream. </returns>
        public System.IO.Stream GetTiffPage(string FilePath, int Page)
        {
            try
            {
                AtalaImage result = GetAtalaImageTiff(FilePath, Page);

                if (result != null)
                {
                    // The stream is returned positioned at its end, after the written bytes.
                    // Readers need to seek to 0 before reading.
                    System.IO.Stream fs = new System.IO.MemoryStream();
                    result.Save(fs, new TiffEncoder(), null);
                    result.Dispose();

                    return fs;
                }
                else
                    return null; 
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Get a page of a MultiPage Tiff file as a bitmap. 
        /// </summary>
        /// <param name="FilePath">File source file path to the original .tiff file. </param>
        /// <param name="Page">Page of the .tiff file to extract or select. </param>
        /// <returns>Bitmap of the page. </returns>
        public System.Drawing.Bitmap GetBitmapPage(string FilePath, int Page)
        {
            try
            {
                AtalaImage result = GetAtalaImageTiff(FilePath, Page);

                if (result != null)
                {
                    using (result)
                    using (Bitmap bmp = result.ToBitmap())
                        return (Bitmap)bmp.Clone();
                }
                else
                    return null; 
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Remove pages from a MultiPage Tiff file and save the result to the target path. 
        /// </summary>
        /// <param name="FilePath">File source file path to the original .tiff file. </param>
        /// <param name="TargetPath">Specific output path including new file name and extension. </param>
        /// <param name="Pages">Pages of the .tiff file to remove. </param>
        /// <returns>Boolean successful or failed. </returns>
        public bool DeleteTiffPages(string FilePath, string TargetPath, int[] Pages)
        {
            try
            {
                System.IO.FileStream fileStream = new FileStream(FilePath, FileMode.Open, FileAccess.Read);
                TiffDocument MyDoc = new TiffDocument(fileStream);
                // Pages are removed from the last array entry to the first, so that with an
                // ascending list each removal leaves the earlier indexes unchanged. With {1,3} on
                // five pages, index 3 goes first and index 1 still points at the same page.
                // Indexes are zero-based.
                for (int i = Pages.Length - 1; i >= 0; i--)
                {
                    MyDoc.Pages.RemoveAt(Pages[i]);
                }
                MyDoc.Save(TargetPath);
                fileStream.Close();
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Split a MultiPage .Tiff file into single pages and delete the original. 
        /// </summary>
        /// <param name="FilePath">File source file path to the original .tiff file. </param>        
        /// <param name="OutputDirectory">Output directory for the resulting .tiff pages.</param>
        /// <returns>List of the resulting files. </returns>
        public List<string> SplitAllPages(string FilePath, string OutputDirectory)
        {
            return SplitAllPages(FilePath, OutputDirectory, false, true); 
        }

        /// <summary>
        /// Split a MultiPage .Tiff file into single pages. 
        /// </summary>
        /// <param name="FilePath">File source file path to the original .tiff file. </param>        
        /// <param name="OutputDirectory">Output directory for the resulting .tiff pages.</param>
        /// <param name="ByPage">Name the resulting .tiff pages by page number instead of a new Guid. </param>
        /// <param name="DeleteOriginal">Whether to delete the original file after creation.</param>
        /// <returns>List of the resulting files. </returns>
        public List<string> SplitAllPages(string FilePath, string OutputDirectory, bool ByPage, bool DeleteOriginal)
        {
            List<string> nFiles = new List<string>();
            // A missing or unreadable file gives a count of 0. In that case no pages are written
            // and the original is never deleted.
            int pCount = GetTiffPageCount(FilePath);

            if (File.Exists(FilePath))
            {
                for (int x = 0; x < pCount; x++)
                {
                    AtalaImage result = GetAtalaImageTiff(FilePath, x);

                    if (result != null)
                    {
                        // With ByPage, names are one-based page numbers ("1.tiff", "2.tiff"...),
                        // so any earlier split into the same directory is overwritten.
                        string fileName = (x + 1).ToString() + ".tiff";
                        if (!ByPage)
                            fileName = Guid.NewGuid().ToString() + ".tiff";

                        result.Save(Path.Combine(OutputDirectory, fileName), new TiffEncoder(), null);
                        result.Dispose();

                        nFiles.Add(Path.Combine(OutputDirectory, fileName)); 
                    }
                    else
                        return null;
                }
            }

            // Deletion also depends on pCount being non-zero, so a file that could not be read is
            // never removed.
            if (DeleteOriginal && pCount != 0)
                File.Delete(FilePath);
             
            return nFiles; 
        }

        /// <summary>
        /// Get the MultiPage Tiff file path and the pages to remove. 
        /// </summary>
        /// <param name="FilePath">File source file path to the original .tiff file.</param>
        /// <param name="Pages"> The number of the page of the .tiff file to remove.</param>        
        public void DeleteTiffPages(string FilePath, int[] Pages)
        {
            System.IO.FileStream fileStream = new FileStream(FilePath, FileMode.Open, FileAccess.ReadWrite);
            TiffDocument MyDoc = new TiffDocument(fileStream);
            // The removal runs from the back for the same reason: with ascending zero-based
            // indexes, deleting later pages first keeps the earlier indexes valid.
            for (int i = Pages.Length - 1; i >= 0; i--)
            {
                MyDoc.Pages.RemoveAt(Pages[i]);
            }
            // The result is written to a sibling file first because the source stream is still
            // open on FilePath. File.Replace then swaps the new file in only after that stream is
            // closed. The fixed name "tmp.tiff" means two calls in the same folder use the same
            // path.
            string nFile = Path.Combine(Path.GetDirectoryName(FilePath), "tmp.tiff");            
            MyDoc.Save(nFile);
            fileStream.Close(); 
            // File.Replace moves nFile onto FilePath, so nFile is normally gone by the time the
            // Delete call below runs.
            File.Replace(nFile, FilePath, null);
            File.Delete(nFile); 
        }

        /// <summary>
        /// Get the MultiPage Tiff file path, page number and specify output path. 
        /// </summary>
        /// <param name="FilePath">File source file path to the original .tiff file. </param>
        /// <param name="Page">Page of the .tiff file to extract or select. </param>
        /// <param name="OutputPath">Specific output directory. </param>
        /// <returns>String name of the new file. </returns>
        public string GetTiffPage(string FilePath, int Page, string OutputPath)
        {
            try
            {
                AtalaImage result = GetAtalaImageTiff(FilePath, Page);

                if (result != null)
                {
                    // Only the generated file name is returned, not the full path. The caller
                    // combines it with OutputPath.
                    string sFile = Guid.NewGuid().ToString() + ".tif";
                    result.Save(Path.Combine(OutputPath, sFile), new TiffEncoder(), null);
                    result.Dispose();
                    return sFile;
                }
                else
                    return null; 
            }
            catch (Exception Ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Get the MultiPage Tiff file path, page numbers to extract and specify output path. 
        /// </summary>
        /// <param name="FilePath">File source file path to the original .tiff file. </param>
        /// <param name="Page">Pages of the .tiff file to extract or select. An integer array of page numbers.</param>
        /// <param name="OutputPath">Specific output path. </param>
        /// <returns>String name of the new file. </returns>
        public string GetTiffPage(string FilePath, int[] Page, string OutputPath)
        {

            return GetTiffPage(FilePath, Page, OutputPath, ""); 
        }

        /// <summary>
        /// Get the MultiPage Tiff file path, page numbers to extract and specify output path. 
        /// </summary>
        /// <param name="FilePath">File source file path to the original .tiff file. </param>
        /// <param name="Page">Pages of the .tiff file to extract or select. An integer array of page numbers.</param>
        /// <param name="OutputPath">Specific output path. </param>
        /// <param name="fileName">Optional. The file name to use.</param>
        /// <returns>String name of the new file. </returns>
        public string GetTiffPage(string FilePath, int[] Page, string OutputPath, string fileName)
        {
            try
            {
                TiffDocument myDoc = new TiffDocument();

                for (int x = 0; x < Page.Count(); x++)
                {
                    AtalaImage atlNewImage = GetAtalaImageTiff(FilePath, Page[x]);

                    // Pages that fail to load are skipped silently. The result can therefore have
                    // fewer pages than requested, and it is null only when none load.
                    if (atlNewImage != null)
                        myDoc.Pages.Add(new TiffPage(atlNewImage));
                }

                if (myDoc.Pages.Count > 0)
                {
                    // Allow overide on filename, but if name is not specified, assign it a .tiff file. 
                    if (String.IsNullOrEmpty(fileName))
                        fileName = Guid.NewGuid().ToString() + ".tif";

                    myDoc.Save(Path.Combine(OutputPath, fileName));

                    return fileName;
                }
                else
                    return null;
            }
            catch (Exception Ex)
            {
                return null; 
            }
        }

        /// <summary>
        /// Write a bitmap image to a .tiff file. 
        /// </summary>
        /// <param name="FilePage">Bitmap image to write to the .tiff file. </param>
        /// <param name="OutputFile">Path of the .tiff file to write. </param>
        /// <returns>The output file path, or null if failed. </returns>
        public string WriteTiff(Bitmap FilePage, string OutputFile)
        {
            try
            {
                AtalaImage imgNew = AtalaImage.FromBitmap(FilePage);
                if (imgNew != null)
                {
                    imgNew.Save(OutputFile, new TiffEncoder(), null);
                    imgNew.Dispose();
                    return OutputFile;
                }
                else
                    return null; 
            }catch(Exception Ex)
            {
                return null; 
            }
        }

        /// <summary>
        /// Writes a new page
        /// </summary>
        public string WritePage(Bitmap filePage, string outputFile, 
                                ImageTransform transform, TransformationConfiguration config = null)
        {
            try
            {
                AtalaImage imgNew = Common.ApplyBitmapTransformations(filePage, transform, config);

                if (imgNew != null)
                {
                    imgNew.Save(outputFile, new TiffEncoder(), null);
                    imgNew.Dispose();
                    return outputFile;
                }
                else
                    return null;
            }
            catch (Exception Ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Merge a list of Multipage files together. Delete is optional. 
        /// FileList - A list of files to merge. Can include Multi-page or Single page Tiff/PDF. 
        /// OutputFile - The result of the join, a valid file path to write to.
        /// DeleteSources - True/False - Delete the supplied file list after the join is complete or not. 
        /// </summary>
        public bool MergeFiles(List<string> FileList, string OutputFile, bool DeleteSources)
        {
            try
            {
                // Both single-page and multipage sources are read page by page into one TIFF.
                // FileMode.Create truncates an existing output file.
                var images = new FileSystemImageSource(FileList.ToArray(), true);
                var encoder = new TiffEncoder();

                var fs = new System.IO.FileStream(OutputFile, FileMode.Create, FileAccess.ReadWrite);
                encoder.Save(fs, images, null);
                fs.Close();

                // Sources are deleted only after the encoder has returned, so a failed merge keeps
                // them.
                if (DeleteSources)
                {
                    foreach(string f in FileList)
                    {
                        if (System.IO.File.Exists(f))
                            System.IO.File.Delete(f); 
                    }
                }

                return true;
            }
            catch(Exception ex)
            {
                return false; 
            }

        }

        /// <summary>
        /// MultiPage Tiff to PDF. 
        /// </summary>        
        /// <param name="Source">Source path to the source TIFF image(s). Can be multipage. </param>
        /// <param name="Target">Target path to the PDF. </param>
        public int TiffToPDF(string Source, string Target, bool scaleDown = false)
        {
            List<string> pageFiles = new List<string>();
            int iRet = -1;

            ImageInfo info = RegisteredDecoders.GetImageInfo(Source);
            // GetImageInfo is outside the try, so a missing or unreadable source throws to the
            // caller instead of returning -1.
            int pageCount = info.FrameCount;
            try
            {                                                
                TEMPFILES tmpFile = new TEMPFILES("TifftoPDF");

                // Each page goes to its own temporary TIFF so that the PDF encoder can stream the
                // pages from disk through FileSystemImageSource.
                for (int x = 0; x < pageCount; x++)
                {                                                            
                    AtalaImage result = GetAtalaImageTiff(Source, x);
 
                    // If Scale Down is specified, then set the resulting image to the scaled down version. If not, do nothing. 
                    if (scaleDown)
                    {
                        var processor = new ImageProcessor();

                        // Settings stays null when IPSettings.xml is missing or fails to
                        // deserialize, and scaling is then skipped, so the PDF is built from
                        // full-size pages.
                        if (processor.Settings != null)
                        {
                            AtalaImage resultScaleDown = processor.ScaleImage(result);

                            // A failed scale yields null, and the page then falls back to the
                            // unscaled image rather than aborting the conversion.
                            if (resultScaleDown != null)
                                result = resultScaleDown; 
                        }
                    }
                 
                    // Write each image, and then get the temp file name.
                    string tmpFileName = tmpFile.TempFileName(".tif", false); 
                    result.Save(tmpFileName, new TiffEncoder(), null);
                    result.Dispose(); 

                    pageFiles.Add(tmpFileName);                    
                }
              
                // Once complete, take set of TifF/PDF and turn it into a single PDF
                FileSystemImageSource source = new FileSystemImageSource(pageFiles.ToArray(), true);

                System.IO.FileStream fs = new System.IO.FileStream(Target, FileMode.Create);
                var encoder = new PdfEncoder();                

                encoder.Save(fs, source, null);
                fs.Flush(); 
                fs.Close();

                iRet = 0; 
            }
            catch(Exception Ex)
            {
                // On failure the target file may be left partly written. Temporary page files are
                // still removed by the loop below.
                iRet = -1;
            }

            foreach(string s in pageFiles)
            {
                try
                {
                    File.Delete(s);
                }
                catch(Exception Ex)
                {
                    // Failing to delete any temporary file also reports -1, even when the PDF
                    // itself was written.
                    iRet = -1;
                }
            }

            return iRet;
        }

        /// <summary>
        /// Load .tiff image from a given path. 
        /// Include page to select image within .Tiff file.
        /// </summary>
        private AtalaImage GetAtalaImageTiff(string FilePath, int Page)
        {
            try
            {                
                AtalaImage result = new AtalaImage(FilePath, Page, null);
                return result;
            }
            catch
            {
                return null;
            }
        }

        public MemoryStream GetThumbnailJpg(string FilePath, int Page)
        {
            // The default thumbnail box is 150x150.
            return GetThumbnailJpg(FilePath, Page, 150, 150);
        }

        /// <summary>
        /// Get a .Jpg image for .Tiff file with File Path, Page number, width and height 
        /// </summary>
        public MemoryStream GetThumbnailJpg(string FilePath, int Page, int Height, int Width)
        {
            try
            {
                // The Height and Width parameters are given in the reverse order to Size(width,
                // height), and they are mapped accordingly here.
                var thumb = new Atalasoft.Imaging.ImageProcessing.Thumbnail(new Size(Width, Height)); 
                AtalaImage img = thumb.Create(FilePath, Page);
                MemoryStream fs = new MemoryStream(); 
                JpegEncoder encoder = new JpegEncoder();
                img.Save(fs, encoder, null); 
                img.Dispose();
                fs.Position = 0;
                return fs; 
            }
            catch 
            {
                return null; 
            }
        }

      
        public int GetTiffPageCount(string FilePath)
        {
            try
            {
                ImageInfo info = RegisteredDecoders.GetImageInfo(FilePath);
                // FrameCount is the page count for multipage TIFF and for PDF alike. Any read
                // error reports 0 pages.
                return info.FrameCount; 
            }
            catch(Exception Ex)
            {
                return 0; 
            }
        }

        public string CreatePngThumbnail(string FilePath, string OutPutDirectory, int Page, int Width, int Height)
        {
            // Create a General Thumbnail from an Image assuming a .JPG or .PNG
            AtalaImage atlImage = new AtalaImage(FilePath, 0, null);

            // Always use .png at the moment.
            
            string outputPath = Path.Combine(OutPutDirectory, Path.GetFileNameWithoutExtension(FilePath) + ".png"); 

            // Using this to proivide the kind of concurrency control we need.
            lock (String.Intern(outputPath))
            {                               
                    var thumb = new Atalasoft.Imaging.ImageProcessing.Thumbnail(new Size(Width, Height));
                    using (AtalaImage created = thumb.Create(atlImage))
                    {
                        created.Save(outputPath, new PngEncoder(), null);
                    }
            }
            atlImage.Dispose();
            return outputPath;             
        }
    }

    public class ImageProcessor
    {
        public enum ScalingMode {
            Scale,
            MaxSize
        }

        private LOGERRORMESSAGES s9Error = new LOGERRORMESSAGES();

        public  ImageProcessor()
        {
            // The settings file is looked for next to the assembly that called this constructor,
            // not next to this library.
            var sPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetCallingAssembly().Location);

            if(System.IO.Directory.Exists(sPath))
            {
                try
                {
                    var settingsPath = System.IO.Path.Combine(sPath, "IPSettings.xml");

                    if (System.IO.File.Exists(settingsPath))
                    {
                        var serializer = new System.Xml.Serialization.XmlSerializer(typeof(ImageProcessorSettings));

                        var fileStream = new System.IO.FileStream(settingsPath, System.IO.FileMode.Open, System.IO.FileAccess.Read);

                        this.Settings = (ImageProcessorSettings)serializer.Deserialize(fileStream);
                    }
                }
                catch (Exception Ex)
                {
                    s9Error.WriteToErrorFile("Deserializing Image Processor Settings. " + Ex.Message);
                    this.Settings = null;
                }
            }
        }

        public ImageProcessorSettings Settings { get;set; }        

        public AtalaImage ScaleImage (AtalaImage image)
        {           

            try
            {
                ResampleCommand cmd = new ResampleCommand();

                // DefaultMode must name a ScalingMode member, matched case-insensitively. Any
                // other text, or a null, throws, is logged, and the method returns null, so
                // callers keep the unscaled image.
                ScalingMode mode = (ScalingMode)Enum.Parse(typeof(ScalingMode), Settings.DefaultMode, true);

                if(mode==ScalingMode.MaxSize)
                {
                    // MaxSize takes the place of DestSize, so only one of the two size rules is
                    // set on the command for a given mode.
                    cmd.MaxSize = Settings.MaxSize; 
                }
                else if(mode==ScalingMode.Scale)
                {
                    // Scale is a percentage of the source size, truncated toward zero: at Scale 50
                    // a 2480x3508 page becomes 1240x1754. A Scale of 0, or a page small enough
                    // that a side truncates to 0, gives a zero size, which surfaces through the
                    // catch as null.
                    cmd.DestSize = new Size((int)(image.Width*(Settings.Scale/100.0)), (int)(image.Height*(Settings.Scale/100.0)));
                }



                cmd.Method = ResampleMethod.Default;
                return cmd.Apply(image).Image;
            }
            catch(Exception Ex)
            {
                s9Error.WriteToErrorFile("ScaleImage. " + Ex.Message);
                return null; 
            }
        }

        
    }
    
    public class ImageProcessorSettings
    {

        public int Scale { get; set; }
        public int MaxSize { get; set; }
        public string DefaultMode { get; set; }
    }
}
