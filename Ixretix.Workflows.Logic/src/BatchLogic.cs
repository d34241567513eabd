using Ixretix.Workflows.Objects;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Ixretix.Workflows.Logic
{
    public class BatchLogic
    {
        public string ErrorDetail { get; set; }
        public string CapturePath { get; set; }

        public BatchLogic(string CapturePath)
        {
            this.CapturePath = CapturePath;
        }

        /// <summary>
        /// Creates new processing directory, GUID value
        /// </summary>
        /// <returns></returns>
        public string CreateProcessDirectory()
        {
            var newGuid = Guid.NewGuid().ToString();
            // The folder is CapturePath plus a backslash plus the GUID, so CapturePath must not
            // end in a separator or the path gets a doubled one.
            string returnPath = CapturePath + @"\" + newGuid;

            try
            {
                Directory.CreateDirectory(returnPath);
            }
            catch (Exception ex)
            {
                ErrorDetail = ex.Message;
                return null;
            }

            // Callers get only the GUID, not the full path, and use it later as BatchID and as the
            // ProcessPath passed to DeleteBatchPath; null means ErrorDetail holds the reason.
            return newGuid;
        }

        /// <summary>
        /// Copies selected file to process directory
        /// </summary>
        /// <param name="BatchID"></param>
        /// <param name="FilePath"></param>
        /// <returns></returns>
        public string CreateBatchItem(string BatchID, string FilePath, bool DeleteLeadingCharacter)
        {
            var fileName = Path.GetFileName(FilePath);
            // Only one leading underscore is removed, so "__a.tif" becomes "_a.tif".
            if (DeleteLeadingCharacter && fileName.StartsWith("_"))
                fileName = fileName.Remove(0, 1);

            string newPath = CapturePath + @"\" + BatchID + @"\" + fileName;
            // The source must exist before the collision check; a missing source returns null
            // without touching the batch folder.
            if (File.Exists(FilePath))
            {
                if (File.Exists(newPath))
                {
                    //rename because we would have file in process folder with the maybe
                    //same name already
                    newPath = RenameFileName(newPath);
                }
            }
            else
            {
                ErrorDetail = "Specified file does not exists or cannot be accessed.";
                return null;
            }

            try
            {
                // File.Copy without overwrite throws if another copy claimed the same name after
                // RenameFileName checked it; that surfaces as null with ErrorDetail set.
                File.Copy(FilePath, newPath);
            }
            catch (Exception ex)
            {
                ErrorDetail = ex.Message;
                return null;
            }

            return newPath;
        }

        /// <summary>
        /// This function first checks to see if the specified file already exists
        /// in the specified folder. If it does, it appends an underscore plus an 
        /// incrementing number until the file name is unique.
        /// </summary>
        /// <param name="path">The path that includes file name that will be checked
        /// against and modifed, if necessary</param>
        /// <returns>The path with unique file name for saving a file</returns>
        public string RenameFileName(string path)
        {
            string uniquePath = path;

            if (File.Exists(path))
            {
                string filename = Path.GetFileNameWithoutExtension(path);
                string extension = Path.GetExtension(path);

                //does filename already have a number at the end
                //separated with an underscore?
                int pos = filename.LastIndexOf("_");
                // pos > 0 leaves a name that begins with an underscore, such as "_5", untouched
                // and gets "_5_1" rather than "_6".
                if (pos > 0)
                {
                    string trailingText = filename.Substring(pos + 1);
                    int outNumber = 0;
                    // A trailing number is incremented in place, so "scan_3.tif" becomes
                    // "scan_4.tif"; "scan_.tif" fails to parse and becomes "scan__1.tif".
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
                    // Each taken name recurses once more, so the depth grows with the number of
                    // existing copies.
                    System.GC.Collect();
                    uniquePath = RenameFileName(uniquePath);
                }
            }

            return uniquePath;

        }

        /// <summary>
        /// Deletes the batch from the processing directory
        /// </summary>
        /// <param name="ProcessPath"></param>
        /// <returns></returns>
        public string DeleteBatchPath(string ProcessPath)
        {
            // A null or empty ProcessPath resolves to CapturePath plus a trailing backslash, which
            // is then deleted recursively with everything in it.
            var fullProcessPath = CapturePath + @"\" + ProcessPath;
            if (Directory.Exists(fullProcessPath))
            {
                try
                {
                    Directory.Delete(fullProcessPath, true);
                }
                catch (Exception ex)
                {
                    ErrorDetail = "Could not delete processing folder: " + ex.Message;
                    return null;
                }
            }

            // The full path is returned even when the folder never existed; only a failed delete
            // returns null.
            return fullProcessPath;
        }

        public static string ReplaceBadCharacters(string filename)
        {
            var newFilename = filename;
            List<string> BadCharacters = new List<string>();
            // Only these eight characters are replaced, each with an underscore; other characters
            // invalid in Windows file names pass through unchanged.
            BadCharacters.AddRange(new string[] { "$", "&", @"/", @"\", "\"", "'", @"<", @">" });
            for (var i = 0; i < BadCharacters.Count; i++)
            {
                newFilename = newFilename.Replace(BadCharacters[i], "_");
            }
            return newFilename;
        }
    }
}
