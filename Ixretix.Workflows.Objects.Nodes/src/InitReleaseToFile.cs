/*
 * Releases a process's document to an export folder. It first makes sure there is one source file,
 * merging the page files into a single PDF or TIFF when the process has pages, and then resolves
 * the export directory and target name through ReplacementLogic. It copies the file there under a
 * per-path lock, numbering the name when needed, and stores the new path in property -6. With
 * DeleteFiles it removes the page or source files, clears coordinates and pages, and resets the
 * File property; a merge output is removed even without DeleteFiles. Errors set EndFailure and are
 * logged, and every path but the no-file case ends in the base Execute.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Configuration;
using Ixretix.Objects;
using Ixretix.Imaging;
using Ixretix.Workflows.Objects;
using Ixretix.Workflows.Objects.Graph;
using Ixretix.Workflows.Objects.Nodes;
using Ixretix.Workflows.Objects.Properties;
using Ixretix.Workflows.Logic;

using Ixretix.Imaging.ATK;


namespace Ixretix.Workflows.Objects.Nodes
{
    public class InitReleaseToFile : ReleaseToFile
    {
        public InitReleaseToFile(string Key) : base(Key)
        { }
        /// <summary>
        /// Returns the base result, or an empty string when there is nothing to release.
        /// </summary>
        public override string Execute(ref ProcessContainer Processor)
        {
            OnLogHistory(new AuditArgs(Title, Category, "Starting Release To File", Status: Processor.Process.Status, ID: Processor.Process.ID, Queue: Processor.Process.Queue != null ? Processor.Process.Queue.Name : "", errorOccurred: false));
            // Fails only when both sources are missing: the File property names no existing file
            // and there are no pages; either one alone is enough to continue.
            if (!File.Exists(Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value) && Processor.Process.FilePages.Count < 1)
            {
                Processor.Process.Status = Ixretix.Workflows.Objects.Graph.Node.Statuses.EndFailure;
                OnLogHistory(new AuditArgs(Title, Category, "Process Contains no files to release", Status: Processor.Process.Status, ID: Processor.Process.ID, Queue: Processor.Process.Queue != null ? Processor.Process.Queue.Name : "", errorOccurred: false));
                // This early exit skips base.Execute, unlike the later failure paths.
                return "";
            }
            else
            {
                // Stays true when no merge ran; cleared below when merging pointed the File
                // property at a newly written file, which is then deleted after the copy.
                var usedExistingFile = true;
                if (Processor.Process.FilePages.Count > 0)
                {
                    var sourceBeforeMerge = Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value;
                    MergePages(ref Processor);
                    // A single page is also copied to a new GUID-named file, so that case sets
                    // this to false too.
                    usedExistingFile = Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value == sourceBeforeMerge;
                }
                ExportPath = ReplacementLogic.Parse(ExportPath, Processor);
                try
                {
                    // Called only to validate the parsed path; the result is discarded and any
                    // exception is treated as an invalid release path.
                    Path.GetFullPath(ExportPath);                 
                }
                catch (Exception e)
                {
                    Processor.Process.Status = Ixretix.Workflows.Objects.Graph.Node.Statuses.EndFailure;
                    OnLogHistory(new AuditArgs(Title, Category, "Invalid release path for file, " + e.Message, Status: Processor.Process.Status, ID: Processor.Process.ID, Queue: Processor.Process.Queue != null ? Processor.Process.Queue.Name : "", errorOccurred: false));
                    return base.Execute(ref Processor);
                }
                // Has no effect when the directory already exists.
                Directory.CreateDirectory(ExportPath);
                // Refreshes all system fields before the target name is built from them.
                SystemFields.UpdateSystemFields(Processor, SystemFields.SystemFieldTypes.All);
                // Holds the source path (possibly the merge output); its extension is reused for
                // the target file.
                var OldFileName = Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value;
                var newFilePath = "";
                // Gives a default name of SCAN_, property 0 and the process ID, e.g. property 0
                // "Batch7" and ID 42 give "SCAN_Batch7_42".
                if (Processor.Process.Properties.Find(p => p.ID == (int)PropertyEditType.Filename).Value == null)
                {
                    Processor.Process.Properties.Find(p => p.ID == (int)PropertyEditType.Filename).Value =
                        "SCAN_" + Processor.Process.Properties.Find(p => p.ID == 0).Value + "_" + Processor.Process.ID;
                    Processor.Process.Properties.Find(p => p.ID == (int)PropertyEditType.Filename).Confidence = 100;
                }
                // Name precedence: the configured fileName, parsed again if replacement tokens
                // remain and the result is non-empty; else the sanitized fileName; else the
                // Filename property.
                if (!string.IsNullOrEmpty(fileName))
                {
                    fileName = ReplacementLogic.Parse(fileName, Processor);
                    if (ReplacementLogic.HasReplacements(fileName) && !string.IsNullOrEmpty(SanitizeFileName(ReplacementLogic.Parse(fileName, Processor)))) //Strip out bad stringssss
                        newFilePath = Path.Combine(ExportPath, SanitizeFileName(ReplacementLogic.Parse(fileName, Processor)) + Path.GetExtension(OldFileName));
                    else if (!string.IsNullOrEmpty(SanitizeFileName(fileName)))
                        newFilePath = Path.Combine(ExportPath, SanitizeFileName(fileName) + Path.GetExtension(OldFileName));
                    else
                        newFilePath = Path.Combine(ExportPath, SanitizeFileName(Processor.Process.Properties.Find(p => p.ID == (int)PropertyEditType.Filename).Value) +
                        Path.GetExtension(OldFileName));


                }
                else
                {
                    newFilePath = Path.Combine(ExportPath, SanitizeFileName(Processor.Process.Properties.Find(p => p.ID == (int)PropertyEditType.Filename).Value) +
                        Path.GetExtension(OldFileName));
                }
                try
                {
                    // Interning makes equal path strings share one lock object, so releases to the
                    // same target in this process number and copy one at a time.
                    lock (string.Intern(newFilePath))
                    {
                        string FilePath = newFilePath;
                        var i = 1;
                        // With Overwrite off, suffixes are tried until a free name appears, e.g.
                        // Inv.pdf exists, then Inv_1.pdf, Inv_2.pdf and so on.
                        while (!Overwrite && File.Exists(FilePath))
                        {
                            FilePath = Path.Combine(ExportPath, Path.GetFileNameWithoutExtension(newFilePath) + "_" + i + Path.GetExtension(newFilePath));
                            i++;
                        }
                        newFilePath = FilePath;
                        // With Overwrite off the loop has already picked an unused name; with it
                        // on, an existing file is replaced.
                        File.Copy(OldFileName, newFilePath, Overwrite);
                        // Property -6 records where the released copy was written.
                        Processor.Process.Properties.Find(p => p.ID == -6).Value = newFilePath;
                        Processor.Process.Properties.Find(p => p.ID == -6).Confidence = 100;
                    }

                    if (DeleteFiles)
                    {
                        if (Processor.Process.FilePages.Count > 0)
                        {
                            // Compares the page folder with the basePath setting, ignoring case
                            // and a trailing separator: a separate subfolder is deleted
                            // recursively, while pages stored directly in basePath are deleted one
                            // by one with their thumbnails.
                            if (ConfigurationManager.AppSettings["basePath"].TrimEnd(new[] { Path.DirectorySeparatorChar }).ToLower() != Path.GetDirectoryName(Processor.Process.FilePages[0].Path).ToLower())
                                Directory.Delete(Path.GetDirectoryName(Processor.Process.FilePages[0].Path), true);
                            else
                                foreach (Page P in Processor.Process.FilePages)
                                {
                                    File.Delete(P.Path);
                                    if (File.Exists(P.Thumbnail)) File.Delete(P.Thumbnail);
                                }
                        }
                        else if (!string.IsNullOrEmpty(Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value))
                        {
                            // Same basePath rule applied to the single source file when there are
                            // no pages.
                            if (ConfigurationManager.AppSettings["basePath"].TrimEnd(new[] { Path.DirectorySeparatorChar })
                                .ToLower() != Path.GetDirectoryName(Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value).ToLower())
                                Directory.Delete(Path.GetDirectoryName(Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value), true);
                            else
                                File.Delete(Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value);
                        }
                        // Page coordinates no longer point at anything once the pages are gone, so
                        // they are cleared from every property.
                        foreach (var prop in Processor.Process.Properties)
                            FieldLogic.ClearCoordinates(prop);
                        Processor.Process.FilePages.Clear();
                        // At this point the File property may still name the merge output, which
                        // is deleted before the property is reset.
                        if (File.Exists(Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value))
                            File.Delete(Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value);
                        Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value = "";
                        Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Confidence = 0;
                        if (File.Exists(OldFileName)) File.Delete(OldFileName);
                        // Only the DocumentID system field is refreshed after the files are
                        // removed.
                        SystemFields.UpdateSystemFields(Processor, SystemFields.SystemFieldTypes.DocumentID);
                    }
                    // Covers the case without DeleteFiles: a file written by the merge step is
                    // removed, but an original source file is kept.
                    if (File.Exists(OldFileName) && !usedExistingFile)
                    {
                        File.Delete(OldFileName);
                        Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value = "";
                        Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Confidence = 0;
                    }
                }
                catch (Exception e)
                {
                    // Copy or delete failures end the process as EndFailure, but base.Execute
                    // still runs below.
                    Processor.Process.Status = Ixretix.Workflows.Objects.Graph.Node.Statuses.EndFailure;
                    OnLogHistory(new AuditArgs(Title, Category, "Error releasing to file, " + e.Message, Status: Processor.Process.Status, ID: Processor.Process.ID, Queue: Processor.Process.Queue != null ? Processor.Process.Queue.Name : "", errorOccurred: false));

                }
                return base.Execute(ref Processor);
            }

        }
        /// <summary>
        /// Writes the ordered pages to one file in the first page's folder and points the File
        /// property at it; a failure throws to the caller.
        /// </summary>
        private void MergePages(ref ProcessContainer Processor)
        {
            var merge = new Merge();
            // Pages are merged in Index order, not list order.
            var filePaths = Processor.Process.FilePages.OrderBy(o => o.Index).Select(o => o.Path).ToList();
            // The GUID gives a unique base name in the page folder.
            var outputPath = Guid.NewGuid().ToString();
            // One page needs no merging; it is copied as-is under the GUID name with its own
            // extension.
            if (filePaths.Count == 1)
            {
                outputPath = Path.GetDirectoryName(filePaths[0]) + @"\" + outputPath + Path.GetExtension(filePaths[0]);
                File.Copy(filePaths[0], outputPath);
                Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value = outputPath;
                Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Confidence = 100;
                
                return;
            }

            OnLogHistory(new AuditArgs(Title, Category, "Page Merge Intiated: " + outputPath, Status: Processor.Process.Status, ID: Processor.Process.ID, Queue: Processor.Process.Queue != null ? Processor.Process.Queue.Name : "", errorOccurred: false));

            // The extension test is a case-insensitive suffix match without the dot; mixed page
            // types match neither branch and leave the File property as it was.
            if (filePaths.All(p => p.EndsWith("pdf", StringComparison.CurrentCultureIgnoreCase))) //PDF
            {
                outputPath = Path.GetDirectoryName(filePaths[0]) + @"\" + Path.GetFileNameWithoutExtension(outputPath) + ".pdf";
                Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value = outputPath;
                Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Confidence = 100;
                merge.ImageEncoder = Ixretix.Imaging.ATK.Encoders.PDF;
                // Any non-empty PDFAMerge setting selects PdfDoc.MergeFiles, where a nonzero
                // return counts as failure; otherwise Merge.MergeAsPdfs is used.
                if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["PDFAMerge"]))
                {
                    var pdf = new Ixretix.Imaging.PdfDoc();
                    if (pdf.MergeFiles(filePaths, outputPath) != 0)
                        throw new Exception(pdf.ErrorDetail);
                }
                else
                {
                    if (!merge.MergeAsPdfs(filePaths, outputPath))
                        throw new Exception(merge.ErrorMessage);
                }
                
            }
            else if (filePaths.All(p => p.EndsWith("tif", StringComparison.CurrentCultureIgnoreCase) ||
                p.EndsWith("tiff", StringComparison.CurrentCultureIgnoreCase))
            ) // Tif
            {
                // Both tif and tiff inputs produce a .tif output.
                outputPath = Path.GetDirectoryName(filePaths[0]) + @"\" + Path.GetFileNameWithoutExtension(outputPath) + ".tif";
                Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value = outputPath;
                Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Confidence = 100;
                merge.ImageEncoder = Ixretix.Imaging.ATK.Encoders.TIFF;
                if (!merge.MergeImages(filePaths, outputPath))
                    throw new Exception(merge.ErrorMessage);
            }
            OnLogHistory(new AuditArgs(Title, Category, "Page Merge Complete", Status: Processor.Process.Status, ID: Processor.Process.ID, Queue: Processor.Process.Queue != null ? Processor.Process.Queue.Name : "", errorOccurred: false));
            return;
        }
        /// <summary>
        /// Replaces each of the nine listed characters with an underscore, e.g. "a/b:c" becomes
        /// "a_b_c"; other characters are kept.
        /// </summary>
        string SanitizeFileName(string name)
        {
            var InvalidChars = new[] { ">", "<", ":", "\"", "/", "\\", "|", "?", "*" };
            foreach (string InvalidChar in InvalidChars)
            {
                name = name.Replace(InvalidChar, "_");
            }
            return name;
        }
    }
}
