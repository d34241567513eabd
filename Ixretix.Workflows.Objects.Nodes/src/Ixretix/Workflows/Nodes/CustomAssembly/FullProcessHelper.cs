/*
 * Lets custom node code read and change one workflow process: its pages, properties, status,
 * routing and history. The document is held either as one combined file named by the File property
 * or as a list of per-page files. Page operations first call SeparateIfNeeded to split a combined
 * file into pages, and MergePages reverses that. Incoming pages are checked by
 * CheckPageForInsertion against the process's file type and then copied into ProcessDirectory.
 * After each change to the page list, the 1-based page Index values and every property's
 * page-linked data are updated to match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ixretix.CustomNode.Helpers;
using Ixretix.CaptureConnector;
using Ixretix.Imaging.ATK;
using Ixretix.Workflows.Objects;
using Ixretix.Workflows.Objects.Properties;
using Ixretix.Imaging.eDoc;
using Newtonsoft.Json;
using GdPicture12;
using Ixretix.Workflows.Objects.Audit;
using Ixretix.Objects;
using Ixretix.Workflows.Objects.Graph;
using Ixretix.Workflows.Logic;
using Ixretix.CustomNode;
using Process = Ixretix.Workflows.Objects.Process;
using Workflow = Ixretix.Workflows.Objects.Workflow;
using ProcessStatus = Ixretix.CustomNode.ProcessStatus;

namespace Ixretix.Workflows.Nodes.CustomAssembly
{
    public class FullProcessHelper : ProcessHelper
    {
        /// <summary>
        /// Resolved on the first read of ProcessDirectory when no cache directory is set, and fixed
        /// after that. The lambda reads Process only when it runs, so it sees whatever object
        /// Process refers to at that moment.
        /// </summary>
        readonly Lazy<string> CurrentDirectory;

        /// <summary>
        /// Does not set CacheDirectory, so ProcessDirectory falls back to CurrentDirectory and page
        /// files are edited where they already are.
        /// </summary>
        public FullProcessHelper(Process process, Workflow workflow, CaptureApi captureApi, string sourceNodeName, string sourceNodeCategory)
        {
            Process = process;
            Workflow = workflow;
            CaptureApi = captureApi;
            SourceNodeName = sourceNodeName;
            SourceNodeCategory = sourceNodeCategory;

            // Order of preference: the folder of the combined file, then the folder of the first
            // page, then a new process folder. The new folder is created on disk only if the first
            // two are unavailable.
            CurrentDirectory = new Lazy<string>(() => 
            {
                Property targetFile = Process.Properties.FirstOrDefault(p => p.ID == (int)PropertyKeys.File);
                if (!string.IsNullOrEmpty(targetFile?.Value))
                    return Path.GetDirectoryName(targetFile.Value);
                else if (Process.FilePages.Count > 0)
                    return Path.GetDirectoryName(Process.FilePages[0].Path);
                else
                    return Directory.CreateDirectory(FullBaseHelper.NewProcessDirectory()).FullName;
            });
        }

        /// <summary>
        /// Each instance gets its own new GUID subfolder under processCache. InitializeCache copies
        /// the process files into it and repoints their paths, so later edits change the copies.
        /// </summary>
        public FullProcessHelper(Process process, Workflow workflow, CaptureApi captureApi, string sourceNodeName, string sourceNodeCategory, string processCache) :
            this(process, workflow, captureApi, sourceNodeName, sourceNodeCategory)
        {
            CacheDirectory = Path.Combine(processCache, Guid.NewGuid().ToString());
            InitializeCache();
        }

        private string ProcessDirectory
        {
            get => CacheDirectory ?? CurrentDirectory.Value;
        }

        public Process Process { get; set; }
        public Workflow Workflow { get; set; }
        public CaptureApi CaptureApi { get; set; }
        public string SourceNodeName { get; set; }
        public string SourceNodeCategory { get; set; }
        public override int PageCount { get => Process.PageCount; }
        public override int ProcessId { get => Process.ID; }
        /// <summary>
        /// Only GlobalAction maps to GlobalAction. Every other process type, including InFlight,
        /// counts as Standard.
        /// </summary>
        public override ProcessType ProcessType { get => Process.ProcessType == Process.ProcessTypes.GlobalAction ? ProcessType.GlobalAction : ProcessType.Standard; }

        public override void AddPage(string path)
        {
            if (ProcessType == ProcessType.GlobalAction)
                throw new InvalidOperationException("You cannot perform document operations on a GlobalAction process.");

            CheckPageForInsertion(path);

            SeparateIfNeeded();

            // Read after SeparateIfNeeded, because splitting a combined file replaces FilePages.
            // For example, a 3-page combined PDF becomes 3 pages, and the added page gets Index 4.
            int index = Process.FilePages.Count;

            string newPath = CopyIncomingPage(path);

            Process.FilePages.Add(new Page(index + 1, newPath));
            // Incremented rather than recomputed, so it assumes PageCount already matched the
            // list.
            Process.PageCount++;
        }

        /// <summary>
        /// index is a 0-based list position. A value equal to the page count appends.
        /// </summary>
        public override void InsertPage(string path, int index)
        {
            if (ProcessType == ProcessType.GlobalAction)
                throw new InvalidOperationException("You cannot perform document operations on a GlobalAction process.");

            CheckPageForInsertion(path);

            SeparateIfNeeded();

            // Checked after separation so the bound uses the separated page count.
            if (index > Process.FilePages.Count)
                throw new IndexOutOfRangeException();

            string newPath = CopyIncomingPage(path);

            // Worked example: pages with Index 1,2,3 and insertion at 1. The new page is stored at
            // position 1 with Index 2, and Skip(2) shifts the old pages 2 and 3 to 3 and 4.
            Process.FilePages.Insert(index, new Page(index + 1, newPath));

            foreach (Page page in Process.FilePages.Skip(index + 1))
                page.Index++;

            Process.PageCount++;

            // Each property shifts its own page-linked data to make room at the inserted position.
            foreach (Property prop in Process.Properties)
                prop.PageInserted(index);
        }

        /// <summary>
        /// Removes the combined file and, for each page, its image, its .ocr file beside it and its
        /// thumbnail. It then empties the list and resets the count.
        /// </summary>
        public override void ClearPages()
        {
            if (ProcessType == ProcessType.GlobalAction)
                throw new InvalidOperationException("You cannot perform document operations on a GlobalAction process.");

            Property targetFile = Process.Properties.FirstOrDefault(p => p.ID == (int)PropertyKeys.File);

            if (!string.IsNullOrEmpty(targetFile.Value))
                File.Delete(targetFile.Value);

            // Emptying the File value makes GetProcessFileExtension return empty when no pages
            // remain, so any of pdf, tif or tiff can be added next.
            targetFile.Value = string.Empty;

            foreach (Page p in Process.FilePages)
            {
                File.Delete(p.Path);
                File.Delete(Path.ChangeExtension(p.Path, ".ocr"));
                if (!string.IsNullOrEmpty(p.Thumbnail))
                    File.Delete(p.Thumbnail);
            }

            Process.FilePages.Clear();
            Process.PageCount = 0;

            Process.ClearAllCoordinates();
        }

        /// <summary>
        /// Each of these three document-ID getters rejects InFlight processes and otherwise reads
        /// from SSDocument.
        /// </summary>
        public override int GetDocumentArchiveId()
        {
            if (Process.ProcessType == Process.ProcessTypes.InFlight)
                throw new InvalidOperationException("Capture processes do not have GlobalSearch document information.");

            return Process.SSDocument.SSArchiveID;
        }

        public override int GetDocumentDatabaseId()
        {
            if (Process.ProcessType == Process.ProcessTypes.InFlight)
                throw new InvalidOperationException("Capture processes do not have GlobalSearch document information.");

            return Process.SSDocument.SSDBID;
        }

        public override int GetDocumentId()
        {
            if (Process.ProcessType == Process.ProcessTypes.InFlight)
                throw new InvalidOperationException("Capture processes do not have GlobalSearch document information.");

            return Process.SSDocument.SSDocumentID;
        }

        /// <summary>
        /// Throws through FindProperty when no property has that name. Values come back in their
        /// stored order.
        /// </summary>
        public override List<string> GetMultiValue(string name) =>
            FindProperty(name).MValue.Select(v => v.Value).ToList();

        /// <summary>
        /// index is 0-based. Reading a page from a process held as one file splits that file on
        /// disk as a side effect.
        /// </summary>
        public override string GetPage(int index)
        {
            if (ProcessType == ProcessType.GlobalAction)
                throw new InvalidOperationException("You cannot perform document operations on a GlobalAction process.");

            SeparateIfNeeded();

            if (index >= Process.FilePages.Count)
                throw new IndexOutOfRangeException();

            return Process.FilePages[index].Path;
        }

        public override List<string> GetPages()
        {
            if (ProcessType == ProcessType.GlobalAction)
                throw new InvalidOperationException("You cannot perform document operations on a GlobalAction process.");

            // As in GetPage, this may split the combined file first, so the returned paths are
            // always per-page files.
            SeparateIfNeeded();

            return Process.FilePages.Select(p => p.Path).ToList();
        }

        /// <summary>
        /// SaveProcessJson is the matching write and replaces the whole Process.
        /// </summary>
        public override string GetProcessJson() => JsonConvert.SerializeObject(Process);
        public override string GetPropertyJsonByName(string name) => JsonConvert.SerializeObject(FindProperty(name));
        public override List<string> GetPropertyNames() => Process.Properties.Select(p => p.Name).ToList();
        public override string GetSingleValue(string name) => FindProperty(name).Value;

        /// <summary>
        /// TableFields is keyed by field ID. Each column costs one API call to resolve its ID to a
        /// display name, and the result maps that name to the row values. Dictionary.Add throws if
        /// two columns resolve to the same name.
        /// </summary>
        public override Dictionary<string, List<string>> GetTableFieldValues(string name)
        {
            Property table = FindProperty(name);

            if (table.Type != PropertyType.Table || table.TableFields == null)
                throw new InvalidOperationException($"Property \"{name}\" is not a table field.");

            Dictionary<string, List<string>> tableFields = new Dictionary<string, List<string>>();

            AdminField field;

            foreach (var value in table.TableFields)
            {
                // The property's source type chooses the lookup. Field-sourced tables use the
                // field endpoint, and others use the document API with portal, database and the
                // process thread token.
                if (table.SourceType == Property.PropertySourceType.Field)
                    field = CaptureApi.Requests.Field.GetField(value.Key, 1);
                else
                    field = CaptureApi.Requests.SSAPI.GetField(table.PortalID, table.DBID, value.Key, Process.ThreadToken);

                tableFields.Add(field.Name, value.Value.Select(v => v.Value).ToList());
            }

            return tableFields;
        }

        public override string GetWorkflowJson() => JsonConvert.SerializeObject(Workflow);

        /// <summary>
        /// Joins all page files into one new GUID-named file in ProcessDirectory and points the
        /// File property at it. The extension comes from the first page, so ".tif" and ".tiff" both
        /// take the TIFF branch.
        /// </summary>
        public override void MergePages()
        {
            if (ProcessType == ProcessType.GlobalAction)
                throw new InvalidOperationException("You cannot perform document operations on a GlobalAction process.");

            if (Process.FilePages.Count == 0)
                return;

            Merge merger = new Merge();

            string extension = GetProcessFileExtension();

            string newPath = Path.Combine(ProcessDirectory, $"{Guid.NewGuid().ToString()}{extension}");

            List<string> pages = Process.FilePages.Select(p => p.Path).ToList();

            if (extension == ".pdf")
            {
                merger.ImageEncoder = Encoders.PDF;

                if (!merger.MergeAsPdfs(pages, newPath))
                    throw new Exception(merger.ErrorMessage);
            }
            else if (extension.StartsWith(".tif"))
            {
                merger.ImageEncoder = Encoders.TIFF;
                if (!merger.MergeImages(pages, newPath))
                    throw new Exception(merger.ErrorMessage);
            }

            // First, not FirstOrDefault: merging requires the process to have a File property.
            Property targetFile = Process.Properties.First(p => p.ID == (int)PropertyKeys.File);
            targetFile.Value = newPath;
            targetFile.Confidence = 100;
            // The page files are removed only after the merge has succeeded, because a failed
            // merge throws above.
            foreach (Page p in Process.FilePages)
            {
                if (File.Exists(p.Path))
                    File.Delete(p.Path);

                string ocrPath = Path.ChangeExtension(p.Path, ".ocr");
                if (File.Exists(ocrPath))
                    File.Delete(ocrPath);

                if (File.Exists(p.Thumbnail))
                    File.Delete(p.Thumbnail);
            }

            // PageCount is left unchanged, so it still counts the pages inside the merged file.
            Process.FilePages.Clear();
        }

        /// <summary>
        /// Both indexes are 0-based. An equal pair returns before any check, so even a GlobalAction
        /// process does not throw there.
        /// </summary>
        public override void MovePage(int index, int newIndex)
        {
            if (index == newIndex)
                return;

            if (ProcessType == ProcessType.GlobalAction)
                throw new InvalidOperationException("You cannot perform document operations on a GlobalAction process.");

            SeparateIfNeeded();

            if (index >= Process.FilePages.Count)
                throw new IndexOutOfRangeException();

            Page item = Process.FilePages[index];

            Process.FilePages.Remove(item);

            Process.FilePages.Insert(newIndex, item);
            item.Index = newIndex + 1;

            // isMoveDown means moving toward the front of the list. The pages between the two
            // positions then shift by one in the opposite direction.
            bool isMoveDown = newIndex < index;
            int pivot = Math.Min(newIndex, index) + 1;
            int modifyCount = Math.Abs(index - newIndex);

            // Example 1, moving index 3 to 1 in pages 1..5: the list becomes p1,p4,p2,p3,p5, pivot
            // is 2 and count is 2, so p2 and p3 become 3 and 4. Example 2, moving index 1 to 3:
            // the list becomes p1,p3,p4,p2,p5, Skip(1).Take(2) selects p3 and p4, and they become
            // 2 and 3.
            foreach (Page moveItem in Process.FilePages.Skip(isMoveDown ? pivot : pivot - 1).Take(modifyCount))
                if (isMoveDown)
                    moveItem.Index++;
                else
                    moveItem.Index--;

            foreach (Property prop in Process.Properties)
                prop.PageMoved(index, newIndex);
        }

        /// <summary>
        /// Deletes the page's files, recomputes PageCount from the list and closes the gap in the
        /// Index values.
        /// </summary>
        public override void RemovePage(int index)
        {
            if (ProcessType == ProcessType.GlobalAction)
                throw new InvalidOperationException("You cannot perform document operations on a GlobalAction process.");

            SeparateIfNeeded();

            if (index >= Process.FilePages.Count)
                throw new IndexOutOfRangeException();

            Page page = Process.FilePages[index];

            Process.FilePages.Remove(page);

            File.Delete(page.Path);
            // Path.ChangeExtension accepts the extension with or without the dot, so this finds
            // the same .ocr file as elsewhere.
            File.Delete(Path.ChangeExtension(page.Path, "ocr"));
            if (!string.IsNullOrEmpty(page.Thumbnail))
                File.Delete(page.Thumbnail);

            Process.PageCount = Process.FilePages.Count;

            // When the last page is removed, the method returns here, so properties do not receive
            // PageDeleted.
            if (!Process.FilePages.Any())
                return;

            // Example: removing index 1 from pages 1,2,3 leaves [1,3], and Skip(1) renumbers the
            // former 3 to 2.
            foreach (Page p in Process.FilePages.Skip(index))
                p.Index--;

            foreach (Property prop in Process.Properties)
                prop.PageDeleted(index);
        }

        /// <summary>
        /// The new file is copied before the old files are deleted, so a failed copy leaves the old
        /// page intact. The page keeps its Index, and properties get PageChanged.
        /// </summary>
        public override void ReplacePage(int index, string path)
        {
            if (ProcessType == ProcessType.GlobalAction)
                throw new InvalidOperationException("You cannot perform document operations on a GlobalAction process.");

            CheckPageForInsertion(path);

            SeparateIfNeeded();

            if (index >= Process.FilePages.Count)
                throw new IndexOutOfRangeException();

            string newPath = CopyIncomingPage(path);

            Page page = Process.FilePages[index];

            File.Delete(page.Path);
            File.Delete(Path.ChangeExtension(page.Path, "ocr"));
            if (!string.IsNullOrEmpty(page.Thumbnail))
            {
                File.Delete(page.Thumbnail);
                // The thumbnail path is cleared because its file was deleted and it showed the old
                // content.
                page.Thumbnail = string.Empty;
            }

            page.Path = newPath;

            foreach (Property prop in Process.Properties)
                prop.PageChanged(index);
        }

        /// <summary>
        /// Replaces the Process object itself. Later calls, including page operations, act on the
        /// deserialized object.
        /// </summary>
        public override void SaveProcessJson(string processJson) =>
            Process = JsonConvert.DeserializeObject<Process>(processJson);

        /// <summary>
        /// Routes the process to the workflow node with the given title.
        /// Throws if no node on the workflow has that title.
        /// </summary>
        /// <param name="name">Name of the workflow node to route to.</param>
        public override void SetCurrentNodeByNodeName(string name)
        {
            // If several nodes share a title, the first one in the dictionary's enumeration wins.
            WorkflowNode node = Workflow.Nodes.Values.FirstOrDefault(n => n.Title == name);

            if (node == null)
                throw new Exception($"No node was found on the workflow by the name \"{name}\"");

            Process.CurrentNode = node.Key;
        }

        /// <summary>
        /// A property matches only when both ID and Name agree. The stored object is swapped for
        /// the deserialized one rather than updated field by field.
        /// </summary>
        public override void SaveProperty(string propertyJson)
        {
            Property prop = JsonConvert.DeserializeObject<Property>(propertyJson);

            for (int i = 0; i < Process.Properties.Count; i++)
            {
                if (Process.Properties[i].ID == prop.ID && Process.Properties[i].Name == prop.Name)
                {
                    Process.Properties[i] = prop;
                    return;
                }
            }
            throw new InvalidOperationException($"Could not find the property \"{prop.Name}\" by ID {prop.ID} on the process.");
        }

        public override void SetMultiValueProperty(string name, IEnumerable<string> values)
        {
            if (values == null)
                throw new ArgumentNullException();

            Property prop = FindProperty(name);

            // ToList evaluates the incoming sequence once and stores an independent list of
            // FieldValue.
            prop.MValue = values.Select(v => new FieldValue(v)).ToList();
        }

        public override void SetSingleProperty(string name, string value)
        {
            if (value == null)
                throw new ArgumentNullException();

            Property prop = FindProperty(name);

            // Clear runs first, so anything else the property held is reset before the new value
            // and full confidence are set.
            prop.Clear();
            prop.Value = value;
            prop.Confidence = 100;
        }

        public override void SetStatus(ProcessStatus status)
        {
            // Maps the node-facing status onto process status: Kicked to Completed, Error to
            // Error, Complete to Ready, Waiting to Validating. Any other value throws.
            switch (status)
            {
                case ProcessStatus.Kicked:
                    Process.Status = Process.ProcStatus.Completed;
                    break;
                case ProcessStatus.Error:
                    Process.Status = Process.ProcStatus.Error;
                    break;
                case ProcessStatus.Complete:
                    Process.Status = Process.ProcStatus.Ready;
                    break;
                case ProcessStatus.Waiting:
                    Process.Status = Process.ProcStatus.Validating;
                    break;
                default:
                    throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Sets or overwrites the table fields in a process.
        /// Note that the destination of the fields doesn't matter (source of the table does)
        /// And therefore, the destination table must be the same table structure that is incoming.
        /// </summary>
        /// <param name="name">Name of the destination table process property</param>
        /// <param name="tableValues">1 to many table rows from another process property with the same column names.</param>
        public override void SetTableFieldProperty(string name, Dictionary<string, List<string>> tableValues)
        {
            if (tableValues == null)
                throw new ArgumentNullException();

            Property property = FindProperty(name);

            if (property.Type != PropertyType.Table || property.TableFields == null)
                throw new InvalidOperationException($"Property \"{name}\" is not a table field.");

            var fieldKeys = property.TableFields.Select(kv => kv.Key);

            // Resolves a column ID to its display name with the same source-type rule as
            // GetTableFieldValues. It makes one API call per column.
            var fieldGetter = new Func<int, string>(k =>
            {
                AdminField adminField;

                if (property.SourceType == Property.PropertySourceType.Field)
                    adminField = CaptureApi.Requests.Field.GetField(k, 1);
                else
                    adminField = CaptureApi.Requests.SSAPI.GetField(property.PortalID, property.DBID, k, Process.ThreadToken);

                return adminField.Name;
            });

            // Builds a display-name-to-ID map. ToDictionary throws if two destination columns
            // share a name.
            var fieldNameToId = fieldKeys.ToDictionary(k => fieldGetter(k));

            // Only the incoming columns are overwritten, and destination columns that are absent
            // keep their rows. An unknown column throws after earlier columns may already have
            // been written. For example, with {"A":…, "X":…} where X is not a column, A is
            // replaced and then the call throws.
            foreach (var tv in tableValues)
            {
                if (!fieldNameToId.TryGetValue(tv.Key, out var fieldKey))
                    throw new InvalidOperationException($"Incoming column \"{tv.Key}\" could not be found on the destination property.");

                property.TableFields[fieldKey] = tv.Value.Select(v => new FieldValue(v)).ToList();
            }
        }

        /// <summary>
        /// The record carries the calling node's name and category and the process status at the
        /// time of logging.
        /// </summary>
        public override void AddHistory(string message) =>
            Process.History.Add(new AuditRecord(SourceNodeName, SourceNodeCategory, message, Process.Status, ""));



        /// <summary>
        /// Finds a property by a certain name; throws if nothing is found.
        /// </summary>
        /// <param name="name">The name of the property to find</param>
        /// <returns>The property on the process with the requested name</returns>
        private Property FindProperty(string name) => Process.Properties.FirstOrDefault(p => p.Name == name) ?? throw new InvalidOperationException($"Could not find the property \"{name}\" on the process.");

        /// <summary>
        /// If the File property points at an existing file, only that file is copied. Otherwise
        /// each page's image, .ocr file and thumbnail are copied.
        /// </summary>
        private void InitializeCache()
        {
            if (string.IsNullOrEmpty(CacheDirectory))
                throw new NullReferenceException("CacheDirectory was null.");

            if (!Directory.Exists(CacheDirectory))
                Directory.CreateDirectory(CacheDirectory);

            Property targetFile = Process.Properties.FirstOrDefault(p => p.ID == (int)PropertyKeys.File);

            if (!string.IsNullOrEmpty(targetFile?.Value) && File.Exists(targetFile.Value))
            {
                string newPath = Path.Combine(CacheDirectory, Path.GetFileName(targetFile.Value));
                // File.Copy without overwrite throws if the name already exists in the cache
                // folder.
                File.Copy(targetFile.Value, newPath);
                targetFile.Value = newPath;
            }
            else
            {
                foreach (Page page in Process.FilePages)
                {
                    // The .ocr copy keeps the page's base file name, so ChangeExtension on the new
                    // page path still finds it. For that reason its path is not stored.
                    string ocrPath = Path.ChangeExtension(page.Path, ".ocr");
                    if (File.Exists(page.Path))
                    {
                        string newPath = Path.Combine(CacheDirectory, Path.GetFileName(page.Path));
                        File.Copy(page.Path, newPath);
                        page.Path = newPath;
                    }

                    if (File.Exists(ocrPath))
                    {
                        string newOcrPath = Path.Combine(CacheDirectory, Path.GetFileName(ocrPath));
                        File.Copy(ocrPath, newOcrPath);
                    }

                    if (File.Exists(page.Thumbnail))
                    {
                        string newThumb = Path.Combine(CacheDirectory, Path.GetFileName(page.Thumbnail));
                        File.Copy(page.Thumbnail, newThumb);
                        page.Thumbnail = newThumb;
                    }
                }
            }
        }

        /// <summary>
        /// If the process is in a single file state, that file will be separated.
        /// </summary>
        private void SeparateIfNeeded()
        {
            Property targetFile = Process.Properties.FirstOrDefault(p => p.ID == (int)PropertyKeys.File);

            /* If we don't have a target file value, and the TargetFile doesn't exist, we're already separated. */
            if (string.IsNullOrEmpty(targetFile?.Value) && Process.TargetFile == null)
                return;

            // From here the File property is taken to name the combined file to split.
            string source = targetFile.Value;

            // Lower-cased so ".PDF" and ".TIF" are accepted.
            string extension = Path.GetExtension(source).ToLower();

            if (!string.Equals(extension, ".pdf") && !string.Equals(extension, ".tif") && !string.Equals(extension, ".tiff"))
                throw new InvalidOperationException(
                    $"The operation you are trying to perform requires page separation, but the process file \"{targetFile}\" is not a .pdf or .tif file");

            // An imaging object is created and the imaging library's license registered before any
            // splitting call.
            GdPictureImaging img = new GdPictureImaging();
            LicenseManager lm = new LicenseManager();
            lm.RegisterKEY("YOUR_GDPICTURE_LICENSE_KEY");

            if (!File.Exists(source))
                throw new FileNotFoundException($"Attempted separation on process file \"{source}\", but it was not found");

            // PDFs are split through DocumentLogic. TIFFs are split by TiffDoc into the same
            // folder as the source. Both results become the new FilePages.
            if (extension == ".pdf")
                Process.FilePages = DocumentLogic.ConverttoPages(DocumentLogic.SplitPdf(source, 1), false, 1);
            else if (extension.StartsWith(".tif"))
            {
                TiffDoc td = new TiffDoc();

                Process.FilePages = DocumentLogic.ConverttoPages(td.SplitAllPages(source, Path.GetDirectoryName(source), true, true), false, 1);
            }

            // Clearing the File value makes later calls see the process as already separated. The
            // combined file is deleted last, after its pages exist.
            Process.PageCount = Process.FilePages.Count;
            targetFile.Value = string.Empty;
            File.Delete(source);
        }

        /// <summary>
        /// Accepts only pdf, tif or tiff files of the process's own type. ".tiff" is treated as
        /// ".tif" on both sides, so a ".tiff" page fits a ".tif" process. A process with no pages
        /// and no File value accepts any of the three.
        /// </summary>
        private void CheckPageForInsertion(string path)
        {
            string extension = Path.GetExtension(path).ToLower();

            if (extension != ".pdf" && extension != ".tiff" && extension != ".tif")
                throw new InvalidOperationException("You can only add, insert, or replace pdf, tif, or tiff pages.");
            if (extension == ".tiff")
                extension = ".tif";

            string processFileExt = GetProcessFileExtension();
            if (processFileExt == ".tiff")
                processFileExt = ".tif";

            if (!string.IsNullOrEmpty(processFileExt) && processFileExt != extension)
                throw new InvalidOperationException($"The {extension} file you are trying to include in the process does not match the process file type \"{processFileExt}\"");

            // Existence is checked last, so a type mismatch is reported even for a missing path.
            if (!File.Exists(path))
                throw new FileNotFoundException($"The requested file \"{path}\" was not found");
        }

        /// <summary>
        /// The first page's extension takes precedence over the File property. The result is
        /// lower-case, or empty when neither is present.
        /// </summary>
        private string GetProcessFileExtension()
        {
            if (Process.FilePages.Count > 0)
                return Path.GetExtension(Process.FilePages[0].Path).ToLower();
            else
            {
                Property targetFile = Process.Properties.FirstOrDefault(p => p.ID == (int)PropertyKeys.File);
                if (!string.IsNullOrEmpty(targetFile?.Value))
                    return Path.GetExtension(targetFile.Value).ToLower();
                else
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Keeps the incoming file name unless that name is already used in ProcessDirectory. In
        /// that case it uses a GUID name with the same extension. The source file is left in place.
        /// </summary>
        private string CopyIncomingPage(string path)
        {
            string filename = Path.GetFileName(path);

            string newFile = Path.Combine(ProcessDirectory, filename);

            if (File.Exists(newFile))
                newFile = Path.Combine(ProcessDirectory, $"{Guid.NewGuid().ToString()}{Path.GetExtension(filename)}");

            File.Copy(path, newFile);

            return newFile;
        }
    }
}
