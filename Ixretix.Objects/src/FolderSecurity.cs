using System.Collections.Generic;

namespace Ixretix.Objects
{
    /// <summary>
    /// The users and groups with rights on one archive or inbox.
    /// </summary>
    public class FolderSecurity
    {
        public int FolderId { get; set; }
        public int FolderType { get; set; }
        public List<FolderSecurityItem> Items { get; set; }
    }

    /// <summary>
    /// One user or group and its security level on a folder.
    /// </summary>
    public class FolderSecurityItem
    {
        public string Name { get; set; }
        public int SecurityLevel { get; set; }
        public int Type { get; set; }
    }

    /// <summary>
    /// A user's security level on one folder, as listed over all folders.
    /// </summary>
    public class FolderSecurityAll
    {
        public int FolderId { get; set; }
        public string User { get; set; }
        public int SecurityLevel { get; set; }
        public int Type { get; set; }
    }
}
