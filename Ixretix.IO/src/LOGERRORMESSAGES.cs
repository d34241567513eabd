namespace Ixretix.IO
{
    using System;
    using System.Diagnostics;
    using System.IO;
    /// <summary>
    /// This Class allows the logging of error messages to the dedicated errorLog.txt file stored under the LocalApplicationData folder, or to the EventLog.
    /// </summary>
    public class LOGERRORMESSAGES
    {
        private string CompanyName = "Example_Company";
        private string ApplicationName = "SmartSearch";
        private string ErrorMSG = string.Empty;

        /// <summary>
        /// Gets the Error Message.
        /// </summary>
        /// <value>
        /// The Error Message.
        /// </value>
        public string ERRORMESSAGE
        {
            get { return ErrorMSG; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LOGERRORMESSAGES"/> class, by looking up the Company Name and ApplicationName from the Ixretix.Branding.dll file.
        /// </summary>
        public LOGERRORMESSAGES()
        {
            // The defaults above are replaced here by the values read from Ixretix.Branding.OEM,
            // so the event source name always comes from OEM.Product_Name.
            Ixretix.Branding.OEM _OEM = new Ixretix.Branding.OEM();
            CompanyName = _OEM.Product_Company;
            ApplicationName = _OEM.Product_Name;
        }

        /// <summary>
        /// Writes to error file.
        /// </summary>
        /// <param name="ErrorMessage">The Error message.</param>
        /// <returns></returns>
        public int WriteToErrorFile(string ErrorMessage)
        {
            int intRetVal = 0;

            string ErrorLogFilePath = string.Empty;
            bool CreatedFileSuccessfully = true;

            System.Text.StringBuilder sbErrorLogMsg = new System.Text.StringBuilder();
            // The timestamp uses the current culture's format, so the layout of each log line can
            // vary from one machine to another.
            sbErrorLogMsg.AppendLine(System.DateTime.Now.ToString() + " - " + ErrorMessage);
            try
            {
                // Building SETTINGS creates the per-user settings folder if it is missing, and the
                // log file is placed inside that folder.
                SETTINGS _mySettings = new SETTINGS();
                ErrorLogFilePath = _mySettings.LocalSettingsDirectory;
                if (!string.IsNullOrEmpty(ErrorLogFilePath))
                {
                    ErrorLogFilePath = Path.Combine(ErrorLogFilePath, "ErrorLog.txt");
                    if (!System.IO.File.Exists(ErrorLogFilePath))
                    {
                        FileStream _fileStream = System.IO.File.Create(ErrorLogFilePath);
                        _fileStream.Close();
                        _fileStream = null;
                    }
                }
                else
                {
                    // LocalSettingsDirectory is empty when the folder could not be created, so the
                    // reason from SETTINGS is added to the message that goes to the event log.
                    CreatedFileSuccessfully = false;
                    sbErrorLogMsg.AppendLine(_mySettings.ERRORMESSAGE);
                    intRetVal = -1;
                }
            }
            catch (Exception exc)
            {
                sbErrorLogMsg.AppendLine(exc.Message);
                CreatedFileSuccessfully = false;
                intRetVal = -2;
            }

            // Even if an earlier step failed, an existing log file is still written to, and a
            // successful write sets CreatedFileSuccessfully back to true.
            if (System.IO.File.Exists(ErrorLogFilePath))
            {
                try
                {
                    System.IO.StreamWriter _streamWriter = new System.IO.StreamWriter(ErrorLogFilePath, true);
                    _streamWriter.Write(sbErrorLogMsg.ToString());
                    _streamWriter.Close();
                    CreatedFileSuccessfully = true;
                }
                catch(Exception exc)
                {
                    sbErrorLogMsg.AppendLine(exc.Message);
                    CreatedFileSuccessfully = false;
                    intRetVal = -3;
                }
            }

            // Return codes: 0 means success, -1 means no settings folder, -2 means the file could
            // not be created, -3 means the write failed. If the event log also fails, its -4 is
            // added to the earlier code, so -1 becomes -5.
            if (!CreatedFileSuccessfully)
            {
                ErrorMSG = "Unable To Write To Errorlog.txt: " + sbErrorLogMsg.ToString();
                intRetVal = intRetVal + WriteToEventLog(ErrorMSG);
            }

            return intRetVal;
        }

        /// <summary>
        /// Writes to event log.
        /// </summary>
        /// <param name="ErrorMessage">The Error message.</param>
        /// <returns></returns>
        public int WriteToEventLog(string ErrorMessage) 
        {
            int intRetVal = 0;

            try
            {
                // SourceExists and CreateEventSource usually need administrative rights the first
                // time the source is registered. Any failure is caught and returned as -4.
                if (!EventLog.SourceExists(ApplicationName))
                {
                    EventLog.CreateEventSource(ApplicationName, "Application");
                }
                EventLog.WriteEntry(ApplicationName, ErrorMessage, EventLogEntryType.Error);
            }
            catch (Exception exc)
            {
                // On failure, ERRORMESSAGE keeps the original text together with the reason, so a
                // caller can still see what was meant to be logged.
                ErrorMSG = "Unable To Write To EventLog: " + ErrorMessage + Environment.NewLine + exc.Message;
                intRetVal = -4;
            }
            return intRetVal;
        }


    }
}
