namespace Ixretix.Objects
{
    /// <summary>
    /// An index field of an archive (a row of ssCatalog).
    /// </summary>
    public class Field
    {
        public int ID { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// A FolderFieldType value: 1 text, 2 numeric, 3 date, 4 decimal.
        /// </summary>
        public int Type { get; set; }
        public int Size { get; set; }
        public string Mask { get; set; }
        public string RegEx { get; set; }
        /// <summary>
        /// The id of the pick list of the field.
        /// </summary>
        public int List { get; set; }
        /// <summary>
        /// The id of the table field this field belongs to, 0 for none.
        /// </summary>
        public int Parent { get; set; }
        public int ListF1 { get; set; }
        public int ListF2 { get; set; }
        /// <summary>
        /// FolderFieldProperty bits.
        /// </summary>
        public int Prop { get; set; }
    }
}
