using Ixretix.Workflows.Objects;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ixretix.Imaging.ATK;
using Ixretix.Imaging;
using System.Drawing;

namespace Ixretix.Workflows.Logic
{
    public class DocumentLogic
    {
        /// <summary>
        /// Page numbers run from StartingIndex in list order, so three paths with StartingIndex 5
        /// get numbers 5, 6 and 7.
        /// </summary>
        public static List<Page> ConverttoPages(List<string> Pages, bool ThumbnailGeneration = false, int StartingIndex = 1)
        {
            var returnPages = new List<Page>();
            foreach (var ip in Pages.Select((value, i) => new { i, value }))
            {
                returnPages.Add(new Page(ip.i + StartingIndex, ip.value));
                if (ThumbnailGeneration)
                {
                    // Any extension other than .tif or .tiff, matched without regard to case, is
                    // thumbnailed as a PDF.
                    if (Path.GetExtension(ip.value).ToUpper() == ".TIFF" || Path.GetExtension(ip.value).ToUpper() == ".TIF")
                    {
                        // The thumbnail is written next to the page as name_thumb.png and
                        // overwrites any existing file of that name; the Bitmap is never disposed.
                        new Bitmap(new Ixretix.Imaging.ATK.TiffDoc().GetThumbnailJpg(ip.value, 0))
                            .Save(Path.Combine(Path.GetDirectoryName(ip.value), Path.GetFileNameWithoutExtension(ip.value) + @"_thumb.png"));
                        returnPages.Last().Thumbnail = Path.Combine(Path.GetDirectoryName(ip.value), Path.GetFileNameWithoutExtension(ip.value) + @"_thumb.png");
                    }
                    else
                    {
                        new Bitmap(new Ixretix.Imaging.ATK.PdfDoc().GetThumbnailJpg(ip.value, 0))
                            .Save(Path.Combine(Path.GetDirectoryName(ip.value), Path.GetFileNameWithoutExtension(ip.value) + @"_thumb.png"));
                        returnPages.Last().Thumbnail = Path.Combine(Path.GetDirectoryName(ip.value), Path.GetFileNameWithoutExtension(ip.value) + @"_thumb.png");
                    }
                }
            }

            return returnPages;
        }

        public static List<string> SplitTif(string filePath)
        {
            var doc = new Ixretix.Imaging.ATK.TiffDoc();
            // Split pages are written into the same folder as the source file.
            return doc.SplitAllPages(filePath, Path.GetDirectoryName(filePath));
        }

        public static List<string> SplitPdf(string filePath, int activityPageCount = 1)
        {
            var doc = new Ixretix.Imaging.PdfDoc();
            var files = new List<string>();
            doc.OpenPdfRenderer(filePath);
            var pageCount = doc.PageCount();

            // Pages are grouped in runs of activityPageCount, so 7 pages with a count of 3 give
            // groups 0-2, 3-5 and 6. A count of zero or less never advances i.
            for (var i = 0; i < pageCount; i += activityPageCount)
            {
                var pagesList = new int[0];
                for (var j = 0; j < activityPageCount && (i + j) < pageCount; j++)
                {
                    // The array grows by one each step so the last group holds only the pages that
                    // remain.
                    var newPagesList = pagesList.Length > 0 ? new int[pagesList.Length + 1] : new int[1];
                    pagesList.CopyTo(newPagesList, 0);
                    pagesList = newPagesList;
                    // Page indices passed to CopyPages are zero-based.
                    pagesList[j] = (i + j);
                }

                files.Add(WriteToPdf(filePath, pagesList));
            }

            doc.ClosePdfRenderer();

            return files;
        }

        public static string WriteToPdf(string filePath, int[] PagesToSplit)
        {
            var doc = new Ixretix.Imaging.PdfDoc();
            string dir = Path.GetDirectoryName(filePath);

            string sFilename = Path.GetFileNameWithoutExtension(filePath);
            string sExtension = Path.GetExtension(filePath);
            int i = 1;
            string sSuffix = "_" + i.ToString().PadLeft(4, '0');

            //check to see if file exists
            while (File.Exists(Path.Combine(dir, sFilename + sSuffix + sExtension)))
            {
                i++;
                sSuffix = "_" + i.ToString().PadLeft(4, '0');
            }

            //remember we have a winner...
            sFilename = sFilename + sSuffix + sExtension;
            //construct the full path and file name
            //file names get overwritten if they are the same
            //so this function need to return the path
            //arrived at here so that Task can use it
            sFilename = Path.Combine(dir, sFilename);


            doc.CopyPages(filePath, PagesToSplit, sFilename);

            return sFilename;
        }


        public static List<string> GetAttachments(string attachmentString)
        {
            var returnAtt = new List<string>();
            // Null or empty input returns an empty list.
            while (attachmentString != "" && attachmentString != null)
            {
                var extPosition = attachmentString.IndexOf('.');
                var divPosition = attachmentString.IndexOf(';');

                //last remaining item without extension
                if (extPosition < 0 && divPosition < 0)
                {
                    returnAtt.Add(attachmentString);
                    break;
                }

                ///this accounts for semi-colon separated documents without extensions
                ///come in from ecommerce, so there is nothing to search except semi-colon...
                if (divPosition >= 0 && (extPosition < 0 || divPosition < extPosition))
                {
                    returnAtt.Add(attachmentString.Substring(0, divPosition));
                    attachmentString = attachmentString.Substring(divPosition + 1);
                }
                //THIS IS DOCUMENT WITH EXTENSION
                else
                {
                    //obtain the file name
                    var att = attachmentString.Substring(0, extPosition);
                    //get next portion
                    var nextAtt = attachmentString.Substring(extPosition);
                    //strip if necessary
                    //this would happen in case there us no 3 character extension
                    if (nextAtt.Contains(';')) nextAtt = nextAtt.Substring(0, nextAtt.IndexOf(';'));

                    //now update att to its real, full value
                    att = att + nextAtt;

                    //add to attachments
                    returnAtt.Add(att);

                    //strip already obtained string for further processing in loop
                    //but leave semi-colon in as next deliminating character
                    //so do not strip extPosition+1
                    if (att.Length < attachmentString.Length) //more characters left to process
                        attachmentString = attachmentString.Substring(att.Length + 1);
                    else if (att.Length == attachmentString.Length) //this is the last remaining item
                        attachmentString = attachmentString.Substring(att.Length);
                    else //unlikely
                        attachmentString = "";
                }
            }

            return returnAtt;
        }


        /// <summary>
        /// This function first checks to see if the specified file already exists
        /// in the specified folder. If it does, it appends an underscore plus an 
        /// incrementing number until the file name is unique.
        /// </summary>
        /// <param name="path">The path that includes file name that will be checked
        /// against and modifed, if necessary</param>
        /// <returns>The path with unique file name for saving a file</returns>
        public static string RenameFileName(string path)
        {
            // Same rule as BatchLogic.RenameFileName: "x_2.pdf" becomes "x_3.pdf", and a name with
            // no trailing number gets "_1".
            string uniquePath = path;

            if (File.Exists(path))
            {
                string filename = Path.GetFileNameWithoutExtension(path);
                string extension = Path.GetExtension(path);

                //does filename already have a number at the end
                //separated with an underscore?
                int pos = filename.LastIndexOf("_");
                if (pos > 0)
                {
                    string trailingText = filename.Substring(pos + 1);
                    int outNumber = 0;
                    if (Int32.TryParse(trailingText, out outNumber))
                    {
                        //we do have number at the end, increment it
                        outNumber++;

                        //strip the old number off the filename
                        filename = filename.Substring(0, pos + 1);

                        //concantenate with incremented number
                        filename = filename + outNumber.ToString();                       
                    }    //parsing failed, so there is no number in file name
                    else //it is just an underscore at the end of the string, so append 1 to file name
                        filename = filename + "_1";
                }
                else //no number at the end of file name, so append 1 to file name
                    filename = filename + "_1";

                //append file extension
                filename = filename + extension;

                uniquePath = Path.Combine(Path.GetDirectoryName(path), filename);

                //if there are some errors, this could be recursive condition
                //for invalid cast exceptions so garbage collect periodically
                //to avoid out-of-memory conditions
                if (File.Exists(uniquePath))
                {
                    System.GC.Collect();
                    uniquePath = RenameFileName(uniquePath);
                }
            }

            return uniquePath;

        }

        /// <summary>
        /// This function receives a path to a document and changes its extension to pdf
        /// slight addendum to handle multiple extension documents
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string ChangeExtensionToPDF(string path)
        {
            // Only the last extension is replaced, so "a.tif.tif" becomes "a.tif.pdf"; the path is
            // not checked for existence.
            return Path.GetDirectoryName(path) + @"\" + Path.GetFileNameWithoutExtension(path) + @".pdf";
        }
    }
}
