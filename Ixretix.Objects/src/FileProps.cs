namespace Ixretix.Objects
{
    /// <summary>
    /// Field property bits and field type numbers as the importers compare them with Field.Prop and Field.Type.
    /// </summary>
    public class FileProps
    {
        /// <summary>
        /// Property bits of a field (ssCatalog.Properties).
        /// </summary>
        public enum FIELDPROPS
        {
            FIELD_REQUIRED = 2,
            /// <summary>
            /// Date the document was entered.
            /// </summary>
            FIELD_TIMESTAMP = 4,
            /// <summary>
            /// User who entered the document.
            /// </summary>
            FIELD_USERSTAMP = 8,
            FIELD_STASHPAGECOUNT = 16,
            /// <summary>
            /// A multi-value field: it may be given more than once.
            /// </summary>
            FIELD_MULTIROW = 32,
            /// <summary>
            /// Last modified by (text) or on (date), set by the system.
            /// </summary>
            FIELD_SS_USERSTAMP = 256,
            FIELD_SS_TIMESTAMP = 1024,
            FIELD_FILEEXTENTION = 2048,
            FIELD_RETENTIONDATE = 4096
        }

        /// <summary>
        /// Field type numbers (Field.Type): 1 text, 2 numeric, 3 date, 4 decimal.
        /// </summary>
        public enum TYPENAMES
        {
            DB_DATETIME = 3,
            DB_DOUBLE = 4
        }
    }
}
