/*
 * Works out which pages of a captured file need OCR and loads the OCR templates whose zones drive
 * that choice. LoadTemplateList turns template ids, or group ids prefixed "g-", into OcrTemplate
 * objects through the capture API, and loads every template when the list is empty.
 * AnalyzePageRange then merges the page designations of those templates' non-barcode zones, each
 * turned into 1-based page numbers by ParsePages. A named workflow with a validation action that
 * has ValidStorage set makes every page count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Authentication;
using Ixretix.Capture.Objects.Models;
using Ixretix.Workflows.Objects;
using Ixretix.Workflows.Objects.Graph;
using Ixretix.Workflows.Objects.Nodes;

namespace Ixretix.Workflows.Logic
{
    public class OCRLogic
    {
        /// <summary>
        /// Builds the set of 1-based pages to analyse; the HashSet collapses pages named by more
        /// than one zone. The workflow is looked up only when a name is given.
        /// </summary>
        public static HashSet<int> AnalyzePageRange(List<OcrTemplate> Templates, int PageCount, string workflowName)
        {
            if (!string.IsNullOrEmpty(workflowName))
            {
                var workflow = new DataAccess.Workflows().GetWorkflowByName(workflowName);
                // The exact type test means subclasses of Validation do not match. One matching
                // action returns every page at once and the template zones are never read.
                if (workflow.Nodes.Any(n => n.Value.GetType() == typeof(Objects.Nodes.Validation) && ((Objects.Nodes.Validation)n.Value).Actions.Any(act => act.ValidStorage)))
                    return new HashSet<int>(ParsePages("all", PageCount));
            }

            var analyzePages = new HashSet<int>();
            // Barcode zones add no pages, and separator zones count on every page. Example: zones
            // "1-2" and "2,5" plus a separator with PageCount 6 give {1,2,3,4,5,6}, and without
            // the separator give {1,2,5}.
            foreach (var z in Templates.SelectMany(t => t.OcrTemplateZones.Where(z => !z.BarCode)))
                analyzePages.UnionWith(ParsePages(z.IsSeparator ? "all" : z.Pages, PageCount));
            return analyzePages;
        }

        /// <summary>
        /// "first", "last" and "all" match in any case; anything else is read as a comma list of
        /// numbers and "a-b" ranges. Pieces that fail to parse are skipped silently, such as "x",
        /// "1-2-3" or "-3" (the empty left side fails). Pages are neither clamped to PageCount nor
        /// de-duplicated: "2-4,3,9" with PageCount 5 gives [2,3,4,3,9]. A range whose start is
        /// above its end adds nothing, and "last" with PageCount 0 gives [0]. int.TryParse allows
        /// surrounding spaces, so "1, 3" still yields 3.
        /// </summary>
        public static List<int> ParsePages(string PageDesignation, int PageCount)
        {
            var PageList = new List<int>();
            if (PageDesignation.ToLower() == "first")
                PageList.Add(1);
            else if (PageDesignation.ToLower() == "last")
                PageList.Add(PageCount);
            else if (PageDesignation.ToLower() == "all")
            {
                for (var i = 1; i <= PageCount; i++)
                    PageList.Add(i);
            }
            else
            {
                var Ranges = PageDesignation.Split(',');
                foreach (var range in Ranges)
                {
                    if (range.Contains("-"))
                    {
                        var bookEnds = range.Split('-');
                        if (bookEnds.Length == 2)
                        {
                            int start = 1, end = 1;
                            if (int.TryParse(bookEnds[0], out start) && int.TryParse(bookEnds[1], out end))
                            {
                                for (var i = start; i <= end; i++)
                                    PageList.Add(i);
                            }
                        }
                    }
                    else
                    {
                        int singlePage = 1;
                        if (int.TryParse(range, out singlePage))
                            PageList.Add(singlePage);
                    }
                }
            }
            return PageList;
        }
        /// <summary>
        /// An entry shorter than two characters throws at Substring, and a non-GUID id throws in
        /// the Guid constructor.
        /// </summary>
        public static List<OcrTemplate> LoadTemplateList(List<string> Templates, Ixretix.CaptureConnector.CaptureApi connector)
        {
            List<OcrTemplate> templateList = new List<OcrTemplate>();
            if (Templates.Count > 0)
            {
                foreach (string template in Templates)
                {
                    if (template.Substring(0, 2).ToLower() != "g-")
                        templateList.Add(connector.Requests.Template.GetOcrTemplate(new Guid(template), false));
                    else
                    {
                        string id = template.Remove(0, 2);
                        var primaryGuid = Guid.Empty;
                        var primaryZones = new List<OcrTemplateZone>();
                        var templateGroup = connector.Requests.Template.GetOcrTemplateGroup(new Guid(id),false);
                        // The primary is the first bind, in stored order, whose Priority is 0.
                        // With none, primaryGuid stays Guid.Empty, no zones are copied, and every
                        // bind's template is returned with an empty PrimaryTemplateID.
                        foreach (var templateBind in templateGroup.TemplateBinds)
                        {
                            if(templateBind.Priority == 0)
                            {
                                primaryGuid = templateBind.TemplateID;
                                break;
                            }
                        }
                        foreach (var templateBind in templateGroup.TemplateBinds)
                        {
                            if(templateBind.TemplateID == primaryGuid)
                            {
                                // The primary is fetched again so its zones can be read; only
                                // BarCode, IsSeparator and Pages are carried into the copies
                                // below.
                                var ocrtemplate = connector.Requests.Template.GetOcrTemplate(templateBind.TemplateID, false);
                                primaryZones = ocrtemplate.OcrTemplateZones.ToList();
                                break;
                            }
                        }
                        // Non-primary templates, taken in priority order, get copies of the primary's
                        // zones appended and a link to the primary. The primary template itself is never
                        // added to the result.
                        foreach (var templateBind in templateGroup.TemplateBinds.OrderBy(x=> x.Priority))
                        {
                            if(templateBind.TemplateID != primaryGuid)
                            {
                                foreach(var zone in primaryZones)
                                {
                                    // These copies give each bound template the primary's page
                                    // designations, so AnalyzePageRange also covers the pages the
                                    // primary's zones name.
                                    templateBind.OcrTemplate.OcrTemplateZones.Add(new OcrTemplateZone { BarCode = zone.BarCode, IsSeparator = zone.IsSeparator, Pages = zone.Pages });
                                }
                                templateBind.OcrTemplate.PrimaryTemplateID = primaryGuid;
                                templateList.Add(templateBind.OcrTemplate);
                            }
                        }
                    }
                }
            }
            else
                templateList = connector.Requests.Template.GetOcrTemplates();

            // Sets each zone's TemplateID to its owning template's id. This includes the copied
            // primary zones, which thus point at the template they were added to.
            templateList.ForEach(t => t.OcrTemplateZones.ToList().ForEach(z => z.TemplateID = t.TemplateID));

            return templateList;
        }
    }
}
