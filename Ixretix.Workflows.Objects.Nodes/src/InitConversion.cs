/*
 * Converts a workflow job's files into a PDF, an editable OCR format (RTF, XLS, DOCX, XLSX, PPTX,
 * EPUB, ODT) or a TIFF, depending on the node's numeric Type. Execute first fans a multi-page job
 * out into one child process per page where needed, then settles on one working path in the shared
 * `file` field and branches by Type. For PDF, ConvertDocumentPDF reads `file` directly rather than
 * taking a source argument. For email, it saves each converted attachment's PDF into EmailPages,
 * which Execute then splits into pages or AppendEmailPages merges after the body. Every successful
 * path ends in base.Execute, while failures set the Error status and return an empty string.
 */
using Ixretix.CaptureConnector;
using Ixretix.Capture.Objects.Models;
using Ixretix.ITPDF;
using Ixretix.Imaging;
using Ixretix.Workflows.Logic;
using Ixretix.Workflows.Objects;
using Ixretix.Workflows.Objects.Graph;
using Ixretix.Workflows.Objects.Properties;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Drawing;
using Newtonsoft.Json;
using Ixretix.Mail;
using System.Net.Mail;
using Ixretix.Imaging.eDoc;
using Ixretix.Imaging.ATK;
using TiffDoc = Ixretix.Imaging.ATK.TiffDoc;
using PdfDoc = Ixretix.Imaging.ATK.PdfDoc;
using static Ixretix.Workflows.Logic.SystemFields;
using AsTK;
namespace Ixretix.Workflows.Objects.Nodes
{
    /// <summary>
    /// Workflow node that holds per-run state in its fields, so Execute resets that state before
    /// using it.
    /// </summary>
    public class InitConversion : Conversion
    {
        /// <summary>
        /// Working path for the current run. ConvertDocumentPDF reads this field as its source and
        /// briefly points it at each email attachment during conversion.
        /// </summary>
        string file;

        /// <summary>
        /// Upper-case extensions, because every lookup compares against
        /// Path.GetExtension(...).ToUpper(). The TIFF branch rebuilds it with the same contents
        /// before use.
        /// </summary>
        private List<string> SupportedTiffExtensions = new List<string>() { ".JPG", ".PNG", ".TIF", ".TIFF", ".PCX", ".TGA", ".BMP", ".WMF", ".EMF", ".PSD", ".WBMP", ".GIF", ".TLA", ".PDF" };
        /// <summary>
        /// Paths of PDFs made from email attachments, in attachment order, which are appended after
        /// the message body's PDF.
        /// </summary>
        private List<string> EmailPages = new List<string>();
        public InitConversion(string Key) : base(Key)
        {

        }
        /// <summary>
        /// Returns an empty string on every failure after setting Error status where the branch
        /// does, and otherwise returns the result of base.Execute. Type 1 is PDF, types 2, 3, 8, 9,
        /// 10, 12 and 14 are editable OCR formats, and any other value of 0 or below is TIFF.
        /// </summary>
        public override string Execute(ref ProcessContainer Processor)
        {
            // ConvertDocumentPDF only ever appends to this list, so a fresh list keeps attachments
            // from an earlier call on this node out of the current job.
            EmailPages = new List<string>();
            
                // Only Type 0 skips the licence check; every other type, TIFF included when it is
                // negative, needs the "PDF" feature on the Capture API before anything is touched.
                if (Type != 0 && !new CaptureConnector.CaptureApi(ConfigurationManager.AppSettings["CaptureApi"], Processor.ServiceName, Processor.Process.ThreadToken, Processor.UID, false).Requests.Licenses.CheckFeaturesLicense("PDF"))
                {
                    Processor.Process.Status = ProcessStatus.Error;
                    OnLogHistory(new AuditArgs(Title, Category, "Engine is not Licensed for PDF or EDoc Conversion", Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue == null ? "" : Processor.Process.Queue.Key));
                    return "";
                }

                // Each property's stored coordinates are cleared, because the conversion produces
                // a new file whose layout no longer matches them.
                foreach (var property in Processor.Process.Properties)
                    FieldLogic.ClearCoordinates(property, false);

                // A job is split here when there is no TargetFile, it has two or more pages, and
                // the Type is not an editable format, since those types merge their pages instead.
                // For example, three pages with Type 1 produce three subprocesses.
                if (Processor.Process.TargetFile == null && Processor.Process.FilePages.Count != 1 && Type != 2 && Type != 3 && Type != 8 && Type != 9 && Type != 10 && Type != 12 && Type != 14 && Processor.Process.FilePages.Count != 0)
                {
                    var pId = Processor.Process.ID;
                    foreach (var target in Processor.Process.FilePages)
                    {
                        // Stale OCR sidecar files next to each page are removed so the child
                        // process starts without old recognition data.
                        if (File.Exists(Path.ChangeExtension(target.Path, ".ocr")))
                            File.Delete(Path.ChangeExtension(target.Path, ".ocr"));
                        if (File.Exists(Path.ChangeExtension(target.Path, ".tvocr")))
                            File.Delete(Path.ChangeExtension(target.Path, ".tvocr"));

                        // A JSON round-trip makes an independent copy of the parent, so each
                        // child's changes below do not touch the parent. Only members that
                        // Json.NET serializes are carried over.
                        Process subprocess = JsonConvert.DeserializeObject<Process>(JsonConvert.SerializeObject(Processor.Process));
                        subprocess.TargetFile = target;
                        subprocess.ParentID = pId;
                        subprocess.FilePages = new List<Page>();
                        subprocess.Status = ProcessStatus.InitImaging;
                        OnSubprocess(subprocess);
                    }
                    // The parent keeps its saved ID, gives up its pages and moves to PostImaging,
                    // so the per-page work continues only in the subprocesses raised above.
                    Processor.Process.ID = pId;
                    Processor.Process.TargetFile = null;
                    Processor.Process.ParentID = 0;
                    Processor.Process.FilePages = new List<Page>();
                    Processor.Process.Status = ProcessStatus.PostImaging;
                    return base.Execute(ref Processor);
                }

                // The field is cleared so a path from an earlier run cannot be used as the source.
                file = string.Empty;

                // A single file is used as it is for a child process (TargetFile set) or a
                // one-page job of a non-editable Type. Editable types and page-less jobs fall to
                // the File property instead, or to a new GUID name in the first page's folder that
                // keeps that page's extension.
                if (Processor.Process.TargetFile != null || (Processor.Process.FilePages.Count == 1 && !(Type == 2 || Type == 3 || Type == 8 || Type == 9 || Type == 10 || Type == 12 || Type == 14)))
                {
                    file = Processor.Process.TargetFile != null ? Processor.Process.TargetFile.Path : Processor.Process.FilePages[0].Path;
                }
                else
                {
                    file = Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value;
                    if (string.IsNullOrEmpty(file))
                        file = Path.Combine(Path.GetDirectoryName(Processor.Process.FilePages.First().Path), Guid.NewGuid().ToString() + Path.GetExtension(Processor.Process.FilePages.First().Path));

                }

                // Sidecars of the resolved file are also removed, because the conversion below
                // rewrites that file.
                if (File.Exists(Path.ChangeExtension(file, ".ocr")))
                    File.Delete(Path.ChangeExtension(file, ".ocr"));

                if (File.Exists(Path.ChangeExtension(file, ".tvocr")))
                    File.Delete(Path.ChangeExtension(file, ".tvocr"));

                if (Type == 1)
                {
                    OnLogHistory(new AuditArgs(Title, Category, "Starting Convert to PDF on " + Processor.ServiceName + " using core " + Processor.OCRLoader.Key, Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue == null ? "" : Processor.Process.Queue.Name));

                    try
                    {
                        // The output PDF is built in the same folder with the same base name, for
                        // example C:\in\a.docx becomes C:\in\a.pdf.
                        string pdf = Path.GetDirectoryName(file) + @"\" + Path.GetFileNameWithoutExtension(file) + ".pdf";
                        // The returned path can differ from pdf, because the OCR branch of
                        // ConvertDocumentPDF returns whatever file the engine actually wrote.
                        var res = ConvertDocumentPDF(pdf, Processor);
                        // A missing result means nothing was produced. Only a child process is
                        // marked Error, and a top-level job continues unchanged through
                        // base.Execute.
                        if (File.Exists(res))
                        {
                            File.Delete(file);
                        }
                        else
                        {
                            OnLogHistory(new AuditArgs(Title, Category, "Skipping non image based file:" + file, Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue == null ? "" : Processor.Process.Queue.Name));
                            if (Processor.Process.TargetFile != null)
                            {
                                Processor.Process.Status = ProcessStatus.Error;
                            }
                            return base.Execute(ref Processor);
                        }

                        file = res;

                        // Multi-page Type 1 jobs were already fanned out above, so this branch is
                        // only reached when the job had no pages and the file came from the File
                        // property.
                        if (Processor.Process.TargetFile == null && Processor.Process.FilePages.Count != 1 && File.Exists(file))
                        {
                            OnLogHistory(new AuditArgs(Title, Category, "Separating image pages", Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue == null ? "" : Processor.Process.Queue.Name));
                            List<Page> pages = new List<Page>();
                            if (Path.GetExtension(file).ToUpper() == ".PDF")
                            {
                                // The body PDF is split into single pages numbered from 1, and
                                // each attachment PDF's pages continue the numbering. For example,
                                // after 3 body pages the first attachment page starts at 4.
                                pages = DocumentLogic.ConverttoPages(DocumentLogic.SplitPdf(file, 1), false, 1);
                                foreach (var item in EmailPages)
                                {
                                    pages.AddRange(DocumentLogic.ConverttoPages(DocumentLogic.SplitPdf(item, 1), false, pages.Count() + 1));
                                }
                            }

                            // The whole file and the attachment PDFs are deleted once split, since
                            // the job now refers only to the page files.
                            File.Delete(file);
                            foreach (var item in EmailPages)
                            {
                                File.Delete(item);
                            }
                            Processor.Process.FilePages = pages;
                            Processor.Process.PageCount = pages.Count();
                            Processor.Process.TargetFile = null;
                            // The File property is emptied with zero confidence because the
                            // content now lives in FilePages, not in one file.
                            Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value = "";
                            Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Confidence = 0;

                        }
                        else if (Processor.Process.TargetFile != null)
                        {
                            // A child or single-page job keeps one file, so the attachment PDFs
                            // are merged onto it in place and the same path is recorded again.
                            file = AppendEmailPages(file);
                            Processor.Process.TargetFile.Path = file;
                        }
                        else if (Processor.Process.FilePages.Count == 1)
                        {
                            file = AppendEmailPages(file);
                            Processor.Process.FilePages[0].Path = file;
                        }
                    }
                    catch (Exception exc)
                    {
                        // Failures in any converter, the split or the merge, including an
                        // attachment that cannot become a PDF, end the run with Error.
                        Processor.Process.Status = ProcessStatus.Error;
                        OnLogHistory(new AuditArgs(Title, Category, "PDF conversion failed: " + exc.Message, Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue == null ? "" : Processor.Process.Queue.Name));
                        return "";
                    }

                    OnLogHistory(new AuditArgs(Title, Category, "Finishing Convert to PDF", Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue == null ? "" : Processor.Process.Queue.Name));
                    // System fields are refreshed from the file path, which may now be a .pdf
                    // instead of the original.
                    SystemFields.UpdateSystemFields(Processor, SystemFields.SystemFieldTypes.FilePath);
                    // A child process is finished after its conversion. A top-level job keeps its
                    // status for later nodes.
                    if (Processor.Process.TargetFile != null)
                    {
                        Processor.Process.Status = ProcessStatus.Completed;
                    }

                    return base.Execute(ref Processor);
                }
                else if (Type > 1)
                {
                    OnLogHistory(new AuditArgs(Title, Category, "Starting conversion", Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue == null ? "" : Processor.Process.Queue.Name));
                    string ext = "";
                    // The numeric Type is passed straight to the OCR engine as its mode, except
                    // RTF, which sends mode 0.
                    int ocrType = Type;

                    switch (Type)
                    {
                        case 2:
                            ext = ".rtf";
                            ocrType = 0;
                            break;
                        case 3:
                            ext = ".xls";
                            break;
                        case 8:
                            ext = ".docx";
                            break;
                        case 9:
                            ext = ".xlsx";
                            break;
                        case 10:
                            ext = ".pptx";
                            break;
                        case 12:
                            ext = ".epub";
                            break;
                        case 14:
                            ext = ".odt";
                            break;
                        // Types 4 to 7, 11, 13 and anything above 14 have no output format here
                        // and stop the job.
                        default:
                            Processor.Process.Status = ProcessStatus.Error;
                            OnLogHistory(new AuditArgs(Title, Category, "Conversion failed: Invalid OCR type", Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue == null ? "" : Processor.Process.Queue.Name));
                            return "";
                    }

                    // Before OCR, the pages of an editable-format job are merged into one file in
                    // Index order, as a PDF with LZW or as a TIFF with CCITT4. Pages matching
                    // neither branch fail the merge and are kept.
                    if ((Processor.Process.FilePages.Count > 0) && (ocrType == 0 || Type == 3 || Type == 8 || Type == 9 || Type == 10 || Type == 12 || Type == 14))
                    {
                        // Every Type that passes the switch is in the condition above, so in
                        // practice this runs whenever the job has any pages. The working file is
                        // then a File-property or GUID path, never a page itself.
                        try
                        {
                            Merge m = new Merge();
                            // The merge order follows each page's Index, not the list's stored
                            // order.
                            List<string> files = Processor.Process.FilePages.OrderBy(o => o.Index).Select(o => o.Path).ToList();
                            foreach (var page in Processor.Process.FilePages)
                            {
                                if (File.Exists(Path.ChangeExtension(page.Path, ".ocr")))
                                    File.Delete(Path.ChangeExtension(page.Path, ".ocr"));
                            }
                            // The check is a case-insensitive suffix match on the whole path, not
                            // an exact extension comparison.
                            if (files.All(p => p.EndsWith("pdf", StringComparison.CurrentCultureIgnoreCase)))
                            {

                                // The merged output takes the working file's folder and base name
                                // with the merged format's extension.
                                file = Path.GetDirectoryName(file) + @"\" + Path.GetFileNameWithoutExtension(file) + ".pdf";
                                m.ImageEncoder = Encoders.LZW;

                                if (!m.MergeAsPdfs(files, file))
                                    throw new Exception(m.ErrorMessage);

                            }
                            else if (files.All(p => p.EndsWith("tif", StringComparison.CurrentCultureIgnoreCase) || p.EndsWith("tiff", StringComparison.CurrentCultureIgnoreCase)))
                            {
                                file = Path.GetDirectoryName(file) + @"\" + Path.GetFileNameWithoutExtension(file) + ".tif";
                                m.ImageEncoder = Encoders.CCITT4;
                                if (!m.MergeImages(files, file))
                                    throw new Exception(m.ErrorMessage);
                            }
                            else
                                throw new Exception("Pages are not all PDF or all TIFF files.");

                            // The File property now points at the merged document with full
                            // confidence, and the pages are deleted and the list is cleared, so
                            // OCR below sees one file.
                            Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value = file;
                            Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Confidence = 100;

                            foreach (var page in Processor.Process.FilePages)
                            {
                                File.Delete(page.Path); 
                            }
                            Processor.Process.FilePages.Clear();
                        }
                        catch (Exception exc)
                        {
                            Processor.Process.Status = ProcessStatus.Error;
                            OnLogHistory(new AuditArgs(Title, Category, "Page merging failed: " + exc.Message, Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue == null ? "" : Processor.Process.Queue.Name));
                            return "";
                        }
                    }

                    try
                    {
                        // The engine is built from the processor's loaded OCR core.
                        FullPageOcr its = new FullPageOcr(Processor.OCRLoader.Value);

                        // The requested output is the working file's name with the target
                        // extension, but the result is read back from its.OutputFile, which the
                        // engine sets.
                        string outfile = Path.GetDirectoryName(file) + @"\" + Path.GetFileNameWithoutExtension(file) + ext;
                        its.OCRDocument(file, outfile, Processor.Process.WorkflowName, ocrType, false);

                        // Only a produced output replaces the source. Otherwise the source is
                        // kept, the status is unchanged and the job still continues.
                        if (!string.IsNullOrEmpty(its.OutputFile))
                        {
                            File.Delete(file);
                            Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value = its.OutputFile;
                            Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Confidence = 100;
                            SystemFields.UpdateSystemFields(Processor, SystemFields.SystemFieldTypes.FilePath);
                        }
                        else
                        {
                            OnLogHistory(new AuditArgs(Title, Category, "Conversion Failed : Unsupported Document", Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue == null ? "" : Processor.Process.Queue.Name));
                        }
                    }
                    catch (Exception exc)
                    {
                        Processor.Process.Status = ProcessStatus.Error;
                        OnLogHistory(new AuditArgs(Title, Category, "Conversion failed: " + exc.Message, Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue == null ? "" : Processor.Process.Queue.Name));
                        return "";
                    }
                    if (ocrType != 0 && Type != 3 && Type != 8 && Type != 9 && Type != 10 && Type != 12 && Type != 14)
                    {
                        Processor.Process.Status = ProcessStatus.Completed;
                    }
                    return base.Execute(ref Processor);
                }
                else
                {
                    // This branch runs for Type 0 or lower, meaning TIFF conversion.
                    SupportedTiffExtensions = new List<string>() { ".JPG", ".PNG", ".TIF", ".TIFF", ".PCX", ".TGA", ".BMP", ".WMF", ".EMF", ".PSD", ".WBMP", ".GIF", ".TLA", ".PDF" };
                    // TIFF conversion applies only to listed non-TIFF inputs, and files that are
                    // already .tif or .tiff pass through unchanged. Every page of the source is
                    // written, so a multi-page PDF becomes a multi-page TIFF.
                    if (Path.GetExtension(file).ToUpper() != ".TIFF" && Path.GetExtension(file).ToUpper() != ".TIF" && SupportedTiffExtensions.Contains(Path.GetExtension(file).ToUpper()))
                    {
                        OnLogHistory(new AuditArgs(Title, Category, "Starting Convert to Tiff", Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue == null ? "" : Processor.Process.Queue.Name));
                        try
                        {
                            // The TIFF is written beside the source with the same base name and a
                            // .tif extension.
                            string tiff = Path.GetDirectoryName(file) + @"\" + Path.GetFileNameWithoutExtension(file) + ".tif";
                            TiffDoc td = new TiffDoc();
                            // Merging a one-item list writes a TIFF from that single source file.
                            td.MergeFiles(new List<string> { file }, tiff, false);
                            // The source is deleted right away. Excluding .tif and .tiff inputs
                            // above keeps this from deleting the new file.
                            File.Delete(file);

                            // A child process keeps a single file, so only its path changes.
                            if (Processor.Process.TargetFile != null)
                                Processor.Process.TargetFile.Path = tiff;

                            file = tiff;

                            // A top-level job is split into per-page TIFFs in the same folder,
                            // numbered from 1, and the combined TIFF is deleted afterwards.
                            if (File.Exists(file) && Processor.Process.TargetFile == null)
                            {
                                OnLogHistory(new AuditArgs(Title, Category, "Separating image pages", Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue == null ? "" : Processor.Process.Queue.Name));
                                List<Page> pages = new List<Page>();
                                if (Path.GetExtension(file).ToUpper() == ".TIF" || Path.GetExtension(file).ToUpper() == ".TIFF")
                                {
                                    TiffDoc ed = new TiffDoc();
                                    pages = DocumentLogic.ConverttoPages(ed.SplitAllPages(file, Path.GetDirectoryName(file)), false, 1);
                                }
                                // A null result from the split means the page count could not be
                                // read, which ends the job with Error.
                                if (pages == null)
                                {
                                    OnLogHistory(new AuditArgs(Title, Category, "Unable to obtain a page count for this file: " + file, Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue == null ? "" : Processor.Process.Queue.Name));
                                    Processor.Process.Status = ProcessStatus.Error;
                                    return "";
                                }
                                File.Delete(file);
                                Processor.Process.FilePages = pages;
                                Processor.Process.PageCount = pages.Count();
                                Processor.Process.TargetFile = null;

                            }
                            // this logic handles the updation for file properties
                            SystemFields.UpdateSystemFields(Processor, SystemFields.SystemFieldTypes.FilePath);
                        }
                        catch (Exception exc)
                        {
                            // Any failure while writing, deleting or splitting ends the job with
                            // Error and an empty result.
                            Processor.Process.Status = ProcessStatus.Error;
                            OnLogHistory(new AuditArgs(Title, Category, "TIFF conversion failed: " + exc.Message, Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue == null ? "" : Processor.Process.Queue.Name));
                            return "";
                        }
                    }
                    else
                    {
                        // This message is also logged for files that are already TIFF, which pass
                        // through unchanged.
                        OnLogHistory(new AuditArgs(Title, Category, "TIFF conversion not supported for : " + Path.GetExtension(file).ToUpper(), Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue == null ? "" : Processor.Process.Queue.Name));
                    }
                    // As in the PDF branch, only a child process is marked Completed here.
                    if (Processor.Process.TargetFile != null)
                    {
                        Processor.Process.Status = ProcessStatus.Completed;
                    }
                    return base.Execute(ref Processor);
                }
            
        }

        /// <summary>
        /// Converts the file named by the `file` field to PDF at pdf and returns the path actually
        /// produced. That path is pdf for Office and mail files, and the OCR engine's OutputFile
        /// for everything else. Email attachments are converted by recursive calls, which add their
        /// PDFs to EmailPages.
        /// </summary>
        private string ConvertDocumentPDF(string pdf, ProcessContainer Processor)
        {
            // The Word and Excel format lists are compared against upper-cased extensions.
            SupportedImageTypes sup = new SupportedImageTypes();
            if (sup.SupportedWordFormats.Contains(Path.GetExtension(file).ToUpper()))
            {
                WordDoc doc = new WordDoc();
                if (!doc.SaveAllAsPdf(file, pdf))
                    throw new Exception("Word Conversion Error: " + doc.ErrorInfo);
            }
            else if (sup.SupportedExcelFormats.Contains(Path.GetExtension(file).ToUpper()))
            {
                ExcelDoc doc = new ExcelDoc();
                if (!doc.SaveAllAsPdf(file, pdf))
                    throw new Exception("Word Conversion Error: " + doc.ErrorInfo);
            }
            else if (Path.GetExtension(file).ToLower() == ".pptx" || Path.GetExtension(file).ToLower() == ".ppt")
            {
                PowerPointDoc doc = new PowerPointDoc();
                if (Path.GetExtension(file).ToUpper() == ".PPT" && !doc.SaveAllAsPdf(file, pdf, PowerPointDoc.SlideType.PowerPoint))
                    throw new Exception("PPT Conversion Error: " + doc.ErrorInfo);

                else if (Path.GetExtension(file).ToUpper() == ".PPTX" && !doc.SaveAllAsPdf(file, pdf, PowerPointDoc.SlideType.PowerPointOpenXml))
                    throw new Exception("PPTX Conversion Error: " + doc.ErrorInfo);
            }
            else if (Path.GetExtension(file).ToLower() == ".eml" || Path.GetExtension(file).ToLower() == ".msg")
            {
                // Attachments are converted before the message body, and `file` and pdf are
                // swapped for each attachment and restored afterwards.
                MailDoc doc = new MailDoc();
                var initPdf = DocumentLogic.ChangeExtensionToPDF(file);
                var mf = new MailFile(file);
                // Inline images are only turned into attachments when the EmailPageInlineImages
                // setting exists and equals TRUE, ignoring case.
                if (ConfigurationManager.AppSettings.AllKeys.Contains("EmailPageInlineImages") && ConfigurationManager.AppSettings["EmailPageInlineImages"].ToUpper() == "TRUE")
                    mf.GenerateInlineAttachments();
                var att = DocumentLogic.GetAttachments(mf.Attachments).ToArray();
                // The index advances for every entry in att, including ones that fail to save, so
                // it matches each entry's position in that array.
                int index = -1;
                var orgFile = file;
                var orgPdf = pdf;
                foreach (var item in att)
                {
                    index++;
                    // Characters that are invalid in file names are removed, for example "a:b.pdf"
                    // becomes "ab.pdf", and the attachment is saved in the email's folder.
                    var tempFile = Path.GetDirectoryName(file) + @"\" + string.Concat(item.Split(System.IO.Path.GetInvalidFileNameChars()));

                    tempFile = DocumentLogic.RenameFileName(tempFile);

                    if (mf.GetAttachmentById(index, tempFile) && File.Exists(tempFile))
                    {
                        // A non-PDF attachment is converted through this same method, and the
                        // extracted original is deleted. A nested email recurses again and adds
                        // its own attachments too.
                        if (Path.GetExtension(tempFile).ToUpper() != ".PDF")
                        {
                            file = tempFile;
                            pdf = Path.GetDirectoryName(file) + @"\" + Path.GetFileNameWithoutExtension(file) + ".pdf";
                            tempFile = ConvertDocumentPDF(pdf, Processor);
                            File.Delete(file);
                        }
                        // An attachment whose result is still not a PDF stops the whole
                        // conversion, which Execute reports as an error.
                        if (Path.GetExtension(tempFile).ToUpper() != ".PDF")
                            throw new Exception("Attachments could not be converted along with email.");
                        EmailPages.Add(tempFile);
                    }
                }
                // The original email path and target are restored before the body is rendered,
                // because the attachment loop overwrote both.
                file = orgFile;
                pdf = orgPdf;
                // MSG files are rendered as Outlook messages and EML files as Internet messages.
                // Other extensions cannot reach this branch.
                if (Path.GetExtension(file).ToUpper() == ".MSG" && !doc.SaveAllAsPdf(file, pdf, MailDoc.MessageType.Outlook))
                    throw new Exception("MSG Conversion Error: " + doc.ErrorInfo);
                if (Path.GetExtension(file).ToUpper() == ".EML" && !doc.SaveAllAsPdf(file, pdf, MailDoc.MessageType.Internet))
                    throw new Exception("EML Conversion Error: " + doc.ErrorInfo);

            }
            else
            {
                // Images, PDFs and any other types fall through to the OCR engine in mode 4, which
                // produces the PDF.
                FullPageOcr fpo = new FullPageOcr(Processor.OCRLoader.Value);
                CaptureApi capture = new CaptureApi(ConfigurationManager.AppSettings["CaptureApi"], Processor.ServiceName, Processor.Process.ThreadToken, Processor.UID,false);

                bool ocr = true;
                // Without templates, ocr stays true and OCRRequired alone decides. With templates,
                // PDF or TIFF input runs recognition only if this page's Index is in the analysed
                // page range, and other input runs it if that range has any page.
                if (Processor.Templates != null && Processor.Templates.Count > 0)
                {
                    var templates = OCRLogic.LoadTemplateList(Processor.Templates, capture);
                    if (Path.GetExtension(file).ToLower() == ".pdf" || Path.GetExtension(file).ToLower() == ".tiff" || Path.GetExtension(file).ToLower() == ".tif")
                    {
                        if (Processor.Process.TargetFile != null || Processor.Process.FilePages.Count != 0)
                        {
                            // The TargetFile's Index is preferred, and the first page's Index is
                            // used otherwise. The guard above ensures one of them exists.
                            var pageIndex = Processor.Process.TargetFile?.Index ?? Processor.Process.FilePages[0].Index;
                            ocr = OCRLogic.AnalyzePageRange(templates, Processor.Process.PageCount, Processor.Process.WorkflowName).Contains(pageIndex);
                        }
                    }
                    else
                        ocr = OCRLogic.AnalyzePageRange(templates, Processor.Process.PageCount, Processor.Process.WorkflowName).Count > 0;
                }

                // Recognition runs only when the process requires OCR and the template check
                // allowed it. The output path is then taken from the engine, since Execute checks
                // that file's existence.
                fpo.OCRDocument(file, pdf, Processor.Process.WorkflowName, 4, Processor.Process.OCRRequired && ocr);
                pdf = fpo.OutputFile;
            }

            return pdf;
        }

        /// <summary>
        /// Merges the given PDF followed by every EmailPages file, in order, and leaves the result
        /// at the original path, so the caller's path stays valid. With no email pages, the input
        /// is returned untouched.
        /// </summary>
        private string AppendEmailPages(string pdf)
        {
            if (EmailPages.Count == 0)
                return pdf;
            // A GUID temporary name in the same folder avoids clashing with the input PDF, which
            // still exists while the merge runs.
            string merged = Path.Combine(Path.GetDirectoryName(pdf), Guid.NewGuid().ToString() + ".pdf");
            Merge m = new Merge();
            m.ImageEncoder = Encoders.LZW;
            List<string> files = new List<string>() { pdf };
            files.AddRange(EmailPages);
            if (!m.MergeAsPdfs(files, merged))
                throw new Exception(m.ErrorMessage);
            // The input and attachment PDFs are deleted before the move, since File.Move throws
            // when the destination already exists.
            File.Delete(pdf);
            foreach (var item in EmailPages)
                File.Delete(item);
            File.Move(merged, pdf);
            return pdf;
        }
    }
}
