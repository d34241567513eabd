/*
 * Base class for importers: a caller must run Prepare first, which stores the helper and builds
 * Engine, Database and Settings from it. NodeDirectory, Workflow and CreateProcess all read
 * through that stored helper, and subclasses implement Import to return a list of strings.
 */
using Newtonsoft.Json;
using Ixretix.CustomNode.Helpers;
using System.Collections.Generic;
using System.IO;

namespace Ixretix.CustomNode
{
    public abstract class CaptureImporter
    {
        public abstract List<string> Import();

        public CaptureEngine Engine { get; set; }

        public Settings Settings { get; set; }

        public Database Database { get; set; }

        public string NodeDirectory => Helper.NodeDirectory;

        /// <summary>
        /// Fetches and parses the workflow JSON anew on every read, so cache the result when using
        /// it repeatedly.
        /// </summary>
        public dynamic Workflow => JsonConvert.DeserializeObject<dynamic>(Helper.GetWorkflowJson());

        public CaptureProcess CreateProcess(string path) => new CaptureProcess(Helper.CreateProcess(path));

        public CaptureProcess CreateProcess(string path, string workflowName) => new CaptureProcess(Helper.CreateProcess(path, workflowName));

        public T LoadConfig<T>()
        {
            var path = Path.Combine(NodeDirectory, "config.json");
            var json = File.ReadAllText(path);
            return JsonConvert.DeserializeObject<T>(json);
        }

        public void Prepare(BaseHelper baseHelper, Dictionary<string, Setting> nodeSettings)
        {
            Helper = baseHelper;
            Engine = new CaptureEngine(baseHelper);
            Database = new Database(baseHelper);
            Settings = new Settings(nodeSettings);
        }

        BaseHelper Helper { get; set; }
    }
}
