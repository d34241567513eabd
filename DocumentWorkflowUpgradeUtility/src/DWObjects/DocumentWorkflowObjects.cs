/*
 * Plain mutable data holders, with no logic, for one workflow read during the upgrade.
 * DocumentWorkflow gathers archive, move-to-folder, set-field, checkpoint, criteria, CSV export
 * and notification settings, and pairs most groups with a bool flag placed beside the data it
 * governs. DWField, UserDetail and DWCheckPoint hold the field, user and check step values it
 * nests. No constructor fills any list, array or reference member, so each one starts null until a
 * caller assigns it.
 */
using System.Collections.Generic;
using Ixretix.Objects;
using Ixretix.Workflows.Logic;
using Ixretix.Workflows.DataAccess;


namespace DocumentWorkflowUpgradeUtility.DWObjects
{
    internal class DocumentWorkflow
    {
        public DocumentWorkflow() {}

        internal Enums.ConvertToGAStatus DWStatus { get; set; }

        internal int ID { get; set; }
        internal string Name { get; set; }
        internal string Description { get; set; }
        internal int ArchiveID { get; set; }
        internal string ArchiveName { get; set; }

        internal bool SystemWorkflow { get; set; }

        internal bool UsedMoveToFolder { get; set; }
        internal int MoveToFolderID { get; set; }
        internal string MoveToFolderName { get; set; }
        internal int MoveToFolderField { get; set; }

        internal bool UsedSetFields { get; set; }
        /// <summary>
        /// Starts null because no constructor creates the list, so a caller must assign it before
        /// adding fields.
        /// </summary>
        internal List<DWField> SetFields { get; set; }

        internal bool HasCheckCriteria { get; set; }
        internal List<DWCheckPoint> CheckPoints { get; set; }

        /// <summary>
        /// Workflow-level criteria, separate from the Criteria list that each DWCheckPoint carries;
        /// this list also starts null.
        /// </summary>
        internal List<WorkflowCriteria> Criteria  { get; set; }

        internal bool UsedCSVExport { get; set; }
        internal string CSVExportPath { get; set; }

        internal bool UsedNotifyUsers { get; set; }
	    internal int Options { get; set; }
        internal string NotifyBody { get; set; } 
        internal string NotifySubject { get; set; }
        /// <summary>
        /// Both user references default to null, and each UserDetail carries its own delegate ID
        /// and name.
        /// </summary>
        internal UserDetail DelegateTo { get; set; }
        internal UserDetail NotifyTo { get; set; }
        internal string NotifyFrom { get; set; } 
    
        internal bool Loaded { get; set; }

        internal int DocID { get; set; }


    }

    internal class DWField
    {
        internal int ListID { get; set; }
	    internal bool IndexDate { get; set; }
        internal string RegEx { get; set; }
	    internal string DisplayFormat { get; set; }
	    /// <summary>
	    /// Values and List are arrays the empty constructor leaves null, kept beside the single
	    /// Value string.
	    /// </summary>
	    internal string[] Values { get; set; }
        internal string Value { get; set; }
        internal int Filter1ID { get; set; }
	    internal int Size { get; set; }
	    internal int Properties { get; set; }
	    internal int QuickSearch { get; set; }
	    internal string Name { get; set; }
	    internal int ParentID { get; set; }
	    internal int ID { get; set; }
        internal string[] List { get; set; }
	    internal int DataType { get; set; }
	    internal int Filter2ID { get; set; }

        public DWField() { }
    }

    internal class UserDetail
    {
        internal int ID { get; set; }
        internal string Name { get; set; }
        internal string Email { get; set; }

        internal bool OutOfOffice { get; set; }
        internal int DelegateID { get; set; }
        internal string DelegateName { get; set; }
        internal int FieldID { get; set; } //nav field to replace notify with
    }

    internal class DWCheckPoint
    {
        internal int Id { get; set; }               //CheckPointID
        internal string Description { get; set; }   //CheckPointName
        internal int CheckArchiveID { get; set; }
        internal string CheckArchiveName { get; set; }
        /// <summary>
        /// Each checkpoint holds its own criteria list and archive, independent of the parent
        /// workflow's Criteria and ArchiveID.
        /// </summary>
        internal List<WorkflowCriteria> Criteria { get; set; }

    }



}
