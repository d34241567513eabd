using System.Collections.Generic;

namespace Ixretix.Objects
{
    /// <summary>
    /// An archive as the admin API creates and returns it.
    /// </summary>
    public class AdminArchive
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public BasePath BasePath { get; set; }
        public bool CreateBrowse { get; set; }
        /// <summary>
        /// The ids of the fields of the archive.
        /// </summary>
        public List<int> Fields { get; set; }
        public Views Views { get; set; }
        public bool ContentSearch { get; set; }
        public int RevisionControl { get; set; }
        public bool ConvertPdf { get; set; }
        public Notifications Notifications { get; set; }
    }

    /// <summary>
    /// Where an archive or inbox keeps its files: the server default or Path.
    /// </summary>
    public class BasePath
    {
        public bool Default { get; set; }
        public string Path { get; set; }
    }

    /// <summary>
    /// The status views of an archive.
    /// </summary>
    public class Views
    {
        public bool Enabled { get; set; }
        /// <summary>
        /// The id of the field that holds the status.
        /// </summary>
        public int StatusField { get; set; }
        public List<StatusValue> Values { get; set; }
    }

    /// <summary>
    /// One status value of the views of an archive.
    /// </summary>
    public class StatusValue
    {
    }

    /// <summary>
    /// The e-mail sent when documents of an archive change.
    /// </summary>
    public class Notifications
    {
        public string To { get; set; }
        public string From { get; set; }
        public string Subject { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// The archive or inbox options of a database.
    /// </summary>
    public class AdminOptions
    {
        /// <summary>
        /// Show all archives (inboxes), also those the user has no rights on.
        /// </summary>
        public bool ShowAll { get; set; }
    }

    /// <summary>
    /// The number of documents a content index rebuild takes per run.
    /// </summary>
    public class ArchiveCount
    {
        public int Count { get; set; }
    }

    /// <summary>
    /// An inbox as the admin API creates and returns it.
    /// </summary>
    public class AdminInbox
    {
        public string Name { get; set; }
        public BasePath BasePath { get; set; }
        public bool UniqueName { get; set; }
    }
}
