/*
 * Polls one workflow's source folder for manifest files, XML or CSV according to the import
 * settings, and turns the documents each manifest lists into posted processes. InitWorkflow is the
 * entry point: it checks the folder and the published flag, dispatches on SourceType, and records
 * any exception on the workflow. In its finally block it refreshes the published status, stamps
 * LastPoll and saves through UpdateWorkflow. Each manifest is claimed by renaming it with a
 * leading underscore. Its documents are moved or copied to underscore-prefixed staging paths,
 * uploaded, filled with property values from the manifest, posted, and the staging files deleted.
 * Manifests run in parallel up to the UploadLimit app setting and share the batchId field and the
 * error counters; afterwards each one is deleted, or renamed with an Error_ prefix when any of its
 * documents failed.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Ixretix.CaptureConnector;
using Ixretix.Data.Csv;
using Ixretix.Objects.XMLImport;
using Ixretix.Workflows.Objects;
using Ixretix.Workflows.Objects.Properties;

namespace Ixretix.WELVANIXDirectConnectService
{
    /// <summary>
    /// Input processor for data-and-document manifests; the workflow, its import settings and the
    /// capture API client are set once by the constructor and used by every import method below.
    /// </summary>
    class DataInputProcessor : BaseInputProcessor
    {
        /// <summary>
        /// Starts with no batch id; the first manifest processed creates one, and since nothing in
        /// this class sets it back to null, later polls on the same instance keep using it.
        /// </summary>
        internal DataInputProcessor(CaptureApi captureApi, UtilityWorkflow workflow)
        {
            batchId = null;
            this.captureApi = captureApi;
            Workflow = workflow;
            // This settings object supplies SourceType, PreserveImage, the CSV delimiters, the
            // Header flag and the Headers name list for both import paths.
            CustomImportSettings = workflow.ImportSettings;
        }

        /// <summary>
        /// Runs one poll. Both precondition checks throw into the catch below, so an unpublished
        /// workflow or a missing folder is recorded as Error with its message instead of
        /// propagating. Exceptions from the import methods are recorded the same way, including the
        /// AggregateException that Parallel.ForEach raises when a file iteration throws; the stored
        /// message is then the aggregate's own, not the inner text.
        /// </summary>
        internal override void InitWorkflow()
        {
            try
            {
                historyLogger.VerboseLogging(DateTime.Now.ToString() + " Initializing workflow " + Workflow.Name);
                if (Directory.Exists(Workflow.SourcePath))
                {
                    if (Workflow.Published == true)
                    {
                        // SourceType 0 selects XML manifests and 1 selects CSV; any other value
                        // runs neither import, yet the lines below still clear the error state as
                        // for a clean run.
                        if (CustomImportSettings.SourceType == 0)
                        { 
                            ProcessXMLWorkflow(Workflow.SourcePath);
                        }
                        else if (CustomImportSettings.SourceType == 1)
                        {
                            ProcessCSVWorkflow(Workflow.SourcePath);
                        }

                        // Reached only when the chosen import returned without throwing, so a
                        // clean poll clears an error recorded by an earlier one.
                        Workflow.Error = false;
                        Workflow.ErrorMessage = "";
                    }
                    else
                    {
                        throw new Exception("Unable to initialize workflow: Workflow is unpublished");
                    }
                }
                else
                {
                    throw new Exception("File input source path not found");
                }
            }
            catch (Exception ex)
            {
                historyLogger.VerboseLogging(DateTime.Now.ToString() + " An error has occurred: " + ex.Message);
                // Error and ErrorMessage stay on the workflow object and are saved by the
                // UpdateWorkflow call in the finally block.
                Workflow.Error = true;
                Workflow.ErrorMessage = ex.Message;
            }
            finally
            {
                // Runs after success and failure alike, so LastPoll is stamped and the workflow
                // saved on each poll.
                historyLogger.VerboseLogging(DateTime.Now.ToString() + " Updating last poll");
                try
                {
                    // Reloads the workflow from the server so the local Published value matches
                    // the server before UpdateWorkflow runs; the type is fully qualified because
                    // Workflow alone names this class's property. If the lookup throws, the catch
                    // logs it and the local value is kept.
                    Ixretix.Workflows.Objects.Workflow wf = captureApi.Requests.Workflows.GetWorkflowById(Workflow.ID, Workflow.PortalID);
                    Workflow.Published = wf.Published;
                }
                catch { historyLogger.VerboseLogging(DateTime.Now.ToString() + " Unable to get most current workflow published status"); }
                // Stamped after the refresh, so failed polls also record their time.
                Workflow.LastPoll = DateTime.Now;
                UpdateWorkflow(Workflow);
            }
        }

        /// <summary>
        /// Handles XML manifests deserialized as Import, each with optional Archive, Inbox and
        /// CaptureFile sections whose documents are processed in that order by three loops with the
        /// same steps. For each document it stages the file, uploads it, fills properties from the
        /// document's Fields and posts a process; failures mark the manifest for the Error_ rename.
        /// Failures that should fail the poll set the shared error flag, which becomes an exception
        /// after all files finish.
        /// </summary>
        private void ProcessXMLWorkflow(string sourcePath)
        {
            // Only the top level of the folder is listed, since GetFiles without a SearchOption
            // does not descend into subfolders.
            string[] folderfiles = Directory.GetFiles(sourcePath, "*.xml");
            List<string> filePaths = new List<string>();
            // Built once per poll and shared by every file iteration below.
            XmlSerializer xSerializer = new XmlSerializer(typeof(Import));

            // Check for files
            if (folderfiles.Length > 0)
            {
                // Build New Files List
                List<string> newFilesList = new List<string>();
                foreach (var f in folderfiles)
                {
                    // Skips names already claimed (leading underscore) or parked after a failure
                    // (Error_ prefix); ToLower makes the prefix test case-insensitive, so both
                    // error_a.xml and ERROR_a.xml are skipped.
                    if ((!Path.GetFileNameWithoutExtension(f).ToLower().StartsWith("_")) & (!Path.GetFileNameWithoutExtension(f).ToLower().StartsWith("error_")))
                    {
                        if (!newFilesList.Contains(f))
                        {
                            newFilesList.Add(f);
                        }
                    }
                }

                // Import New Files
                if (newFilesList.Count > 0)
                {
                    // The count logged is every .xml file found, including the skipped ones.
                    historyLogger.VerboseLogging(DateTime.Now.ToString() + "\tFiles found to process:" + folderfiles.Length.ToString());

                    // LockedDocs and error are captured by the lambda below and shared by all of
                    // its parallel iterations.
                    int LockedDocs = 0;
                    bool error = false;
                    int maxUploadLimit;
                    // UploadLimit caps how many manifests run at once. A missing or non-numeric
                    // setting gives 1, which processes them one after another; -1 lifts the cap,
                    // while 0 or a value below -1 makes the ParallelOptions setter throw, which
                    // InitWorkflow records as a workflow error.
                    if (!int.TryParse(ConfigurationManager.AppSettings["UploadLimit"], out maxUploadLimit))
                    {
                        maxUploadLimit = 1;
                    }

                    // Each iteration handles one manifest end to end. An exception thrown in the
                    // body stops new iterations from starting and surfaces from ForEach as an
                    // AggregateException once running ones finish, which also skips the error
                    // check after the loop.
                    Parallel.ForEach(newFilesList, new ParallelOptions { MaxDegreeOfParallelism = maxUploadLimit }, fileItem =>
                    {
                        // The batch id is created lazily here and used by the document loops below
                        // for every process posted; once set, nothing in this class clears it.
                        if (batchId == null) batchId = Guid.NewGuid().ToString();
                        if (batchId == null) throw new Exception("Error creating batch");

                        // fileItem is the manifest's original path; after the claim below only the
                        // underscore path exists on disk.
                        historyLogger.VerboseLogging(DateTime.Now.ToString() + "\tStart processing file.\t" + fileItem);

                        // Set XML file to be locked by service
                        string lockedFilePath = Path.GetDirectoryName(fileItem) + "\\_" + Path.GetFileName(fileItem);
                        bool filelocked = false;
                        // The rename is the claim: once C:\in\a.xml becomes C:\in\_a.xml, the
                        // filter above skips it on later polls, and all reading below uses the new
                        // path.
                        try
                        {
                            if (Path.GetFileNameWithoutExtension(fileItem).StartsWith("_"))
                            {  // Don't error out file thats already in use 
                                filelocked = true;
                                LockedDocs++;
                            }
                            else
                            {
                                // File.Move throws if the source has gone or the underscore name
                                // is already taken; the catch counts that as a manifest that could
                                // not be claimed.
                                File.Move(fileItem, lockedFilePath);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failed claim fails the whole poll through error and counts toward
                            // LockedDocs, which can end the loop early below.
                            error = true;
                            filelocked = true;
                            LockedDocs++;
                            historyLogger.VerboseLogging(DateTime.Now.ToString() + "\tUnable to move file.\t" + ex.Message);
                        }

                        // fileCopyError decides the manifest's fate at the end: false deletes it,
                        // true renames it with the Error_ prefix.
                        bool fileCopyError = false;
                        if (!filelocked)
                        {
                            // Open and Deserialize XML File
                            bool errorOpeningXML = false;
                            // errorOpeningXML blocks the upload steps for documents below once it
                            // is set.
                            StreamReader sr = null;
                            try
                            {
                                historyLogger.VerboseLogging(DateTime.Now.ToString() + "\tCreating stream from file.");
                                // Reads the claimed underscore path, not fileItem, which no longer
                                // exists after the rename.
                                sr = new StreamReader(lockedFilePath);
                            }
                            catch (Exception ex)
                            {
                                historyLogger.VerboseLogging(DateTime.Now.ToString() + "\tUnable to open file for read.\t" + ex.Message);
                                errorOpeningXML = true;
                                fileCopyError = true;
                            }

                            // xmlImport stays null if parsing fails; the checks below then skip
                            // every document.
                            Import xmlImport = null;
                            try
                            {
                                historyLogger.VerboseLogging(DateTime.Now.ToString() + "\tParsing XML.");
                                // Both a failed open and a failed parse set fileCopyError, so no
                                // document of this manifest is processed and it is parked with the
                                // Error_ prefix.
                                xmlImport = (Import)xSerializer.Deserialize(sr);
                            }
                            catch (Exception ex)
                            {
                                historyLogger.VerboseLogging(DateTime.Now.ToString() + "\tError deserializing XML, " + ex.Message);
                                errorOpeningXML = true;
                                fileCopyError = true;
                            }
                            finally
                            {
                                // The reader is closed before any document work, so the manifest
                                // is no longer held open when it is deleted or renamed at the end.
                                if (sr != null)
                                {
                                    sr.Close();
                                    sr.Dispose();
                                }
                            }

                            if (!fileCopyError)
                            {
                                // If none of the three sections is present, no document is
                                // processed and fileCopyError stays false, so the manifest is
                                // simply deleted.
                                if (xmlImport != null)
                                {
                                    // Import Archived Documents if they exists in the XML file
                                    if (xmlImport.Archive != null)
                                    {
                                        if (xmlImport.Archive.Length > 0)
                                        {
                                            for (int x = 0; x < xmlImport.Archive.Length; x++)
                                            {
                                                // Documents within one manifest are handled one at a
                                                // time; parallelism is only across manifests.
                                                for (int y = 0; y < xmlImport.Archive[x].Document.Length; y++)
                                                {
                                                    // Document to Process
                                                    string sourceDocFilePath = xmlImport.Archive[x].Document[y].DocFile.FileLoc;
                                                    // Example: FileLoc C:\docs\a.pdf gives fileName a
                                                    // and the staging path C:\docs\_a.pdf, in the same
                                                    // folder as the original.
                                                    string destDocFilePath = string.Empty;
                                                    string fileName = Path.GetFileNameWithoutExtension(sourceDocFilePath);

                                                    try
                                                    {
                                                        // Path.GetDirectoryName throws on an invalid path;
                                                        // the catch then leaves destDocFilePath empty and
                                                        // marks the manifest failed.
                                                        destDocFilePath = Path.GetDirectoryName(sourceDocFilePath) + "\\_" + Path.GetFileName(sourceDocFilePath);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        historyLogger.VerboseLogging(DateTime.Now.ToString() + "\tUnable to parse image file path.\t" + ex.Message);
                                                        fileCopyError = true;
                                                    }

                                                    // Move or copy the image to process directory
                                                    if (File.Exists(sourceDocFilePath))
                                                    {
                                                        // A document that does not exist skips to the else
                                                        // branch further down, which fails both the manifest
                                                        // and the poll.
                                                        try
                                                        {
                                                            // PreserveImage false moves the original, so the
                                                            // staging file becomes the only copy on disk; true
                                                            // copies it, leaving the original in place.
                                                            if (CustomImportSettings.PreserveImage == false)
                                                            {
                                                                // Move throws if a staging file of that name already
                                                                // exists, for example one left by an earlier run;
                                                                // the copy branch passes overwrite true and replaces
                                                                // it instead.
                                                                File.Move(sourceDocFilePath, destDocFilePath);
                                                            }
                                                            else
                                                            {
                                                                File.Copy(sourceDocFilePath, destDocFilePath, true);
                                                            }
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            // A failed move or copy sets errorOpeningXML, so the
                                                            // upload block below is skipped for this document.
                                                            historyLogger.VerboseLogging(DateTime.Now.ToString() + "\tUnable to move file referenced in XML.\t" + ex.Message);
                                                            errorOpeningXML = true;
                                                            fileCopyError = true;
                                                        }

                                                        // Upload and posting happen only when staging
                                                        // succeeded.
                                                        if (!errorOpeningXML)
                                                        {
                                                            // Upload Document
                                                            if (batchId == null) batchId = Guid.NewGuid().ToString();
                                                            if (batchId == null) throw new Exception("Error creating batch");

                                                            string uploadedFilePath = null;
                                                            try
                                                            {
                                                                // The staging path is uploaded and the path returned
                                                                // by the server is what the process refers to; a
                                                                // null return is handled like a failed upload by the
                                                                // check below.
                                                                uploadedFilePath = captureApi.Requests.Uploads.UploadFile(destDocFilePath, true);
                                                                filePaths.Add(uploadedFilePath);
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                // On upload failure the staging step is undone: a
                                                                // moved original is moved back to its FileLoc, a
                                                                // copy is deleted. uploadedFilePath stays null, so
                                                                // the else branch below also marks the manifest
                                                                // failed.
                                                                error = true;
                                                                if (CustomImportSettings.PreserveImage == false)
                                                                {
                                                                    File.Move(destDocFilePath, sourceDocFilePath);
                                                                }
                                                                else
                                                                {
                                                                    File.Delete(destDocFilePath);
                                                                }
                                                                historyLogger.VerboseLogging(DateTime.Now.ToString() + " " + ex.Message);
                                                            }

                                                            // Reached only after an upload that returned a path.
                                                            if (uploadedFilePath != null)
                                                            {
                                                                // Add the document to the new batch
                                                                try
                                                                {
                                                                    // A property list is built from Workflow.Properties
                                                                    // for each document and then filled from that
                                                                    // document's Fields.
                                                                    List<Property> props = Property.CopyPropertyList(Workflow.Properties);
                                                                    ExtractPropsFromXML(xmlImport.Archive[x].Document[y].Fields, props);
                                                                    // The document name, batch id, uploaded path and
                                                                    // source folder are passed to the wrapper, whose
                                                                    // Process is then posted to the workflow's portal.
                                                                    ProcessWrapper pw = new ProcessWrapper(
                                                                        Workflow,
                                                                        props,
                                                                        batchId,
                                                                        fileName,
                                                                        uploadedFilePath,
                                                                        sourcePath,
                                                                        "Document Picked Up by WELVANIX DirectConnect Import Data and Documents: ");

                                                                    // PostProcess returns the new process id, which is
                                                                    // used only in the log line below.
                                                                    int processId = captureApi.Requests.Portals.PostProcess(Workflow.PortalID, pw.Process);
                                                                    historyLogger.VerboseLogging(DateTime.Now.ToString() + " WELVANIX DirectConnect: Process " + processId.ToString() + " for Document " + fileItem + " created successfully.");
                                                                    try
                                                                    {
                                                                        // The staging file is removed once the process
                                                                        // exists; a failed delete is only logged, and the
                                                                        // file stays behind under its underscore name.
                                                                        File.Delete(destDocFilePath);
                                                                    }
                                                                    catch (Exception ex)
                                                                    {
                                                                        historyLogger.VerboseLogging(DateTime.Now.ToString() + "\tUnable to delete temporary process file.\t" + ex.Message);
                                                                    }
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    // Raised when filling properties, building the
                                                                    // wrapper or posting fails: the poll is failed and
                                                                    // the staging file deleted; this catch does not set
                                                                    // fileCopyError.
                                                                    error = true;
                                                                    historyLogger.VerboseLogging(DateTime.Now.ToString() + "\tUnable to create batch item, " + ex.Message);
                                                                    File.Delete(destDocFilePath);
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // Reached when the upload threw or returned null;
                                                                // the manifest is marked failed.
                                                                historyLogger.VerboseLogging(DateTime.Now.ToString() + "\tUnable to upload file: " + sourceDocFilePath);
                                                                fileCopyError = true;
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // A missing referenced file sets both flags, so the
                                                        // poll fails and the manifest is renamed with
                                                        // Error_.
                                                        historyLogger.VerboseLogging(DateTime.Now.ToString() + "\tFile does not exist: " + sourceDocFilePath);
                                                        error = true;
                                                        fileCopyError = true;
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    // Import Queue Documents if they exists in the XML file
                                    if (xmlImport.Inbox != null)
                                    {
                                        // Inbox documents go through the same staging, upload and
                                        // posting steps as the Archive loop above, differing only
                                        // in the section they are read from.
                                        if (xmlImport.Inbox.Length > 0)
                                        {
                                            for (int x = 0; x < xmlImport.Inbox.Length; x++)
                                            {
                                                // Each Inbox entry holds its own Document array,
                                                // walked in order.
                                                for (int y = 0; y < xmlImport.Inbox[x].Document.Length; y++)
                                                {
                                                    // Document to Process
                                                    string sourceDocFilePath = xmlImport.Inbox[x].Document[y].DocFile.FileLoc;
                                                    string destDocFilePath = string.Empty;
                                                    string fileName = Path.GetFileNameWithoutExtension(sourceDocFilePath);

                                                    try
                                                    {
                                                        // Staging stays in the document's own folder:
                                                        // D:\scan\b.tif is staged as D:\scan\_b.tif.
                                                        destDocFilePath = Path.GetDirectoryName(sourceDocFilePath) + "\\_" + Path.GetFileName(sourceDocFilePath);
                                                    }
                                                    catch (Exception ex) 
                                                    { 
                                                        historyLogger.VerboseLogging(DateTime.Now.ToString() + "\tUnable to parse image file path.\t" + ex.Message);
                                                        fileCopyError = true;
                                                    }

                                                    // Move or copy the image to process directory
                                                    if (File.Exists(sourceDocFilePath))
                                                    {
                                                        try
                                                        {
                                                            // PreserveImage is read from the import settings for
                                                            // each document, so one setting governs all three
                                                            // sections.
                                                            if (CustomImportSettings.PreserveImage == false)
                                                            {
                                                                File.Move(sourceDocFilePath, destDocFilePath);
                                                            }
                                                            else
                                                            {
                                                                File.Copy(sourceDocFilePath, destDocFilePath, true);
                                                            }
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            historyLogger.VerboseLogging(DateTime.Now.ToString() + "\tUnable to move file referenced in XML.\t" + ex.Message);
                                                            errorOpeningXML = true;
                                                            fileCopyError = true;
                                                        }

                                                        // errorOpeningXML may already be set by an earlier
                                                        // document of this manifest, in which case this one
                                                        // is not uploaded.
                                                        if (!errorOpeningXML)
                                                        {
                                                            // Upload Document
                                                            if (batchId == null) batchId = Guid.NewGuid().ToString();
                                                            if (batchId == null) throw new Exception("Error creating batch");

                                                            string uploadedFilePath = null;
                                                            try
                                                            {
                                                                // Uploaded paths are added to filePaths, a list
                                                                // shared by the parallel iterations.
                                                                uploadedFilePath = captureApi.Requests.Uploads.UploadFile(destDocFilePath, true);
                                                                filePaths.Add(uploadedFilePath);
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                error = true;
                                                                if (CustomImportSettings.PreserveImage == false)
                                                                {
                                                                    // Moving the staging file back puts the document at
                                                                    // its FileLoc again.
                                                                    File.Move(destDocFilePath, sourceDocFilePath);
                                                                }
                                                                else
                                                                {
                                                                    File.Delete(destDocFilePath);
                                                                }
                                                                historyLogger.VerboseLogging(DateTime.Now.ToString() + " " + ex.Message);
                                                            }

                                                            if (uploadedFilePath != null)
                                                            {
                                                                // Add the document to the new batch
                                                                try
                                                                {
                                                                    List<Property> props = Property.CopyPropertyList(Workflow.Properties);
                                                                    // Fields of this Inbox document are matched to
                                                                    // properties by name; see ExtractPropsFromXML.
                                                                    ExtractPropsFromXML(xmlImport.Inbox[x].Document[y].Fields, props);
                                                                    ProcessWrapper pw = new ProcessWrapper(
                                                                        Workflow,
                                                                        props,
                                                                        batchId,
                                                                        fileName,
                                                                        uploadedFilePath,
                                                                        sourcePath,
                                                                        "Document Picked Up by WELVANIX DirectConnect Import Data and Documents: ");
                                                                    int processId = captureApi.Requests.Portals.PostProcess(Workflow.PortalID, pw.Process);
                                                                    // The log line names the manifest, fileItem, rather
                                                                    // than the document.
                                                                    historyLogger.VerboseLogging(DateTime.Now.ToString() + " WELVANIX DirectConnect: Process " + processId.ToString() + " for Document " + fileItem + " created successfully.");
                                                                    try
                                                                    {
                                                                        // Removing the staging file after posting mirrors
                                                                        // the Archive loop; failure here is only logged.
                                                                        File.Delete(destDocFilePath);
                                                                    }
                                                                    catch (Exception ex)
                                                                    {
                                                                        historyLogger.VerboseLogging(DateTime.Now.ToString() + "\tUnable to delete temporary process file.\t" + ex.Message);
                                                                    }
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    error = true;
                                                                    historyLogger.VerboseLogging(DateTime.Now.ToString() + "\tUnable to create batch item, " + ex.Message);
                                                                    // The staging file is deleted even though the
                                                                    // process was not created.
                                                                    File.Delete(destDocFilePath);
                                                                }
                                                            }
                                                            else
                                                            {
                                                                historyLogger.VerboseLogging(DateTime.Now.ToString() + "\tUnable to upload file: " + sourceDocFilePath);
                                                                fileCopyError = true;
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Missing files fail both the manifest and the poll,
                                                        // as in the Archive loop.
                                                        historyLogger.VerboseLogging(DateTime.Now.ToString() + "\tFile does not exist: " + sourceDocFilePath);
                                                        error = true;
                                                        fileCopyError = true;
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    // Import Capture File Documents if they exists in the XML file
                                    if (xmlImport.CaptureFile != null)
                                    {
                                        // CaptureFile documents are the third and last section
                                        // handled for each manifest, with the same steps as the
                                        // two loops above.
                                        if (xmlImport.CaptureFile.Length > 0)
                                        {
                                            for (int x = 0; x < xmlImport.CaptureFile.Length; x++)
                                            {
                                                for (int y = 0; y < xmlImport.CaptureFile[x].Document.Length; y++)
                                                {
                                                    // Document to Process
                                                    string sourceDocFilePath = xmlImport.CaptureFile[x].Document[y].DocFile.FileLoc;
                                                    string destDocFilePath = string.Empty;
                                                    string fileName = Path.GetFileNameWithoutExtension(sourceDocFilePath);

                                                    try
                                                    {
                                                        // Same staging-path rule: the document's folder plus
                                                        // an underscore before its file name.
                                                        destDocFilePath = Path.GetDirectoryName(sourceDocFilePath) + "\\_" + Path.GetFileName(sourceDocFilePath);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        historyLogger.VerboseLogging(DateTime.Now.ToString() + "\tUnable to parse image file path.\t" + ex.Message);
                                                        fileCopyError = true;
                                                    }

                                                    // Move or copy the image to process directory
                                                    if (File.Exists(sourceDocFilePath))
                                                    {
                                                        try
                                                        {
                                                            if (CustomImportSettings.PreserveImage == false)
                                                            {
                                                                // With PreserveImage false the original leaves its
                                                                // FileLoc here until the upload either succeeds or
                                                                // is reverted.
                                                                File.Move(sourceDocFilePath, destDocFilePath);
                                                            }
                                                            else
                                                            {
                                                                File.Copy(sourceDocFilePath, destDocFilePath, true);
                                                            }
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            historyLogger.VerboseLogging(DateTime.Now.ToString() + "\tUnable to move file referenced in XML.\t" + ex.Message);
                                                            errorOpeningXML = true;
                                                            fileCopyError = true;
                                                        }

                                                        if (!errorOpeningXML)
                                                        {
                                                            // Upload Document
                                                            if (batchId == null) batchId = Guid.NewGuid().ToString();
                                                            if (batchId == null) throw new Exception("Error creating batch");

                                                            string uploadedFilePath = null;
                                                            try
                                                            {
                                                                // Uploads the staging copy under the same batch id
                                                                // as the Archive and Inbox documents.
                                                                uploadedFilePath = captureApi.Requests.Uploads.UploadFile(destDocFilePath, true);
                                                                filePaths.Add(uploadedFilePath);
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                // Reverting mirrors the two loops above: move back
                                                                // when the original was moved, delete when it was
                                                                // copied.
                                                                error = true;
                                                                if (CustomImportSettings.PreserveImage == false)
                                                                {
                                                                    File.Move(destDocFilePath, sourceDocFilePath);
                                                                }
                                                                else
                                                                {
                                                                    File.Delete(destDocFilePath);
                                                                }
                                                                historyLogger.VerboseLogging(DateTime.Now.ToString() + " " + ex.Message);
                                                            }

                                                            if (uploadedFilePath != null)
                                                            {
                                                                // Add the document to the new batch
                                                                try
                                                                {
                                                                    // Properties for CaptureFile documents come from the
                                                                    // same workflow list and are filled from this
                                                                    // document's Fields.
                                                                    List<Property> props = Property.CopyPropertyList(Workflow.Properties);
                                                                    ExtractPropsFromXML(xmlImport.CaptureFile[x].Document[y].Fields, props);
                                                                    ProcessWrapper pw = new ProcessWrapper(
                                                                        Workflow,
                                                                        props,
                                                                        batchId,
                                                                        fileName,
                                                                        uploadedFilePath,
                                                                        sourcePath,
                                                                        "Document Picked Up by WELVANIX DirectConnect Import Data and Documents: ");
                                                                        
                                                                    // Posted to the same portal as the other sections'
                                                                    // processes.
                                                                    int processId = captureApi.Requests.Portals.PostProcess(Workflow.PortalID, pw.Process);
                                                                    historyLogger.VerboseLogging(DateTime.Now.ToString() + " WELVANIX DirectConnect: Process " + processId.ToString() + " for Document " + fileItem + " created successfully.");
                                                                    try
                                                                    {
                                                                        File.Delete(destDocFilePath);
                                                                    }
                                                                    catch (Exception ex)
                                                                    {
                                                                        historyLogger.VerboseLogging(DateTime.Now.ToString() + "\tUnable to delete temporary process file.\t" + ex.Message);
                                                                    }
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    // A failed post fails the poll and removes the
                                                                    // staging file.
                                                                    error = true;
                                                                    historyLogger.VerboseLogging(DateTime.Now.ToString() + "\tUnable to create batch item, " + ex.Message);
                                                                    File.Delete(destDocFilePath);
                                                                }
                                                            }
                                                            else
                                                            {
                                                                historyLogger.VerboseLogging(DateTime.Now.ToString() + "\tUnable to upload file: " + sourceDocFilePath);
                                                                fileCopyError = true;
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Missing referenced file: logged, poll failed,
                                                        // manifest parked.
                                                        historyLogger.VerboseLogging(DateTime.Now.ToString() + "\tFile does not exist: " + sourceDocFilePath);
                                                        error = true;
                                                        fileCopyError = true;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Runs for a manifest this iteration could not claim. Once LockedDocs
                            // equals the candidate count, every listed manifest failed to be
                            // claimed, and the throw stops the loop and skips the disposal step
                            // for this file; InitWorkflow then records the poll as failed.
                            if (LockedDocs == newFilesList.Count)
                            {
                                throw new Exception("Ending Data and Doc Import");
                            }
                        }

                        // Delete XML file after processing
                        try
                        {
                            if (fileCopyError == true)
                            {
                                string errorFilePath = Path.GetDirectoryName(fileItem) + "\\Error_" + Path.GetFileName(fileItem);
                                File.Move(lockedFilePath, errorFilePath);
                            }
                            else
                            {
                                // A manifest with no failed document is removed.
                                File.Delete(lockedFilePath);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Disposal errors are only logged, so they do not fail the poll on
                            // their own.
                            historyLogger.VerboseLogging(DateTime.Now.ToString() + "\tPost-batch processing error. " + ex.Message);
                        }
                    });

                    // Checked only if no iteration threw; the message is generic because the
                    // details per file went to the log.
                    if (error == true)
                    {
                        throw new Exception("One or more errors has occured");
                    }
                }
                else
                {
                    // Reached when every .xml file was already claimed or parked; an empty folder
                    // logs nothing in this method.
                    historyLogger.VerboseLogging(DateTime.Now.ToString() + " No files found in import path");
                }
            }
        }

        /// <summary>
        /// Handles CSV manifests where each data row names one document in its last field and
        /// supplies property values in the others, parsed with the delimiters and header option
        /// from the import settings. Rows are processed one by one within a manifest and manifests
        /// in parallel as in the XML path; each row's document goes through the same stage, upload,
        /// post and clean-up steps.
        /// </summary>
        private void ProcessCSVWorkflow(string sourcePath)
        {
            string[] folderfiles = Directory.GetFiles(sourcePath, "*.csv");
            List<string> filePaths = new List<string>();

            // Check for files
            if (folderfiles.Length > 0)
            {
                // Counts manifests that could not be claimed; shared by all parallel iterations.
                int LockedDocs = 0;

                // Build New Files List
                List<string> newFilesList = new List<string>();
                foreach (var f in folderfiles)
                {
                    // Same filter as the XML path: underscore names are claimed, Error_ names are
                    // parked, in any letter case.
                    if ((!Path.GetFileNameWithoutExtension(f).ToLower().StartsWith("_")) & (!Path.GetFileNameWithoutExtension(f).ToLower().StartsWith("error_")))
                    {
                        if (!newFilesList.Contains(f))
                        {
                            newFilesList.Add(f);
                        }
                    }
                }

                // Import New Files
                if (newFilesList.Count > 0)
                {
                    // Unlike the XML path, this count excludes the skipped files.
                    historyLogger.VerboseLogging(DateTime.Now.ToString() + "\tFiles found to process: " + newFilesList.Count.ToString());

                    // emptyFiles counts claimed manifests that yielded no data lines; when it
                    // reaches the candidate count, the loop below is stopped.
                    int emptyFiles = 0;
                    bool error = false;

                    int maxUploadLimit;
                    // Same UploadLimit rule as the XML path: missing or non-numeric gives 1, -1
                    // removes the cap, 0 makes ParallelOptions throw.
                    if (!int.TryParse(ConfigurationManager.AppSettings["UploadLimit"], out maxUploadLimit))
                    {
                        maxUploadLimit = 1;
                    }

                    Parallel.ForEach(newFilesList, new ParallelOptions { MaxDegreeOfParallelism = maxUploadLimit }, fileItem =>
                    {
                        // Shares the batchId field with the XML path, so both imports on this
                        // instance post under the same id once it is set.
                        if (batchId == null) batchId = Guid.NewGuid().ToString();
                        if (batchId == null) throw new Exception("Error creating batch");

                        historyLogger.VerboseLogging(DateTime.Now.ToString() + "\tStart processing file.\t" + fileItem);
                        // Same claim by rename as the XML path: C:\in\rows.csv becomes
                        // C:\in\_rows.csv.
                        string lockedFilePath = Path.GetDirectoryName(fileItem) + "\\_" + Path.GetFileName(fileItem);

                        // dontProcess plays the role that filelocked has in the XML path.
                        bool dontProcess = false;
                        try
                        {
                            if (Path.GetFileNameWithoutExtension(fileItem).StartsWith("_"))
                            {  // Don't error out file thats already in use 
                                dontProcess = true;
                                LockedDocs++;
                            }
                            else
                            {
                                File.Move(fileItem, lockedFilePath);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A manifest that cannot be renamed fails the poll and counts toward
                            // LockedDocs.
                            error = true;
                            dontProcess = true;
                            LockedDocs++;
                            historyLogger.VerboseLogging(DateTime.Now.ToString() + "\tUnable to move file.\t" + ex.Message);
                        }

                        bool fileCopyError = false;
                        // endImport is set when every candidate manifest turned out empty, and is
                        // acted on only after this manifest has been disposed of.
                        bool endImport = false;
                        if (!dontProcess)
                        {
                            // errorOpeningCSV blocks the upload step for all rows below once it is
                            // set.
                            bool errorOpeningCSV = false;
                            StreamReader sr = null;
                            try
                            {
                                historyLogger.VerboseLogging(DateTime.Now.ToString() + "\tCreating stream from file.");
                                sr = new StreamReader(lockedFilePath);
                            }
                            catch (Exception ex)
                            {
                                historyLogger.VerboseLogging(DateTime.Now.ToString() + "\tUnable to open file for read.\t" + ex.Message);
                                errorOpeningCSV = true;
                                fileCopyError = true;
                            }

                            string ln;
                            List<string> rowFields = null;
                            List<string> headerFields = null;
                            // The parser takes both delimiters from the import settings, so each
                            // workflow can use its own CSV layout.
                            LineParser lineParser = new LineParser();

                            lineParser.StringDelimeter = CustomImportSettings.StringDelimiter;
                            lineParser.FieldDelimeter = CustomImportSettings.FieldDelimiter;
                            bool header = CustomImportSettings.Header;

                            // With a header, the first line gives the column names that
                            // ExtractPropsFromCSVs matches to property names. A file with no lines
                            // at all sets errorOpeningCSV, but the loop below then reads nothing
                            // either, so the file counts as empty.
                            if (header == true && sr != null)
                            {
                                if ((ln = sr.ReadLine()) != null)
                                {
                                    headerFields = lineParser.ParseLine(ln);
                                }
                                else
                                {
                                    historyLogger.VerboseLogging(DateTime.Now.ToString() + "\tError reading line to parse header row.");
                                    errorOpeningCSV = true;
                                }
                            }

                            historyLogger.VerboseLogging(DateTime.Now.ToString() + "\tReading CSV lines.");

                            int lineCounter = 0;
                            // sr is null only when the open failed; no line is read then, and the
                            // file counts as empty.
                            while (sr != null && (ln = sr.ReadLine()) != null)
                            {
                                // The first empty line ends reading: rows after a blank line are
                                // ignored, and a blank first data line makes the file count as
                                // empty.
                                if (ln == string.Empty)
                                {
                                    break;
                                }

                                // lineCounter counts data lines read before any blank line,
                                // including rows later rejected.
                                lineCounter++;
                                rowFields = lineParser.ParseLine(ln);

                                // headerFields is non-null whenever this runs with header true,
                                // because a missing header line means ReadLine already returned
                                // null and the loop never starts. A row whose field count differs
                                // from the header is skipped and marks the manifest failed, while
                                // the remaining rows are still processed.
                                if ((header == true) && (headerFields.Count != rowFields.Count))
                                {
                                    historyLogger.VerboseLogging(DateTime.Now.ToString() + "\tColumn header error. Header column count must match data column count for all data rows.");
                                    fileCopyError = true;
                                }
                                else
                                {
                                    // Document to Process
                                    string sourceDocFilePath = rowFields[rowFields.Count - 1];
                                    // The last field is taken as the document path. Example with a
                                    // comma delimiter: the row 100,Acme,C:\docs\a.pdf stages
                                    // C:\docs\a.pdf as C:\docs\_a.pdf.
                                    string destDocFilePath = string.Empty;

                                    try
                                    {
                                        destDocFilePath = Path.GetDirectoryName(sourceDocFilePath) + "\\_" + Path.GetFileName(sourceDocFilePath);
                                    }
                                    catch (Exception ex)
                                    {
                                        historyLogger.VerboseLogging(DateTime.Now.ToString() + "\tUnable to parse image file path.\t" + ex.Message);
                                        fileCopyError = true;
                                    }

                                    // Move or copy the image to process directory
                                    if (File.Exists(sourceDocFilePath))
                                    {
                                        try
                                        {
                                            // Same move-or-copy choice as the XML path, driven by
                                            // PreserveImage.
                                            if (CustomImportSettings.PreserveImage == false)
                                            {
                                                File.Move(sourceDocFilePath, destDocFilePath);
                                            }
                                            else
                                            {
                                                File.Copy(sourceDocFilePath, destDocFilePath, true);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // A failed move or copy sets errorOpeningCSV, so this
                                            // row and all later rows of the manifest skip the
                                            // upload.
                                            historyLogger.VerboseLogging(DateTime.Now.ToString() + "\tUnable to move file referenced in CSV.\t" + ex.Message);
                                            errorOpeningCSV = true;
                                            fileCopyError = true;
                                        }

                                        if (!errorOpeningCSV)
                                        {
                                            if (batchId == null) batchId = Guid.NewGuid().ToString();
                                            if (batchId == null) throw new Exception("Error creating batch");

                                            // Upload Document
                                            string fileName = Path.GetFileNameWithoutExtension(destDocFilePath);
                                            // fileName here comes from the staging path, so for
                                            // C:\docs\_a.pdf it is _a.
                                            string uploadedFilePath = null;
                                            try
                                            {
                                                // The staging file is uploaded, and the returned
                                                // server path goes into the process.
                                                uploadedFilePath = captureApi.Requests.Uploads.UploadFile(destDocFilePath, true);
                                                filePaths.Add(uploadedFilePath);
                                            }
                                            catch (Exception ex)
                                            {
                                                error = true;
                                                // Upload failure undoes staging: a moved document is
                                                // moved back to its row path, a copy is deleted.
                                                if (CustomImportSettings.PreserveImage == false)
                                                {
                                                    File.Move(destDocFilePath, sourceDocFilePath);
                                                }
                                                else
                                                {
                                                    File.Delete(destDocFilePath);
                                                }
                                                historyLogger.VerboseLogging(DateTime.Now.ToString() + " " + ex.Message);
                                            }

                                            // A null path, returned or left by the catch, leads to
                                            // the else branch that marks the manifest failed.
                                            if (uploadedFilePath != null)
                                            {
                                                // Add the document to the new batch
                                                try
                                                {
                                                    historyLogger.VerboseLogging(DateTime.Now.ToString() + " WELVANIX DirectConnect: Creating new Process for WF " + Workflow.Name + " for Document " + sourceDocFilePath + ".");
                                                    List<Property> props = Property.CopyPropertyList(Workflow.Properties);
                                                    // Row values are written into the property list by
                                                    // header name when a header exists, otherwise by
                                                    // position, with CustomImportSettings.Headers naming
                                                    // the leading columns.
                                                    ExtractPropsFromCSVs(headerFields, rowFields, props, CustomImportSettings.Headers);
                                                    ProcessWrapper pw = new ProcessWrapper(
                                                        Workflow,
                                                        props,
                                                        batchId,
                                                        fileName,
                                                        uploadedFilePath,
                                                        sourcePath,
                                                        "Document Picked Up by WELVANIX DirectConnect Import Data and Documents: ");
                                                    // Posts the process to the workflow's portal; the
                                                    // returned id is only logged.
                                                    int processId = captureApi.Requests.Portals.PostProcess(Workflow.PortalID, pw.Process);
                                                    historyLogger.VerboseLogging(DateTime.Now.ToString() + " WELVANIX DirectConnect: Process " + processId.ToString() + " for Document " + fileItem + " created successfully.");
                                                    try
                                                    {
                                                        // Staging file removed after posting; a failed
                                                        // delete is only logged.
                                                        File.Delete(destDocFilePath);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        historyLogger.VerboseLogging(DateTime.Now.ToString() + "\tUnable to delete temporary process file.\t" + ex.Message);
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    // A failed fill, wrapper or post fails the poll and
                                                    // deletes the staging file; this catch does not set
                                                    // fileCopyError.
                                                    error = true;
                                                    historyLogger.VerboseLogging(DateTime.Now.ToString() + "\tUnable to create batch item, " + ex.Message);
                                                    File.Delete(destDocFilePath);
                                                }
                                            }
                                            else
                                            {
                                                // Reached when the upload threw or returned null;
                                                // the manifest is marked failed.
                                                historyLogger.VerboseLogging(DateTime.Now.ToString() + "\tUnable to add batch item for file: " + sourceDocFilePath);
                                                fileCopyError = true;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // A row pointing at a missing file fails both the manifest
                                        // and the poll, and reading continues with the next row.
                                        historyLogger.VerboseLogging(DateTime.Now.ToString() + "\tFile does not exist: " + sourceDocFilePath);
                                        error = true;
                                        fileCopyError = true;
                                    }
                                }
                            }

                            // Evaluated after all rows are read; a file holding only a header line
                            // also gives 0.
                            if (lineCounter == 0)
                            {
                                emptyFiles++;
                            }
                            // The reader is closed before the manifest is deleted or renamed
                            // below.
                            if (sr != null)
                            {
                                sr.Close();
                                sr.Dispose();
                            }
                            // Example: with one candidate manifest, a single empty file is enough,
                            // since emptyFiles 1 >= Count 1.
                            if (emptyFiles >= newFilesList.Count)
                            {
                                endImport = true;
                            }
                        }
                        else
                        {
                            // Same early stop as the XML path when no listed manifest could be
                            // claimed.
                            if (LockedDocs == newFilesList.Count)
                            {
                                throw new Exception("Ending Data and Doc Import");
                            }
                        }

                        // Delete CSV file after processing
                        try
                        {
                            // A failed manifest is renamed with Error_; unlike the XML path, an
                            // existing name is avoided by adding a number.
                            if (fileCopyError == true)
                            {
                                // attempt numbers the alternative names tried when Error_ plus the
                                // original name is already taken.
                                int attempt = 1;
                                string errorFilePath = Path.GetDirectoryName(fileItem) + "\\Error_" + Path.GetFileName(fileItem);
                                // Example: with Error_rows.csv and Error_1_rows.csv present, the
                                // loop tries Error_1_rows.csv, then Error_2_rows.csv, which is
                                // free, so the manifest moves there.
                                while(File.Exists(errorFilePath)){
                                    // From int.MaxValue - 1 attempts on, the name uses a fresh
                                    // GUID instead of the number.
                                    if(attempt >= (int.MaxValue - 1)){
                                        errorFilePath = Path.GetDirectoryName(fileItem) + "\\Error_" + Guid.NewGuid().ToString() + "_" + Path.GetFileName(fileItem);
                                    }
                                    else{
                                        errorFilePath = Path.GetDirectoryName(fileItem) + "\\Error_" + attempt.ToString() + "_" + Path.GetFileName(fileItem);
                                    }

                                    // attempt stops growing at int.MaxValue, so the increment
                                    // never overflows.
                                    if(attempt < int.MaxValue){
                                        attempt++;
                                    }
                                }
                            
                                // Moves from the claimed underscore path, since fileItem no longer
                                // exists.
                                File.Move(lockedFilePath, errorFilePath);
                            }
                            else
                            {
                                // A manifest with no failed row is deleted, including one that had
                                // no data rows.
                                File.Delete(lockedFilePath);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failed delete or rename is only logged, leaving the manifest under
                            // its underscore name, which the filter skips on later polls.
                            historyLogger.VerboseLogging(DateTime.Now.ToString() + "\tPost-batch processing error. " + ex.Message);
                        }

                        // Thrown after disposal, so the empty manifest has already been deleted or
                        // renamed; ForEach then stops and InitWorkflow records the poll as failed.
                        if (endImport)
                        {
                            throw new Exception("Ending Data and Doc Import");
                        }
                    });

                    // Checked only when no iteration threw; per-file detail is in the log.
                    if (error == true)
                    {
                        throw new Exception("One or more errors has occured");
                    }
                }
                else
                {
                    // Reached when every .csv file was already claimed or parked.
                    historyLogger.VerboseLogging(DateTime.Now.ToString() + "\tNo files found in import path.");
                }
            }
            else
            {
                // Unlike the XML path, an empty folder is also logged.
                historyLogger.VerboseLogging(DateTime.Now.ToString() + " No files found in import path");
            }
        }

        /// <summary>
        /// Groups the document's fields by name, keeping their order, then writes each group into
        /// the property whose Name matches exactly, case included. A single value replaces Value
        /// with Confidence 100; two or more are appended to MValue, each with confidence 100, after
        /// any entries MValue already held. Field names with no matching property are ignored.
        /// Example: fields Tag=a, Tag=b, Id=7 give Tag two MValue entries and Id the Value 7.
        /// </summary>
        private void ExtractPropsFromXML(FeedField[] xmlFields, List<Property> properties)
        {
            // Values are grouped first so a repeated field name can be told apart from a single
            // one.
            Dictionary<string, List<string>> valuesByFieldName = new Dictionary<string, List<string>>();
            for (int y = 0; y < xmlFields.Length; y++)
            {
                // The first occurrence of a name opens its list; later ones append to it in
                // document order.
                if (!valuesByFieldName.ContainsKey(xmlFields[y].Name))
                {
                    valuesByFieldName.Add(xmlFields[y].Name, new List<string> { xmlFields[y].value });
                }
                else
                {
                    var fieldValues = valuesByFieldName[xmlFields[y].Name];
                    fieldValues.Add(xmlFields[y].value);
                }
            }

            foreach (KeyValuePair<string, List<string>> kvp in valuesByFieldName)
            {
                // Find returns the first property whose Name matches; later properties with the
                // same name are left untouched.
                var p = properties.Find(prop => prop.Name == kvp.Key);
                if (p != null)
                {
                    if (kvp.Value != null)
                    {
                        if (kvp.Value.Count > 1)
                        {
                            // A missing MValue list is created so the values can be appended.
                            if (p.MValue == null) {
                                p.MValue = new List<FieldValue>();
                            }

                            foreach (var val in kvp.Value)
                            {
                                var fv = new FieldValue(val, 100);
                                p.MValue.Add(fv);
                            }
                        }
                        else if (kvp.Value.Count > 0)
                        {
                            // A single value goes to Value; MValue is left as it was.
                            p.Value = kvp.Value[0];
                            p.Confidence = 100;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes one CSV row into the properties. With header fields, each column goes to the
        /// non-Created property of the same name. Without them, columns are assigned by position:
        /// first to the names in headerProps in order, then to the remaining non-Created properties
        /// in list order. Every assigned value gets Confidence 100; a null row changes nothing.
        /// </summary>
        private void ExtractPropsFromCSVs(List<string> headerFields, List<string> rowFields, List<Property> properties, List<string> headerProps = null)
        {
            if (rowFields == null) return;
            // headerFields is null when the import settings have no header line.
            if (headerFields == null)
            {
                // counter is the next column to assign, shared by both passes so positional
                // assignment continues where the headerProps pass stopped.
                int counter = 0;
                string[] rowArray = rowFields.ToArray();
                List<Property> nonImageProps = null;
                if(headerProps != null) {
                    foreach(var headerProp in headerProps){
                        // Names beyond the row's column count are skipped without moving counter;
                        // each name in headerProps must match a property name in the list.
                        if (!(counter >= rowArray.Length))
                        {
                            // This pass looks up properties by name only and does not exclude
                            // Created properties.
                            var p = properties.Find(x => x.Name == (headerProp));
                            p.Value = rowArray[counter];
                            counter++;
                            p.Confidence = 100;
                        }
                    }

                    // The second pass skips properties already filled by name in the first pass
                    // and those of Created source type.
                    nonImageProps = properties.Where(prop => prop.SourceType != Property.PropertySourceType.Created && !headerProps.Contains(prop.Name)).ToList();
                }
                else {
                    // Without headerProps, every non-Created property takes the columns from the
                    // first one.
                    nonImageProps = properties.Where(prop => !(prop.SourceType == Property.PropertySourceType.Created)).ToList();
                }

                // Example: row 100,Acme,C:\a.pdf, headerProps [Invoice] and non-Created properties
                // Invoice and Vendor: Invoice gets 100, Vendor gets Acme, and counter ends at 2,
                // so the path column is left unassigned; a third such property would receive the
                // path.
                foreach (var prop in nonImageProps) 
                {
                    if (!(counter >= rowArray.Length))
                    {
                        if (!(prop.SourceType == Property.PropertySourceType.Created))
                        {
                            prop.Value = rowArray[counter];
                            counter++;
                            prop.Confidence = 100;
                        }
                    }
                }
            }
            else
            {
                // The caller runs this only after the column-count check, so header and row have
                // equal length and rowArray[i] stays in range.
                string[] headers = headerFields.ToArray();
                string[] rowArray = rowFields.ToArray();
                for (int i = 0; i < headers.Length; i++)
                {
                    // Header names with no matching non-Created property are skipped; the match is
                    // exact and case-sensitive.
                    var p = properties.Find(prop => prop.Name == headers[i] && prop.SourceType != Property.PropertySourceType.Created);
                    if (p != null)
                    {
                        // The header's last column, the document path, is also written if a
                        // property carries that header's name.
                        p.Value = rowArray[i];
                        p.Confidence = 100;
                    }
                }
            }
        }

    }
}
