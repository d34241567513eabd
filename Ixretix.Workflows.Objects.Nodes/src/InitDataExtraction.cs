/*
 * OCRs the pages of a process, fanning a multi-page process out into one subprocess per page. A
 * process with several pages and no target file is cloned per page through OnSubprocess and then
 * marked Completed itself. A process holding a target file, or a single page, is read with
 * ZoneReader. Its paragraphs are saved as JSON next to the image with an .ocr extension. Pages
 * outside the range OCRLogic derives from the workflow's templates are not read, except that a
 * target file is always read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixretix.Workflows.Objects;
using Ixretix.Workflows.Objects.Graph;
using Ixretix.CaptureConnector;
using System.Configuration;
using Ixretix.OCR;
using System.IO;
using Newtonsoft.Json;
using Ixretix.Workflows.Logic;
using Ixretix.OCR.Zonal;

namespace Ixretix.Workflows.Objects.Nodes
{
    public class InitDataExtraction : DataExtraction
    {
        public InitDataExtraction(string Key) : base(Key) { }
        public override string Execute(ref ProcessContainer Processor)
        {
            // No pages and no target file means nothing to OCR, so routing goes straight on.
            if (Processor.Process.FilePages.Count == 0 && Processor.Process.TargetFile == null)
            {
                OnLogHistory(new AuditArgs(Title, Category, "Zero pages need to be OCRed", Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
                return base.Execute(ref Processor);
            }
            else
            {
                CaptureApi captureApi = new CaptureApi(ConfigurationManager.AppSettings["CaptureApi"], Processor.ServiceName, Processor.Process.ThreadToken, Processor.UID);

                HashSet<int> pageRange = OCRLogic.AnalyzePageRange(OCRLogic.LoadTemplateList(Processor.Templates, captureApi), Processor.Process.PageCount, Processor.Process.WorkflowName);

                // Reached only with at least two pages, since zero pages without a target file
                // returned above.
                if (Processor.Process.TargetFile == null && Processor.Process.FilePages.Count != 1)
                {
                    OnLogHistory(new AuditArgs(Title, Category, "Starting OCR Data Extraction", Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));

                    int parentProcessId = Processor.Process.ID;

                    foreach (Page page in Processor.Process.FilePages)
                    {
                        // A page needs OCR only when it is in the template page range and has no
                        // .ocr file yet. Pages that need it start Idle, the rest start Incomplete.
                        bool ocr = pageRange.Contains(page.Index) && !File.Exists(Path.ChangeExtension(page.Path, ".ocr"));
                        // Each subprocess is a JSON deep copy of the parent, with its page as
                        // target file, the parent's ID as ParentID and an empty page list.
                        Process process = JsonConvert.DeserializeObject<Process>(JsonConvert.SerializeObject(Processor.Process));
                        process.TargetFile = page;
                        process.ParentID = parentProcessId;
                        process.FilePages = new List<Page>();
                        process.Status = ocr ? ProcessStatus.Idle : ProcessStatus.Incomplete;
                        OnSubprocess(process);
                    }

                    // The parent keeps its saved ID, drops its pages and target file, and is
                    // marked Completed, leaving the page work to its subprocesses.
                    Processor.Process.ID = parentProcessId;
                    Processor.Process.TargetFile = null;
                    Processor.Process.ParentID = 0;
                    Processor.Process.FilePages = new List<Page>();
                    Processor.Process.Status = ProcessStatus.Completed;

                    return base.Execute(ref Processor);
                }
                else
                {
                    try
                    {
                        ZoneReader zoneReader = new ZoneReader(Processor.OCRLoader.Value);

                        if (Processor.Process.TargetFile != null)
                        {
                            // Any .tvocr file beside the image is deleted before the new .ocr is
                            // written.
                            if (File.Exists(Path.ChangeExtension(Processor.Process.TargetFile.Path, ".tvocr")))
                                File.Delete(Path.ChangeExtension(Processor.Process.TargetFile.Path, ".tvocr"));

                            File.WriteAllText(Path.ChangeExtension(Processor.Process.TargetFile.Path, ".ocr"), JsonConvert.SerializeObject(zoneReader.ReadParagraphs(Processor.Process.TargetFile.Path, 0, Processor.Process.WorkflowName)));
                        }
                        else if (pageRange.Contains(Processor.Process.FilePages[0].Index) && !File.Exists(Path.ChangeExtension(Processor.Process.FilePages[0].Path, ".ocr")))
                        {
                            if (File.Exists(Path.ChangeExtension(Processor.Process.FilePages[0].Path, ".tvocr")))
                                File.Delete(Path.ChangeExtension(Processor.Process.FilePages[0].Path, ".tvocr"));

                            File.WriteAllText(Path.ChangeExtension(Processor.Process.FilePages[0].Path, ".ocr"), JsonConvert.SerializeObject(zoneReader.ReadParagraphs(Processor.Process.FilePages[0].Path, 0, Processor.Process.WorkflowName)));
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure while reading or writing sets the process to Error and
                        // returns an empty key instead of routing through the base class.
                        Processor.Process.Status = ProcessStatus.Error;
                        OnLogHistory(new AuditArgs(Title, Category, "OCR Data Extraction failed: " + ex.Message, Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
                        return "";
                    }

                    // A process run for a target file is set to Incomplete after OCR, while a
                    // single-page process keeps its status.
                    if (Processor.Process.TargetFile != null)
                    {
                        Processor.Process.Status = ProcessStatus.Incomplete;
                    }

                    return base.Execute(ref Processor);
                }
            }
        }
    }
}
