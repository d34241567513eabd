namespace Ixretix.Workflows.Objects.Graph
{
    /// <summary>
    /// Base of every workflow node. It holds the one set of process status and process type
    /// numbers the nodes write to Process.Status and compare with Process.ProcessType; the nested
    /// names the node kinds use (DocumentStatus, StatusTypes, EngineConstants, ...) all derive from
    /// that one set, so every name gives the same number for the same state.
    /// </summary>
    public class Node
    {
        /// <summary>
        /// The process status numbers stored on Process.Status and queried by the data layer:
        /// 1 queued, 2 claimed by an engine, 3 failed, 4 done, 5 ready for an engine, 6 paused
        /// (licence), 7/8 waiting (without/with a queue), 9 validating, 10/11 image and OCR
        /// follow-up.
        /// </summary>
        public class Statuses
        {
            public const int Queued = 1;
            public const int Locked = 2;
            public const int InProgress = 2;
            public const int Running = 2;
            public const int Error = 3;
            public const int Failed = 3;
            public const int Fail = 3;
            public const int NodeError = 3;
            public const int EndFailure = 3;
            public const int Error_Processing = 3;
            public const int Return = 3;
            public const int STATUS_FAILED = 3;
            public const int Completed = 4;
            public const int Complete = 4;
            public const int Incomplete = 4;
            public const int Ready = 5;
            public const int Processing = 5;
            public const int SubProcess = 5;
            public const int Idle = 5;
            public const int InitImaging = 5;
            public const int STATUS_SUCCESS = 5;
            public const int Paused = 6;
            public const int LicenseExpired = 6;
            public const int License = 6;
            public const int Error_License = 6;
            public const int STATUS_LICENSE_INVALID = 6;
            public const int WaitingForEvent = 7;
            public const int QueueEvent = 8;
            public const int Notation = 9;
            public const int Validating = 9;
            public const int PostImaging = 10;
            public const int OCRProcessing = 11;
        }

        /// <summary>
        /// Status names as the document steps use them.
        /// </summary>
        public class DocumentStatus : Statuses
        {
        }

        /// <summary>
        /// Status names as the splitting steps use them.
        /// </summary>
        public class StatusTypes : Statuses
        {
        }

        /// <summary>
        /// Status names as the field steps use them.
        /// </summary>
        public class ProcessingStatus : Statuses
        {
        }

        /// <summary>
        /// Status names as the release and recognition steps use them.
        /// </summary>
        public class ProcessStatus : Statuses
        {
        }

        /// <summary>
        /// Holder of the Status names the initiator and move steps use.
        /// </summary>
        public class Enums
        {
            /// <summary>
            /// Status names as the initiator and move steps use them.
            /// </summary>
            public class Status : Statuses
            {
            }
        }

        /// <summary>
        /// Status, process type and property location numbers under the engine's constant names.
        /// </summary>
        public class EngineConstants : Statuses
        {
            public const int TYPE_GLOBAL_SCAN = Process.ProcessTypes.GlobalAction;
            public const Properties.PropertyLocation PROPERTY_DOCUMENT = Properties.PropertyLocation.Document;
            public const Properties.PropertyLocation PROPERTY_GLOBAL = Properties.PropertyLocation.Global;
            public const Properties.PropertyLocation PROPERTY_SEARCH = Properties.PropertyLocation.Search;
            public const int PROPERTY_SOURCE_CREATED = Properties.Property.PropertySourceType.Created;
            public const int PROPERTY_SOURCE_CURRENT = Properties.Property.PropertySourceType.Field;
        }

        /// <summary>
        /// Audit entry markers passed where a status number goes.
        /// </summary>
        public class AuditType
        {
            public const int WorkflowStatus = 0;
        }

        /// <summary>
        /// Process type names as the release and call-assembly steps use them.
        /// </summary>
        public class ProcessType : Process.ProcessTypes
        {
        }
    }
}
