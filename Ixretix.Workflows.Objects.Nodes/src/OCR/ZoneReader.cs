using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Ixretix.OCR.Zonal
{
    /// <summary>
    /// Reads the text of a page with its position, for the zones of the OCR templates to pick
    /// from.
    /// </summary>
    public class ZoneReader
    {
        private readonly AbbyyLoader loader;

        /// <summary>
        /// A reader on the given engine.
        /// </summary>
        public ZoneReader(AbbyyLoader Loader)
        {
            loader = Loader;
        }

        /// <summary>
        /// Reads page Page (from 0) of FilePath, a PDF (drawn at 300 dpi), TIFF or other image,
        /// and returns its paragraphs in reading order. WorkflowName names the caller's workflow;
        /// the engine does not use it.
        /// </summary>
        public List<Paragraph> ReadParagraphs(string FilePath, int Page, string WorkflowName)
        {
            string work = Path.Combine(Path.GetTempPath(), "zones_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            try
            {
                string image = FilePath;
                int pageNumber = Page + 1;
                if (Path.GetExtension(FilePath).ToUpper() == ".PDF")
                {
                    image = Raster.Render(FilePath, Path.Combine(work, "page"), Page)[0];
                    pageNumber = 1;
                }
                loader.Recognize(image, Path.Combine(work, "words"), "tsv");

                // Columns: level, page_num, block_num, par_num, line_num, word_num, left, top,
                // width, height, conf, text. Level 5 rows are words.
                List<Paragraph> paragraphs = new List<Paragraph>();
                var words = File.ReadAllLines(Path.Combine(work, "words.tsv")).Skip(1)
                    .Select(l => l.Split('\t'))
                    .Where(c => c.Length == 12 && c[0] == "5" && c[1] == pageNumber.ToString() && c[11].Trim().Length > 0);
                foreach (var group in words.GroupBy(c => c[2] + "." + c[3]))
                {
                    int[][] boxes = group.Select(c => new[] { int.Parse(c[6]), int.Parse(c[7]), int.Parse(c[6]) + int.Parse(c[8]), int.Parse(c[7]) + int.Parse(c[9]) }).ToArray();
                    paragraphs.Add(new Paragraph
                    {
                        Text = string.Join("\n", group.GroupBy(c => c[4]).Select(line => string.Join(" ", line.Select(c => c[11])))),
                        Confidence = (int)Math.Round(group.Average(c => double.Parse(c[10], System.Globalization.CultureInfo.InvariantCulture))),
                        Left = boxes.Min(b => b[0]),
                        Top = boxes.Min(b => b[1]),
                        Right = boxes.Max(b => b[2]),
                        Bottom = boxes.Max(b => b[3])
                    });
                }
                return paragraphs;
            }
            finally
            {
                Directory.Delete(work, true);
            }
        }
    }
}
