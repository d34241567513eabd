namespace Ixretix.Workflows.Objects
{
    /// <summary>
    /// One page file of a process, with its number, thumbnail and OCR result.
    /// </summary>
    public class Page
    {
        /// <summary>
        /// An empty page.
        /// </summary>
        public Page()
        {
        }

        /// <summary>
        /// Page number index (from 1) at path.
        /// </summary>
        public Page(int index, string path)
        {
            Index = index;
            Path = path;
        }

        /// <summary>
        /// Page number index (from 1) at path, with its thumbnail.
        /// </summary>
        public Page(int index, string path, string thumbnail) : this(index, path)
        {
            Thumbnail = thumbnail;
        }

        /// <summary>
        /// Page number index (from 1) at path, with its thumbnail and OCR result.
        /// </summary>
        public Page(int index, string path, string thumbnail, string ocrData) : this(index, path, thumbnail)
        {
            OCRData = ocrData;
        }

        public int Index { get; set; }
        public string Path { get; set; }
        public string Thumbnail { get; set; }
        public string OCRData { get; set; }
    }
}
