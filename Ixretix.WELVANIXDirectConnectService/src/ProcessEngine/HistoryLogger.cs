using System;
using System.Configuration;
using System.IO;

namespace Ixretix.Workflows.ProcessEngine
{
    /// <summary>
    /// Writes the history log of a service: one line per call, appended to the file named by the
    /// workflowLogPath setting.
    /// </summary>
    public class HistoryLogger
    {
        private static readonly object Gate = new object();
        private readonly string logPath = ConfigurationManager.AppSettings["workflowLogPath"];

        /// <summary>
        /// Creates the log file and its folder when they do not exist yet.
        /// </summary>
        public void CreateLogFile()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(logPath));
            lock (Gate)
            {
                File.AppendAllText(logPath, "");
            }
        }

        /// <summary>
        /// Appends the message as one line; calls from several threads are written one after another.
        /// </summary>
        public void VerboseLogging(string message)
        {
            lock (Gate)
            {
                File.AppendAllText(logPath, message + Environment.NewLine);
            }
        }
    }
}
