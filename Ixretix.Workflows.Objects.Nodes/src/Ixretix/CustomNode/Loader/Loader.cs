using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Ixretix.CustomNode.Helpers;

namespace Ixretix.CustomNode.Loader
{
    /// <summary>
    /// Runs a custom node package's classes. It is created inside the package's own AppDomain, so
    /// the package's assembly is loaded there and goes when the domain is unloaded; the helpers it
    /// is given are the engine's, reached across the domain boundary.
    /// </summary>
    public class Loader : RemoteObject
    {
        /// <summary>
        /// Runs the package's ActionNode for one process. An import node's package need not hold one.
        /// </summary>
        public void RunActionNode(string assemblyPath, NodeHelper nodeHelper, ProcessHelper processHelper, Dictionary<string, Setting> settings, List<string> links, bool import)
        {
            ActionNode node = Create<ActionNode>(assemblyPath, !import);
            if (node == null)
                return;

            node.Prepare(nodeHelper, processHelper, settings);
            node.Links = links;
            node.Run();
        }

        /// <summary>
        /// Runs the package's CaptureNode for one process. An import node's package need not hold one.
        /// </summary>
        public void RunCaptureNode(string assemblyPath, NodeHelper nodeHelper, ProcessHelper processHelper, Dictionary<string, Setting> settings, List<string> links, bool import)
        {
            CaptureNode node = Create<CaptureNode>(assemblyPath, !import);
            if (node == null)
                return;

            node.Prepare(nodeHelper, processHelper, settings);
            node.Links = links;
            node.Run();
        }

        /// <summary>
        /// Runs the package's CaptureImporter and returns what it imported.
        /// </summary>
        public List<string> CaptureImport(string assemblyPath, BaseHelper baseHelper, Dictionary<string, Setting> settings)
        {
            CaptureImporter importer = Create<CaptureImporter>(assemblyPath, true);
            importer.Prepare(baseHelper, settings);
            return importer.Import();
        }

        /// <summary>
        /// Runs the package's ActionImporter and returns the staged documents as (archive, document).
        /// </summary>
        public List<Tuple<int, int>> ActionImport(string assemblyPath, BaseHelper baseHelper, Dictionary<string, Setting> settings)
        {
            ActionImporter importer = Create<ActionImporter>(assemblyPath, true);
            importer.Prepare(baseHelper, settings);
            return importer.Import().Select(d => Tuple.Create(d.ArchiveId, d.DocumentId)).ToList();
        }

        private static T Create<T>(string assemblyPath, bool required) where T : class
        {
            Type type = Assembly.LoadFrom(assemblyPath).GetTypes().FirstOrDefault(t => typeof(T).IsAssignableFrom(t) && !t.IsAbstract);
            if (type == null && required)
                throw new Exception($"{assemblyPath} holds no {typeof(T).Name}.");

            return type == null ? null : (T)Activator.CreateInstance(type);
        }
    }
}
