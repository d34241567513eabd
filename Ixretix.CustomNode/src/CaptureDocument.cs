using Ixretix.CustomNode.Helpers;
using System.Collections.Generic;

namespace Ixretix.CustomNode
{
    /// <summary>
    /// Represents a document being processed by a Square 9 Capture process. Gives access to document-specific properties and functions.
    /// </summary>
    public class CaptureDocument
    {
        /// <summary>
        /// Shared with the owning CaptureProcess, so page edits here act on the same process state
        /// that process reads.
        /// </summary>
        private ProcessHelper Helper { get; set; }

        /// <summary>
        /// Built only by CaptureProcess, which passes its own helper so the document and process
        /// stay in step.
        /// </summary>
        internal CaptureDocument(ProcessHelper helper)
        {
            Helper = helper;
        }

        /// <summary>
        /// Gets the number of pages currently in the document.
        /// </summary>
        public int PageCount => Helper.PageCount;

        /// <summary>
        /// Gets the file path to the page's image.
        /// </summary>
        /// <param name="index">The zero-based index of the page whose file path is returned.</param>
        /// <returns>The page's image file path.</returns>
        public string GetPage(int index) => Helper.GetPage(index);

        /// <summary>
        /// Gets the page image file paths of the document.
        /// </summary>
        /// <returns>A list of the document's page images.</returns>
        public List<string> GetPages() => Helper.GetPages();

        /// <summary>
        /// Adds a page image to the document.
        /// </summary>
        /// <param name="path">The path to the page's image file.</param>
        public void AddPage(string path) => Helper.AddPage(path);

        /// <summary>
        /// Inserts a page image into the document at the given index.
        /// </summary>
        /// <param name="path">The path to the page's image file.</param>
        /// <param name="index">The index of where the page will be inserted.</param>
        public void InsertPage(string path, int index) => Helper.InsertPage(path, index);

        /// <summary>
        /// Merges the pages of the document.
        /// </summary>
        public void MergePages() => Helper.MergePages();

        /// <summary>
        /// Moves a page to a different position in the document.
        /// </summary>
        /// <param name="index">The index of the page being moved.</param>
        /// <param name="newIndex">The new index of the page being moved.</param>
        public void MovePage(int index, int newIndex) => Helper.MovePage(index, newIndex);

        /// <summary>
        /// Removes a page from the document.
        /// </summary>
        /// <param name="index">The zero-based index of the page that will be removed.</param>
        public void RemovePage(int index) => Helper.RemovePage(index);

        /// <summary>
        /// Replaces the image of a page.
        /// </summary>
        /// <param name="index">The index of the page whose image will be replaced.</param>
        /// <param name="path">The path to the page's image file.</param>
        public void ReplacePage(int index, string path) => Helper.ReplacePage(index, path);

        /// <summary>
        /// Removes all the pages from the document.
        /// </summary>
        public void ClearPages() => Helper.ClearPages();

    }
}
