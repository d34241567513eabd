/*
 * Releases a captured process document into an archive through the archive API, then optionally
 * cleans up its working files. Execute first checks that there is a file or pages to send. It
 * builds the API client from portal connection data, validates the database, and merges the pages
 * into one file. It may switch to a child archive, checks required fields, then uploads the file
 * (or copies it to a release directory) and indexes it with the process properties. The helpers
 * rely on the api and token fields that Execute sets, so they only work after that point in
 * Execute. Any failure sets the status to Return, which skips base.Execute.
 */
using Ixretix.ApiConnector;
using Ixretix.Objects;
using Ixretix.Workflows.Logic;
using Ixretix.Workflows.Objects;
using Ixretix.Workflows.Objects.Graph;
using Ixretix.Workflows.Objects.Properties;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using Page = Ixretix.Workflows.Objects.Page;

namespace Ixretix.Workflows.Objects.Nodes
{
    /// <summary>
    /// Runs the archive release and hands control to the base node's Execute only when no step has
    /// set the process status to Return.
    /// </summary>
    public class InitReleaseToArchive : ReleaseToArchive
    {
        /// <summary>
        /// Assigned fresh on each Execute run; every private helper below calls through it, so they
        /// must not run before Execute assigns it.
        /// </summary>
        private IxretixApi api = null;
        /// <summary>
        /// Passed to every archive, upload, index and license request; it is emptied after an
        /// ApiException.
        /// </summary>
        private string token = string.Empty;
        public InitReleaseToArchive(string Key) : base(Key) { }

        public override string Execute(ref ProcessContainer Processor)
        {
            OnLogHistory(new AuditArgs(Title, Category, "Starting Release To Archive", Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));

            try
            {
                // Stops early only when both sources are absent: the path in the File property
                // does not exist on disk and there are no pages. If either one exists, the release
                // continues.
                if (System.IO.File.Exists(Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value) == false && Processor.Process.FilePages.Count < 1)
                {
                    // Returning here skips the status check at the end, so base.Execute is not
                    // reached.
                    Processor.Process.Status = ProcessStatus.Return;
                    OnLogHistory(new AuditArgs(Title, Category, "Process Contains no files to release", Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
                    return "";
                }


                // This capture client is used only to look up the portal connection information
                // for InstanceId, from which the archive API client is built.
                Ixretix.CaptureConnector.CaptureApi sys = new CaptureConnector.CaptureApi(ConfigurationManager.AppSettings["CaptureApi"], Processor.ServiceName, Processor.Process.ThreadToken, Processor.UID);
                var connectionInfo = sys.Requests.Portals.GetPortalConnectionInformation(InstanceId);
                api = new IxretixApi(connectionInfo, true);
                token = "00000000-0000-0000-0000-000000000000";
                // Stays true when the file already named by the File property is released as it
                // is. It becomes false once pages are merged, so the merged temporary file is
                // removed after indexing even when DeleteFiles is off.
                bool usedExistingFile = true;
                //validations

                ValidateConnectionId();

                // Pages take precedence over an existing file, because MergePages overwrites the
                // File property with the merged or copied file's path.
                if (Processor.Process.FilePages.Count > 0)
                {
                    MergePages(ref Processor);
                    usedExistingFile = false;
                }

                // AdjustArchiveId can replace ArchiveId, so it must run before
                // ValidateRequiredFields and IndexDocument, which both read ArchiveId.
                if (SpawnNewArchive)
                    AdjustArchiveId(ref Processor);

                ValidateRequiredFields(ref Processor);


                string releaseDirectory = string.Empty;
                string fileName;
                // Read after merging, so when pages existed this is the merged file's path rather
                // than the original value.
                string outFileName = Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value;
                //validations end

                if (ConfigurationManager.AppSettings["GSReleaseDirectory"] != null)
                    releaseDirectory = ConfigurationManager.AppSettings["GSReleaseDirectory"];

                // With no release directory, the upload call returns the name used for indexing.
                // Otherwise the file is copied under a new GUID name that keeps the extension:
                // "scan.pdf" becomes "<guid>.pdf" in that directory, and that name is what gets
                // indexed.
                if (string.IsNullOrEmpty(releaseDirectory))
                    fileName = api.Requests.Uploads.UploadFile(DbId, ArchiveId, outFileName, token);
                else
                {
                    fileName = $"{Guid.NewGuid()}{Path.GetExtension(outFileName)}";
                    File.Copy(outFileName, Path.Combine(releaseDirectory, fileName));
                }

                // Runs before the properties are turned into field items for indexing.
                Logic.SystemFields.UpdateSystemFields(Processor, Logic.SystemFields.SystemFieldTypes.EndOfProduction);

                List<FieldItem> props = CopyPropsToFields(ref Processor);

                // Indexing happens before the license is released; an exception in either one is
                // handled by the outer catch blocks.
                api.Requests.Documents.IndexDocument(DbId, ArchiveId, props, fileName, token, true);
                api.Requests.Licenses.ReleaseLicense(token);

                // Cleanup failures are caught separately. They set Return and log, but the
                // document has already been indexed by this point.
                try
                {
                    if (DeleteFiles)
                    {
                        if (Processor.Process.FilePages.Count > 0)
                        {

                            // Compares the first page's directory with the basePath setting,
                            // ignoring case and one trailing separator. When they differ, the
                            // whole page directory is deleted recursively. When they match, for
                            // example basePath "C:\work\" and a page at "C:\work\p1.tif", only the
                            // page files and their thumbnails are removed.
                            if (ConfigurationManager.AppSettings["basePath"].TrimEnd(System.IO.Path.DirectorySeparatorChar).ToLower() != System.IO.Path.GetDirectoryName(Processor.Process.FilePages[0].Path).ToLower())
                                System.IO.Directory.Delete(System.IO.Path.GetDirectoryName(Processor.Process.FilePages[0].Path),true);
                            else
                            {
                                foreach (Page page in Processor.Process.FilePages)
                                {
                                    System.IO.File.Delete(page.Path);

                                    if (File.Exists(page.Thumbnail))
                                        File.Delete(page.Thumbnail);
                                }
                            }
                        }
                        else
                        {
                            // Applies the same basePath rule to the single file named by the File
                            // property: it deletes that file's directory if it differs from
                            // basePath, otherwise just the file.
                            if (!string.IsNullOrEmpty(Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value))
                            {
                                if (ConfigurationManager.AppSettings["basePath"].TrimEnd(System.IO.Path.DirectorySeparatorChar).ToLower() != System.IO.Path.GetDirectoryName(Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value).ToLower())
                                    System.IO.Directory.Delete(System.IO.Path.GetDirectoryName(Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value),true);
                                else
                                    System.IO.File.Delete(Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value);
                            }

                        }

                        // Coordinates are cleared on every property, not just on the File
                        // property.
                        foreach (Property kv in Processor.Process.Properties)
                            FieldLogic.ClearCoordinates(kv, false);

                        // After this step the process no longer holds pages or a file path, and
                        // the File property's confidence is reset to 0.
                        Processor.Process.FilePages.Clear();
                        if (File.Exists(Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value))
                            File.Delete(Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value);

                        Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value = "";
                        Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Confidence = 0;

                        if (File.Exists(outFileName))
                            File.Delete(outFileName);

                        // The CleanUp system field update happens only on the DeleteFiles path.
                        Logic.SystemFields.UpdateSystemFields(Processor, Logic.SystemFields.SystemFieldTypes.CleanUp);
                    }

                    // Without DeleteFiles, a merged file is still deleted and the File property is
                    // cleared, but an original file that was released as-is is kept.
                    if (System.IO.File.Exists(outFileName) && !usedExistingFile)
                    {
                        System.IO.File.Delete(outFileName);
                        Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value = "";
                        Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Confidence = 0;
                    }
                }
                catch (Exception exd)
                {
                    Processor.Process.Status = ProcessStatus.Return;
                    OnLogHistory(new AuditArgs(Title, Category, "Error deleting merged file, " + exd.Message, Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
                }

            }
            catch (Ixretix.Objects.ApiException apex)
            {
                Processor.Process.Status = ProcessStatus.Return;
                OnLogHistory(new AuditArgs(Title, Category, "Error, " + apex.Message, Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
                token = string.Empty;
            }
            catch (Exception ex)
            {
                Processor.Process.Status = ProcessStatus.Return;
                OnLogHistory(new AuditArgs(Title, Category, "Error, " + ex.Message, Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
            }
            // Runs the base node only when every step above left the status other than Return.
            return Processor.Process.Status == ProcessStatus.Return ? "" : base.Execute(ref Processor);

        }
        /// <summary>
        /// Validates connection ID
        /// </summary>
        private void ValidateConnectionId()
        {
            try
            {
                if (api.Requests.Databases.GetDatabasesList().Databases.Where(d => d.Id == DbId).Count() > 0)
                    return;

                throw new Exception("Invalid database connection id");
            }
            catch (Exception ex)
            {
                throw new Exception("Error getting database connection list: " + ex.Message);
            }
        }


        /// <summary>
        /// Chooses the archive to index into from the property whose ID is TargetProperty; if there
        /// is no such property, ArchiveId is left unchanged. The property's sanitized value names a
        /// child of the current archive. A matching child is reused, a missing child is created,
        /// and an empty name keeps the parent.
        /// </summary>
        private void AdjustArchiveId(ref ProcessContainer Processor)
        {

            Property property = Processor.Process.Properties.Where(p => p.ID == TargetProperty).FirstOrDefault();

            if (property == null)
                return;

            // Sanitizing replaces characters rather than removing them, so this only turns a null
            // value into "". That keeps the later SanitizeArchiveName calls from receiving null.
            if (property.Value == null || string.IsNullOrEmpty(SanitizeArchiveName(property.Value)))
                property.Value = "";

            var Archives = api.Requests.Archives.GetArchiveList(DbId, token).Archives;

            Archive parent = null;
            if (Archives != null)
                parent = Archives.Where(a => a.Id == ArchiveId).FirstOrDefault();

            if (parent == null)
                throw new Exception("Specified archive is missing");

            // The match ignores case: parent "Invoices" with value "invoices" throws. An empty
            // value never matches a named parent.
            if (parent.Name.ToLower() == SanitizeArchiveName(property.Value).ToLower())
                throw new Exception("Child archive cannot have the same name as its parent");



            // Child matching also ignores case, so value "Box 1" reuses an existing child named
            // "box 1".
            var Children = api.Requests.Archives.GetArchiveList(DbId, ArchiveId, token)?.Archives;

            Archive targetArchive = null;
            if (Children != null)
                targetArchive = Children.Where(a => a.Name.ToLower() == SanitizeArchiveName(property.Value).ToLower()).FirstOrDefault();


            if (targetArchive == null && !string.IsNullOrEmpty(SanitizeArchiveName(property.Value)))
            {

                var Fields = api.Requests.Archives.GetArchiveFields(DbId, ArchiveId, token);

                List<int> targetFields = new List<int>();

                if (Fields == null || Fields.Count == 0)
                    throw new Exception("Failed to obtain fields from parent archive");


                // Collects the field IDs for the new archive: each top-level field ID, plus each
                // distinct parent ID of sub-fields. For example, fields 1 (parent 0), 5 (parent 3)
                // and 6 (parent 3) give [1, 3].
                foreach (Ixretix.Objects.Field field in Fields)
                {
                    if (field.Parent > 0)
                    {
                        if (targetFields.Contains(field.Parent) == false)
                            targetFields.Add(field.Parent);
                    }

                    else
                        targetFields.Add(field.ID);

                }

                Archive newArchive = new Archive();
                newArchive.Name = SanitizeArchiveName(property.Value);
                newArchive.Parent = ArchiveId;
                // The new child takes its permissions and properties from the parent archive.
                newArchive.Permissions = parent.Permissions;
                newArchive.Properties = parent.DBProperties;
                newArchive.FullTextPath = "";


                // Keeps the parent's full-text path up to and including its last underscore:
                // "D:\ft\arch_12" gives "D:\ft\arch_". With no underscore, LastIndexOf returns -1
                // and the result is "".
                if (string.IsNullOrEmpty(parent.FullTextPath) == false)
                    newArchive.FullTextPath = parent.FullTextPath.Substring(0, parent.FullTextPath.LastIndexOf('_') + 1);

                // From here on, ArchiveId refers to the newly created child, so validation and
                // indexing target it.
                ArchiveId = api.Requests.Archives.CreateOrUpdateArchive(DbId, newArchive, targetFields.ToArray(), true, token);
                OnLogHistory(new AuditArgs(Title, Category, "Child Archive:'" + newArchive.Name + "' created for indexing", Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));

            }
            else if (targetArchive == null && string.IsNullOrEmpty(SanitizeArchiveName(property.Value)))
            {
                ArchiveId = parent.Id;
                OnLogHistory(new AuditArgs(Title, Category, "Parent Archive:'" + parent.Name + "' used for indexing", Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
            }
            else
            {
                OnLogHistory(new AuditArgs(Title, Category, "Child Archive:'" + targetArchive.Name + "' used for indexing", Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
                ArchiveId = targetArchive.Id;
            }
        }

        /// <summary>
        /// Throws when any archive field with the FIELD_REQUIRED bit has no process property of
        /// exactly the same, case-sensitive name. Only the name's presence is checked, not whether
        /// the property has a value.
        /// </summary>
        private void ValidateRequiredFields(ref ProcessContainer Processor)
        {
            List<Property> props = Processor.Process.Properties;
            var Fields = api.Requests.Archives.GetArchiveFields(DbId, ArchiveId, token);

            if (Fields == null)
                throw new Exception("Failed to obtain fields from archive");

            var missingFields = Fields.Where(f => (f.Prop & (int)FileProps.FIELDPROPS.FIELD_REQUIRED) == (int)FileProps.FIELDPROPS.FIELD_REQUIRED && !props.Any(p => (p.Name) == f.Name)).Select(f => f.Name);
            if (missingFields.Count() > 0)
                throw new Exception("Required fields are missing: {" + string.Join(",", missingFields.ToArray()) + "}");

        }

        /// <summary>
        /// Orders the pages by Index and produces one file in the first page's directory, named by
        /// a new GUID. The File property is set to that file with confidence 100. A single page is
        /// copied unchanged; several pages must all be PDF or all TIFF.
        /// </summary>
        private void MergePages(ref ProcessContainer Processor)
        {
            Ixretix.Imaging.ATK.Merge merge = new Ixretix.Imaging.ATK.Merge();
            List<string> FilePages = Processor.Process.FilePages.OrderBy(o => o.Index).Select(o => o.Path).ToList();
            string filename = Guid.NewGuid().ToString();

            if (FilePages.Count == 1)
            {
                // A single page is copied under the GUID name with its own extension, so any file
                // type is accepted here.
                filename = Path.GetDirectoryName(FilePages[0]) + Path.DirectorySeparatorChar + filename + Path.GetExtension(FilePages[0]);
                File.Copy(FilePages[0], filename);
                Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value = filename;
                Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Confidence = 100;
            }
            else
            {
                OnLogHistory(new AuditArgs(Title, Category, "Page merge: " + filename, Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
                // Pages are merged only when all end in "pdf", or all end in "tif" or "tiff". Any
                // other mix of types is rejected with an error.
                if (FilePages.All(p => p.EndsWith("pdf", StringComparison.CurrentCultureIgnoreCase)))
                {
                    // The File property is set before merging, so if the merge fails it already
                    // points to the intended output path.
                    filename = Path.GetDirectoryName(FilePages[0]) + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(filename) + ".pdf";
                    Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value = filename;
                    Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Confidence = 100;
                    merge.ImageEncoder = Imaging.ATK.Encoders.PDF;

                    if (!merge.MergeAsPdfs(FilePages, filename))
                        throw new Exception(merge.ErrorMessage);
                }
                else if (FilePages.All(p => p.EndsWith("tif", StringComparison.CurrentCultureIgnoreCase) || p.EndsWith("tiff", StringComparison.CurrentCultureIgnoreCase)))
                {
                    filename = Path.GetDirectoryName(FilePages[0]) + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(filename) + ".tif";
                    Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Value = filename;
                    Processor.Process.Properties.Find(p => p.ID == (int)PropertyKeys.File).Confidence = 100;
                    merge.ImageEncoder = Imaging.ATK.Encoders.Tiff;

                    if (!merge.MergeImages(FilePages, filename))
                        throw new Exception(merge.ErrorMessage);
                }
                else
                    throw new Exception("Pages of mixed file types cannot be merged");
            }


        }

        /// <summary>
        /// Builds the index values: one item per matching top-level field value, plus items for the
        /// target archive's sub-fields taken from a table property. A top-level field is matched by
        /// exact name to a property that has no table fields and whose name is not a sub-field name
        /// in the target archive.
        /// </summary>
        private List<FieldItem> CopyPropsToFields(ref ProcessContainer Processor)
        {
            List<FieldItem> props = new List<FieldItem>();
            List<Property> egProps = Processor.Process.Properties;
            // Top-level fields are listed with archive id 0, while the sub-field check below uses
            // the target ArchiveId.
            var Fields = api.Requests.Archives.GetArchiveFields(DbId, 0, token);

            List<Ixretix.Objects.Field> tablefieldsCheck = api.Requests.Archives.GetArchiveFields(DbId, ArchiveId, token).Where(x => x.Parent != 0).ToList();

            if (Fields == null)
                throw new Exception("Failed to obtain fields from archive");

            foreach (Ixretix.Objects.Field field in Fields.Where(x => x.Parent < 1))
            {

                Property egProp = egProps.Where(p => p.Name == field.Name && p.TableFields == null && tablefieldsCheck.Where(x => x.Name == field.Name).Count() < 1).FirstOrDefault();
                if (egProp == null)
                    continue;


                if (egProp.MValue == null)
                {
                    // A null single value is sent as "". Replacement tokens are resolved only for
                    // single values; each multi-value entry is sent as it is, each as its own
                    // item.
                    string temp = string.IsNullOrEmpty(egProp.Value) ? "" : egProp.Value;

                    if (Logic.ReplacementLogic.HasReplacements(temp))
                        temp = Logic.ReplacementLogic.Parse(temp, Processor, null);

                    props.Add(new FieldItem()
                    {
                        ID = field.ID,
                        VAL = temp
                    });
                }
                else
                    foreach (FieldValue fv in egProp.MValue)
                    {
                        props.Add(new FieldItem() { ID = field.ID, VAL = fv.Value });
                    }
            }

            // Only the parent of the first sub-field is used to find the table property, matched
            // by name. Each table column key is resolved to an admin field through the capture
            // API, and each of that column's values is added under the sub-field with the same
            // name.
            if (tablefieldsCheck.Count() > 0)
            {
                var tablefield = Fields.Where(x => x.ID == tablefieldsCheck[0].Parent).FirstOrDefault();
                var props2 = Processor.Process.Properties.Where(x => x.TableFields != null && tablefield.Name == x.Name).FirstOrDefault();
                if (props2 != null)
                {
                    var captureApi = new Ixretix.CaptureConnector.CaptureApi(ConfigurationManager.AppSettings["CaptureApi"], Processor.ServiceName, Processor.Process.ThreadToken, Processor.UID);
                    AdminField PropertyAdminField = new AdminField();

                    foreach (var tableField in props2.TableFields)
                    {
                        if (props2.SourceType == Property.PropertySourceType.Field)
                        {
                            // The lookup depends on the property's source type; for any other
                            // type, PropertyAdminField keeps the previous column's field.
                            PropertyAdminField = captureApi.Requests.Field.GetField(tableField.Key, 1);
                        }
                        else if (props2.SourceType == Property.PropertySourceType.Remote)
                        {
                            PropertyAdminField = captureApi.Requests.SSAPI.GetField(props2.PortalID, props2.DBID, tableField.Key, Processor.Process.ThreadToken);
                        }
                        var tablecheck = tablefieldsCheck.Where(x => x.Name == PropertyAdminField.Name).FirstOrDefault();
                        foreach (var item in tableField.Value)
                        {
                            props.Add(new FieldItem() { ID = tablecheck.ID, VAL = item.Value });
                        }
                    }
                }
            }

            return props;
        }

        /// <summary>
        /// Replaces each reserved character with "_", so the length is preserved: "A/B:C" becomes
        /// "A_B_C". A null argument throws, which is why AdjustArchiveId normalises null to ""
        /// first.
        /// </summary>
        private string SanitizeArchiveName(string archiveName)
        {
            string[] reserved = { ">", "<", ":", "\"", "/", "\\", "\"", "|", "?", "*", "&" };
            foreach (var character in reserved)
            {
                archiveName = archiveName.Replace(character, "_");
            }

            return archiveName;
        }

    }
}
