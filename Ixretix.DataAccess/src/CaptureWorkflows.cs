using System.Collections.Generic;
using System.IO; 
using System.Linq;
using System;

namespace Ixretix.DataAccess
{


    /// <summary>
    /// Lists capture workflow files from every configured capture folder. Paths come from
    /// DataConnections.CaptureWorkflowPaths.
    /// </summary>
    public class CaptureWorkflows
    {
        public string DbConnectionString { get; set; }

        public List<string> GetXOMLPaths(bool ImportScansOnly)
        {
            List<string> xomlPathList = new List<string>();
            DataConnections dataConnections = new DataConnections();
            List<string> capturePaths = dataConnections.CaptureWorkflowPaths(DbConnectionString);
            List<string> importScanPaths = new List<string>();

            foreach (string path in capturePaths)
            {
                if (System.IO.Directory.Exists(path))
                {
                    // Every file in the folder is taken regardless of extension, and each folder
                    // adds to the list from the previous ones.
                    xomlPathList.AddRange(Directory.GetFiles(path));
                    if (ImportScansOnly)
                    {
                        string data = string.Empty;
                        foreach (string xomlPath in xomlPathList)
                        {
                            data = GetXOMLData(xomlPath);
                            // Non-short-circuit | evaluates all three checks. The last check is
                            // case-insensitive, so it also covers any casing of "ImportScans".
                            if (data.Contains("Ixretix.Workflow.Capture.ScanInput") | (data.Contains("ActivityBind importScans1")) | (data.ToLower().Contains("importscans")))
                            {
                                if (!importScanPaths.Contains(xomlPath)) { importScanPaths.Add(xomlPath); }
                            }
                        }
                    }
                }
            }

            // When ImportScansOnly is true only matching import-scan files are returned. When it
            // is false all files found in the capture folders are returned.
            if (ImportScansOnly) { xomlPathList = importScanPaths; }

            return xomlPathList;
        }

        public static string GetXOMLData(string XOMLPath)
        {
            string xomldata = string.Empty;
            // A null, empty or nonexistent path yields an empty string, which never matches the
            // import-scan checks.
            if (!string.IsNullOrEmpty(XOMLPath))
            {
                if (File.Exists(XOMLPath))
                {
                    try
                    {
                        xomldata = File.ReadAllText(XOMLPath);
                    }
                    catch (Exception ex) { throw ex; }
                }
            }
            return xomldata;
        }
    }
}
