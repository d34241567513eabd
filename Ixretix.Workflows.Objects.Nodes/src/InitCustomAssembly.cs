/*
 * Runs a downloaded custom node package inside a temporary AppDomain, either as a workflow step or
 * to import capture node names or action node paths. Each entry point follows the same sequence.
 * PrepareNode makes sure the local .s9n package matches the capture API's copy and extracts it.
 * The package config is then checked for validity and an unchanged node type.
 * EstablishDomainDirectory copies the extracted files into a fresh GUID-named folder, and a Loader
 * created inside a new AppDomain of the same name runs the node's primary assembly. Finally blocks
 * unload the domain and delete the folder whether the run succeeds or throws.
 */
using Newtonsoft.Json;
using Ixretix.CaptureConnector;
using Ixretix.CustomNode;
using Ixretix.CustomNode.Helpers;
using Ixretix.CustomNode.Loader;
using Ixretix.Workflows.DataAccess;
using Ixretix.Workflows.Logic;
using Ixretix.Workflows.Objects;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using Ixretix.Workflows.Nodes.CustomAssembly;
using static Ixretix.Workflows.Nodes.CustomAssembly.NodePackage;

namespace Ixretix.Workflows.Objects.Nodes
{
    public class InitCustomAssembly : CustomAssembly
    {
        public InitCustomAssembly(string Key) : base(Key) { } 
        private string CustomNodes
        {
            // Root folder for packages, extracted nodes and per-run folders, read from the
            // CustomNodes app setting. A missing setting throws on every access; there is no
            // default.
            get { return ConfigurationManager.AppSettings["CustomNodes"] ?? throw new Exception("Custom nodes folder was not found in config. Please include a reference to the custom nodes folder in the engine app.config"); }
        }

        private string CustomNodeCache
        {
            get { return Path.Combine(CustomNodes, "cache"); }
        }

        /// <summary>
        /// Parent of the per-run folders, e.g. with CustomNodes set to nodes this is
        /// nodes\cache\.domain.
        /// </summary>
        private string DomainCache
        {
            get { return Path.Combine(CustomNodeCache, ".domain"); }
        }

        private string NodePath
        {
            // One local package file per AssemblyID, so an AssemblyID of 7 maps to 7.s9n in the
            // CustomNodes folder.
            get { return Path.Combine(CustomNodes, $"{AssemblyID}.s9n"); }
        }

        /// <summary>
        /// Runs the node as a workflow step and returns the next node's key. The key comes from the
        /// node itself when it sets one, otherwise from the base class routing.
        /// </summary>
        public override string Execute(ref ProcessContainer Processor)
        {

            // Global actions authenticate with the process's username and password; every other
            // process type uses the service name, thread token and UID of the running engine.
            CaptureApi captureApi = Processor.Process.ProcessType == Process.ProcessTypes.GlobalAction ?
                new CaptureApi(ConfigurationManager.AppSettings["CaptureApi"], Processor.Process.Username, Processor.Process.Password) :
                new CaptureApi(ConfigurationManager.AppSettings["CaptureApi"], Processor.ServiceName, Processor.Process.ThreadToken, Processor.UID);

            string nodeDirectory = PrepareNode(captureApi);

            FullCustomAssemblyConfig nodeConfig = FullCustomAssemblyConfig.LoadFromFile(NodePath);
            if (!nodeConfig.Valid) throw new Exception(string.Join("\r\n", nodeConfig.Errors));

            // On a node type mismatch the run stops before any per-run folder or domain is
            // created.
            if (!(nodeConfig.NodeType == this.NodeType)) throw new Exception("The custom node type has changed since the workflow was last designed. Please update the workflow to account for alterations in this custom node");


            // The same GUID names both the per-run folder and the AppDomain, so separate runs of
            // one package get separate folders.
            string guid = Guid.NewGuid().ToString();

            DirectoryInfo domainDirectory = EstablishDomainDirectory(guid, nodeDirectory);

            try
            {
                // The new domain reuses the current domain's evidence and setup; the node runs
                // there, and AppDomain.Unload discards the whole domain once the run ends.
                AppDomain domain = AppDomain.CreateDomain(guid, AppDomain.CurrentDomain.Evidence, AppDomain.CurrentDomain.SetupInformation);

                try
                {
                    string NextNodeKey;

                    string invalidOutput;

                    //check if the the setting is a replacement
                    try
                    {
                        // Replacement tokens in string settings are resolved against the current
                        // process and written back into Settings. The node receives the resolved
                        // values, and this instance keeps them afterwards. Any failure while
                        // parsing is reported as a syntax error.
                        foreach (Setting setting in Settings.Values)
                        {
                            if (setting.Type == SettingType.String)
                                if (ReplacementLogic.HasReplacements(setting.StringValue))
                                    setting.StringValue = ReplacementLogic.Parse(setting.StringValue, Processor.Process);
                        }
                    }
                    catch
                    {
                        throw new Exception("Failed to perform replacements. Please verify that your replacement syntax is valid.");
                    }

                    // The base helper points the node at its per-run folder, and the node and
                    // process helpers wrap it together with the current process. All three are
                    // disposed in reverse order once the loader returns.
                    using (FullBaseHelper baseHelper = new FullBaseHelper(new Processes(), new DataAccess.Workflows(), captureApi, Processor.Workflow, this, Processor.ServiceName, Processor.UID.ToString(), domainDirectory.FullName))
                    {
                        using (FullNodeHelper nodeHelper = new FullNodeHelper(Processor.Process, Processor.Process.ThreadToken, baseHelper))
                        {
                            using (FullProcessHelper processHelper = new FullProcessHelper(Processor.Process, Processor.Workflow, captureApi, Title, Category))
                            {
                                // The Loader is created in the new domain through
                                // CreateInstanceAndUnwrap, so it goes away when that domain is
                                // unloaded in the finally block.
                                using (Loader loader = (Loader)domain.CreateInstanceAndUnwrap(typeof(Loader).Assembly.FullName, typeof(Loader).FullName))
                                {
                                    // The primary assembly is loaded from the node subfolder of
                                    // the per-run copy, not from the shared extracted directory.
                                    string nodeAssembly = Path.Combine(domainDirectory.FullName, "node", nodeConfig.PrimaryAssembly);

                                    // Action processes run the node as an action node, and any
                                    // other type runs it as a capture node. Both calls get the
                                    // drawn link keys (null when Links is null) and a flag saying
                                    // whether this node is an Import node.
                                    if (processHelper.ProcessType == Ixretix.CustomNode.ProcessType.Action)
                                        loader.RunActionNode(nodeAssembly, nodeHelper, processHelper, Settings, Links?.Keys.ToList(), this.NodeType == Objects.NodeType.Import);
                                    else loader.RunCaptureNode(nodeAssembly, nodeHelper, processHelper, Settings, Links?.Keys.ToList(), this.NodeType == Objects.NodeType.Import);

                                    // Read before the helpers are disposed; a null or empty value
                                    // means the node chose no branch.
                                    NextNodeKey = nodeHelper.NextNode;
                                }
                            }
                        }
                    }

                    // A node that put the process into error hands routing to the base class and
                    // skips field validation and the multicast check.
                    if (Processor.Process.Status == Statuses.Error) return base.Execute(ref Processor);

                    // Runs only when DataTypeValidation is on. A true result from
                    // TryValidateFields is treated as failure, with invalidOutput as the message.
                    if(DataTypeValidation)
                        if (FieldLogic.TryValidateFields(captureApi, Processor.Process, out invalidOutput))
                            throw new Exception(invalidOutput);

                    // A multi-out node with exactly one link may fall back to base routing. With
                    // zero or several links it must name its next node at runtime.
                    if (NodeType == Objects.NodeType.Multicast && Links.Count() != 1 && string.IsNullOrEmpty(NextNodeKey))
                        throw new Exception("This multi-out node has either zero or multiple drawn links, and the next node was not set at runtime.");

                    return NextNodeKey ?? base.Execute(ref Processor);
                }
                catch
                {
                    throw;
                }
                finally
                {
                    // Unloads the domain on success and failure alike, before the outer finally
                    // deletes the folder the node was loaded from.
                    AppDomain.Unload(domain);
                }
            }
            finally
            {
                // Removes the per-run folder and everything in it, including whatever the node
                // wrote under processes.
                domainDirectory.Delete(true);
            }
        }

        /// <summary>
        /// Prepares and loads the package like Execute, but without replacements or the node and
        /// process helpers, and returns the node names from the package's CaptureImport. The base
        /// helper is built from the customAssembly argument rather than this instance, while
        /// Settings still come from this instance.
        /// </summary>
        public List<string> CaptureImport (CaptureApi captureApi, Workflow workflow, CustomAssembly customAssembly, string serviceName, string uid)
        {
            string nodeDirectory = PrepareNode(captureApi);

            FullCustomAssemblyConfig nodeConfig = FullCustomAssemblyConfig.LoadFromFile(NodePath);
            if (!nodeConfig.Valid) throw new Exception(string.Join("\r\n", nodeConfig.Errors));

            if (!(nodeConfig.NodeType == this.NodeType)) throw new Exception("The custom node type has changed since the workflow was last designed. Please update the workflow to account for alterations in this custom node");

            string guid = Guid.NewGuid().ToString();

            DirectoryInfo domainDirectory = EstablishDomainDirectory(guid, nodeDirectory);

            try
            {
                AppDomain domain = AppDomain.CreateDomain(guid, AppDomain.CurrentDomain.Evidence, AppDomain.CurrentDomain.SetupInformation);

                try
                {
                    using (FullBaseHelper baseHelper = new FullBaseHelper(new Processes(), new DataAccess.Workflows(), captureApi, workflow, customAssembly, serviceName, uid, domainDirectory.FullName))
                    {
                        using (Loader loader = (Loader)domain.CreateInstanceAndUnwrap(typeof(Loader).Assembly.FullName, typeof(Loader).FullName))
                        {
                            string nodeAssembly = Path.Combine(domainDirectory.FullName, "node", nodeConfig.PrimaryAssembly);

                            List<string> nodeNames = loader.CaptureImport(nodeAssembly, baseHelper, Settings);

                            return nodeNames;
                        }
                    }
                }
                finally
                {
                    AppDomain.Unload(domain);
                }
            }
            finally
            {
                domainDirectory.Delete(true);
            }
        }

        /// <summary>
        /// Follows the same sequence as CaptureImport and returns the integer pairs from the
        /// package's ActionImport.
        /// </summary>
        public List<Tuple<int, int>> ActionImport(CaptureApi captureApi, Workflow workflow, CustomAssembly customAssembly, string serviceName, string uid)
        {
            string nodeDirectory = PrepareNode(captureApi);

            FullCustomAssemblyConfig nodeConfig = FullCustomAssemblyConfig.LoadFromFile(NodePath);
            if (!nodeConfig.Valid) throw new Exception(string.Join("\r\n", nodeConfig.Errors));

            if (!(nodeConfig.NodeType == this.NodeType)) throw new Exception("The custom node type has changed since the workflow was last designed. Please update the workflow to account for alterations in this custom node");

            string guid = Guid.NewGuid().ToString();

            DirectoryInfo domainDirectory = EstablishDomainDirectory(guid, nodeDirectory);

            try
            {
                AppDomain domain = AppDomain.CreateDomain(guid, AppDomain.CurrentDomain.Evidence, AppDomain.CurrentDomain.SetupInformation);

                try
                {
                    using (FullBaseHelper baseHelper = new FullBaseHelper(new Processes(), new DataAccess.Workflows(), captureApi, workflow, customAssembly, serviceName, uid, domainDirectory.FullName))
                    {
                        using (Loader loader = (Loader)domain.CreateInstanceAndUnwrap(typeof(Loader).Assembly.FullName, typeof(Loader).FullName))
                        {
                            string nodeAssembly = Path.Combine(domainDirectory.FullName, "node", nodeConfig.PrimaryAssembly);

                            List<Tuple<int, int>> nodePaths = loader.ActionImport(nodeAssembly, baseHelper, Settings);

                            return nodePaths;
                        }
                    }
                }
                finally
                {
                    AppDomain.Unload(domain);
                }
            }
            finally
            {
                domainDirectory.Delete(true);
            }
        }

        /// <summary>
        /// Keeps the local package in step with the capture API and returns the directory it is
        /// extracted to. A missing package is downloaded. An existing one is kept only when
        /// GetNodeHash of the file equals the hash the API reports; otherwise it is downloaded
        /// again and overwritten. Each call makes at least one request to the API.
        /// </summary>
        private string PrepareNode (CaptureApi captureApi)
        {
            if (!Directory.Exists(CustomNodes)) Directory.CreateDirectory(CustomNodes);

            if (!File.Exists(NodePath))
            {
                byte[] s9nBytes = captureApi.Requests.Nodes.GetCustomNode(AssemblyID);
                File.WriteAllBytes(NodePath, s9nBytes);
            }
            else
            {
                string localHash = GetNodeHash(NodePath);
                string capHash = captureApi.Requests.Nodes.GetCustomNodeHash(AssemblyID);

                if (capHash != localHash)
                {
                    byte[] s9nBytes = captureApi.Requests.Nodes.GetCustomNode(AssemblyID);
                    File.WriteAllBytes(NodePath, s9nBytes);
                }
            }

            return ExtractNode(NodePath);
        }

        /// <summary>
        /// Builds the run folder DomainCache\&lt;guid&gt; with an empty processes subfolder and a
        /// node subfolder holding a full copy of the extracted node, and returns the run folder
        /// itself.
        /// </summary>
        private DirectoryInfo EstablishDomainDirectory (string guid, string nodeDirectory)
        {
            if (!Directory.Exists(DomainCache)) Directory.CreateDirectory(DomainCache);

            string domainDirectory = Path.Combine(DomainCache, guid);

            DirectoryInfo domainInfo = Directory.CreateDirectory(domainDirectory);

            Directory.CreateDirectory(Path.Combine(domainDirectory, "processes"));

            DirectoryCopy(nodeDirectory, Directory.CreateDirectory(Path.Combine(domainDirectory, "node")).FullName, true);

            return domainInfo;
        }

        /// <summary>
        /// Copies the files first, then each subfolder when recursive is set. Copying never
        /// overwrites, so an existing file of the same name throws. The destination
        /// EstablishDomainDirectory passes in is newly created.
        /// </summary>
        private static void DirectoryCopy(string sourceDirectory, string destinationDirectory, bool recursive)
        {
            DirectoryInfo directoryInfo = new DirectoryInfo(sourceDirectory);

            // A missing source throws before any destination folder is created.
            if (!directoryInfo.Exists) throw new DirectoryNotFoundException($"Source directory does not exist or could not be found: {sourceDirectory}");

            DirectoryInfo[] directories = directoryInfo.GetDirectories();

            if (!Directory.Exists(destinationDirectory)) Directory.CreateDirectory(destinationDirectory);

            FileInfo[] files = directoryInfo.GetFiles();

            foreach (FileInfo file in files) file.CopyTo(Path.Combine(destinationDirectory, file.Name), false);

            if (recursive)
            {
                foreach (DirectoryInfo subDirectory in directories)
                    DirectoryCopy(subDirectory.FullName, Path.Combine(destinationDirectory, subDirectory.Name), recursive);
            }
        }

        /// <summary>
        /// Turns a base CustomAssembly into this subclass by a JSON round trip, so every serialized
        /// property carries over. LastRan is then copied directly, so the result has the source's
        /// value however the serializer treats it.
        /// </summary>
        public static InitCustomAssembly CreateFromBase(CustomAssembly customAssembly)
        {
            InitCustomAssembly initCustomAssembly = JsonConvert.DeserializeObject<InitCustomAssembly>(JsonConvert.SerializeObject(customAssembly));

            initCustomAssembly.LastRan = customAssembly.LastRan;

            return initCustomAssembly;
        }
    }
}
