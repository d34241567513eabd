using System.Xml.Serialization;

namespace Ixretix.Objects.XMLImport
{
    /// <summary>
    /// An import file: documents to store in archives, send to inboxes or hand to capture.
    /// Read and written with XmlSerializer, e.g.
    /// &lt;Import&gt;&lt;Archive Connection="1" Name="Invoices"&gt;&lt;Document&gt;&lt;DocFile FileLoc="c:\in\a.pdf" /&gt;
    /// &lt;Fields&gt;&lt;Field Name="Number"&gt;42&lt;/Field&gt;&lt;/Fields&gt;&lt;/Document&gt;&lt;/Archive&gt;&lt;/Import&gt;
    /// </summary>
    [XmlRoot("Import")]
    public class Import
    {
        [XmlElement("Archive")]
        public Archive[] Archive { get; set; }
        [XmlElement("Inbox")]
        public Inbox[] Inbox { get; set; }
        [XmlElement("CaptureFile")]
        public CaptureFile[] CaptureFile { get; set; }
    }

    /// <summary>
    /// The documents for one archive; Connection is the database id, Name the archive name or id.
    /// </summary>
    public class Archive
    {
        [XmlAttribute]
        public string Connection { get; set; }
        [XmlAttribute]
        public string Name { get; set; }
        [XmlElement("Document")]
        public Document[] Document { get; set; }
    }

    /// <summary>
    /// The documents for one inbox.
    /// </summary>
    public class Inbox
    {
        [XmlElement("Document")]
        public Document[] Document { get; set; }
    }

    /// <summary>
    /// The documents handed to capture.
    /// </summary>
    public class CaptureFile
    {
        [XmlElement("Document")]
        public Document[] Document { get; set; }
    }

    /// <summary>
    /// One document: its file and index fields, with the outcome written back by the import.
    /// </summary>
    public class Document
    {
        public FeedDocFile DocFile { get; set; }
        [XmlArray("Fields")]
        [XmlArrayItem("Field")]
        public FeedField[] Fields { get; set; } = new FeedField[0];
        [XmlAttribute]
        public string pass { get; set; }
        [XmlAttribute]
        public string ArchiveId { get; set; }
        [XmlAttribute]
        public string Connection { get; set; }
        [XmlAttribute]
        public string Type { get; set; }
        [XmlAttribute]
        public string Error { get; set; }
    }

    /// <summary>
    /// The file of a document.
    /// </summary>
    public class FeedDocFile
    {
        [XmlAttribute]
        public string FileLoc { get; set; }
    }

    /// <summary>
    /// One index field of a document: its name and value (the element text).
    /// </summary>
    public class FeedField
    {
        [XmlAttribute]
        public string Name { get; set; }
        [XmlText]
        public string value { get; set; }
        [XmlAttribute]
        public string FieldId { get; set; }
        [XmlAttribute]
        public string pass { get; set; }
        [XmlAttribute]
        public string Error { get; set; }
    }

    /// <summary>
    /// A log entry of a capture workflow step.
    /// </summary>
    public class CaptureWorkflowLogEntry
    {
    }
}
