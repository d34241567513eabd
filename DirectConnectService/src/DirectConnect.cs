/*
 * Runs a background importer that mirrors a document repository's databases and archive tree as
 * folders under a configured base directory, then imports files dropped into those folders. At
 * start-up, and again on each timer tick, IterateECM opens an API session and takes a license
 * token. It walks each database's root archives and recurses through IterateTree, calling
 * SweepPath for archives whose permission bit 2 is set; SweepPath renames eligible files and hands
 * them to a Processor as one XML import. The static timer, base directory and temp folder are
 * shared by every method. Sync mode only creates folders, and sweep failures are logged and can
 * trigger an email with the serialized import attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Xml.Serialization;
using Ixretix;
using Ixretix.AuthenticationSettings;
using Ixretix.IO;
using Ixretix.Objects;
using Ixretix.ApiConnector;
using Ixretix.Objects.XMLImport;
using System.Timers;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using System.Configuration;
using Archive = Ixretix.Objects.Archive;
using Document = Ixretix.Objects.XMLImport.Document;

namespace DirectConnectService
{
    public class DirectConnect
    {
        #region Class Components

        /// <summary>
        /// Sync only creates the folder for every database and archive, whatever its permissions;
        /// Sweep imports files from the folders of archives that allow it.
        /// </summary>
        private enum ExecType
        {
            Sync,
            Sweep
        }

        public const string ServiceName = "DirectConnect Import Engine";

        /// <summary>
        /// Holds the MyService.txt marker written by Stop; the XML attachments from WriteTempImport
        /// also land in the system temp folder.
        /// </summary>
        private static string tempLocation = System.IO.Path.GetTempPath();
        /// <summary>
        /// SweepInterval is in milliseconds, so 300000 gives a sweep every 300 seconds. A missing
        /// setting converts to 0, which the Timer constructor rejects with an exception.
        /// </summary>
        private static Timer folderSweepTimer = new Timer(Convert.ToDouble(ConfigurationManager.AppSettings["SweepInterval"]));
        /// <summary>
        /// Mirror root: a child archive B under root A in database D maps to baseDir\D\A\B.
        /// </summary>
        private static string baseDir = ConfigurationManager.AppSettings["ImportBase"];

        #endregion

        #region Start, Stop and Entry Point Execution
        // Being a Windows Service, this program does not have a normal entry point (Program.Main())
        // In order to support debugging and running in Console Mode, we will create this custom Main() method.
        static void Main(string[] args)
        {
            // Mono reports UserInteractive as false, and Unix has no service control manager: run as a console there.
            if (Environment.UserInteractive || Environment.OSVersion.Platform == PlatformID.Unix)
            {
                // In console mode the timer sweeps on a thread-pool thread while this loop blocks
                // on input until EXIT is typed in any letter case.
                Start(args);
                while (System.Console.ReadLine().ToUpper() != "EXIT")
                { }

                // Stop only appends a timestamped line to the marker file; the process ends when
                // Main returns.
                Stop();
            }
            else
            {
                // Without an interactive session, control passes to the service control manager
                // through ServiceBase.Run.
                ServiceBase[] ServicesToRun = new ServiceBase[] { new DirectConnectService() };
                ServiceBase.Run(ServicesToRun);
            }
        }

        public static void Start(string[] args)
        {
            // The current process also carries the entry assembly's file name, so a count above 1
            // means another copy is already running.
            Boolean alreadyRunning = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location)).Count() > 1;
            if (alreadyRunning == true)
            {
                Console.WriteLine(DateTime.Now.ToString() + "\tAnother instance of this application is already running.");
                EventLog.WriteEntry("DirectConnect", "Unable to start the application because another instance of this application is running.  Only one instance of this application may be running.");
                // The duplicate exits with code 0 after logging, leaving the first copy untouched.
                Environment.Exit(0);
            }

            // write something so we know the application started and DirectConnect is bound as an event source.
            EventLog.WriteEntry("DirectConnect", "Application starting, sweeping " + baseDir + " every " + (folderSweepTimer.Interval/1000) + " seconds.", EventLogEntryType.Information);

            Console.WriteLine(DateTime.Now.ToString() + "\tStarting DirectConnect.  Type EXIT to quit.  Sweeping " + baseDir + " every " + (folderSweepTimer.Interval / 1000) + " seconds.");
            // now perform a sweep to pick up the items that were missed while the service was down.
            try
            {
                // Runs synchronously before the timer is started, so files that arrived while the
                // program was down are imported first. An exception here is logged and start-up
                // still continues.
                IterateECM(ExecType.Sweep);
            }
            catch (Exception ex)
            {
                Console.WriteLine(DateTime.Now.ToString() + "\tException caught in IterateECM() on start up: " + ex.ToString());
                EventLog.WriteEntry("DirectConnect", "Exception caught in IterateECM() on start up: " + ex.ToString(), EventLogEntryType.Error);
            }

            // The handler is attached only after the start-up sweep, so the first tick cannot
            // overlap that sweep.
            folderSweepTimer.Elapsed += new ElapsedEventHandler(FolderSweepTimer_Elapsed);
            folderSweepTimer.Start();
        }

        private static void FolderSweepTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Stopping the timer for the length of the sweep keeps ticks from overlapping. The
            // interval then counts from the end of each sweep: a 10-minute sweep with a 60-second
            // interval means the next sweep begins 60 seconds after it finishes.
            folderSweepTimer.Stop();
            Console.WriteLine(DateTime.Now.ToString() + "\tBegin folder sweep.");
            try
            {
                IterateECM(ExecType.Sweep);
            }
            catch (Exception ex)
            {
                Console.WriteLine(DateTime.Now.ToString() + "\tException caught in IterateECM(): " + ex.ToString());
                EventLog.WriteEntry("DirectConnect", "Exception caught in IterateECM(): " + ex.ToString(), EventLogEntryType.Error);
                // Only ex.Message goes into the email; the full exception text is kept in the
                // event log written above.
                string messageBody = "On " + DateTime.Now.ToString() + " an error occured importing documents with the DirectConnect service.\n\n" + ex.Message +
                    " Please refer to the event log for more details.\n\n";
               
                try
                {
                    CreateMailMessage(ConfigurationManager.AppSettings["ErrorEmail"], ConfigurationManager.AppSettings["FromEmail"],
                        ConfigurationManager.AppSettings["EmailSubject"], messageBody);
                }
                catch(Exception ex2)
                {
                    Console.WriteLine(DateTime.Now.ToString() + "\tError generating error mail message notification. " + ex2.ToString());
                }
            }
            // Reached on both the success and the failure path, so one failed sweep does not end
            // the schedule.
            folderSweepTimer.Start();
        }

        public static void CreateMailMessage(string ToAddress, string FromAddress, string MsgSubject, string MsgBody, string MsgAttach = "")
        {
            // Only the value TRUE, in any letter case, sends mail; any other value returns
            // silently.
            if (ConfigurationManager.AppSettings["EnableEmail"].ToUpper() == "TRUE")
            {
                try
                {
                    using (System.Net.Mail.MailMessage msg = new System.Net.Mail.MailMessage(FromAddress, ToAddress))
                    {
                        msg.Subject = MsgSubject;
                        msg.Body = MsgBody;
                        // With the default empty MsgAttach, File.Exists returns false and no
                        // attachment is added.
                        if (System.IO.File.Exists(MsgAttach))
                        {
                            System.Net.Mail.Attachment attach = new System.Net.Mail.Attachment(MsgAttach);
                            msg.Attachments.Add(attach);
                        }

                        // The parameterless SmtpClient takes its host, port and credentials from
                        // the application's system.net mailSettings configuration.
                        System.Net.Mail.SmtpClient SmtpServer = new System.Net.Mail.SmtpClient();

                        SmtpServer.Send(msg);
                    }
                }
                catch (Exception ex)
                {
                    // Send failures are caught and logged here, so callers' own catch blocks
                    // around this call only see errors raised before this try.
                    Console.WriteLine(DateTime.Now.ToString() + "\tException caught in CreateMailMessage(): {0}", ex.ToString());
                    EventLog.WriteEntry("DirectConnect", "Exception caught in CreateMailMessage(): " + ex.ToString(), EventLogEntryType.Error);
                }
            }
        }

        /// <summary>
        /// Makes sure baseDir exists, then runs IterateECM in Sync mode to build the folder tree.
        /// Any exception is logged to the console and event log and is not rethrown.
        /// </summary>
        private static void SyncArchives()
        {
            try
            {
                Console.WriteLine(DateTime.Now.ToString() + "\tBegin archive synchronization.");

                if (Directory.Exists(baseDir) != true)
                {
                    Console.WriteLine(DateTime.Now.ToString() + "\tSynchronization directory not found.  Attempting to create it.");
                    Directory.CreateDirectory(baseDir);
                }

                Console.WriteLine(DateTime.Now.ToString() + "\tFiles monitored from: " + baseDir);

                IterateECM(ExecType.Sync);

            }
            catch (Exception ex)
            {
                Console.WriteLine(DateTime.Now.ToString() + "\tException caught in ArchiveSyncTimer_Elapsed(): {0}", ex.ToString());
                Console.WriteLine(ex.StackTrace);
                EventLog.WriteEntry("DirectConnect", "Exception caught in ArchiveSyncTimer_Elapsed(): " + ex.ToString(), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Appends "&lt;time&gt; stopped" to MyService.txt in the temp folder.
        /// </summary>
        public static void Stop()
        {
            File.AppendAllText(
                Path.Combine(tempLocation, "MyService.txt"),
                String.Format("{0} stopped{1}", DateTime.Now, Environment.NewLine)
                );
        }

        #endregion

        #region Class Functions
        /// <summary>
        /// Picks the API connection from the authentication settings: stored admin credentials when
        /// roles authentication is available, the parameterless connector otherwise. The settings
        /// manager is disposed once the connector is built.
        /// </summary>
        private static void IterateECM(ExecType Type)
        {
            IxretixApi sqApi;

            using (AuthenticationSettingsManager authSettingsMgr = new AuthenticationSettingsManager())
            {
                if (authSettingsMgr.authSettings.rolesAuthenticationIsAvailable)
                {

                        sqApi = new Ixretix.ApiConnector.IxretixApi(authSettingsMgr.GetStoredAdminUser(), authSettingsMgr.GetStoredAdminPassword(), true);
                }
                else
                {
                    sqApi = new Ixretix.ApiConnector.IxretixApi();
                }
            }

            // Get the license token. 
            Ixretix.Objects.License license = sqApi.Requests.Licenses.GetLicense(false);
            // One license token is taken per run. It is passed to every archive-list request,
            // sweep and Processor, then released at the end of the run.
            Console.WriteLine(DateTime.Now.ToString() + "\tLicense token: " + license.Token);
            // Get the database list. 
            DatabaseList databaseList = sqApi.Requests.Databases.GetDatabasesList();

            foreach (Ixretix.Objects.Database db in databaseList.Databases)
            {
                // Get the archive list. 
                Ixretix.Objects.ArchiveList archiveList = sqApi.Requests.Archives.GetArchiveList(db.Id, license.Token);

                string dbName = db.Name;
                Console.WriteLine(DateTime.Now.ToString() + "\tAccessing database: " + dbName);
                // Each character returned by GetInvalidPathChars is replaced with '_' so the
                // database name can be used in a path.
                foreach (char c in Path.GetInvalidPathChars())
                {
                    dbName = dbName.Replace(c, '_');
                }

                //if we are in sync mode, create folders regardless if they have permissions. 
                if (Type == ExecType.Sync) Directory.CreateDirectory(Path.Combine(baseDir, dbName));

                // A null archive list skips the database, apart from the folder Sync mode creates
                // above.
                if (archiveList.Archives != null)
                {
                    // Find archives that have a parent ID of zero (no parent archive - root). 
                    List<Archive> rootArchives;
                    // Parent 0 marks a root archive; its descendants are found by IterateTree from
                    // the same list.
                    rootArchives = archiveList.Archives.FindAll(a => a.Parent == 0);

                    foreach (Archive arch in rootArchives)
                    {
                        string archName = arch.Name;
                        foreach (char c in Path.GetInvalidPathChars())
                        {
                            archName = archName.Replace(c, '_');
                        }
                        string basePath = Path.Combine(baseDir, dbName, archName);

                        if (Type == ExecType.Sync) Directory.CreateDirectory(basePath);
                        else
                        {
                            // Only archives with bit value 2 set in Permissions are swept. In
                            // Sweep mode a missing folder is created by SweepPath, not here.
                            if ((arch.Permissions & 2) == 2) 
                                SweepPath(basePath, arch.Id, db.Id, license.Token);
                            else 
                            {
                                // Without the bit, files are left in place and only reported on
                                // the console.
                                if (Directory.Exists(basePath) && Directory.GetFiles(basePath).Length != 0)
                                    Console.WriteLine(DateTime.Now.ToString() + "\tFiles found in " + basePath + " but can not be imported due to permissions.");
                            }
                        }

                        // Recursion happens whether or not this archive was swept, so a permitted
                        // child under a non-permitted root is still imported.
                        IterateTree(arch.Id, db.Id, archiveList, Path.Combine(baseDir, dbName, archName), Type, license.Token);
                    }
                }
            }

            // Release the license token. 
            sqApi.Requests.Licenses.ReleaseLicense(license.Token);
        }

        /// <summary>
        /// Depth-first walk that repeats the root handling for each child. Each call scans the
        /// whole archive list for entries whose Parent equals BaseID, so the list must be non-null,
        /// which IterateECM checks before the first call.
        /// </summary>
        private static void IterateTree (int BaseID, int DatabaseId, Ixretix.Objects.ArchiveList AllArchives, string BasePath, ExecType Type, string License)
        {
            // Find archives whose parent is the current archive.
            List<Archive> childArchives;
            childArchives = AllArchives.Archives.FindAll(a => a.Parent == BaseID);

            foreach (Archive arch in childArchives)
            {
                string archName = arch.Name;
                foreach (char c in Path.GetInvalidPathChars())
                {
                    archName = archName.Replace(c, '_');
                }

                // Each level appends one sanitized name to the parent path, giving baseDir\D\A\B
                // for child B of root A.
                string basePath = Path.Combine(BasePath, archName);

                if (Type == ExecType.Sync) Directory.CreateDirectory(basePath);
                else
                {
                    if ((arch.Permissions & 2) == 2)
                        SweepPath(basePath, arch.Id, DatabaseId, License);
                    else
                    {
                        if (Directory.Exists(basePath) && Directory.GetFiles(basePath).Length != 0)
                            Console.WriteLine(DateTime.Now.ToString() + "\tFiles found in " + basePath + " but can not be imported due to permissions.");
                    }
                }

                // The same list, mode and license token are passed down unchanged at every level.
                IterateTree(arch.Id, DatabaseId, AllArchives, Path.Combine(BasePath, archName), Type, License);
            }
        }

        /// <summary>
        /// Gathers every file in one archive folder into a single XML import for that archive and
        /// runs it with the given license token. A missing folder is created and, being new, yields
        /// no files.
        /// </summary>
        private static void SweepPath(string BasePath, int ArchiveId, int DatabaseId, string License)
        {
            // error is thrown if directory does not exist.
            if (!Directory.Exists(BasePath))
            {
                Console.WriteLine(DateTime.Now.ToString() + "\tPath not found: " + BasePath);
                Console.WriteLine(DateTime.Now.ToString() + "\tCreating new path for syncronization.");
                // If the folder cannot be created, the sweep of this archive ends quietly after a
                // console message.
                try { Directory.CreateDirectory(BasePath); }
                catch (Exception ex) 
                { 
                    Console.WriteLine(DateTime.Now.ToString() + "\t"+ex.ToString());
                    return; 
                }
            }

            Console.WriteLine(DateTime.Now.ToString() + "\tSweeping path: " + BasePath);

            // Files are ordered newest-created first, which sets their order in the Document
            // array.
            string[] files = Directory.GetFiles(BasePath).OrderByDescending(d => new FileInfo(d).CreationTime).ToArray();
            if (files.Length > 0)
            {
                // xmlImport is declared outside the try so the catch block can serialize whatever
                // was built before the failure.
                Import xmlImport = new Import();
                try
                {
                    // create an archive tag
                    Ixretix.Objects.XMLImport.Archive archiveData = new Ixretix.Objects.XMLImport.Archive();
                    // Connection carries the database id and Name the archive id, both as decimal
                    // strings.
                    archiveData.Connection = DatabaseId.ToString();
                    archiveData.Name = ArchiveId.ToString();

                    // Sized for every file; slots for files skipped by the idle check stay null
                    // until the filter below.
                    archiveData.Document = new Document[files.Length];

                    for (int x = 0; x < files.Length; x++)
                    {

                        // IdleWait is in milliseconds. A file last written at time t with IdleWait
                        // 30000 is skipped until t plus 30 seconds and picked up by a later sweep.
                        // An empty or missing setting disables the check.
                        string idleWait = ConfigurationManager.AppSettings["IdleWait"];
                        Boolean IdleCheckPassed = true;
                        if (!String.IsNullOrEmpty(idleWait))
                        {
                            DateTime lastMod = File.GetLastWriteTime(files[x]);
                            lastMod = lastMod.AddMilliseconds(Convert.ToDouble(idleWait));
                            if (DateTime.Now < lastMod)
                            {
                                IdleCheckPassed = false;
                            }
                        }

                        // A file that fails the idle check leaves its slot in archiveData.Document
                        // null; the empty slots are dropped before the import.
                        if (IdleCheckPassed)
                        {

                            // create a document file tag
                            Ixretix.Objects.XMLImport.Document docData = new Ixretix.Objects.XMLImport.Document();
                            docData.DocFile = new FeedDocFile();

                            string fileName = Path.GetFileName(files[x]);
                            string dir = Path.GetDirectoryName(files[x]);

                            //rename the file avoid collision during import - FRAGILE, will break if file name already exists.
                            string renamedFile = "";

                            // The '_' prefix is toggled: "a.pdf" becomes "_a.pdf", and "_a.pdf"
                            // becomes "a.pdf".
                            if(fileName.Substring(0,1) == "_") renamedFile = Path.Combine(dir, fileName.Substring(1));
                            else renamedFile = Path.Combine(dir, "_" + fileName);

                            // The move happens before the import, and the document points at the
                            // new name, not the original one.
                            File.Move(files[x], renamedFile);

                            docData.DocFile.FileLoc = renamedFile;

                            docData.pass = "TRUE";

                            // No field values are sent with the document.
                            docData.Fields = new FeedField[0];

                            archiveData.Document[x] = docData;
                        }
                    }
                    // If every file failed the idle check, this leaves an archive with zero
                    // documents, which is still passed to ProcessXml.
                    archiveData.Document = archiveData.Document.Where(d => d != null).ToArray();
                    xmlImport.Archive = new Ixretix.Objects.XMLImport.Archive[] { archiveData };

                    // Create Processor Object 
                    Processor processor = new Processor(License);
                    // The Processor uses the same license token that IterateECM took for this run.
                    processor.ProcessXml(xmlImport);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(DateTime.Now.ToString() + "\tImport error detected. Check the event log for more details. " + ex.Message);
                    EventLog.WriteEntry("DirectConnect", "Exception caught in SweepPath(): " + ex.ToString(), EventLogEntryType.Error);
                    string messageBody = "On " + DateTime.Now.ToString() + " an error occured importing documents with the DirectConnect service.\n\n" + ex.Message +
                        " Please refer to the event log for more details.\n\n";
                    // An empty return means serialization failed, so the extra text is skipped.
                    // CreateMailMessage then finds no file at "" and sends without an attachment.
                    string fileName = WriteTempImport(xmlImport);
                    if (fileName != "")
                    {
                        messageBody = messageBody + "The XML file attached may be helpful in further troubleshooting any errors. This file represents the data DirectConnect was using to import records at the time of the failure.";
                    }
                    

                    try
                    {
                        CreateMailMessage(ConfigurationManager.AppSettings["ErrorEmail"], ConfigurationManager.AppSettings["FromEmail"], ConfigurationManager.AppSettings["EmailSubject"], messageBody, fileName);
                    }
                    catch (Exception ex2)
                    {
                        Console.WriteLine(DateTime.Now.ToString() + "\tError generating error mail message notification. " + ex2.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Serializes the Import as XML to a temp path and returns that path, or "" if anything
        /// fails.
        /// </summary>
        private static string WriteTempImport(Import ImportData)
        {
            // grab temp file name.
            try
            {
                // GetTempFileName creates an empty .tmp file. ChangeExtension only alters the
                // string, so the XML is written to a separate .xml path beside it.
                string tmpFile = System.IO.Path.GetTempFileName();
                // rename from .tmp to .xml.
                tmpFile = System.IO.Path.ChangeExtension(tmpFile, ".xml");

                //create an XML Serializer and write the published file to our directory.
                XmlSerializer serial = new XmlSerializer(typeof(Import));
                // OpenWrite creates the file or opens an existing one for writing from its start.
                System.IO.FileStream stream = System.IO.File.OpenWrite(tmpFile);
                serial.Serialize(stream, ImportData);
                stream.Close();

                return tmpFile;
            }
            catch (Exception ex)
            {
                Console.WriteLine(DateTime.Now.ToString() + "\tError creating xml file attachment. " + ex.ToString());
                return "";
            }
        }     
        #endregion
    }
}
