/*
 * Runs an image cleanup step in a workflow for PDF and TIFF files. Execute either splits a
 * multi-page process into one JSON-cloned subprocess per page and moves the parent to PostImaging,
 * or cleans one target page. To clean a page, it folds the node's cleanup settings into the
 * currentTransform flags and has cleanUpImage write every page through them and merge the results.
 * It then replaces the original file with the result and refreshes its thumbnail and OCR sidecar.
 * cleanUpImage reports failure through return codes, and Execute only passes on exceptions whose
 * message carries a specific marker.
 */
using Ixretix.Imaging.ATK;
using Ixretix.Workflows.Objects.Graph;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace Ixretix.Workflows.Objects.Nodes
{
    public class InitImageCleanUp : ImageCleanUp
    {
        public InitImageCleanUp(string Key)
            : base(Key)
        {

        }
        Ixretix.Objects.XMLImport.CaptureWorkflowLogEntry logItem = new Ixretix.Objects.XMLImport.CaptureWorkflowLogEntry();
        /// <summary>
        /// Cleanup flags handed to WritePage and to the property fix-up. They start at NONE, and
        /// Execute only ORs flags in and never clears them, so on a reused node instance the flags
        /// from earlier runs stay set.
        /// </summary>
        private ImageTransform currentTransform = ImageTransform.NONE;
        public override string Execute(ref ProcessContainer Processor)
        {
            // A process with no pages and no target file has nothing to clean, so the step is
            // logged as skipped and passed straight on.
            if (Processor.Process.FilePages.Count == 0 && Processor.Process.TargetFile == null)
            {
                this.OnLogHistory(new AuditArgs(this.Title, this.Category, "Image cleanup skipped for unsupported file format", Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue == null ? "" : Processor.Process.Queue.Name));
                return base.Execute(ref Processor);
            }
            // singlePage selects the in-place path. Several pages with no TargetFile are forked
            // below, and a process that already carries TargetFile, as each forked subprocess
            // does, is cleaned and then sent on to OCR.
            bool singlePage = Processor.Process.FilePages.Count == 1;

            if (Processor.Process.TargetFile == null && !singlePage)
            {
                //Fork the execution
                int doneProcessID = Processor.Process.ID;
                
                foreach (var p in Processor.Process.FilePages)
                {

                    // Serializing and deserializing through JSON gives each subprocess its own
                    // copy of the serialized state, so setting its TargetFile, ParentID or
                    // FilePages leaves the parent untouched.
                    var newProc = Newtonsoft.Json.JsonConvert.DeserializeObject<Process>(Newtonsoft.Json.JsonConvert.SerializeObject(Processor.Process));
                    newProc.TargetFile = p;
                    // Each child points back to the parent by ID and gets an empty page list. When
                    // it re-enters Execute, its TargetFile lets it pass both the empty-input check
                    // and the fork.
                    newProc.ParentID = doneProcessID;
                    newProc.FilePages = new List<Page>();
                    newProc.Status = Ixretix.Workflows.Logic.ProcessStatus.InitImaging;
                    this.OnSubprocess(newProc);
                }
                // The parent keeps its ID but drops its pages and target and moves to PostImaging,
                // leaving the per-page work to the subprocesses.
                Processor.Process.ID = doneProcessID;
                Processor.Process.TargetFile = null;
                Processor.Process.ParentID = 0;
                Processor.Process.FilePages = new List<Page>();
                Processor.Process.Status = Ixretix.Workflows.Logic.ProcessStatus.PostImaging;
                return base.Execute(ref Processor);
            }
            // In the single-page case the page is borrowed as TargetFile for the cleanup and
            // handed back into FilePages at the end.
            if (singlePage) Processor.Process.TargetFile = Processor.Process.FilePages[0];
            string path = Processor.Process.TargetFile.Path;

            if (ColorDrop)
            {
                currentTransform = currentTransform | ImageTransform.ColorDrop;
            }
            if (RemoveNoise) //applied as a median filter
            {
                currentTransform = currentTransform | ImageTransform.MedianFilter;
            }
            if (CropBlack)
            {
                currentTransform = currentTransform | ImageTransform.CropBlack;
            }
            if (CropWhite)
            {
                currentTransform = currentTransform | ImageTransform.CropWhite;
            }
            if (Deskew)
            {
                currentTransform = currentTransform | ImageTransform.Deskew;
            }
            if (Despeckle)
            {
                currentTransform = currentTransform | ImageTransform.Despeckle;
            }
            // Rotate selects one rotation: 1 gives 90, 2 gives 180 and 3 gives 270 degrees, and
            // any other value adds no rotation flag.
            if (Rotate == 1)
            {
                currentTransform = currentTransform | ImageTransform.Rotate90;
            }
            else if (Rotate == 2)
            {
                currentTransform = currentTransform | ImageTransform.Rotate180;
            }
            else if (Rotate == 3)
            {
                currentTransform = currentTransform | ImageTransform.Rotate270;
            }

            string newFile = string.Empty;

            string ext = Path.GetExtension(path);

            // The extension test ignores case, so scan.Tif and SCAN.PDF are both cleaned, while
            // every other file type is logged and left unchanged.
            if (ext.ToUpper() == ".PDF" || ext.ToUpper() == ".TIF" || ext.ToUpper() == ".TIFF")
            {
                if (!System.IO.File.Exists(path))
                {
                    throw new Exception("Processing File not found");
                }
                this.OnLogHistory(new AuditArgs(this.Title, this.Category, path, Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue == null ? "" : Processor.Process.Queue.Name));
                try
                {
                    newFile = cleanUpImage(Processor.Process.TargetFile, ref Processor);
                }
                catch (Exception ex)
                {
                    // Only an exception whose message contains this marker stops the step, and it
                    // is rethrown with its message alone. Any other failure is swallowed, newFile
                    // stays empty, and the else branch below logs that the document could not be
                    // enhanced.
                    if (ex.Message.Contains("Ending Image Enhancement"))
                    {
                        throw new Exception(ex.Message);
                    }
                }
                if (System.IO.File.Exists(newFile))
                {

                    try
                    {
                        // The original is deleted before the result is renamed, which frees its
                        // name for reuse.
                        File.Delete(path);
                        string directory = Path.GetDirectoryName(path);
                        string fileName = Path.GetFileName(newFile);
                        // The result's name loses its first character, so a merged result
                        // _scan.tif becomes scan.tif.
                        string newPath = directory + "\\" + fileName.Substring(1);

                        int num = 0;
                        string pathWithoutExt = Path.GetFileNameWithoutExtension(newPath);
                        string extension = Path.GetExtension(newPath);
                        // When the name is taken, a counter is appended to the fixed base name, so
                        // scan.tif is followed by scan_1.tif, then scan_2.tif, rather than stacked
                        // suffixes.
                        while (File.Exists(newPath))
                        {
                            num++;
                            newPath = directory + "\\" + pathWithoutExt + "_" + num + extension;
                        }
                        File.Move(newFile, newPath);
                        Ixretix.Workflows.Logic.SystemFields.UpdateSystemFields(Processor, Ixretix.Workflows.Logic.SystemFields.SystemFieldTypes.FilesAndPath);
                        try
                        {
                            Processor.Process.TargetFile.Path = newPath;
                            // A stored thumbnail is rebuilt at the same path from the first page
                            // of the new file. Any failure in this rebuild is ignored and does not
                            // stop the step.
                            if (!string.IsNullOrEmpty(Processor.Process.TargetFile.Thumbnail))
                            {
                                try
                                {
                                    File.Delete(Processor.Process.TargetFile.Thumbnail);
                                    Bitmap b = new Bitmap(new TiffDoc().GetThumbnailJpg(Processor.Process.TargetFile.Path, 0));
                                    b.Save(Processor.Process.TargetFile.Thumbnail);
                                }
                                catch { }
                            }
                        }
                        catch (Exception ex)
                        {
                            throw new Exception(ex.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception from this block, including from the move, the field update
                        // or the path update, reaches the caller with this prefix and only the
                        // inner message.
                        throw new Exception("Error deleting the original file, " + ex.Message);
                    }
                }
                else
                {
                    this.OnLogHistory(new AuditArgs(this.Title, this.Category, "Unable to enhance document: " + path, Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue == null ? "" : Processor.Process.Queue.Name));
                }
            }
            else
            {
                this.OnLogHistory(new AuditArgs(this.Title, this.Category, "Skipping non image based file: " + path, Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue == null ? "" : Processor.Process.Queue.Name));

            }

            // An OCR sidecar named after the original follows the result: with the result at
            // scan_1.tif, scan.ocr moves to scan_1.tvocr. If the file was skipped or not enhanced,
            // the target path is unchanged and the sidecar becomes scan.tvocr.
            if (File.Exists(Path.ChangeExtension(path, ".ocr")))
                File.Move(Path.ChangeExtension(path, ".ocr"), Path.ChangeExtension(Processor.Process.TargetFile.Path, ".tvocr"));

            // The single page goes back into FilePages and TargetFile is cleared, while a process
            // cleaned through TargetFile moves on to OCRProcessing.
            if (singlePage)
            {
                Processor.Process.FilePages[0] = Processor.Process.TargetFile;
                Processor.Process.TargetFile = null;
            }
            else
            {
                Processor.Process.Status = Ixretix.Workflows.Logic.ProcessStatus.OCRProcessing;
            }
            return base.Execute(ref Processor);
        }

        /// <summary>
        /// The distinct bit values let cleanup steps combine into one value; for example, Deskew |
        /// CropWhite is 3.
        /// </summary>
        [Flags]
        public enum Cleaning
        {
            Deskew = 1,
            CropWhite = 2,
            CropBlack = 4,
            Despeckle = 8,
            ColorDrop = 16,
            MedianFilter = 32
        }

        /// <summary>
        /// Writes every page of TargetFile through the accumulated transform and returns the path
        /// of the page file written, or of the file the pages were merged into. It returns "-4" if
        /// a page can't be read, "-5" if a page write produced no file or the merge failed, and
        /// "-2" if nothing was written. None of these codes is an existing file path, so the
        /// caller treats them as "no enhancement".
        /// </summary>
        private string cleanUpImage(Page TargetFile, ref ProcessContainer Processor)
        {
            // width and height are overwritten for each page, so the property fix-up at the end
            // receives the size of the last page read.
            int width = 0;
            int height = 0;
            int numPages;
            TiffDoc tiffDoc = new TiffDoc();
            PdfDoc pdfDoc = new PdfDoc();
            // resultPath starts as the underscore-prefixed candidate name and becomes the last
            // written page, or the merged file when more than one page was written.
            string resultPath = "";
            List<string> cleanedPages = new List<string>();

            if (Path.GetExtension(TargetFile.Path).ToUpper() == ".PDF" )
            {
                numPages = pdfDoc.GetPageCount(TargetFile.Path);
                resultPath = Path.GetDirectoryName(TargetFile.Path) + "\\_" + Path.GetFileNameWithoutExtension(TargetFile.Path) + ".pdf";
                for (int i = 0; i < numPages; i++)
                {
                    // Each page goes to its own file in the same folder, prefixed by its
                    // zero-based index; for example, page 0 of scan.pdf goes to 0_scan.pdf.
                    string destination = Path.GetDirectoryName(TargetFile.Path) + "\\" + i + "_" + Path.GetFileNameWithoutExtension(TargetFile.Path) + ".pdf";
                    this.OnLogHistory(new AuditArgs(this.Title, this.Category, "Image Processed", Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue == null ? "" : Processor.Process.Queue.Name));

                    Bitmap targetBitmap = null;

                    targetBitmap = pdfDoc.GetBitmapPage(TargetFile.Path, i);
                    if (targetBitmap == null)
                    {
                        this.OnLogHistory(new AuditArgs(this.Title, this.Category, "Unable to get the bitmap page " + (i + 1), Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue == null ? "" : Processor.Process.Queue.Name));
                        // Reading stops at the first page that cannot be read, and the whole file
                        // then counts as not enhanced.
                        return "-4";
                    }
                    width = targetBitmap.Width;
                    height = targetBitmap.Height;

                    string writtenPage = pdfDoc.WritePage(targetBitmap, destination, currentTransform, null);
                    // The path WritePage returns counts only if a file exists there; otherwise the
                    // run ends with -5.
                    if (System.IO.File.Exists(writtenPage))
                    {
                        resultPath = writtenPage;
                        cleanedPages.Add(writtenPage);
                    }
                    else
                    {
                        this.OnLogHistory(new AuditArgs(this.Title, this.Category, "Enhanced file does not exist or is not available.", Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue == null ? "" : Processor.Process.Queue.Name));
                        return "-5";
                    }
                }
            } else if (Path.GetExtension(TargetFile.Path).ToUpper() == ".TIF" || Path.GetExtension(TargetFile.Path).ToUpper() == ".TIFF")
            {
                // The TIFF branch repeats the PDF steps with .tif names. With zero pages no page
                // is written, and resultPath keeps the candidate name.
                numPages = tiffDoc.GetTiffPageCount(TargetFile.Path);
                resultPath = Path.GetDirectoryName(TargetFile.Path) + "\\_" + Path.GetFileNameWithoutExtension(TargetFile.Path) + ".tif";
                for (int i = 0; i < numPages; i++)
                {
                    string destination = Path.GetDirectoryName(TargetFile.Path) + "\\" + i + "_" + Path.GetFileNameWithoutExtension(TargetFile.Path) + ".tif";
                    this.OnLogHistory(new AuditArgs(this.Title, this.Category, "Processing page " + (i + 1), Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue == null ? "" : Processor.Process.Queue.Name));

                    Bitmap targetBitmap = null;

                    targetBitmap = tiffDoc.GetBitmapPage(TargetFile.Path, i);
                    if (targetBitmap == null)
                    {
                        this.OnLogHistory(new AuditArgs(this.Title, this.Category, "Unable to get the bitmap page " + (i + 1), Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue == null ? "" : Processor.Process.Queue.Name));
                        return "-4";
                    }
                    width = targetBitmap.Width;
                    height = targetBitmap.Height;

                    string writtenPage = tiffDoc.WritePage(targetBitmap, destination, currentTransform, null);
                    if (System.IO.File.Exists(writtenPage))
                    {
                        resultPath = writtenPage;
                        cleanedPages.Add(writtenPage);
                    }
                    else
                    {
                        this.OnLogHistory(new AuditArgs(this.Title, this.Category, "Enhanced file does not exist or is not avialable.", Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue == null ? "" : Processor.Process.Queue.Name));
                        return "-5";
                    }
                }
            }

            // Several cleaned pages are merged into the starting candidate's name, so the
            // result keeps every page of the target file.
            if (cleanedPages.Count > 1)
            {
                // The merged file takes the extension of the last written page, so PDF pages go
                // through the PDF merge encoder and TIFF pages through MergeFiles.
                string merged = Path.GetDirectoryName(TargetFile.Path) + "\\_" + Path.GetFileNameWithoutExtension(TargetFile.Path) + Path.GetExtension(resultPath);
                bool isMerged = Path.GetExtension(merged).ToUpper() == ".PDF" ? new Merge { ImageEncoder = Encoders.PDF }.MergeImages(cleanedPages, merged) : tiffDoc.MergeFiles(cleanedPages, merged, false);
                // The per-page files are deleted whether or not the merge succeeded, and a failed
                // merge turns the result into -5.
                cleanedPages.ForEach(File.Delete);
                resultPath = isMerged ? merged : "-5";
            }

            // The extracted properties are adjusted only when a result file exists, using the
            // page's Index and the last page's height and width, passed in that order.
            if (System.IO.File.Exists(resultPath))
            {
                //Fix barcode fields to match new image space
                Ixretix.Workflows.Logic.FieldLogic.CleanUpExtractedProperties(Processor.Process.Properties, currentTransform, TargetFile.Index, height, width);

                return resultPath;
            }
            else
            {
                this.OnLogHistory(new AuditArgs(this.Title, this.Category, "No enhancements made.", Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue == null ? "" : Processor.Process.Queue.Name));
                return "-2";
            }
        }
    }
}
