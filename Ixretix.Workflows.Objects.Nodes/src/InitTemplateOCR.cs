using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using Ixretix.CaptureConnector;
using Ixretix.OCR.Zonal;
using Ixretix.Workflows.Logic;
using Ixretix.Workflows.Objects.Graph;
using Newtonsoft.Json;

namespace Ixretix.Workflows.Objects.Nodes
{
    /// <summary>
    /// Reads the pages the workflow's OCR templates cover, so the templates can be matched against
    /// them: each such page without a result gets its text in a .ocr file beside it.
    /// </summary>
    public class InitTemplateOCR : TemplateOCR
    {
        public InitTemplateOCR(string Key) : base(Key) { }

        public override string Execute(ref ProcessContainer Processor)
        {
            CaptureApi captureApi = new CaptureApi(ConfigurationManager.AppSettings["CaptureApi"], Processor.ServiceName, Processor.Process.ThreadToken, Processor.UID);
            HashSet<int> pageRange = OCRLogic.AnalyzePageRange(OCRLogic.LoadTemplateList(Processor.Templates, captureApi), Processor.Process.PageCount, Processor.Process.WorkflowName);
            ZoneReader zoneReader = new ZoneReader(Processor.OCRLoader.Value);

            // A page read earlier keeps its result.
            List<Page> pages = Processor.Process.FilePages.Where(p => pageRange.Contains(p.Index) && !File.Exists(Path.ChangeExtension(p.Path, ".ocr"))).ToList();
            foreach (Page page in pages)
                File.WriteAllText(Path.ChangeExtension(page.Path, ".ocr"), JsonConvert.SerializeObject(zoneReader.ReadParagraphs(page.Path, 0, Processor.Process.WorkflowName)));

            OnLogHistory(new AuditArgs(Title, Category, $"Read {pages.Count} template page(s)", Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
            return base.Execute(ref Processor);
        }
    }
}
