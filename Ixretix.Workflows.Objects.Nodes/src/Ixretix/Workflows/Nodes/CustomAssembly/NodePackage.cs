using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Ixretix.Workflows.Nodes.CustomAssembly
{
    /// <summary>
    /// The local copy of a custom node package (.s9n): a zip with config.json at its root and the
    /// node's files under node/.
    /// </summary>
    public static class NodePackage
    {
        /// <summary>
        /// SHA-256 of the package file in upper-case hex, the form the capture API's hash route
        /// gives.
        /// </summary>
        public static string GetNodeHash(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
            }
        }

        /// <summary>
        /// Extracts the package afresh into cache\{package name} beside it and returns the folder
        /// holding the node's files.
        /// </summary>
        public static string ExtractNode(string path)
        {
            string target = Path.Combine(Path.GetDirectoryName(path), "cache", Path.GetFileNameWithoutExtension(path));
            if (Directory.Exists(target))
                Directory.Delete(target, true);

            ZipFile.ExtractToDirectory(path, target);
            return Path.Combine(target, "node");
        }
    }
}
