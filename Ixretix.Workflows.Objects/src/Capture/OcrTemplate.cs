using System;
using System.Collections.Generic;

namespace Ixretix.Capture.Objects.Models
{
    /// <summary>
    /// An OCR template: the zones read from a document, and the primary template it extends
    /// when it belongs to a group.
    /// </summary>
    public class OcrTemplate
    {
        public Guid TemplateID { get; set; }
        public Guid PrimaryTemplateID { get; set; }
        public List<OcrTemplateZone> OcrTemplateZones { get; set; } = new List<OcrTemplateZone>();
    }

    /// <summary>
    /// One zone of an OCR template.
    /// </summary>
    public class OcrTemplateZone
    {
        /// <summary>
        /// ID of the template that holds the zone.
        /// </summary>
        public Guid TemplateID { get; set; }
        /// <summary>
        /// Set for a zone read as a barcode rather than by OCR.
        /// </summary>
        public bool BarCode { get; set; }
        /// <summary>
        /// Set for a zone that separates documents, so every page is read.
        /// </summary>
        public bool IsSeparator { get; set; }
        /// <summary>
        /// Pages the zone is read on: "first", "last", "all" or a list such as "1,3-5".
        /// </summary>
        public string Pages { get; set; }
    }

    /// <summary>
    /// A group of OCR templates bound in priority order; the one with priority 0 is the primary.
    /// </summary>
    public class OcrTemplateGroup
    {
        public List<TemplateBind> TemplateBinds { get; set; } = new List<TemplateBind>();
    }

    /// <summary>
    /// A template's place in a template group.
    /// </summary>
    public class TemplateBind
    {
        public int Priority { get; set; }
        public Guid TemplateID { get; set; }
        public OcrTemplate OcrTemplate { get; set; }
    }
}
