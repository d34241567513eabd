namespace DocumentWorkflowUpgradeUtility
{
    /// <summary>
    /// Keys of the validation messages, the Options bit of a QuickBooks export and the operator of a
    /// base-field comparison in the old workflows.
    /// </summary>
    internal static class Constants
    {
        /// <summary>
        /// A message that informs without making the workflow invalid.
        /// </summary>
        internal const string STATUS_OK = "OK";
        internal const string STATUS_INVALID = "Invalid";
        internal const string STATUS_CONVERTED = "Converted";
        internal const string STATUS_QB_NOT_SUPPORTED = "QBNotSupported";

        /// <summary>
        /// Bit of a workflow's Options that marks a QuickBooks export.
        /// </summary>
        internal const int OPTION_QUICKBOOKS_EXPORT = (int)Enums.ExportOptions.QuickBooksExport;

        /// <summary>
        /// Criterion operators; they share the numbers of the workflow Comparator.
        /// </summary>
        internal enum FieldComparison
        {
            BaseValue = (int)Ixretix.Workflows.Objects.Nodes.Comparator.MatchBaseField
        }
    }
}
