/*
 * Defines the JSON shape of a web annotation for Newtonsoft.Json. WebAnnotationData is the root,
 * nesting a fill, an outline with line caps at both ends, text settings with a font, and an extra
 * block. The classes hold data only, and lowercase property names serve directly as JSON keys.
 */
using System.Drawing;
using Newtonsoft.Json;

namespace Ixretix.Objects
{
    public class WebFill
    {
        public string color { get; set; }
        public float opacity { get; set; }
    }

    /// <summary>
    /// Inherits color and opacity from WebFill, so an outline serializes with those plus its width
    /// and two caps.
    /// </summary>
    public class WebOutline : WebFill
    {
        public float width { get; set; }
        public WebLineCap startcap { get; set; }
        public WebLineCap endcap { get; set; }
    }

    public class WebLineCap
    {
        public string style { get; set; }
        public WebAnnotationLineWidth width { get; set; }
        public WebAnnotationLineHeight height { get; set; }
    }

    /// <summary>
    /// The at sign lets the C# keywords short and long serve as member names; Newtonsoft writes
    /// these enums as the numbers 10, 15 and 25 unless a string converter is configured.
    /// </summary>
    public enum WebAnnotationLineHeight
    {
        @short = 10,
        medium = 15,
        @long = 25
    }
    public enum WebAnnotationLineWidth
    {
        narrow = 10,
        medium = 15,
        wide = 25
    }

    public class WebFont
    {
        public bool bold { get; set; }
        public bool italic { get; set; }
        public bool strike { get; set; }
        public bool underline { get; set; }
        public string color { get; set; }
        public string family { get; set; }
        public int size { get; set; }
    }

    public class WebTextConfig
    {
        public string value { get; set; }

        public string align { get; set; }
        public WebFont font { get; set; }
        /// <summary>
        /// The C# keyword readonly cannot name a property, so JsonProperty maps readOnly to that
        /// JSON key, here and in WebAnnotationData.
        /// </summary>
        [JsonProperty(PropertyName = "readonly")]
        public bool readOnly { get; set; }
        public bool autoscale { get; set; }
    }

    public class WebExtra
    {
        public string S9Type { get; set; }
    }

    public class WebAnnotationData
    {
        public string type { get; set; }
        public float rotation { get; set; }
        public bool burn { get; set; }
        
        public WebExtra extra { get; set; }
        public WebFill fill { get; set; }
        public float height { get; set; }
        public bool movable { get; set; }
        public WebOutline outline { get; set; }
        public PointF[] points { get; set; }
        [JsonProperty(PropertyName = "readonly")]
        public bool readOnly { get; set; }
        public bool resizable { get; set; }
        public bool rotatable { get; set; }
        public int cornerradius { get; set; }
        public bool selectable { get; set; }
        public bool selected { get; set; }
        public string src { get; set; }
        public WebTextConfig text { get; set; }
        public string tooltip { get; set; }
        public string username { get; set; }
        public bool visible { get; set; }
        public float width { get; set; }
        public float x { get; set; }
        public float y { get; set; }
    }
}
