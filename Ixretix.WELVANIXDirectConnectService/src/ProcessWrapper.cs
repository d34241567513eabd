/*
 * Builds an in-flight Process for one workflow run. It starts from an empty Document(0, 0, 0) and
 * an empty page list, writes the batch ID, file name and file path into the process properties
 * with confidence 100, and can add one audit record. Callers construct the wrapper and read
 * Process. The three setters run once, in the constructor, after Process exists.
 */
using Ixretix.Workflows.Objects;
using Ixretix.Workflows.Objects.Audit;
using Ixretix.Workflows.Objects.Clarification;
using Ixretix.Workflows.Objects.Properties;
using System.Collections.Generic;

namespace Ixretix.WELVANIXDirectConnectService
{
    internal class ProcessWrapper
    {
        /// <summary>
        /// Property IDs looked up by the setters below. Each must be present in the property list
        /// handed to the constructor.
        /// </summary>
        private const int BatchIdPropertyId = 0;
        private const int FileNamePropertyId = (int)PropertyEditType.Filename;
        private const int FilePathPropertyId = (int)PropertyKeys.File;

        public Process Process { get; }
        internal ProcessWrapper(UtilityWorkflow workflow, List<Property> properties, string batchID, string fileName, string filePath, string sourcePath, string auditMessage = "")
        {
            var doc = new Document(0, 0, 0);
            Process = new Process(workflow.Name, workflow.ID, doc, workflow.CustomNodeKey, properties, ProcessType.InFlight);
            Process.FilePages = new List<Ixretix.Workflows.Objects.Page>();
            SetBatchID(batchID);
            SetFileName(fileName);
            SetFilePath(filePath);

            if (!string.IsNullOrEmpty(auditMessage))
            {
                // The message text is auditMessage and sourcePath joined with no separator, so
                // "Imported from " plus C:\In gives "Imported from C:\In".
                var auditMessageRecord = new AuditRecord
                (
                    workflow.CustomNodeTitle,
                    workflow.CustomNodeCategory,
                    auditMessage + sourcePath,
                    Process.Status,
                    ""
                );

                // Overrides the record's timestamp with DateTime.MinValue before the record is
                // added to History.
                auditMessageRecord.Timestamp = System.DateTime.MinValue;
                Process.History.Add(auditMessageRecord);
            }
        }

        /// <summary>
        /// List.Find returns null when no property has the ID. A missing batch, file-name or
        /// file-path property therefore makes the assignment throw NullReferenceException, and the
        /// constructor fails.
        /// </summary>
        private void SetBatchID(string batchID)
        {
            Process.Properties.Find(prop => prop.ID == BatchIdPropertyId).Value = batchID; 
            Process.Properties.Find(prop => prop.ID == BatchIdPropertyId).Confidence = 100;
        }

        private void SetFileName(string fileName)
        {
            Process.Properties.Find(prop => prop.ID == FileNamePropertyId).Confidence = 100;
            // Leading underscores are stripped, so "__scan.pdf" is stored as "scan.pdf". A null
            // fileName throws here.
            Process.Properties.Find(prop => prop.ID == FileNamePropertyId).Value = fileName.TrimStart('_');
        }

        private void SetFilePath(string filePath)
        {
            Process.Properties.Find(prop => prop.ID == FilePathPropertyId).Value = filePath;
            Process.Properties.Find(prop => prop.ID == FilePathPropertyId).Confidence = 100;

        }
    }
}
