using Newtonsoft.Json;
using Ixretix.CustomNode.Helpers;
using System.Collections.Generic;
using System.IO;

namespace Ixretix.CustomNode
{
    /// <summary>
    /// Represents a base class for GlobalSearch importers.
    /// </summary>
    public abstract class ActionImporter
    {
        /// <summary>
        /// Null until Prepare runs, so DatabaseId, NodeDirectory, Workflow and LoadConfig throw if
        /// used before then.
        /// </summary>
        private BaseHelper Helper { get; set; }

        /// <summary>
        /// Gets the engine this import is running on.
        /// </summary>
        public ActionEngine Engine { get; set; }

        /// <summary>
        /// Gets the settings for this import.
        /// </summary>
        public Settings Settings { get; set; }

        /// <summary>
        /// When overridden in a derived class, this method needs to copy all the documents relevant to this import to the target database. Staging them for import later via importer code.
        /// </summary>
        /// <returns>A list of <c>GlobalSearchDocument</c> objects being staged for import.</returns>
        public abstract List<GlobalSearchDocument> Import();

        /// <summary>
        /// Gets the database this import is running on.
        /// </summary>
        public Database Database { get; set; }

        /// <summary>
        /// Gets the identifier of the database for this import.
        /// </summary>
        public int DatabaseId => Helper.DatabaseId;

        /// <summary>
        /// Gets the executing directory of this node.
        /// </summary>
        public string NodeDirectory => Helper.NodeDirectory;

        /// <summary>
        /// Gets a list of <c>Link</c> objects corresponding to the connections this node has to other nodes.
        /// </summary>
        public object Workflow => JsonConvert.DeserializeObject(Helper.GetWorkflowJson());

        /// <summary>
        /// Loads configuration from the node directory.
        /// </summary>
        /// <typeparam name="T">The type of object to convert the configuration to.</typeparam>
        /// <returns>An object from the configuration.</returns>
        public T LoadConfig<T>()
        {
            // The file name is fixed; a missing file makes ReadAllText throw rather than return a
            // default.
            string configFile = Path.Combine(NodeDirectory, "config.json");
            string text = System.IO.File.ReadAllText(configFile);
            // Empty or whitespace-only text deserializes to default(T), so a blank config yields
            // null for reference types.
            return JsonConvert.DeserializeObject<T>(text);
        }

        /// <summary>
        /// Prepares this node for execution.
        /// </summary>
        /// <param name="baseHelper">The helper that handles functions between the node and process helpers.</param>
        /// <param name="nodeSettings">The settings of this node.</param>
        public void Prepare(BaseHelper baseHelper, Dictionary<string, Setting> nodeSettings)
        {
            // The same helper backs Engine and Database, so all of them point at one database and
            // engine context.
            Helper = baseHelper;
            Engine = new ActionEngine(baseHelper);
            Database = new Database(baseHelper);
            Settings = new Settings(nodeSettings);
        }
    }
}
