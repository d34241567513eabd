namespace Ixretix.OCR
{
    /// <summary>
    /// A paragraph read from a page: its text (lines joined by line breaks), its box in pixels
    /// of the page image and the mean confidence of its words (0-100).
    /// </summary>
    public class Paragraph
    {
        public string Text { get; set; }
        public int Confidence { get; set; }
        public int Left { get; set; }
        public int Top { get; set; }
        public int Right { get; set; }
        public int Bottom { get; set; }
    }
}
