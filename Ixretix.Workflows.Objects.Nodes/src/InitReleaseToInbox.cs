/*
 * Releases a process's document to a portal inbox and then hands the process on to the base
 * release step. Execute needs either a file on disk at the File property path or split pages in
 * FilePages. Pages are first combined by MergePages into one PDF, one TIFF or a renamed copy, and
 * the File property is pointed at the result. The file is then uploaded, added to the inbox and
 * its license released, after which the source files, page list and File property may be cleared.
 * Any failure that sets the status to Return makes Execute return an empty string instead of
 * calling the base Execute.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Ixretix.ApiConnector;
using Ixretix.CaptureConnector;
using Ixretix.Objects;
using Ixretix.Workflows.Logic;
using Ixretix.Workflows.Objects;
using Ixretix.Workflows.Objects.Graph;
using Ixretix.Workflows.Objects.Properties;
using Ixretix.Imaging.ATK;

namespace Ixretix.Workflows.Objects.Nodes
{
    public class InitReleaseToInbox : ReleaseToInbox 
    {
        public InitReleaseToInbox(string Key)
           : base(Key)
        {
        }

        /// <summary>
        /// Returns base.Execute's result on success. It returns an empty string when there is
        /// nothing to release or the status became Return, and returns Key when licensing fails.
        /// Processor is passed by ref so the merge and cleanup changes to its Process reach the
        /// caller.
        /// </summary>
        public override String Execute(ref ProcessContainer Processor)
        {
            OnLogHistory(new AuditArgs(Title, Category, "Starting Release To Inbox", Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
            // Passes with either an existing file at the File property path or at least one page;
            // when both are present, the pages are merged and used.
            if (File.Exists(Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value) || Processor.Process.FilePages.Count > 0)
            {
                // The CaptureApi app setting gives the service address, which is used here only to
                // look up the portal connection for InstanceId.
                var capture = new CaptureApi(ConfigurationManager.AppSettings["CaptureApi"], Processor.ServiceName, Processor.Process.ThreadToken, Processor.UID);

                var portal = capture.Requests.Portals.GetPortalConnectionInformation(InstanceId);

                // Stays true unless MergePages built a new file, so the later cleanup deletes only
                // a file this run created.
                var usedExistingFile = true;
                var api = new IxretixApi(portal);
                var license = string.Empty;

                if (Processor.Process.FilePages.Count > 0)
                {
                    MergePages(ref Processor);
                    usedExistingFile = false;
                }

                SystemFields.UpdateSystemFields(Processor, SystemFields.SystemFieldTypes.FilePath);

                // Read after the merge, so with pages this is the new merged path. The local copy
                // survives the DeleteFiles branch blanking the property and is used to remove a
                // leftover merged file.
                var filePath = Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value;

                try
                {
                    license = "00000000-0000-0000-0000-000000000000";
                    // UploadFile returns the link that AddDocumentToInbox needs, so these three
                    // calls must run in this order.
                    var link = api.Requests.Uploads.UploadFile(InboxId, filePath, license);
                    api.Requests.Inboxes.AddDocumentToInbox(InboxId, link);
                    api.Requests.Licenses.ReleaseLicense(license);

                    // Cleanup failures are caught here so an upload that already reached the inbox
                    // is not logged as an API error. They still set Return, which skips
                    // base.Execute.
                    try
                    {
                        if (DeleteFiles)
                        {
                            if (Processor.Process.FilePages.Count > 0) // we've merged w/multiple pages.
                            {
                                // If the pages' folder differs from the basePath setting (compared
                                // case-insensitively after trimming one trailing separator), the
                                // whole folder is deleted recursively. Otherwise only the page
                                // files and their thumbnails go. With basePath C:\scan\ and pages
                                // in C:\scan\job1, C:\scan\job1 is removed.
                                if (ConfigurationManager.AppSettings["basePath"].TrimEnd(Path.DirectorySeparatorChar).ToLower() != Path.GetDirectoryName(Processor.Process.FilePages[0].Path).ToLower())
                                    Directory.Delete(Path.GetDirectoryName(Processor.Process.FilePages[0].Path), true);
                                else
                                {
                                    foreach (var page in Processor.Process.FilePages)
                                    {
                                        File.Delete(page.Path);
                                        if (File.Exists(page.Thumbnail))
                                            File.Delete(page.Thumbnail);
                                    }
                                }
                            }

                            else if (!String.IsNullOrEmpty(Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value))
                            {
                                // Same rule for a single file: its whole folder is deleted unless
                                // that folder is basePath itself.
                                if (ConfigurationManager.AppSettings["basePath"].TrimEnd(Path.DirectorySeparatorChar).ToLower() != Path.GetDirectoryName(Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value).ToLower())
                                    Directory.Delete(Path.GetDirectoryName(Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value), true);
                                else
                                    File.Delete(Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value);
                            }

                            // Clears coordinates on every property once the source files have been
                            // deleted.
                            foreach (var property in Processor.Process.Properties)
                                FieldLogic.ClearCoordinates(property);

                            // Cleared only after the deletion loop above, which reads the page
                            // paths.
                            Processor.Process.FilePages.Clear();
                            // After a merge the File property still names the merged file, so it
                            // is removed here before the property is blanked with zero confidence.
                            if (File.Exists(Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value))
                                File.Delete(Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value);

                            Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value = "";
                            Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Confidence = 0;

                            // there is a possibility that the merged file does not have pages in the process, and it is found in the temp directory,
                            // should handle that as well.
                            if (File.Exists(filePath))
                                File.Delete(filePath); // if it is the same as the original what we created, we didn't really remove anything, so it will still be there..
                            SystemFields.UpdateSystemFields(Processor, SystemFields.SystemFieldTypes.ClearPage);
                        }

                        // Without DeleteFiles, a merged file created by this run is still removed
                        // and the property blanked. With DeleteFiles it is already gone and this
                        // is skipped.
                        if (File.Exists(filePath) && !usedExistingFile)
                        {
                            File.Delete(filePath);
                            Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value = "";
                            Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Confidence = 0;
                        }

                    }
                    catch (Exception exception)
                    {
                        Processor.Process.Status = ProcessStatus.Return;
                        OnLogHistory(new AuditArgs(Title, Category, "Error deleting merged file, " + exception.Message, Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
                    }
                }
                catch(LicenseExpiredException)
                {
                    OnLogHistory(new AuditArgs(Title, Category, "Error, license expired", Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
                    license = string.Empty;
                    // Licensing failures leave the status unchanged and return this node's Key
                    // instead of an empty string or the base result.
                    return Key;
                }
                catch (AllLicensesInUseException)
                {
                    OnLogHistory(new AuditArgs(Title, Category, "Error, all licenses are in use", Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
                    license = string.Empty;
                    return Key;
                }
                catch (ApiException ex)
                {
                    // Setting Return makes the final line return an empty string.
                    Processor.Process.Status = ProcessStatus.Return;
                    OnLogHistory(new AuditArgs(Title, Category, "Error, " + ex.Message, Processor.Process.Status, Processor.Process.ID,Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
                    license = string.Empty;
                }
            }
            else
            {
                // With neither a file nor pages, the process is returned and nothing is uploaded.
                Processor.Process.Status = ProcessStatus.Return;
                OnLogHistory(new AuditArgs(Title, Category, "Process Contains no files to release", Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
                return "";
            }
            return Processor.Process.Status == ProcessStatus.Return ? "" : base.Execute(ref Processor);
        }

        /// <summary>
        /// Builds one file from FilePages and points the File property at it with confidence 100.
        /// It runs before the try in Execute, so the exceptions it throws leave Execute uncaught.
        /// </summary>
        private void MergePages(ref ProcessContainer Processor)
        {
            var merge = new Ixretix.Imaging.ATK.Merge();
            // Sorting by Index keeps the merged document in page order regardless of list order.
            var pageList = Processor.Process.FilePages.OrderBy(o => o.Index).Select(o => o.Path).ToList(); // this is the location of the split pages in the temp folder...

            // A new GUID names the output, which is placed in the first page's folder.
            var target = Guid.NewGuid().ToString();
            if (pageList.Count == 1)
            {
                // we didn't split, so a copy of the single page becomes the document.
                target = Path.GetDirectoryName(pageList[0]) + "\\" + target + Path.GetExtension(pageList[0]);
                File.Copy(pageList[0], target); // just copy it.
                Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value = target;
                Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Confidence = 100;
            }
            else
            {
                OnLogHistory(new AuditArgs(Title, Category, "Page merge: " + target, Processor.Process.Status, Processor.Process.ID,
                    Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
                
                // The suffix test ignores case and has no dot, so "x.PDF" and "xpdf" both match. A
                // mix of PDFs and TIFFs fits neither branch and raises an error.
                if (pageList.All(p => p.EndsWith("pdf", StringComparison.CurrentCultureIgnoreCase)))  // are all files pdfs? If they are, they can be merged into a pdf
                {
                    // The GUID has no dot, so GetFileNameWithoutExtension returns it unchanged.
                    // The property is set before merging, so it already names the target even if
                    // the merge fails.
                    target = Path.GetDirectoryName(pageList[0]) + "\\" + Path.GetFileNameWithoutExtension(target) + ".pdf";
                    Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value = target;
                    Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Confidence = 100;
                    merge.ImageEncoder = Encoders.CCITT4; 
                    // A false result becomes an exception carrying the merger's own message.
                    if (!merge.MergeAsPdfs(pageList, target))
                        throw new Exception(merge.ErrorMessage);
                }
                // if they are tifs, the can be merged into a tif.
                else if (pageList.All(p => p.EndsWith("tif", StringComparison.CurrentCultureIgnoreCase) || p.EndsWith("tiff", StringComparison.CurrentCultureIgnoreCase)))  
                {
                    // Same naming as the PDF branch, with a .tif extension even when the pages end
                    // in tiff.
                    target = Path.GetDirectoryName(pageList[0]) + "\\" + Path.GetFileNameWithoutExtension(target) + ".tif"; ;
                    Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value = target;
                    Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Confidence = 100;
                    merge.ImageEncoder = Encoders.LZW;
                    // A false result becomes an exception carrying the merger's own message.
                    if (!merge.MergeImages(pageList, target))
                        throw new Exception(merge.ErrorMessage);
                }
                else
                    throw new Exception("Pages of mixed file types cannot be merged.");
            }
        }
    }
}
