using System;

namespace Ixretix.Objects
{
    /// <summary>
    /// The options of an archive (the Properties bits of ssArchives).
    /// </summary>
    [Flags]
    public enum FolderOptions
    {
        NoOptions = 0,
        /// <summary>
        /// Bit 16: the archive keeps revisions of its documents (the version archive).
        /// </summary>
        RevisionControl = 16
    }

    /// <summary>
    /// The kind of folder of an options or security row (1 inbox, 2 archive).
    /// </summary>
    public enum EInboxArchive
    {
        Inbox = 1
    }

    /// <summary>
    /// Property bits of an index field (ssCatalog.Properties).
    /// </summary>
    [Flags]
    public enum FolderFieldProperty
    {
        Multivalue = 32,
        /// <summary>
        /// A table field, whose rows grow with the document (ssCatalog bit 512).
        /// </summary>
        Growable = 512
    }
}
