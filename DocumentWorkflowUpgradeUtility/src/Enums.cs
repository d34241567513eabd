/*
 * Integer codes used for workflow step categories, conversion results, email attachment options
 * and export options.
 */
namespace DocumentWorkflowUpgradeUtility
{
    class Enums
    {
        internal enum Category
        {
            Initiator = 2,
            Email = 3,
            Move = 4,
            SetField = 5,
            Conditional = 6,
            Wait = 7,
            End = 10,
            Queue = 11,
            QueueAction = 12,
            ExportData = 13
        }
        internal enum ConvertToGAStatus
        {
            Ok = 0,
            Converted = 1,
            Invalid = 2,
            QBNotSupported = 3
        }
        /// <summary>
        /// Values are distinct powers of two, so several options can be combined as bits in one
        /// int.
        /// </summary>
        internal enum EmailAttachments
        {
            AddDocument = 1,
            WithAnnotations = 2,
            ConvertToBlackAndWhite = 4,
            OverwriteFile = 8,
        }
        /// <summary>
        /// Starts at 16, above the EmailAttachments bits, so both sets fit in one int without
        /// overlapping.
        /// </summary>
        internal enum ExportOptions
        {
            Append = 16,
            IncludeHeaders = 32,

            QuickBooksExport = 64
        }
    }
}
