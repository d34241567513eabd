// Stand-in replacement of the Atalasoft DotImage/DotPdf SDK, written from the callers in
// Ixretix.Imaging.ATK (not the vendor's code). This file: annotation layers, a plain stand-in. An
// annotation file holds one LayerData element per page (the layout MergeAnnotations.cs writes); inside a
// LayerData the stand-in reads its own item form, <RectangleAnnotation Bounds="x,y,w,h" Fill="#AARRGGBB"
// Translucent="true"/>, keeps any other element as an item it does not draw, and burns rectangles.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Atalasoft.Annotate.Formatters;
using Atalasoft.Imaging;

namespace Atalasoft.Annotate
{
    /// <summary>
    /// Units of annotation coordinates.
    /// </summary>
    public enum AnnotationUnit
    {
        Pixel
    }

    /// <summary>
    /// A fill colour.
    /// </summary>
    public class AnnotationBrush
    {
        /// <summary>
        /// A brush of the colour.
        /// </summary>
        public AnnotationBrush(Color color)
        {
            Color = color;
        }

        /// <summary>
        /// The colour, alpha included.
        /// </summary>
        public Color Color { get; set; }
    }
}

namespace Atalasoft.Annotate.Formatters
{
    /// <summary>
    /// Reads and writes annotation files as XMP packets with one LayerData element per page.
    /// </summary>
    public class XmpFormatter
    {
        internal List<UI.LayerAnnotation> Read(string fileName)
        {
            XmlDocument xml = new XmlDocument();
            xml.Load(fileName);
            return xml.GetElementsByTagName("LayerData").Cast<XmlElement>().Select(UI.LayerAnnotation.FromXml).ToList();
        }

        internal byte[] Write(IEnumerable<UI.LayerAnnotation> layers)
        {
            XmlDocument xml = new XmlDocument();
            xml.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><x:xmpmeta xmlns:x=\"adobe:ns:meta/\"><rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\"><rdf:Description rdf:about=\"DotAnnotate Annotations\"><LayerDataCollection /></rdf:Description></rdf:RDF></x:xmpmeta>");
            XmlNode collection = xml.GetElementsByTagName("LayerDataCollection")[0];
            foreach (UI.LayerAnnotation layer in layers)
            {
                XmlElement data = xml.CreateElement("LayerData");
                data.SetAttribute("assembly", "Atalasoft.dotImage");
                data.SetAttribute("namespace", "Atalasoft.Annotate");
                foreach (UI.AnnotationUI item in layer.Items)
                {
                    data.AppendChild(xml.ImportNode(item.ToXml(), true));
                }
                collection.AppendChild(data);
            }
            using (MemoryStream ms = new MemoryStream())
            {
                xml.Save(ms);
                return ms.ToArray();
            }
        }
    }
}

namespace Atalasoft.Annotate.UI
{
    /// <summary>
    /// One annotation of a layer.
    /// </summary>
    public abstract class AnnotationUI
    {
        internal abstract XmlElement ToXml();

        internal abstract void Draw(Graphics g);
    }

    /// <summary>
    /// An item the stand-in keeps but does not draw.
    /// </summary>
    internal class KeptAnnotation : AnnotationUI
    {
        private readonly XmlElement element;

        internal KeptAnnotation(XmlElement element)
        {
            this.element = element;
        }

        internal override XmlElement ToXml()
        {
            return element;
        }

        internal override void Draw(Graphics g)
        {
        }
    }

    /// <summary>
    /// A filled rectangle.
    /// </summary>
    public class RectangleAnnotation : AnnotationUI
    {
        /// <summary>
        /// Position and size in pixels.
        /// </summary>
        public RectangleF Bounds { get; set; }

        /// <summary>
        /// The fill.
        /// </summary>
        public AnnotationBrush Fill { get; set; } = new AnnotationBrush(Color.Black);

        /// <summary>
        /// Draws the fill at half its opacity (a highlighter).
        /// </summary>
        public bool Translucent { get; set; }

        internal static RectangleAnnotation FromXml(XmlElement e)
        {
            RectangleAnnotation r = new RectangleAnnotation();
            float[] b = e.GetAttribute("Bounds").Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            r.Bounds = new RectangleF(b[0], b[1], b[2], b[3]);
            if (e.HasAttribute("Fill"))
                r.Fill = new AnnotationBrush(Color.FromArgb(int.Parse(e.GetAttribute("Fill").TrimStart('#'), NumberStyles.HexNumber)));
            r.Translucent = e.GetAttribute("Translucent") == "true";
            return r;
        }

        internal override XmlElement ToXml()
        {
            XmlElement e = new XmlDocument().CreateElement("RectangleAnnotation");
            e.SetAttribute("Bounds", string.Join(",", new[] { Bounds.X, Bounds.Y, Bounds.Width, Bounds.Height }.Select(v => v.ToString(CultureInfo.InvariantCulture))));
            e.SetAttribute("Fill", "#" + Fill.Color.ToArgb().ToString("X8"));
            e.SetAttribute("Translucent", Translucent ? "true" : "false");
            return e;
        }

        internal override void Draw(Graphics g)
        {
            Color c = Fill.Color;
            using (SolidBrush brush = new SolidBrush(Translucent ? Color.FromArgb(c.A / 2, c) : c))
            {
                g.FillRectangle(brush, Bounds);
            }
        }
    }

    /// <summary>
    /// The annotations of one page.
    /// </summary>
    public class LayerAnnotation
    {
        /// <summary>
        /// The annotations in drawing order.
        /// </summary>
        public List<AnnotationUI> Items { get; } = new List<AnnotationUI>();

        internal static LayerAnnotation FromXml(XmlElement data)
        {
            LayerAnnotation layer = new LayerAnnotation();
            foreach (XmlElement e in data.ChildNodes.OfType<XmlElement>())
            {
                layer.Items.Add(e.LocalName == "RectangleAnnotation" ? RectangleAnnotation.FromXml(e) : (AnnotationUI)new KeptAnnotation(e));
            }
            return layer;
        }
    }

    /// <summary>
    /// The layers of an annotation file, one per page.
    /// </summary>
    public class AnnotationController
    {
        /// <summary>
        /// The layers in page order.
        /// </summary>
        public List<LayerAnnotation> Layers { get; } = new List<LayerAnnotation>();

        /// <summary>
        /// Replaces the layers with those of the file.
        /// </summary>
        public void Load(string fileName, XmpFormatter formatter)
        {
            Layers.Clear();
            Layers.AddRange(formatter.Read(fileName));
        }

        /// <summary>
        /// The layers as file contents.
        /// </summary>
        public byte[] Save(XmpFormatter formatter)
        {
            return formatter.Write(Layers);
        }
    }

    /// <summary>
    /// Shows an image with its annotations, and burns layers into images.
    /// </summary>
    public class AnnotateViewer
    {
        /// <summary>
        /// Units of the annotation coordinates.
        /// </summary>
        public Annotate.AnnotationUnit Units { get; set; }

        /// <summary>
        /// One layer per page.
        /// </summary>
        public bool MultipageAnnotateMode { get; set; }

        /// <summary>
        /// The image shown.
        /// </summary>
        public AtalaImage Image { get; set; }

        /// <summary>
        /// The annotations.
        /// </summary>
        public AnnotationController Annotations { get; } = new AnnotationController();

        /// <summary>
        /// Draws the layer's annotations into the image, which keeps its pixel format.
        /// </summary>
        public void Burn(LayerAnnotation layer, AtalaImage image)
        {
            image.Draw(g =>
            {
                foreach (AnnotationUI item in layer.Items)
                {
                    item.Draw(g);
                }
            });
        }
    }
}
