/*
 * Extends Archive with a list of process IDs, built either empty or from an existing Archive.
 */
using System.Collections.Generic;

namespace Ixretix.Objects
{
    public class ProcessCountArchive : Archive
    {
        public List<int> ProcessIDs { get; set; }

        public ProcessCountArchive() : base()
        {
            this.ProcessIDs = new List<int>();
        }

        /// <summary>
        /// Copies nine Archive properties from the argument; other inherited members keep their
        /// base defaults, ProcessIDs starts empty, and a null archive throws.
        /// </summary>
        public ProcessCountArchive(Archive archive) : base()
        {
            this.ArchiveProperties = archive.ArchiveProperties;
            this.BasePath = archive.BasePath;
            this.DBProperties = archive.DBProperties;
            this.FullTextPath = archive.FullTextPath;
            this.Id = archive.Id;
            this.Name = archive.Name;
            this.Parent = archive.Parent;
            this.Permissions = archive.Permissions;
            this.ProcessIDs = new List<int>();
            this.Properties = archive.Properties;
        }
    }
}
