/*
 * Removes pages from a process's documents in one of three modes chosen by Type. Type 2 deletes
 * every page file, or the file named by the File property, and clears field coordinates. Type 0
 * drops a blank first page, and any other value drops pages whose barcodes match the read options;
 * Type 1 first needs a license check. For the last two modes, Execute sorts FilePages by Index and
 * walks it from last to first. Before each call to the PDF or TIFF helper for a page's extension,
 * it stores the current page in DocFilePath and that page's folder in OutputPath. When every page
 * of a file matches, a helper deletes the file and its sidecar files; otherwise it writes a
 * trimmed copy under a numbered name through WriteToPdf or WriteToTiff and moves that copy over
 * the original. Execute then refreshes PageCount, reorders the pages, updates the page-count
 * system field and runs the base class's Execute.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Ixretix.Workflows.Objects.Graph;
using Ixretix.Workflows.Objects.Nodes;
using Ixretix.Workflows.Objects.Properties;

namespace Ixretix.Workflows.Objects.Nodes
{
    /// <summary>
    /// Type, Direction, ScanInterval, Symbology, Prefix, BlankThreshold and ColorDropout are not
    /// declared in this class and come from DeletePages, whose Execute runs after the pages have
    /// been processed.
    /// </summary>
    public class InitDeletePages : DeletePages
    {

        /// <summary>
        /// The constructor of the activity with Key
        /// </summary>
        /// <param name="Key"></param>
        public InitDeletePages(string Key)
            : base(Key)
        {
        }

        /// <summary>
        /// The page currently being processed. Execute sets it before each helper call, and every
        /// helper and WriteTo method reads it, so none of them can run before it has been assigned.
        /// </summary>
        private Page DocFilePath;
        /// <summary>
        /// The current page's folder with a trailing backslash. WriteToPdf and WriteToTiff put it
        /// in front of the numbered output name, so trimmed copies are written beside the original.
        /// </summary>
        private string OutputPath;

        /// <summary>
        /// The core function that handles the main execution of the activity
        /// </summary>
        /// <returns>Success or any error message</returns>
        public override string Execute(ref ProcessContainer Processor)
        {
            string Result = "";

            // Only Type 1 needs the barcode feature license. Without it the process is marked
            // Failed and an empty string is returned without calling base.Execute, so no file is
            // touched and nothing after this block runs.
            if (Type == 1) //Barcode pages
            {
                Ixretix.CaptureConnector.CaptureApi appApi = new CaptureConnector.CaptureApi(System.Configuration.ConfigurationManager.AppSettings["CaptureApi"], Processor.ServiceName, Processor.Process.ThreadToken, Processor.UID, false);

                if (!appApi.Requests.Licenses.CheckFeaturesLicense("BCO"))
                {
                    Processor.Process.Status = Process.ProcStatus.Failed;
                    OnLogHistory(new AuditArgs(Title, this.Category, "Engine is not Licensed for Barcode Operations", Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
                    Result = "";
                    return Result;
                }
            }
            OnLogHistory(new AuditArgs(Title, this.Category, "Starting Page Deletion", Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));

            //Check if we have pages on the process
            //If we don't then we only have file(s).

            //*Always sort Pages before doing anything. 
            Processor.Process.FilePages = Processor.Process.FilePages.OrderBy(o => o.Index).ToList();

            // Type 2 deletes everything: the page files when FilePages has entries, otherwise the
            // single file named by the File property.
            if (Type == 2)
            {
                if (Processor.Process.FilePages.Count > 0)
                {
                    // If the first page's folder differs from basePath (lower-cased, trailing
                    // separator trimmed), that whole folder is deleted recursively; otherwise each
                    // page file and any existing thumbnail is deleted one by one. Example:
                    // basePath D:\base\ with a page at D:\base\job7\p1.tif compares D:\base with
                    // D:\base\job7, so D:\base\job7 is removed; a page at D:\base\p1.tif deletes
                    // only the files.
                    if (System.Configuration.ConfigurationManager.AppSettings["basePath"].TrimEnd(System.IO.Path.DirectorySeparatorChar).ToLower() != System.IO.Path.GetDirectoryName(Processor.Process.FilePages[0].Path).ToLower())
                        System.IO.Directory.Delete(System.IO.Path.GetDirectoryName(Processor.Process.FilePages[0].Path), true);
                    else
                    {
                        foreach (Page p in Processor.Process.FilePages)
                        {
                            System.IO.File.Delete(p.Path);
                            if (System.IO.File.Exists(p.Thumbnail))
                                System.IO.File.Delete(p.Thumbnail);
                        }
                    }
                        
                    // Emptying the list makes the PageCount set after the branch zero.
                    Processor.Process.FilePages.Clear();
                }
                else if (!string.IsNullOrEmpty(Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value))
                {
                    // The same folder-versus-basePath rule is applied to the File property's path,
                    // deleting either its folder or only the file.
                    if (System.Configuration.ConfigurationManager.AppSettings["basePath"].TrimEnd(System.IO.Path.DirectorySeparatorChar).ToLower() != System.IO.Path.GetDirectoryName(Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value).ToLower())
                        System.IO.Directory.Delete(System.IO.Path.GetDirectoryName(Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value), true);
                    else
                        System.IO.File.Delete(Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value);

                    // The File property is emptied and its confidence reset so that nothing later
                    // refers to the deleted file.
                    Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value = "";
                    Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Confidence = 0;
                }

                // Every property on the process has its coordinates cleared through
                // FieldLogic.ClearCoordinates, whichever of the two deletion branches ran.
                foreach (Ixretix.Workflows.Objects.Properties.Property pr in Processor.Process.Properties)
                    Ixretix.Workflows.Logic.FieldLogic.ClearCoordinates(pr, false);

                this.OnLogHistory(new AuditArgs(Title, this.Category, "Page Deletion Complete", Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));

            }
            else
            {
                // Any Type other than 2 comes here. The barcode options are built from the node
                // settings, with Prefix matched at the start of the barcode text; the blank-page
                // helpers take these options but do not read them.
                Barcoding.ReadOpts readOpts = new Barcoding.ReadOpts();
                readOpts.Direction = (Barcoding.Options)Direction;
                readOpts.ScanInterval = ScanInterval;
                readOpts.Symbology = (Barcoding.Symbologies)Symbology;
                readOpts.TextOfInterest = Prefix;
                readOpts.TextOfInterestPosition = Barcoding.PageLevelBarcodeMatch.Prefix;

                if (Processor.Process.FilePages.Count > 0)
                {
                    // The walk goes from the last entry down, so a helper removing the current
                    // entry from FilePages leaves the lower indexes that are still to be visited
                    // in place.
                    for (int i = Processor.Process.FilePages.Count - 1; i >= 0; i--)
                    {
                        string ext = System.IO.Path.GetExtension(Processor.Process.FilePages[i].Path);

                        // Only PDF and TIFF pages are processed; entries with any other extension
                        // are passed over without a log entry.
                        if (ext.ToUpper() == ".PDF" || ext.ToUpper() == ".TIF" || ext.ToUpper() == ".TIFF")
                        {

                            DocFilePath = Processor.Process.FilePages[i];
                            // OutputPath is built with a literal backslash, not
                            // Path.DirectorySeparatorChar.
                            OutputPath = System.IO.Path.GetDirectoryName(Processor.Process.FilePages[i].Path) + "\\";

                            // A listed page whose file is missing throws and ends the whole node,
                            // rather than being skipped.
                            if (!System.IO.File.Exists(Processor.Process.FilePages[i].Path))
                                throw new Exception("Processing Files missing");


                            List<string> Deleted = new List<string>();
                            if (System.IO.Path.GetExtension(DocFilePath.Path).ToUpper() == ".PDF")
                            {
                                //its pdf
                                if (Type == 0)
                                    Deleted = RemoveBlankPagesPdf(readOpts, ref Processor);
                                else
                                    Deleted = RemoveBarcodePagesPdf(readOpts, ref Processor);
                            }
                            else if (System.IO.Path.GetExtension(DocFilePath.Path).ToUpper() == ".TIF" | System.IO.Path.GetExtension(DocFilePath.Path).ToUpper() == ".TIFF")
                            {
                                // Type 0 removes a blank first page; every other Type here removes
                                // barcode pages.
                                if (Type == 0)
                                    Deleted = RemoveBlankPagesTiff(readOpts, ref Processor);
                                else
                                    Deleted = RemoveBarcodePagesTiff(readOpts, ref Processor);
                            }
                        }
                    }

                    this.OnLogHistory(new AuditArgs(Title, this.Category, "Page Deletion Complete", Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
                }
                else
                {
                    // With no page entries, only the File property's value is logged and the file
                    // is left untouched.
                    this.OnLogHistory(new AuditArgs(Title, this.Category, "Skipping non image based file: " + Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value, Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
                }
            }
            // PageCount follows the list after any removals. The pages are then reordered and the
            // page-count system field refreshed before the base class runs.
            Processor.Process.PageCount = Processor.Process.FilePages.Count;
            Logic.ProcessLogic.ReorderPages(Processor.Process);

            this.OnLogHistory(new AuditArgs(Title, this.Category, "Ending Page Deletion", Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));

            Logic.SystemFields.UpdateSystemFields(Processor, Logic.SystemFields.SystemFieldTypes.PageCount);
            Result = base.Execute(ref Processor);
            return Result;
        }

        /// <summary>
        /// Deletes the barcode pages of a TIFF page file
        /// </summary>
        private List<string> RemoveBarcodePagesTiff(Barcoding.ReadOpts options, ref ProcessContainer Processor)
        {
            // The frame count is taken from the TIFF on disk. Each frame is then rendered and
            // scanned, and the zero-based index of every frame with at least one barcode is
            // collected.
            Imaging.ATK.TiffDoc doc = new Imaging.ATK.TiffDoc();
            int pc = doc.GetTiffPageCount(this.DocFilePath.Path);
            List<string> Result = new List<string>();
            List<int> Pages = new List<int>();

            bool allPagesMatched = false;

            for (int i = 0; i < pc; i++)
            {
                Barcoding.BarReader br = new Barcoding.BarReader(doc.GetBitmapPage(this.DocFilePath.Path, i));
                List<Barcoding.BarCode> bcs = br.ReadBars(options);
                if (bcs != null && bcs.Count > 0)
                {
                    // The message reports the page entry's Index, not the frame number i.
                    this.OnLogHistory(new AuditArgs(Title, this.Category, "Barcode found on page " + this.DocFilePath.Index, Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
                    Pages.Add(i);
                }
            }

            if (pc > 0)
            {
                // Example: a 3-frame TIFF with barcodes on frames 0 and 2 gives Pages [0, 2], so
                // not every frame matched and a copy without those two frames replaces it.
                // Barcodes on all three frames delete the file.
                if (Pages.Count == pc)
                    allPagesMatched = true;

                if (allPagesMatched) //Barcode Found, Remove
                {
                    try
                    {
                        // The file and its sidecars are deleted before the list entry is removed,
                        // so a failed delete leaves the entry in FilePages and the error is only
                        // logged.
                        System.IO.File.Delete(DocFilePath.Path);

                        if (!string.IsNullOrEmpty(DocFilePath.Thumbnail))
                            System.IO.File.Delete(DocFilePath.Thumbnail);

                        // The .ocr and .tvocr files with the same base name are deleted only if
                        // they exist.
                        if (System.IO.File.Exists(System.IO.Path.ChangeExtension(DocFilePath.Path, ".ocr")))
                            System.IO.File.Delete(System.IO.Path.ChangeExtension(DocFilePath.Path, ".ocr"));

                        if (System.IO.File.Exists(System.IO.Path.ChangeExtension(DocFilePath.Path, ".tvocr")))
                            System.IO.File.Delete(System.IO.Path.ChangeExtension(DocFilePath.Path, ".tvocr"));

                        Processor.Process.FilePages.RemoveAll(o => o.Path == DocFilePath.Path);
                    }
                    catch (Exception ex)
                    {
                        this.OnLogHistory(new AuditArgs(Title, this.Category, "Item deletion error, " + ex.Message, Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
                    }
                }
                else
                {
                    //No Barcode found, Write to new file

                    string nfilepath = WriteToTiff(Pages.ToArray());

                    // An empty name means DeleteTiffPages did not succeed, and the original file
                    // is kept unchanged. When no frame matched, an empty array is passed.
                    if (nfilepath == string.Empty)
                    {
                        this.OnLogHistory(new AuditArgs(Title, this.Category, "Failure writing to tiff", Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
                    }
                    else
                    {
                        try
                        {
                            // The original is deleted first and the copy is moved into its path,
                            // so the page entry keeps pointing at the same file name.
                            System.IO.File.Delete(DocFilePath.Path);
                            System.IO.File.Move(nfilepath, DocFilePath.Path);
                        }
                        catch (Exception ex)
                        {
                            this.OnLogHistory(new AuditArgs(Title, this.Category, "File rename error, " + ex.Message, Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
                        }
                    }
                    // A path is reported only when the file was kept; a fully removed file returns
                    // an empty list.
                    Result.Add(DocFilePath.Path);
                }
            }
            else
            {
                // A page count of zero throws, which ends the node's execution.
                throw new System.Exception("Unable to obtain a page count for this file");
            }

            return Result;
        }
        /// <summary>
        /// The TIFF is saved as a PDF named "{Index}_{name}.pdf" next to it. The blank check is
        /// done once, on page 0 of that PDF, and the result applies to page 0 only in the loop
        /// below.
        /// </summary>
        private List<string> RemoveBlankPagesTiff(Barcoding.ReadOpts options, ref ProcessContainer Processor)
        {
            // The blank test runs on a PDF through this renderer, so the TIFF is first saved as a
            // temporary PDF.
            Imaging.PdfDoc renderer = new Imaging.PdfDoc();
            string pngfile = "";
            int paged = -2;
            string pdffilename = System.IO.Path.GetDirectoryName(DocFilePath.Path) + "\\" + DocFilePath.Index + "_" + System.IO.Path.GetFileNameWithoutExtension(DocFilePath.Path) + ".pdf";

            Imaging.TiffDoc tiff = new Imaging.TiffDoc();
            tiff.SaveAllAsPdf(DocFilePath.Path, pdffilename);

            bool blankPage;
            int pagecount;
            List<string> Result = new List<string>();
            List<int> Pages = new List<int>();

            bool allPagesMatched = false;

            // With ColorDropout set, page 0 of the temporary PDF is rendered, deskewed and
            // colour-dropped into a file written by WritePage, and that file is tested instead.
            if (this.ColorDropout)
            {
                Imaging.ATK.ImageTransform transf = Imaging.ATK.ImageTransform.None;
                transf |= Imaging.ATK.ImageTransform.IterativeDeskew;
                transf |= Imaging.ATK.ImageTransform.ColorDrop;
                Imaging.ATK.PdfDoc render = new Imaging.ATK.PdfDoc();
                System.Drawing.Bitmap bmp = null;
                bmp = render.GetBitmapPage(pdffilename, 0);
                pngfile = render.WritePage(bmp, pdffilename, transf, null);
                renderer.OpenPdfRenderer((pngfile));
                // BlankThreshold is a string parsed with float.Parse in the current culture, so a
                // non-numeric value throws here.
                paged = renderer.IsBlank(float.Parse(this.BlankThreshold), 0, false);
            }
            else
            {
                renderer.OpenPdfRenderer((pdffilename));
                paged = renderer.IsBlank(float.Parse(this.BlankThreshold), 0, false);
            }

            // An IsBlank result of 1 means blank. Results 0 and -1 count as not blank. Any other
            // value logs the renderer's ErrorDetail and also counts as not blank.
            if (paged == 0 || paged == -1) //not blank or error
                blankPage = false;
            else if (paged == 1) //blank found
                blankPage = true;
            else //unknown
            {
                this.OnLogHistory(new AuditArgs(Title, this.Category, renderer.ErrorDetail, Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
                blankPage = false;
            }

            // The page count is read from the TIFF itself, not from the rendered page.
            pagecount = new Imaging.ATK.TiffDoc().GetTiffPageCount(DocFilePath.Path);

            // The renderer is closed before its temporary image and PDF are deleted.
            renderer.ClosePdfRenderer();

            if (pngfile.Length > 0)
                System.IO.File.Delete(pngfile);
            System.IO.File.Delete(pdffilename);


            // Perfrom the search of the image file for blank pages 
            if (pagecount > 0)
            {
                // Only index 0 can ever be added, so Pages holds at most one entry.
                for (int i = 0; i < pagecount; i++)
                {
                    if (blankPage && i == 0)
                    {
                        this.OnLogHistory(new AuditArgs(Title, this.Category, "Blank page found on page " + this.DocFilePath.Index, Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
                        Pages.Add(i);
                    }
                }

                // Every page matches only for a single-frame TIFF whose frame is blank. Example:
                // one blank frame removes the file; four frames with a blank first frame pass [0]
                // to WriteToTiff; no blank frame passes an empty array.
                if (Pages.Count == pagecount)
                    allPagesMatched = true;

                if (allPagesMatched) //blank found, remove
                {
                    try
                    {
                        // Here the entry is removed from FilePages before the file is deleted, so
                        // it leaves the list even if the delete fails.
                        Processor.Process.FilePages.RemoveAll(x => x.Path == DocFilePath.Path);
                        System.IO.File.Delete(DocFilePath.Path);

                        if (!string.IsNullOrEmpty(DocFilePath.Thumbnail))
                            System.IO.File.Delete(DocFilePath.Thumbnail);

                        if (System.IO.File.Exists(System.IO.Path.ChangeExtension(DocFilePath.Path, ".ocr")))
                            System.IO.File.Delete(System.IO.Path.ChangeExtension(DocFilePath.Path, ".ocr"));

                        if (System.IO.File.Exists(System.IO.Path.ChangeExtension(DocFilePath.Path, ".tvocr")))
                            System.IO.File.Delete(System.IO.Path.ChangeExtension(DocFilePath.Path, ".tvocr"));
                    }
                    catch (Exception ex)
                    {
                        this.OnLogHistory(new AuditArgs(Title, this.Category, "Item deletion error, " + ex.Message, Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
                    }
                }
                else //no blank found, write to new file
                {
                    string nfilepath = WriteToTiff(Pages.ToArray());

                    // The try block below is the body of the else, so the replacement runs only
                    // when a copy was written.
                    if (nfilepath == string.Empty)
                        this.OnLogHistory(new AuditArgs(Title, this.Category, "Failure writing to tiff", Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
                    else
                    try
                    {
                        System.IO.File.Delete(DocFilePath.Path);
                        System.IO.File.Move(nfilepath, DocFilePath.Path);
                    }
                    catch (Exception ex)
                    {
                        this.OnLogHistory(new AuditArgs(Title, this.Category, "File rename error, " + ex.Message, Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
                    }

                }

                // The path is added after both branches, including when the file was removed.
                Result.Add(DocFilePath.Path);
            }
            else
            {
                throw new System.Exception("Unable to obtain a page count for this file");
            }

            return Result;
        }
        /// <summary>
        /// Each PDF page is rendered at 300 dpi and scanned with the given options; the pages with
        /// barcodes decide whether the file is removed, trimmed or left alone.
        /// </summary>
        private List<string> RemoveBarcodePagesPdf(Barcoding.ReadOpts options, ref ProcessContainer Processor)
        {
            List<string> Result = new List<string>();
            List<int> Pages = new List<int>();
            bool allPagesMatched = false;
            O2S.Components.PDFRender4NET.PDFFile file = O2S.Components.PDFRender4NET.PDFFile.Open(DocFilePath.Path);

            for (int i = 0; i < file.PageCount; i++)
            {
                System.Drawing.Bitmap b = file.GetPageImage(i, 300);
                Barcoding.BarReader br = new Barcoding.BarReader(b);
                List<Barcoding.BarCode> bcs = br.ReadBars(options);
                if (bcs != null && bcs.Count > 0)
                {
                    this.OnLogHistory(new AuditArgs(Title, this.Category, "Barcode found on page " + this.DocFilePath.Index, Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
                    Pages.Add(i);
                }
            }

            // A PDF whose every page has a barcode, and also one with zero pages, counts as all
            // matched.
            if (Pages.Count == file.PageCount)
                allPagesMatched = true;
            // The PDF is disposed before any delete or replace touches its file.
            file.Dispose();

            if (allPagesMatched) //barcode found, remove file
            {
                try
                {
                    Processor.Process.FilePages.RemoveAll(x => x.Path == DocFilePath.Path);
                    System.IO.File.Delete(DocFilePath.Path);
                    if (!string.IsNullOrEmpty(DocFilePath.Thumbnail))
                        System.IO.File.Delete(DocFilePath.Thumbnail);

                    if (System.IO.File.Exists(System.IO.Path.ChangeExtension(DocFilePath.Path, ".ocr")))
                        System.IO.File.Delete(System.IO.Path.ChangeExtension(DocFilePath.Path, ".ocr"));

                    if (System.IO.File.Exists(System.IO.Path.ChangeExtension(DocFilePath.Path, ".tvocr")))
                        System.IO.File.Delete(System.IO.Path.ChangeExtension(DocFilePath.Path, ".tvocr"));
                }
                catch (Exception ex)
                {
                    this.OnLogHistory(new AuditArgs(Title, this.Category, "Item deletion error, " + ex.Message, Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
                }
            }
            else if (Pages.Count > 0)
            {
                //Write to new file
                string nfilepath = WriteToPdf(Pages.ToArray());

                // Partial matches write a copy without the matched pages and move it over the
                // original. With no matches the file is left alone and the result stays empty.
                try
                {
                    System.IO.File.Delete(DocFilePath.Path);
                    System.IO.File.Move(nfilepath, DocFilePath.Path);
                }
                catch (Exception ex)
                {
                    this.OnLogHistory(new AuditArgs(Title, this.Category, "File rename error, " + ex.Message, Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
                }

                // The reported path is the numbered name returned by WriteToPdf.
                Result.Add(nfilepath);
            }

            return Result;
        }
        /// <summary>
        /// Tests only page 0 of the PDF for blankness, then removes the file, drops that page, or
        /// keeps the file unchanged.
        /// </summary>
        private List<string> RemoveBlankPagesPdf(Barcoding.ReadOpts options, ref ProcessContainer Processor)
        {
            Ixretix.Imaging.PdfDoc renderer = new Ixretix.Imaging.PdfDoc();
            string pngfile = "";
            int paged = -2;
            // testFilename follows the same {Index}_{name}.pdf pattern as the TIFF variant and is
            // the name passed to WritePage for the colour-dropout image.
            string testFilename = System.IO.Path.GetDirectoryName(DocFilePath.Path) + "\\" + DocFilePath.Index + "_" + System.IO.Path.GetFileNameWithoutExtension(DocFilePath.Path) + ".pdf";

            if (this.ColorDropout)
            {
                Imaging.ATK.ImageTransform transf = Imaging.ATK.ImageTransform.None;
                transf |= Imaging.ATK.ImageTransform.IterativeDeskew;
                transf |= Imaging.ATK.ImageTransform.ColorDrop;
                Imaging.ATK.PdfDoc render = new Imaging.ATK.PdfDoc();
                System.Drawing.Bitmap bmp = null;
                bmp = render.GetBitmapPage(DocFilePath.Path, 0);
                pngfile = render.WritePage(bmp, testFilename, transf, null);
                renderer = new Ixretix.Imaging.PdfDoc();
                renderer.OpenPdfRenderer((pngfile));
                // The colour-dropout branch tests the written image, not the original PDF.
                paged = renderer.IsBlank(float.Parse(this.BlankThreshold), 0, false);
            }
            else
            {
                renderer.OpenPdfRenderer((DocFilePath.Path));
                paged = renderer.IsBlank(float.Parse(this.BlankThreshold), 0, false);
            }

            bool blankPage;
            if (paged == 0 || paged == -1) //not blank or error
                blankPage = false;
            else if (paged == 1) //blank found
                blankPage = true;
            else //unknown
            {
                this.OnLogHistory(new AuditArgs(Title, this.Category, renderer.ErrorDetail, Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
                blankPage = false;
            }

            List<string> Result = new List<string>();
            List<int> Pages = new List<int>();

            bool allPagesMatched = false;

            // Pages ends up either empty or [0].
            if (blankPage)
            {
                this.OnLogHistory(new AuditArgs(Title, this.Category, "Blank page found on page " + this.DocFilePath.Index, Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
                Pages.Add(0);
            }

            // The page count is read from the original PDF, not from the rendered page.
            renderer.ClosePdfRenderer();
            O2S.Components.PDFRender4NET.PDFFile pdf = O2S.Components.PDFRender4NET.PDFFile.Open(DocFilePath.Path);
            // Example: a 1-page blank PDF gives 1 == 1 and is removed; a 5-page PDF with a blank
            // first page passes [0] to WriteToPdf; a non-blank first page keeps the file
            // unchanged.
            if (Pages.Count == pdf.PageCount)
                allPagesMatched = true;
            pdf.Dispose();

            if (pngfile.Length > 0)
                System.IO.File.Delete(testFilename);

            if (allPagesMatched) //blank found, remove file
            {
                try
                {
                    Processor.Process.FilePages.RemoveAll(x => x.Path == DocFilePath.Path);
                    System.IO.File.Delete(DocFilePath.Path);

                    if (!string.IsNullOrEmpty(DocFilePath.Thumbnail))
                        System.IO.File.Delete(DocFilePath.Thumbnail);

                    if (System.IO.File.Exists(System.IO.Path.ChangeExtension(DocFilePath.Path, ".ocr")))
                        System.IO.File.Delete(System.IO.Path.ChangeExtension(DocFilePath.Path, ".ocr"));

                    if (System.IO.File.Exists(System.IO.Path.ChangeExtension(DocFilePath.Path, ".tvocr")))
                        System.IO.File.Delete(System.IO.Path.ChangeExtension(DocFilePath.Path, ".tvocr"));
                }
                catch (Exception ex)
                {
                    this.OnLogHistory(new AuditArgs(Title, this.Category, "Item deletion error, " + ex.Message, Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
                }
            }
            else if (Pages.Count == 0)
            {
                // The file is kept and its own path is reported.
                Result.Add(DocFilePath.Path);
            }
            else            
            {
                //Write to new file
                string nfilepath = WriteToPdf(Pages.ToArray());

                try
                {
                    System.IO.File.Delete(DocFilePath.Path);
                    System.IO.File.Move(nfilepath, DocFilePath.Path);
                }
                catch (Exception ex)
                {
                    this.OnLogHistory(new AuditArgs(Title, this.Category, "File rename error, " + ex.Message, Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
                }

                // The reported path is the numbered name returned by WriteToPdf.
                Result.Add(nfilepath);
            }
            return Result;
        }

        /// <summary>
        /// Delete Blank/Barcode Pages Supporting Functions
        /// </summary>
        private string WriteToPdf(int[] PagesToDelete)
        {
            // PageManager.DeletePages returns the current PDF without the listed page indexes, as
            // an in-memory stream.
            AsTK.PageManager pm = new AsTK.PageManager(DocFilePath.Path);
            System.IO.MemoryStream MergedStream = pm.DeletePages(PagesToDelete);

            string filename = System.IO.Path.GetFileNameWithoutExtension(DocFilePath.Path);
            string extension = System.IO.Path.GetExtension(DocFilePath.Path);
            // Picks the first free name of the form name_NNNN.ext in OutputPath, starting at
            // _0001. Example: report.pdf with report_0001.pdf already present becomes
            // report_0002.pdf. Past 9999 the suffix grows to five digits.
            int i = 1;
            string pgext = "_" + i.ToString().PadLeft(4, '0');
            while (System.IO.File.Exists(OutputPath + filename + pgext + extension))
            {
                i += 1;
                pgext = "_" + i.ToString().PadLeft(4, '0');
            }
            filename = OutputPath + filename + pgext + extension;
            // FileMode.Create would overwrite, but the loop above has already chosen a name that
            // did not exist.
            System.IO.FileStream fs = new System.IO.FileStream(filename, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite);
            MergedStream.WriteTo(fs);
            fs.Close();

            pm = null;
            return filename;
        }
        /// <summary>
        /// Uses the same numbered naming as WriteToPdf but writes an already built stream as-is,
        /// flushing before closing.
        /// </summary>
        private string WriteToTiff(System.IO.MemoryStream PagesToSplit)
        {
            string filename = System.IO.Path.GetFileNameWithoutExtension(DocFilePath.Path);
            string extension = System.IO.Path.GetExtension(DocFilePath.Path);
            int i = 1;
            string pgext = "_" + i.ToString().PadLeft(4, '0');
            while (System.IO.File.Exists(OutputPath + filename + pgext + extension))
            {
                i += 1;
                pgext = "_" + i.ToString().PadLeft(4, '0');
            }
            filename = OutputPath + filename + pgext + extension;
            System.IO.FileStream fs = new System.IO.FileStream(filename, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite);
            PagesToSplit.WriteTo(fs);
            fs.Flush();
            fs.Close();

            return filename;
        }
        /// <summary>
        /// Chooses the numbered name, then has DeleteTiffPages write a copy of the current TIFF
        /// without the listed frames. An empty string signals failure, and the callers then keep
        /// the original.
        /// </summary>
        private string WriteToTiff(int[] PagesToDelete)
        {
            string filename = System.IO.Path.GetFileNameWithoutExtension(DocFilePath.Path);
            string extension = System.IO.Path.GetExtension(DocFilePath.Path);
            int i = 1;
            string pgext = "_" + i.ToString().PadLeft(4, '0');
            while (System.IO.File.Exists(OutputPath + filename + pgext + extension))
            {
                i += 1;
                pgext = "_" + i.ToString().PadLeft(4, '0');
            }
            filename = OutputPath + filename + pgext + extension;

            Imaging.ATK.TiffDoc doc = new Imaging.ATK.TiffDoc();
            bool succeed = doc.DeleteTiffPages(DocFilePath.Path, filename, PagesToDelete);
            if (succeed)
            {
                return filename;
            }
            else
            {
                return string.Empty;
            }
        }
    }
}
