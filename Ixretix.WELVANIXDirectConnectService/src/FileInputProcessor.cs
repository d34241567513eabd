/*
 * Polls one workflow's source folder and turns each eligible file into an uploaded document plus a
 * new process posted through the capture API. InitWorkflow checks that the folder exists and the
 * workflow is published, then runs ProcessWorkflow and records success or the error message on the
 * workflow. Whatever the outcome, it re-reads the published flag from the server, stamps the poll
 * time and saves the workflow. ProcessWorkflow handles files in parallel. For each file it filters
 * by extension, skips read-only or recently written files, renames the file to an
 * underscore-prefixed name in the same folder and reads mail headers from .eml or .msg files. It
 * then uploads the file and posts a process whose properties come from the workflow, the headers
 * and delimited parts of the file name.
 */
using Ixretix.CaptureConnector;
using Ixretix.Cryptography;
using Ixretix.Mail;
using Ixretix.Workflows.Objects;
using Ixretix.Workflows.Objects.Audit;
using Ixretix.Workflows.Objects.Properties;
using Ixretix.Workflows.ProcessEngine;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace Ixretix.WELVANIXDirectConnectService
{
    /// <summary>
    /// The batchId field is shared by every file thread and by every poll run on the same instance,
    /// because nothing shown here resets it after construction.
    /// </summary>
    internal class FileInputProcessor : BaseInputProcessor
    {
        #region INITIALIZATION

        internal FileInputProcessor
        (
            CaptureApi captureApi,
            UtilityWorkflow workflow
        )
        {
            // The id starts as null, so the first file accepted creates it.
            batchId = null;

            this.captureApi = captureApi;
            Workflow = workflow;
            // Every setting that ProcessWorkflow reads comes from this object: filter options and
            // values, SingleBatch, IdleWait, the delimiter and the delimited properties.
            CustomImportSettings = workflow.ImportSettings;
        }

        #endregion INITIALIZATION

        /// <summary>
        /// Exceptions from the checks and from ProcessWorkflow are caught and stored on the
        /// workflow instead of escaping. This includes the AggregateException that Parallel.ForEach
        /// raises around exceptions thrown in its body.
        /// </summary>
        internal override void InitWorkflow()
        {
            try
            {
                historyLogger.VerboseLogging(DateTime.Now.ToString() + " Initializing workflow " + Workflow.Name);

                if (Directory.Exists(Workflow.SourcePath))
                {
                    if (Workflow.Published)
                    {
                        ProcessWorkflow(Workflow.SourcePath);
                    }
                    else
                    {
                        throw new Exception("Unable to initialize workflow: Workflow is unpublished");
                    }
                    // The error state is cleared only when ProcessWorkflow returns normally, which
                    // requires that no file set its error flag.
                    Workflow.Error = false;
                    Workflow.ErrorMessage = "";
                }
                else
                {
                    throw new Exception("File input source path not found");
                }
            }
            catch (Exception ex)
            {
                historyLogger.VerboseLogging(DateTime.Now.ToString() + " An error has occurred: " + ex.Message);
                Workflow.Error = true;
                Workflow.ErrorMessage = ex.Message;
            }
            finally
            {
                historyLogger.VerboseLogging(DateTime.Now.ToString() + " Updating last poll");
                // Re-reading the published status lets a workflow unpublished on the server fail
                // at the published check on the next poll. If this lookup fails, it is logged and
                // the cached flag is kept.
                try
                {
                    Ixretix.Workflows.Objects.Workflow currentWorkflow = captureApi.Requests.Workflows.GetWorkflowById(Workflow.ID, Workflow.PortalID);
                    Workflow.Published = currentWorkflow.Published;
                }
                catch
                {
                    historyLogger.VerboseLogging(DateTime.Now.ToString() + " Unable to get most current workflow published status");
                }
                // The poll time is stamped and the workflow is saved after success and failure
                // alike.
                Workflow.LastPoll = DateTime.Now;
                UpdateWorkflow(Workflow);
            }
        }

        #region PROCESS

        private void ProcessWorkflow(string sourcePath)
        {
            // GetFiles lists only files directly in the folder and does not look in subfolders.
            var newFiles = Directory.GetFiles(sourcePath);

            List<string> filePaths = new List<string>();

            // Worked example: " .pdf, .TIF" loses its spaces and dots, becomes "pdf,TIF" and
            // splits into ["pdf","TIF"]. A null setting yields a list holding one empty string.
            var filterValues = System.Text.RegularExpressions.Regex.Replace(CustomImportSettings.FilterValues ?? "", @"[\s.]", "").Split(',').ToList();

            if (newFiles.Length > 0)
            {
                int FilterOptions;
                bool singleFile = CustomImportSettings.SingleBatch;
                int LockedDocs = 0;
                bool error = false;

                int uploadLimit;
                // A missing or non-numeric UploadLimit falls back to 1, which makes the loop run
                // one file at a time. ParallelOptions rejects 0, and -1 removes the cap.
                if(!int.TryParse(ConfigurationManager.AppSettings["UploadLimit"], out uploadLimit))
                {
                    uploadLimit = 1;
                }

                // FilterOptions, LockedDocs, error, filePaths and batchId are declared outside the
                // lambda, so all worker threads share them.
                Parallel.ForEach(newFiles, new ParallelOptions() { MaxDegreeOfParallelism = uploadLimit }, fileItem =>
                {
                    try
                    {
                        // From the check below, 1 keeps only the listed extensions, 2 drops the
                        // listed extensions, and any other value applies no filter.
                        FilterOptions = CustomImportSettings.FilterOpts;
                    }
                    catch
                    {
                        FilterOptions = 0;
                    }

                    // "scan.PDF" gives "PDF", which matches "pdf" because the comparison ignores
                    // case. A file with no extension gives "".
                    string fileType = System.IO.Path.GetExtension(fileItem).Replace(".", "");
                    //if file type is not known to be in either include or exclude file extension list return
                    if ((FilterOptions == 2 && filterValues.Contains(fileType, StringComparer.OrdinalIgnoreCase)) || FilterOptions == 1 && !filterValues.Contains(fileType, StringComparer.OrdinalIgnoreCase))
                        return;

                    historyLogger.VerboseLogging(DateTime.Now.ToString() + " Processing file: " + fileItem);

                    // Example: "C:\in\a&b.pdf" becomes "C:\in\_a_b.pdf".
                    string tempPath = Path.GetDirectoryName(fileItem) + "\\" + "_" + ReplaceBadCharacters(Path.GetFileName(fileItem));

                    bool skipFileImport = false;
                    string fileBatchId = null;

                    try
                    {
                        //check if the file is read-only
                        FileAttributes attr = File.GetAttributes(fileItem);
                        // A read-only file is counted as locked and makes the poll report an
                        // error, but it is never renamed or uploaded.
                        if ((attr & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                        {
                            error = true;
                            skipFileImport = true;

                            LockedDocs += 1;

                            if (batchId == null || singleFile) batchId = Guid.NewGuid().ToString();

                            if (batchId == null)
                                throw new Exception("Error creating batch");

                            historyLogger.VerboseLogging(DateTime.Now.ToString() + " Unable to process file. Read-Only property is set.");
                        }
                        else
                        {                            
                            System.IO.FileInfo fileInfo = new System.IO.FileInfo(fileItem);
                            // The age is measured from the last write. With IdleWait on, a file
                            // written 90 seconds ago is left in place for a later poll, while one
                            // written 3 minutes ago is imported.
                            TimeSpan span = DateTime.Now - fileInfo.LastWriteTime;
                            fileInfo = null;

                            // is the file done being copied into the import location?
                            if (span >= TimeSpan.FromMinutes(2) || !CustomImportSettings.IdleWait)
                            {
                                //IF SINGLE BATCH IS NOT CHECKED, SET BATCHID TO NULL
                                // The file keeps the id it was given here, even if another file's thread sets a new one.
                                fileBatchId = batchId == null || singleFile ? (batchId = Guid.NewGuid().ToString()) : batchId;

                                if (batchId == null)
                                    throw new Exception("Error creating batch");

                                //Rename file to bypass WELVANIX DirectConnect POLL Bug
                                try
                                {
                                    // If the rename fails, for instance because the file is still
                                    // open elsewhere, the file keeps its original name and is
                                    // counted as locked.
                                    File.Move(fileItem, tempPath); //Has to be in same folder for poll bug
                                }
                                catch (Exception ex)
                                {
                                    historyLogger.VerboseLogging(DateTime.Now.ToString() + " Error moving file to temporary file name, " + ex.Message);
                                    error = true;
                                    skipFileImport = true;

                                    LockedDocs += 1;
                                }
                            }
                            else
                            {
                                //IF FILE IS STILL BEING COPIED INTO THE LOCATION FOLDER, THEN DON'T IMPORT IT
                                historyLogger.VerboseLogging(DateTime.Now.ToString() + " File has not been idle long enough for import.");
                                // The file stays in the folder for the next poll, but this poll
                                // still ends with an error.
                                error = true;
                                skipFileImport = true;
                                LockedDocs += 1;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        historyLogger.VerboseLogging(DateTime.Now.ToString() + " Error: " + ex.Message);
                        error = true;
                        skipFileImport = true;

                        LockedDocs += 1;
                    }
                    if (!skipFileImport)//If there are no issues with the file being imported
                    {
                        //Add EMAIL FILE PROPS
                        var fileIndexes = new Dictionary<string, string>();

                        // The extension is upper-cased before comparing, so ".Msg" and ".eml" both
                        // take this branch.
                        if (Path.GetExtension(tempPath).ToUpper() == ".EML" || Path.GetExtension(tempPath).ToUpper() == ".MSG")
                        {
                            MailFile mailObj = new MailFile(tempPath);

                            // These keys are upper-case and end in a colon because
                            // ExtractPropsFromIndexes compares them with upper-cased property
                            // names. A property must therefore be named like "Subject:" to receive
                            // a value.
                            fileIndexes.Add("TO:", mailObj.Recipients);
                            fileIndexes.Add("FROM:", mailObj.Sender);
                            fileIndexes.Add("SUBJECT:", mailObj.Subject);
                            // The date is converted to UTC and written in ISO 8601 form with
                            // milliseconds and a trailing Z.
                            fileIndexes.Add("DATE:", mailObj.Date.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ"));
                            fileIndexes.Add("CC:", mailObj.CcRecipients);
                            fileIndexes.Add("ATTACHMENTS:", mailObj.Attachments);
                            fileIndexes.Add("PRIORITY:", mailObj.Priority);
                            fileIndexes.Add("FROM ADDRESS:", mailObj.SenderAsEmailAddress);
                        }

                        if (batchId == null)
                            batchId = Guid.NewGuid().ToString();

                        if (batchId == null)
                            throw new Exception("Error creating batch");

                        // The process name comes from the temporary name, so it keeps the leading
                        // underscore and the replaced characters, e.g. "_a_b".
                        var fileName = Path.GetFileNameWithoutExtension(tempPath);

                        string uploadedFilePath = null;
                        try
                        {
                            // The path returned by the upload is what the new process refers to.
                            // If the upload fails, the temporary file is renamed back so a later
                            // poll finds it under its original name.
                            uploadedFilePath = captureApi.Requests.Uploads.UploadFile(tempPath, true);
                            filePaths.Add(uploadedFilePath);
                        }
                        catch(Exception ex)
                        {
                            error = true;
                            historyLogger.VerboseLogging(DateTime.Now.ToString() + " " + ex.Message);
                            File.Move(tempPath, fileItem);
                        }

                        if (uploadedFilePath != null)
                        {
                            try
                            {
                                historyLogger.VerboseLogging(DateTime.Now.ToString() + " WELVANIX DirectConnect: Creating new Process for WF " + Workflow.Name + " for Document " + fileItem + ".");
                                // The properties start from the workflow's own list. Header values
                                // are written over them first, and file-name parts are written
                                // last, so a file-name part wins when both set the same property.
                                var workflowProperties = Property.CopyPropertyList(Workflow.Properties);
                                workflowProperties = ExtractPropsFromIndexes(fileIndexes, workflowProperties);
                                // The original path is passed here, not the temporary one, so the
                                // added underscore does not end up in the first delimited value.
                                ExtractPropsFromFileName(fileItem, CustomImportSettings.DelimiterString, CustomImportSettings.DelimitedProperties, workflowProperties);

                                // fileBatchId is the id chosen when this file was accepted, not
                                // the shared field, which other threads may have replaced since.
                                ProcessWrapper pw = new ProcessWrapper(Workflow, workflowProperties, fileBatchId, fileName, uploadedFilePath, sourcePath, "Document Picked Up by WELVANIX DirectConnect Import File: ");

                                int processId = captureApi.Requests.Portals.PostProcess(Workflow.PortalID, pw.Process);
                                historyLogger.VerboseLogging(DateTime.Now.ToString() + " WELVANIX DirectConnect: Process " + processId.ToString() + " for Document " + fileItem + " created successfully.");

                                try
                                {  //IF SERVICE IS RUNNING UNDER A SYSTEM USER, UNABLE TO DELETE FILE IN HOLD FOLDER
                                    // The file is deleted only after the process has been posted.
                                    // If the delete fails, the temporary file stays in the folder,
                                    // and a later poll lists it like any other file and prefixes
                                    // it with a further underscore.
                                    File.Delete(tempPath);
                                }
                                catch (Exception ex)
                                {
                                    historyLogger.VerboseLogging(DateTime.Now.ToString() + " Unable to delete the source file: " + tempPath + ", " + ex.Message);
                                }
                            }
                            catch (Exception ex)
                            {
                                error = true;
                                historyLogger.VerboseLogging(DateTime.Now.ToString() + " " + ex.Message);
                                // If building or posting the process throws, the temporary file is
                                // renamed back to its original name. An exception from this rename
                                // escapes the lambda.
                                File.Move(tempPath, fileItem);
                            }
                        }
                        else
                        {
                            historyLogger.VerboseLogging(DateTime.Now.ToString() + " Unable to upload file");
                        }
                    }
                    else //If failed to move file to hold path or something else went wrong
                    {                        
                        // This fires only when every file listed was counted as locked, so
                        // filtered-out files prevent it. Parallel.ForEach then stops starting new
                        // files and rethrows the exception inside an AggregateException.
                        if (LockedDocs == newFiles.Length) //Throw an exception to tell the user they should check the log for errors
                        {
                            if (batchId != null)
                            {
                                foreach (var fpath in filePaths)
                                {
                                }
                            }
                            throw new Exception("Ending File Import");
                        }
                    }
                });
                // One failing file makes the whole poll report an error, even though files that
                // succeeded have already been posted and deleted.
                if (error)
                {
                    throw new Exception("One or more errors has occured");
                }
            }
            else
            {
                historyLogger.VerboseLogging(DateTime.Now.ToString() + " No files found in import path");
            }
        }

        /// <summary>
        /// Only a file name is passed in, so slashes are replaced along with the other listed
        /// characters. Example: "it's $5.pdf" becomes "it_s _5.pdf".
        /// </summary>
        private string ReplaceBadCharacters(string filename)
        {
            string filenameNew = filename;

            var invalidChars = new List<string>();

            // Have to hardcode these. if we use the built in function it will replace the slashes
            invalidChars.AddRange(new string[] { "$", "&", "/", "\\", "\"", "'", "<", ">" });

            for (int i = 0; i < invalidChars.Count; i++)
            {
                filenameNew = filenameNew.Replace(invalidChars[i], "_");
            }

            return filenameNew;
        }

        /// <summary>
        /// Each header sets the first property whose upper-cased name equals its key exactly.
        /// Headers with no matching property are ignored. The list passed in is changed in place
        /// and returned.
        /// </summary>
        private List<Property> ExtractPropsFromIndexes(Dictionary<string, string> indexes, List<Property> properties)
        {
            Property p;
            foreach (var index in indexes)
            {
                p = properties.Find(prop => prop.Name.ToUpper() == index.Key);

                if (p != null)
                    p.Value = index.Value;
            }

            return properties;
        }

        private void ExtractPropsFromFileName(string fileItem, string delimiter, List<string> props, List<Property> properties)
        {
            if (!string.IsNullOrEmpty(delimiter))
            {
                // Example: "INV_123_ACME.pdf" with delimiter "_" and props
                // ["Type","Number","Vendor"] sets Type=INV, Number=123 and Vendor=ACME. Math.Min
                // drops extra parts or extra props. Names match case-sensitively, and empty parts
                // are kept, so "a__b" gives an empty middle value.
                var split = Path.GetFileNameWithoutExtension(fileItem).Split(new string[] { delimiter }, System.StringSplitOptions.None);
                for (int i = 0; i < Math.Min(split.Length, props.Count); i++)
                {
                    Property p = properties.Find(prop => prop.Name == props[i]);
                    if (p != null)
                    {
                        p.Value = split[i];
                        p.Confidence = 100; // must be 100 for rule actions to work
                    }
                }
            }
        }

        #endregion PROCESS
    }
}
