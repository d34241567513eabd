/*
 * Splits the pages of one capture process into several documents, using a fixed page count (Type
 * 2), blank pages (Type 0) or barcodes (Type 1). Execute sorts the pages by index and walks them
 * in order. At each split point it clones the whole process by a JSON round trip, gives the clone
 * the pages gathered so far, points it at the target of the first outgoing edge and marks it as a
 * sub-process. The first clone is held back while later clones go out through OnSubprocess. After
 * the loop the leftover pages are emitted too, the held-back first document takes over the
 * processor, and the base Separation.Execute runs on whatever process is then current.
 */
using Newtonsoft.Json;
using Ixretix.Barcoding;
using Ixretix.CaptureConnector;
using Ixretix.Imaging;
using Ixretix.Imaging.ATK;
using Ixretix.ITPDF;
using Ixretix.OCR.Zonal;
using Ixretix.Workflows.Logic;
using Ixretix.Workflows.Objects.Graph;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Linq;

namespace Ixretix.Workflows.Objects.Nodes
{
    public class InitSeparation : Separation
    {
        public enum SeparationType
        {
            Count = 1,
            Barcode = 2,
            Blank = 3
        }
        public InitSeparation( string Key) : base(Key){ }

        /// <summary>
        /// Returns an empty string when the barcode license check fails or page-count splitting
        /// throws, leaving the process in NodeError; otherwise it returns the result of
        /// base.Execute. Every split routes the new document to Edges[0].TargetNode, so the node
        /// needs at least one outgoing edge whenever a split can happen.
        /// </summary>
        public override string Execute(ref ProcessContainer Processor)
        {
            List<Page> subPages;
            Process NestedProcess;
            string result;
            // Only barcode mode needs the licensed feature. The check runs before the pages are
            // sorted or touched, so a refusal leaves the page list exactly as it came in.
            if (Type == 1)
            {
                CaptureApi api = new CaptureApi(ConfigurationManager.AppSettings["CaptureApi"], Processor.ServiceName, Processor.Process.ThreadToken, Processor.UID);
                if (!api.Requests.Licenses.CheckFeaturesLicense("BCO"))
                {
                    Processor.Process.Status = StatusTypes.NodeError;
                    OnLogHistory(new AuditArgs(Title, Category, "Engine is not Licensed for Barcode Operations", Processor.Process.Status,Processor.Process.ID,Processor.Process.Queue!=null ? Processor.Process.Queue.Name : ""));
                    return "";
                }
            }
            subPages = new List<Page>();
            // Sorting by Index first means every mode splits in page order, so each emitted
            // document holds a contiguous run of pages.
            Processor.Process.FilePages = Processor.Process.FilePages.OrderBy(o => o.Index).ToList();
            // NestedProcess holds the first document split off. It stays null when no split
            // happens, and the hand-over block after the switch is then skipped.
            NestedProcess = null;
            switch (Type)
            {
                case 2:
                    OnLogHistory(new AuditArgs(Title, Category, "Starting Page Count Separation", Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name:""));
                    // When PageCount is not below the process's page count, the process is left
                    // whole. With PageCount 0 the check in the loop fires only on the first page,
                    // because the list is empty there, which yields one empty sub-process and no
                    // further splits.
                    if (PageCount < Processor.Process.PageCount)
                    {
                        try
                        {
                            foreach (Page p in Processor.Process.FilePages)
                            {
                                // The check runs before the current page is added, so a full chunk
                                // is emitted when the next page arrives. With PageCount 3 and
                                // pages 1 to 7, pages 1-3 become NestedProcess, pages 4-6 go out
                                // through OnSubprocess, and page 7 stays in the current process.
                                if (subPages.Count == PageCount)
                                {
                                    Process subProcess = JsonConvert.DeserializeObject<Process>(JsonConvert.SerializeObject(Processor.Process)); //Deep Clone
                                    // The clone takes over the subPages list itself. A fresh list
                                    // is started after the split so later pages never land in a
                                    // document that has already been split off.
                                    subProcess.FilePages = subPages;
                                    subProcess.CurrentNode = Edges[0].TargetNode;
                                    subProcess.PageCount = subPages.Count();
                                    subProcess.ParentID = Processor.Process.ID;
                                    subProcess.ThreadToken = Processor.Process.ThreadToken;
                                    subProcess.Status = StatusTypes.SubProcess;
                                    // The clone is wrapped in a temporary ProcessContainer with an
                                    // empty loader pair so its own page-count system field is
                                    // refreshed rather than the parent's.
                                    SystemFields.UpdateSystemFields(new ProcessContainer(subProcess, new KeyValuePair<int, AbbyyLoader>(), Processor.ServiceName, Processor.UID), SystemFields.SystemFieldTypes.PageCount);
                                    ProcessLogic.ReorderPages(subProcess);
                                    OnLogHistory(new AuditArgs(Title, Category, "Document Separated on page" + p.Path, Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name :""));
                                    if (NestedProcess == null)
                                        NestedProcess = subProcess;
                                    else
                                        OnSubprocess(subProcess);
                                    subPages = new List<Page>();
                                }                                   
                                subPages.Add(new Page(p.Index, p.Path, p.Thumbnail));
                            }
                        }
                        catch(Exception e)
                        {
                            // On failure, pages whose files no longer exist are dropped and the
                            // count is recomputed, so the process left in NodeError lists only
                            // files still on disk. Sub-processes already sent through OnSubprocess
                            // are not recalled.
                            Processor.Process.FilePages.RemoveAll(x => !File.Exists(x.Path));
                            Processor.Process.PageCount = Processor.Process.FilePages.Count();
                            Processor.Process.Status = StatusTypes.NodeError;
                            OnLogHistory(new AuditArgs(Title, Category, e.Message, Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
                            return "";
                        }
                        // The pages after the last full chunk become the parent's page list. These
                        // are the pages later emitted as the final sub-process.
                        Processor.Process.PageCount = subPages.Count();
                        Processor.Process.FilePages = subPages;
                        ProcessLogic.ReorderPages(Processor.Process);
                    }
                    OnLogHistory(new AuditArgs(Title, Category, "Ending Page Count Separation", Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name:""));
                    break;
                case 0:
                    // The threshold is converted once, through double to float, and the same value
                    // is passed to every IsBlank call in this mode.
                    float readThreshold = (float)Convert.ToDouble(BlankThreshold);
                        OnLogHistory(new AuditArgs(Title, Category, "Starting Blank Page Separation", Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
                    // previousPageBlank changes only for PDF and TIFF pages in duplex mode. A page
                    // of any other type leaves the previous value in place for the next page.
                    bool previousPageBlank = false;
                    Page lastPage = new Page();
                    foreach (Page p in Processor.Process.FilePages)
                    {
                        var ext = Path.GetExtension(p.Path);
                        // nestProcess records that this page caused a split. In duplex mode that
                        // keeps the page itself out of every document.
                        bool nestProcess = false;
                        bool isBlank = false;

                        // Pages with any other extension are never blank, so they stay in the
                        // current document.
                        if (ext.ToUpper() == ".PDF" || ext.ToUpper() == ".TIF" || ext.ToUpper() == ".TIFF") //Blank Pages do not exist in images.
                        {
                            // A missing file is logged and then thrown. No handler in Execute
                            // catches this throw, so the pages gathered so far are not split off.
                            if (!File.Exists(p.Path))
                            {
                                OnLogHistory(new AuditArgs(Title, Category, "Error Finding Document: " + p.Path + " " + p.Index, StatusTypes.NodeError, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
                                throw new Exception("Error Finding Document: " + p);
                            }
                            if (Path.GetExtension(p.Path).ToUpper() == ".PDF")
                            {
                                var checker = new Ixretix.Imaging.PdfDoc();
                                string newPdf = "";

                                int status = -2;
                                // For page index 3 at C:\in\scan.pdf this gives C:\in\3_scan.pdf,
                                // a work file beside the source.
                                string fullpath = Path.GetDirectoryName(p.Path) + "\\" + p.Index + "_" + Path.GetFileNameWithoutExtension(p.Path) + ".pdf";
                                try
                                {
                                    // With ColorDropout, page 0 is rendered to a bitmap and
                                    // rewritten with color removed. The blank test then runs on
                                    // that copy instead of the source.
                                    if (ColorDropout)
                                    {

                                        ImageTransform thresholdTransform = 0;
                                        thresholdTransform = ImageTransform.RemoveColor;
                                        var converter = new Ixretix.Imaging.ATK.PdfDoc();
                                        Bitmap bmp = null;
                                        bmp = converter.GetBitmapPage(p.Path, 0);
                                        newPdf = converter.WritePage(bmp, fullpath, thresholdTransform);
                                        checker = new Ixretix.Imaging.PdfDoc();
                                        checker.OpenPdfRenderer(newPdf);
                                        status = checker.IsBlank(readThreshold);
                                    }
                                    else
                                    {
                                        checker.OpenPdfRenderer(p.Path);
                                        status = checker.IsBlank(readThreshold);
                                    }
                                    // The renderer is closed before the work file is deleted. The
                                    // file at fullpath is removed only when WritePage returned a
                                    // non-empty path, which happens only on the color-dropout
                                    // branch.
                                    checker.ClosePdfRenderer();
                                    if (newPdf.Length > 0)
                                        File.Delete(fullpath);
                                    // IsBlank results map as follows: 1 means blank, and 0 or -1
                                    // mean not blank. Any other value logs the checker's error
                                    // text and counts the page as not blank.
                                    if (status == 0 || status == -1)
                                        isBlank = false;
                                    else if (status == 1)
                                        isBlank = true;
                                    else
                                    {
                                        OnLogHistory(new AuditArgs(Title, Category, checker.ErrorDetail, Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue!=null ? Processor.Process.Queue.Name:"") );
                                        isBlank = false;
                                    }
                                }
                                catch (Exception e)
                                {
                                    // An exception anywhere in rendering or checking is only
                                    // written to the console. The page then counts as not blank,
                                    // because isBlank keeps its false starting value.
                                    Console.WriteLine("Failed to check for page for blankStatus: " + e.Message);
                                }
                                // In simplex mode, any blank page that follows at least one kept
                                // page ends the current document. In duplex mode a split needs two
                                // blank pages in a row ending on an even Index, with more than one
                                // page gathered. For example, with pages 1-6 and pages 3 and 4
                                // blank, page 3 is kept with previousPageBlank set. Page 4 then
                                // splits off pages 1-2 after page 3 is removed, and pages 5-6
                                // remain.
                                if ((!Duplex && isBlank && subPages.Count > 0) /*NON-Duplex*/ || ((Duplex && previousPageBlank && isBlank) && p.Index % 2 == 0 && subPages.Count > 1))/*Duplex*/
                                {

                                    nestProcess = true;
                                    if (Duplex)
                                    {
                                        // The previous page, also blank, was already added to
                                        // subPages. Removing it drops both sides of the blank
                                        // sheet from the document being split off.
                                        subPages.Remove(subPages.Last<Page>());
                                    }
                                    Process subProcess = JsonConvert.DeserializeObject<Process>(JsonConvert.SerializeObject(Processor.Process)); //Deep Clone
                                    subProcess.FilePages = subPages;
                                    subProcess.CurrentNode = Edges[0].TargetNode;
                                    subProcess.PageCount = subPages.Count();
                                    subProcess.ParentID = Processor.Process.ID;
                                    subProcess.ThreadToken = Processor.Process.ThreadToken;
                                    subProcess.Status = StatusTypes.SubProcess;
                                    SystemFields.UpdateSystemFields(new ProcessContainer(subProcess, new KeyValuePair<int, AbbyyLoader>(), Processor.ServiceName, Processor.UID), SystemFields.SystemFieldTypes.PageCount);
                                    ProcessLogic.ReorderPages(subProcess);
                                    OnLogHistory(new AuditArgs(Title, Category, "Document Separated on page " + p.Path, Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue!=null ? Processor.Process.Queue.Name :""));
                                    if (NestedProcess == null)
                                        NestedProcess = subProcess;
                                    else
                                        OnSubprocess(subProcess);
                                    subPages = new List<Page>();
                                }
                                if (Duplex)
                                    previousPageBlank = isBlank;
                            }
                            else if (Path.GetExtension(p.Path).ToUpper() == ".TIF" || Path.GetExtension(p.Path).ToUpper() == ".TIFF") //blank pages
                            {
                                var checker = new Ixretix.Imaging.PdfDoc();
                                string newPdf = "";

                                int status = -2;
                                // TIFF pages are saved as a PDF at the work path so the same PDF
                                // blank test can run on them.
                                string fullpath = Path.GetDirectoryName(p.Path) + "\\" + p.Index + "_" + Path.GetFileNameWithoutExtension(p.Path) + ".pdf";
                                var tifToPDF = new Ixretix.Imaging.TiffDoc();
                                // Unlike the PDF branch, conversion and rendering here sit outside
                                // the try, so their exceptions leave Execute. The try below covers
                                // only the status mapping.
                                tifToPDF.SaveAllAsPdf(p.Path, fullpath);
                                if (ColorDropout)
                                {
                                    ImageTransform thresholdTransform = 0;
                                    thresholdTransform = ImageTransform.RemoveColor;
                                    var converter = new Ixretix.Imaging.ATK.PdfDoc();
                                    Bitmap bmp = null;
                                    bmp = converter.GetBitmapPage(fullpath, 0);
                                    newPdf = converter.WritePage(bmp, fullpath, thresholdTransform);
                                    checker.OpenPdfRenderer(newPdf);
                                    status = checker.IsBlank(readThreshold);
                                }
                                else
                                {
                                    checker.OpenPdfRenderer(fullpath);
                                    status = checker.IsBlank(readThreshold);
                                }
                                checker.ClosePdfRenderer();
                                // The color-dropout output, if any, and the converted work PDF are
                                // both deleted after the check.
                                if (newPdf.Length > 0)
                                    File.Delete(newPdf);
                                File.Delete(fullpath);
                                try
                                {
                                    if (status == 0 || status == -1)
                                        isBlank = false;
                                    else if (status == 1)
                                        isBlank = true;
                                    else
                                    {
                                        OnLogHistory(new AuditArgs(Title, Category, checker.ErrorDetail, Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
                                        isBlank = false;
                                    }
                                }
                                catch (Exception e)
                                {
                                    Console.WriteLine("Failed to check for page for blankStatus: " + e.Message);
                                }
                                // Same split rule and duplex removal as for PDF pages.
                                if ((!Duplex && isBlank && subPages.Count > 0) /*NON-Duplex*/ || ((Duplex && previousPageBlank && isBlank) && p.Index % 2 == 0 && subPages.Count > 1))/*Duplex*/
                                {
                                    nestProcess = true;
                                    if (Duplex)
                                    {
                                        subPages.Remove(subPages.Last<Page>());
                                    }
                                    Process subProcess = JsonConvert.DeserializeObject<Process>(JsonConvert.SerializeObject(Processor.Process)); //Deep Clone
                                    subProcess.FilePages = subPages;
                                    subProcess.CurrentNode = Edges[0].TargetNode;
                                    subProcess.PageCount = subPages.Count();
                                    subProcess.ParentID = Processor.Process.ID;
                                    subProcess.ThreadToken = Processor.Process.ThreadToken;
                                    subProcess.Status = StatusTypes.SubProcess;
                                    SystemFields.UpdateSystemFields(new ProcessContainer(subProcess, new KeyValuePair<int, AbbyyLoader>(), Processor.ServiceName,Processor.UID), SystemFields.SystemFieldTypes.PageCount);
                                    ProcessLogic.ReorderPages(subProcess);
                                    OnLogHistory(new AuditArgs(Title, Category, "Document Separated on page " + p.Path, Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
                                    if (NestedProcess == null)
                                        NestedProcess = subProcess;
                                    else
                                        OnSubprocess(subProcess);
                                    subPages = new List<Page>();
                                }
                                if(Duplex)
                                    previousPageBlank = isBlank;
                            }
                        }

                        // Simplex mode drops every blank page, even one that does not start a
                        // split. Duplex mode keeps blank pages unless they caused the split. Only
                        // this mode copies OCRData into the new Page.
                        if ((Duplex==false && isBlank==false) || (Duplex==true && nestProcess==false) )
                        {
                            subPages.Add(new Page(p.Index, p.Path, p.Thumbnail,p.OCRData));
                        }
                    }
                    // Pages after the last blank separator stay with the current process.
                    Processor.Process.PageCount = subPages.Count();
                    Processor.Process.FilePages = subPages;
                    ProcessLogic.ReorderPages(Processor.Process);
                    break;
                case 1:
                    GdPicture12.GdPictureImaging img = new GdPicture12.GdPictureImaging();
                    GdPicture12.LicenseManager licenseManager = new GdPicture12.LicenseManager();
                    licenseManager.RegisterKEY("GDPICTURE-LICENSE-KEY-PLACEHOLDER");
                    
                    // The read options are built once from the node's settings and reused for
                    // every page.
                    ReadOpts readOptions = new ReadOpts();
                    readOptions.Direction = (Options)Direction;
                    readOptions.ScanInterval = ScanInterval;
                    readOptions.Symbology = (Symbologies)Symbology;
                    readOptions.TextOfInterest = Prefix;
                    readOptions.TextOfInterestPosition = PageLevelBarcodeMatch.Starts;

                    OnLogHistory(new AuditArgs(Title, Category, "Starting Barcode Separation", Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name:""));
                    foreach (Page p in Processor.Process.FilePages)
                    {
                        var ext = Path.GetExtension(p.Path);
                        if (ext.ToUpper() == ".PDF" || ext.ToUpper() == ".TIF" || ext.ToUpper() == ".TIFF")
                        {
                            if (!File.Exists(p.Path))
                            {
                                OnLogHistory(new AuditArgs(Title, Category, "File Missing " + p.Path, Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name:""));
                                throw new Exception("Cannot find file: " + p.Path);
                            }
                            var tifDoc = new Ixretix.Imaging.ATK.TiffDoc();
                            Ixretix.Imaging.ATK.PdfDoc pdoc = new Ixretix.Imaging.ATK.PdfDoc();
                            BarCode[] barcode = null;
                            Bitmap bmp = null;   
                            // GetBitmapPage is called with 0 for every file, in both the PDF and
                            // the TIFF branch.
                            if (Path.GetExtension(p.Path).ToUpper() == ".PDF")
                            {
                                barcode = null;
                                bmp = pdoc.GetBitmapPage(p.Path, 0);
                                // A null bitmap leaves barcode null, so that page never triggers a
                                // split. The bitmap is disposed and the reader closed right after
                                // reading.
                                if (bmp != null)
                                {
                                    BarReader breader = new BarReader(bmp);
                                    barcode = breader.ReadBars(readOptions).ToArray();
                                    bmp.Dispose();
                                    breader.Close();
                                    breader = null;
                                }

                            }
                            else if (Path.GetExtension(p.Path).ToUpper() == ".TIF" || Path.GetExtension(p.Path).ToUpper() == ".TIFF")
                            {
                                barcode = null;
                                bmp = tifDoc.GetBitmapPage(p.Path, 0);
                                if (bmp != null)
                                {
                                    BarReader breader = new BarReader(bmp);
                                    barcode = breader.ReadBars(readOptions).ToArray();
                                    bmp.Dispose();
                                    breader.Close();
                                    breader = null;
                                }
                            }
                            
                            // A barcode page starts the next document rather than ending the
                            // current one, because it is added after the reset. With barcodes on
                            // pages 1 and 4 of five, page 1 finds subPages empty and is simply
                            // added. Page 4 then splits off pages 1-3 as NestedProcess, and pages
                            // 4-5 remain.
                            if (barcode != null && barcode.Length>0 &&  subPages.Count > 0)
                            {
                                Process subProcess = JsonConvert.DeserializeObject<Process>(JsonConvert.SerializeObject(Processor.Process)); //Deep Clone
                                subProcess.FilePages = subPages;
                                subProcess.PageCount = subPages.Count();
                                subProcess.CurrentNode = Edges[0].TargetNode;
                                subProcess.ParentID = Processor.Process.ID;
                                subProcess.ThreadToken = Processor.Process.ThreadToken;
                                subProcess.Status = StatusTypes.SubProcess;
                                // In this mode the pages are reordered before the page-count field
                                // is refreshed, the reverse of the other two modes.
                                ProcessLogic.ReorderPages(subProcess);
                                SystemFields.UpdateSystemFields(new ProcessContainer(subProcess, new KeyValuePair<int, AbbyyLoader>(), Processor.ServiceName, Processor.UID), SystemFields.SystemFieldTypes.PageCount);
                                OnLogHistory(new AuditArgs(Title, Category, "Document Separated on page " + p.Path, Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
                                
                                if (NestedProcess == null)
                                    NestedProcess = subProcess;
                                else
                                    OnSubprocess(subProcess);

                                subPages = new List<Page>();
                            }
                        }
                        // Every page is kept in barcode mode, including pages that are not PDF or
                        // TIFF and pages that failed to render.
                        subPages.Add(new Page(p.Index, p.Path, p.Thumbnail));
                    }
                    Processor.Process.PageCount = subPages.Count();
                    Processor.Process.FilePages = subPages;
                    ProcessLogic.ReorderPages(Processor.Process);
                    break;
            }
            // Runs only if at least one split happened. The pages left in the original process go
            // out as the last sub-process, and the first split-off document takes over the
            // processor. In the seven-page count example, pages 1-3 continue here and page 7
            // leaves as a sub-process.
            if (NestedProcess != null)
            {
                SystemFields.UpdateSystemFields(Processor, SystemFields.SystemFieldTypes.PageCount);
                Processor.Process.CurrentNode = Edges[0].TargetNode;
                // The leftover document gets the original ID as its ParentID, matching the
                // sub-processes emitted during the loop.
                Processor.Process.ParentID = Processor.Process.ID;
                Processor.Process.Status = StatusTypes.SubProcess;
                // The token is saved before the swap so the document taking over carries the
                // original process's thread token.
                string tokenStorage = Processor.Process.ThreadToken;
                // The leftover document is cloned before Processor.Process is replaced. The clone
                // carries the SubProcess status and the edge target set just above.
                OnSubprocess(JsonConvert.DeserializeObject<Process>(JsonConvert.SerializeObject(Processor.Process)));//Deep Clone
                Processor.Process = NestedProcess;
                // The document that continues here gets ParentID 0 and Ready status, unlike the
                // emitted documents, which point at the original ID.
                Processor.Process.ParentID = 0;
                Processor.Process.ThreadToken = tokenStorage;
                Processor.Process.Status = StatusTypes.Ready;
            }
            // The page-count field is refreshed for whichever process is now current before the
            // base separation logic runs. After a swap, that is the first split-off document.
            SystemFields.UpdateSystemFields(Processor, SystemFields.SystemFieldTypes.PageCount);
            result = base.Execute(ref Processor);
            return result;
        }
        
    }
    
}
