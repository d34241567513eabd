using System;
using Ixretix.Workflows.Objects.Graph;

namespace Ixretix.Workflows.Objects.Nodes
{
    /// <summary>
    /// Starts an action workflow: every Frequency minutes it runs saved search ID and starts a
    /// process for each document found.
    /// </summary>
    public class Initiator : WorkflowNode
    {
        /// <summary>
        /// An initiator with no key.
        /// </summary>
        public Initiator()
        {
        }

        /// <summary>
        /// An initiator with the given key.
        /// </summary>
        public Initiator(string Key) : base(Key)
        {
        }

        /// <summary>
        /// ID of the saved search that finds the documents.
        /// </summary>
        public int ID { get; set; }
        /// <summary>
        /// Minutes between runs.
        /// </summary>
        public int Frequency { get; set; }
        public DateTime LastRan { get; set; }
    }

    /// <summary>
    /// What every input initiator of a capture workflow shares: which kinds of files it turns
    /// into PDF on the way in.
    /// </summary>
    public class BaseInputInitiator : WorkflowNode
    {
        /// <summary>
        /// An input initiator with no key.
        /// </summary>
        public BaseInputInitiator()
        {
        }

        /// <summary>
        /// An input initiator with the given key.
        /// </summary>
        public BaseInputInitiator(string Key) : base(Key)
        {
        }

        public bool ConvertWordToPDF { get; set; }
        public bool ConvertExcelToPDF { get; set; }
        public bool ConvertPowerPointToPDF { get; set; }
        public bool ConvertEmailToPDF { get; set; }
        /// <summary>
        /// Minutes between polls.
        /// </summary>
        public int Frequency { get; set; }
        public DateTime LastRan { get; set; }
    }

    /// <summary>
    /// Starts capture processes from the files in a folder.
    /// </summary>
    public class FileInputInitiator : BaseInputInitiator
    {
        /// <summary>
        /// A file input initiator with no key.
        /// </summary>
        public FileInputInitiator()
        {
        }

        /// <summary>
        /// A file input initiator with the given key.
        /// </summary>
        public FileInputInitiator(string Key) : base(Key)
        {
        }

        public string SourcePath { get; set; }
    }

    /// <summary>
    /// Starts capture processes from the documents an XML or CSV file in a folder lists.
    /// </summary>
    public class DataInputInitiator : BaseInputInitiator
    {
        /// <summary>
        /// A data input initiator with no key.
        /// </summary>
        public DataInputInitiator()
        {
        }

        /// <summary>
        /// A data input initiator with the given key.
        /// </summary>
        public DataInputInitiator(string Key) : base(Key)
        {
        }

        public string SourcePath { get; set; }
        /// <summary>
        /// 0 XML, 1 CSV.
        /// </summary>
        public int SourceType { get; set; }
    }

    /// <summary>
    /// Starts capture processes from the messages in a mailbox.
    /// </summary>
    public class EmailInputInitiator : BaseInputInitiator
    {
        /// <summary>
        /// An e-mail input initiator with no key.
        /// </summary>
        public EmailInputInitiator()
        {
        }

        /// <summary>
        /// An e-mail input initiator with the given key.
        /// </summary>
        public EmailInputInitiator(string Key) : base(Key)
        {
        }

        public string ServerAddress { get; set; }
        public int ServerPort { get; set; }
        public string User { get; set; }
    }

    /// <summary>
    /// Starts capture processes from submitted GlobalForms forms.
    /// </summary>
    public class GlobalFormsInputInitiator : BaseInputInitiator
    {
        /// <summary>
        /// A forms input initiator with no key.
        /// </summary>
        public GlobalFormsInputInitiator()
        {
        }

        /// <summary>
        /// A forms input initiator with the given key.
        /// </summary>
        public GlobalFormsInputInitiator(string Key) : base(Key)
        {
        }

        public string FormName { get; set; }
        public int InstanceId { get; set; }
    }

    /// <summary>
    /// Starts capture processes from submitted Form.io forms.
    /// </summary>
    public class FormioInputInitiator : BaseInputInitiator
    {
        /// <summary>
        /// A Form.io input initiator with no key.
        /// </summary>
        public FormioInputInitiator()
        {
        }

        /// <summary>
        /// A Form.io input initiator with the given key.
        /// </summary>
        public FormioInputInitiator(string Key) : base(Key)
        {
        }

        public string FormName { get; set; }
        public int InstanceId { get; set; }
    }
}
