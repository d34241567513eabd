using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json;

namespace Ixretix.Workflows.Objects
{
    /// <summary>
    /// The manifest of a custom node package (.s9n, a zip with config.json at its root and the
    /// node's files under node/), and whether the package is usable.
    /// </summary>
    public class FullCustomAssemblyConfig
    {
        public string AssemblyID { get; set; }
        public NodeType NodeType { get; set; }
        /// <summary>
        /// File name of the node's main assembly, under node/ in the package.
        /// </summary>
        public string PrimaryAssembly { get; set; }
        /// <summary>
        /// Labels of the out links of a Multi node, one per edge.
        /// </summary>
        public List<string> LinkLabels { get; set; }

        /// <summary>
        /// True when the package was read and holds its primary assembly.
        /// </summary>
        [JsonIgnore]
        public bool Valid
        {
            get { return Errors.Count == 0; }
        }

        /// <summary>
        /// Why the package cannot be used.
        /// </summary>
        [JsonIgnore]
        public List<string> Errors { get; private set; } = new List<string>();

        /// <summary>
        /// Reads the manifest of the package at path; a package that is missing, unreadable or
        /// without its primary assembly gives a config with Errors.
        /// </summary>
        public static FullCustomAssemblyConfig LoadFromFile(string path)
        {
            FullCustomAssemblyConfig config = new FullCustomAssemblyConfig();
            try
            {
                using (ZipArchive package = ZipFile.OpenRead(path))
                {
                    ZipArchiveEntry manifest = package.GetEntry("config.json");
                    if (manifest == null)
                    {
                        config.Errors.Add("The custom node package has no config.json.");
                        return config;
                    }
                    using (StreamReader reader = new StreamReader(manifest.Open()))
                    {
                        JsonConvert.PopulateObject(reader.ReadToEnd(), config);
                    }
                    if (string.IsNullOrEmpty(config.PrimaryAssembly))
                    {
                        config.Errors.Add("The custom node package names no primary assembly.");
                    }
                    else if (!package.Entries.Any(e => e.FullName.Replace('\\', '/').Equals("node/" + config.PrimaryAssembly, System.StringComparison.OrdinalIgnoreCase)))
                    {
                        config.Errors.Add("The custom node package does not contain " + config.PrimaryAssembly + ".");
                    }
                }
            }
            catch (IOException ex)
            {
                config.Errors.Add("The custom node package could not be read: " + ex.Message);
            }
            catch (InvalidDataException ex)
            {
                config.Errors.Add("The custom node package is not a valid package: " + ex.Message);
            }
            catch (JsonException ex)
            {
                config.Errors.Add("The custom node package's config.json is not valid: " + ex.Message);
            }
            return config;
        }
    }
}
