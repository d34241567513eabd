/*
 * Manages a working folder under %TEMP%\Ixretix, or a named subfolder of it. It hands out unique
 * file names there, creates empty files, and deletes files or folders. Each constructor creates
 * the folder and stores its path in TempFolderName. On failure that field holds a code starting
 * with "-": "-1" for the base folder, "-2" for the subfolder. Every file operation checks that
 * prefix and then returns the code or false instead of touching the disk. Name generation adds
 * "-3" (no unique name) and "-4" (file not created). Failures go to ERRORMESSAGE, and most are
 * also passed to LOGERRORMESSAGES, which writes ErrorLog.txt or the event log.
 */
namespace Ixretix.IO
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Text.RegularExpressions;

    /// <summary>
    /// This class is for creating,modifying and deleting temporary files and folders.
    /// </summary>
    public class TEMPFILES
    {
        /// <summary>
        /// Either the folder path that all file operations use or a failure code starting with "-".
        /// Each constructor replaces the initial "-1".
        /// </summary>
        private string TempFolderName = "-1";
        /// <summary>
        /// Latest failure text, exposed by ERRORMESSAGE. Nothing clears it when a later call
        /// succeeds.
        /// </summary>
        private string ErrorMSG = string.Empty;

        /// <summary>
        /// Initializes a new instance of the <see cref="TEMPFILES"/> class.
        /// </summary>
        public TEMPFILES()
        {
            // Without a subfolder the instance works directly in %TEMP%\Ixretix, the folder shared
            // by every instance.
            TempFolderName = CreateIxretixDirectory(null);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TEMPFILES"/> class.
        /// </summary>
        /// <param name="SubDirectoryName">Name of the sub directory.</param>
        public TEMPFILES(string SubDirectoryName)
        {
            // A name such as "jobs" gives %TEMP%\Ixretix\jobs. On failure TempFolderName holds
            // "-1" or "-2".
            TempFolderName = CreateIxretixDirectory(SubDirectoryName);
        }

        /// <summary>
        /// Gets the ERROR MESSAGE.
        /// </summary>
        /// <value>
        /// The ERROR MESSAGE.
        /// </value>
        public string ERRORMESSAGE
        {
            get { return ErrorMSG; }
        }

        /// <summary>
        /// Gets the temporary path.
        /// </summary>
        /// <returns></returns>
        public string GetTempPath()
        {
            // Callers must check for a leading "-", because a failure code is returned in place of
            // a path.
            return TempFolderName;
        }

        /// <summary>
        /// Gets the name of the temporary file, and does not create the file.
        /// </summary>
        /// <returns></returns>
        public string TempFileName()
        {
            // Returns a new, unused path ending in .tmp without creating the file.
            return GetTempFileName(null, false);
        }

        /// <summary>
        /// Gets the name of the temporary file.
        /// </summary>
        /// <param name="CreateZeroLengthFile">if set to <c>true</c> [create zero length file].</param>
        /// <returns></returns>
        public string TempFileName(bool CreateZeroLengthFile)
        {
            return GetTempFileName(null, CreateZeroLengthFile);
        }

        /// <summary>
        /// Gets the name of the temporary file.
        /// </summary>
        /// <param name="EXT">The ext.</param>
        /// <param name="CreateZeroLengthFile">if set to <c>true</c> [create zero length file].</param>
        /// <returns></returns>
        public string TempFileName(string EXT, bool CreateZeroLengthFile)
        {
            // EXT can be given with or without its leading dot; null or empty gives .tmp.
            return GetTempFileName(EXT, CreateZeroLengthFile);
        }

        /// <summary>
        /// Gets the name of the temporary file and creates a zero length file.
        /// </summary>
        /// <param name="FileName">Name of the file.</param>
        /// <returns></returns>
        public bool TempFileName(ref string FileName)
        {
            // Unlike the other overloads, the caller chooses the name here. Only its file-name
            // part is kept, and it is placed in the temp folder.
            string EXT = Path.GetExtension(FileName);

            if (string.IsNullOrEmpty(EXT))
            {
                // EXT is empty on this branch, so ValidateExtension always adds ".tmp": "notes"
                // becomes "notes.tmp".
                FileName = FileName + ValidateExtension(EXT);
            }

            FileName = CombineToTempPath(FileName);
            // FileName is updated even when this returns false. That happens when the file already
            // exists, which ERRORMESSAGE then reports, or when the folder is a failure code; in
            // that case FileName becomes the code.
            return CreateTempFile(FileName);
        }

        /// <summary>
        /// Deletes the temporary files.
        /// </summary>
        /// <returns></returns>
        public bool DeleteTempFiles()
        {
            // When the folder is a failure code, this returns false at once without setting
            // ERRORMESSAGE.
            if (!TempFolderName.StartsWith("-"))
            {
                StringBuilder sbErrorMsg = new StringBuilder();
                try
                {
                    // Only files directly in the folder are deleted; subfolders and their contents
                    // are left alone.
                    string[] FilesToDelete = Directory.GetFiles(TempFolderName);
                    if (FilesToDelete != null && FilesToDelete.Length > 0)
                    {
                        foreach (string file in FilesToDelete)
                        {
                            // DeleteTempFile returns an empty string on success, so only real
                            // messages survive the Trim below and make the call return false.
                            sbErrorMsg.AppendLine(DeleteTempFile(file));
                        }
                    }
                }
                catch (Exception exc)
                {
                    sbErrorMsg.AppendLine(exc.Message);
                }
                string strError = sbErrorMsg.ToString().Trim();
                if (!string.IsNullOrEmpty(strError))
                {
                    ErrorMSG = "ERROR: " + strError;
                    WriteToErrorFile(ErrorMSG);
                    return false;
                }
                else
                {
                    return true;
                }
            }
            else
            {
                return false;
            }

        }

        /// <summary>
        /// Deletes the temporary files.
        /// </summary>
        /// <param name="FileName">Name of the file.</param>
        /// <returns></returns>
        public bool DeleteTempFiles(string FileName)
        {
            string ERROR_MSG = string.Empty;
            if (!TempFolderName.StartsWith("-"))
            {
                if (!string.IsNullOrEmpty(FileName))
                {
                    // Only the file-name part is used, so "C:\other\a.txt" deletes a.txt in the
                    // temp folder.
                    FileName = CombineToTempPath(FileName);
                    // A file that is already gone counts as deleted and gives true. Unlike the
                    // other overloads, this one writes nothing to the error log.
                    ERROR_MSG = DeleteTempFile(FileName);
                    if (!string.IsNullOrEmpty(ERROR_MSG))
                    {
                        ErrorMSG = ERROR_MSG;
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }
                else
                {
                    ErrorMSG = "ERROR: No parameter supplied";
                    return false;
                }
            }
            else
            {
                return false;
            }



        }

        /// <summary>
        /// Deletes the temporary files.
        /// </summary>
        /// <param name="FilesToExclude">The Files to exclude.</param>
        /// <returns></returns>
        public bool DeleteTempFiles(string[] FilesToExclude)
        {
            if (!TempFolderName.StartsWith("-"))
            {
                StringBuilder sbErrorMsg = new StringBuilder();

                List<string> ExcludedFiles = new List<string>();

                if (FilesToExclude != null && FilesToExclude.Length > 0)
                {
                    foreach (string file in FilesToExclude)
                    {
                        // Exclusions are compared by file name only; any directory in the given
                        // path is ignored.
                        ExcludedFiles.Add(Path.GetFileName(file));
                    }
                }

                try
                {
                    string[] FilesToDelete = Directory.GetFiles(TempFolderName);
                    if (FilesToDelete != null && FilesToDelete.Length > 0)
                    {
                        foreach (string file in FilesToDelete)
                        {
                            // List.Contains uses ordinal string equality, so "Keep.txt" does not
                            // exclude "keep.txt".
                            if (!ExcludedFiles.Contains(Path.GetFileName(file)))
                            {
                                sbErrorMsg.AppendLine(DeleteTempFile(file));
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    sbErrorMsg.AppendLine(exc.Message);
                }

                string strError = sbErrorMsg.ToString().Trim();

                if (!string.IsNullOrEmpty(strError))
                {
                    ErrorMSG = "ERROR: " + strError;
                    WriteToErrorFile(ErrorMSG);
                    return false;
                }
                else
                {
                    return true;
                }
            }
            else
            {
                return false;
            }


        }

        /// <summary>
        /// Deletes the temporary folder.
        /// </summary>
        /// <returns></returns>
        public bool DeleteTempFolder()
        {
            // This always removes the whole shared "Ixretix" folder with its contents, including
            // the subfolders of other instances, and not just this instance's subfolder.
            string sourceFolderName = CreateIxretixDirectory(null);
            return DeleteTemporaryFolder(sourceFolderName);
        }

        /// <summary>
        /// Deletes the temporary folder.
        /// </summary>
        /// <param name="SubDirectory">The sub directory.</param>
        /// <returns></returns>
        public bool DeleteTempFolder(string SubDirectory)
        {
            if (SubDirectory != null && SubDirectory != string.Empty)
            {
                // Only the last path segment is kept. A backslash takes precedence over a forward
                // slash, so "a\b/c" keeps "b/c".
                int idx = SubDirectory.LastIndexOf("\\");
                int idx2 = SubDirectory.LastIndexOf("/");
                if (idx > -1)
                {
                    SubDirectory = SubDirectory.Substring(idx + 1);
                }
                else if (idx2 > -1)
                {
                    SubDirectory = SubDirectory.Substring(idx2 + 1);
                }
                // A trailing separator, as in "jobs\", leaves an empty name, and the branch below
                // then deletes the whole Ixretix folder.
                if (SubDirectory != null && SubDirectory != String.Empty)
                {
                    // The subfolder is always resolved under the shared base folder, not under
                    // this instance's TempFolderName.
                    string sourceFolderName = CreateIxretixDirectory(null);
                    SubDirectory = Path.Combine(sourceFolderName, SubDirectory);
                    return DeleteTemporaryFolder(SubDirectory);
                }
                else
                {
                    return DeleteTempFolder();
                }
            }
            else
            {
                return DeleteTempFolder();
            }

        }

        /// <summary>
        /// Files the exists.
        /// </summary>
        /// <param name="FileName">Name of the file.</param>
        /// <returns></returns>
        public bool FileExists(string FileName)
        {
            // The name is cut to its file-name part and looked up in the temp folder. When the
            // folder is a failure code, the check runs against the code string itself.
            FileName = CombineToTempPath(FileName);
            return File.Exists(FileName);
        }

        /// <summary>
        /// Checks if the string contains invalid characters.
        /// </summary>
        /// <param name="value">The string to check.</param>
        /// <returns></returns>
        public bool ContainsInvalidCharacters(string value)
        {
            // Invalid file-name and path characters are joined into one set. Because the file-name
            // rules apply, a directory separator counts as invalid, so a full path returns true.
            string invalids = new string(Path.GetInvalidFileNameChars()) +
                    new string(Path.GetInvalidPathChars());

            // Regex.Escape keeps characters such as '\' and '|' literal inside the brackets of the
            // character class.
            Regex rgx = new Regex(string.Format("[{0}]", Regex.Escape(invalids)));

            int iMatches = rgx.Matches(value).Count;
            if (iMatches > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Replaces the invalid characters.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="replacement">The replacement.</param>
        /// <returns></returns>
        public string ReplaceInvalidCharacters(string value, string replacement = "")
        {
            string retVal = value;
            string invalids = new string(Path.GetInvalidFileNameChars()) +
                    new string(Path.GetInvalidPathChars());

            Regex rgx = new Regex(string.Format("[{0}]", Regex.Escape(invalids)));
            // Each invalid character is replaced on its own, so "a:b?.txt" with "_" gives
            // "a_b_.txt" on Windows.
            retVal = rgx.Replace(value, replacement);

            return retVal;
        }

        /// <summary>
        /// Creates the ixretix directory.
        /// </summary>
        /// <param name="SubDirectory">The sub directory.</param>
        /// <returns></returns>
        private string CreateIxretixDirectory(string SubDirectory)
        {
            LOGERRORMESSAGES _log = new LOGERRORMESSAGES();
            // The base folder is %TEMP%\Ixretix and is shared by every instance. The subfolder is
            // created under it.
            string sourceFolderName = Path.Combine(Path.GetTempPath(), "Ixretix");
            if (!Directory.Exists(sourceFolderName))
            {
                try
                {
                    Directory.CreateDirectory(sourceFolderName);
                }
                catch (Exception exc)
                {
                    // "-1" marks a base-folder failure. The leading "-" makes the subfolder step
                    // below skip.
                    sourceFolderName = "-1";
                    ErrorMSG = "ERROR: " + exc.Message;
                    WriteToErrorFile(ErrorMSG);
                }
            }
            //source folder is good check for subdirectory
            if (!sourceFolderName.StartsWith("-"))
            {
                if (!string.IsNullOrEmpty(SubDirectory))
                {
                    sourceFolderName = Path.Combine(sourceFolderName, SubDirectory);
                    if (!Directory.Exists(sourceFolderName))
                    {
                        try
                        {
                            Directory.CreateDirectory(sourceFolderName);
                        }
                        catch (Exception exc)
                        {
                            // "-2" marks a subfolder failure, so callers can tell which level
                            // failed.
                            sourceFolderName = "-2";
                            ErrorMSG = "ERROR: " + exc.Message;
                            WriteToErrorFile(ErrorMSG);
                        }
                    }
                }
            }
            return sourceFolderName;
        }

        private string GetTempFileName(string EXT, bool CreateZeroLengthFile)
        {
            string FilePath = string.Empty;
            string errorString = string.Empty;
            if (!TempFolderName.StartsWith("-"))
            {
                EXT = ValidateExtension(EXT);

                // Names are "S9", then a GUID, then the extension, e.g. S9<guid>.tmp, placed in
                // the temp folder.
                FilePath = CombineToTempPath("S9" + Guid.NewGuid().ToString() + EXT);
                int intUniqueCtr = 0;
                // On a clash a new GUID is drawn up to 99 more times, so 100 candidates in all. If
                // every one exists, the result is "-3" and no file is created.
                while (File.Exists(FilePath))
                {
                    if (intUniqueCtr < 99)
                    {
                        FilePath = CombineToTempPath("S9" + Guid.NewGuid().ToString() + EXT);
                        intUniqueCtr++;
                    }
                    else
                    {
                        errorString = "ERROR: Failed to create unique GUID";
                        FilePath = "-3";
                        CreateZeroLengthFile = false;
                        break;
                    }

                }

                if (CreateZeroLengthFile)
                {
                    if (!CreateTempFile(FilePath))
                    {
                        // "-4" means a unique name was found but the empty file could not be
                        // created.
                        FilePath = "-4";
                    }
                }
            }
            else
            {
                // When the folder is a failure code, that code is returned as the file path.
                FilePath = TempFolderName;
            }

            if (!string.IsNullOrEmpty(errorString))
            {
                ErrorMSG = errorString;
                WriteToErrorFile(errorString);
            }
            return FilePath;
        }

        private string CombineToTempPath(string FileName)
        {
            // Null or empty names pass through unchanged. Otherwise any directory part is swapped
            // for the temp folder, or the folder's failure code is returned in place of a path.
            if (!string.IsNullOrEmpty(FileName))
            {
                if (!TempFolderName.StartsWith("-"))
                {
                    FileName = Path.Combine(TempFolderName, Path.GetFileName(FileName));
                }
                else
                {
                    return TempFolderName;
                }
            }
            return FileName;
        }

        private bool CreateTempFile(string FileName)
        {
            bool CreatedFile = false;
            string errorString = string.Empty;
            // Names starting with "-" are failure codes from the other helpers, so nothing is
            // created and false is returned.
            if (!FileName.StartsWith("-"))
            {
                //File Name good, check existance
                if (!File.Exists(FileName))
                {
                    try
                    {
                        FileStream _fileStream = File.Create(FileName);
                        _fileStream.Close();
                        CreatedFile = true;
                    }
                    catch (Exception exc)
                    {
                        errorString = "ERROR: " + exc.Message;
                    }
                }
                else
                {
                    // An existing file is reported in ERRORMESSAGE but not logged, and the call
                    // returns false.
                    ErrorMSG = "ERROR: " + FileName + " already exists.";
                }
            }
            if (!string.IsNullOrEmpty(errorString))
            {
                WriteToErrorFile(errorString);
            }
            return CreatedFile;
        }

        private bool DeleteTemporaryFolder(string FolderName)
        {
            bool retVal = true;
            // A folder that does not exist counts as deleted. Delete with true removes all files
            // and subfolders inside.
            if (Directory.Exists(FolderName))
            {
                try
                {
                    Directory.Delete(FolderName, true);
                }
                catch (Exception exc)
                {
                    WriteToErrorFile(exc.Message);
                    retVal = false;
                }
            }
            return retVal;
        }

        private string DeleteTempFile(string FileName)
        {
            string retVal = string.Empty;
            // A missing file gives an empty string, which callers treat as success.
            if (System.IO.File.Exists(FileName))
            {
                try
                {
                    System.IO.File.Delete(FileName);
                }
                catch (Exception exc)
                {
                    retVal = exc.Message;
                }
            }
            return retVal;
        }

        private string ValidateExtension(string EXT)
        {
            // null or "" gives ".tmp", "txt" gives ".txt", and ".log" is returned unchanged.
            if (string.IsNullOrEmpty(EXT))
            {
                EXT = ".tmp";
            }
            if (!EXT.StartsWith("."))
            {
                EXT = EXT.Insert(0, ".");
            }
            return EXT;
        }

        private void WriteToErrorFile(string ErrorMessage)
        {
            if (!string.IsNullOrEmpty(ErrorMessage))
            {
                // Messages that already start with ERROR are kept as they are, so the callers'
                // "ERROR: " prefixes are not doubled.
                if (!ErrorMessage.StartsWith("ERROR"))
                {
                    ErrorMessage = "ERROR: " + ErrorMessage;
                }
                ErrorMSG = ErrorMessage;
                LOGERRORMESSAGES _errLog = new LOGERRORMESSAGES();
                // LOGERRORMESSAGES returns 0 when ErrorLog.txt was written. A negative code means
                // the file write failed and the event log was tried; its ERRORMESSAGE then
                // replaces the text here.
                int intRetVal = _errLog.WriteToErrorFile(ErrorMSG);
                if(intRetVal != 0)
                {
                    ErrorMSG = _errLog.ERRORMESSAGE;
                }
            }
        }
    }
}
