using System.Collections.Generic;

namespace Ixretix.Objects
{
    /// <summary>
    /// An index field as the admin API creates and returns it.
    /// </summary>
    public class AdminField
    {
        public int ID { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// The type name, e.g. Character.
        /// </summary>
        public string Type { get; set; }
        public string Format { get; set; }
        public string Regex { get; set; }
        public int Length { get; set; }
        public bool Required { get; set; }
        public bool MultiValue { get; set; }
        /// <summary>
        /// The name of the system value the field holds (e.g. pageCount), empty for none.
        /// </summary>
        public string SystemField { get; set; }
        public AdminList List { get; set; }
    }

    /// <summary>
    /// The pick list of an admin field: a fixed list, or one chosen by the values of a primary and secondary field.
    /// </summary>
    public class AdminList
    {
        public int ListId { get; set; }
        public int? Primary { get; set; }
        public int? Secondary { get; set; }
        /// <summary>
        /// The kind of list, e.g. dropdown.
        /// </summary>
        public string Type { get; set; }
        public List<AdminListMapping> Mapping { get; set; }
    }

    /// <summary>
    /// Maps a primary (and secondary) field value to the list used for it.
    /// </summary>
    public class AdminListMapping
    {
        public string PrimaryValue { get; set; }
        public string SecondaryValue { get; set; }
        public int ListId { get; set; }
    }

    /// <summary>
    /// A table field as the admin API creates and returns it.
    /// </summary>
    public class TableField
    {
        public TableField()
        {
            this.Fields = new List<int>();
        }

        public int ID { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// The ids of the fields that make the columns of the table.
        /// </summary>
        public List<int> Fields { get; set; }
    }

    /// <summary>
    /// A pick list as the admin API creates and returns it; its values come from Values or from an assembly.
    /// </summary>
    public class FieldList
    {
        public string Name { get; set; }
        public string AssemblyPath { get; set; }
        public string AssemblyParameters { get; set; }
        public List<string> Values { get; set; }
    }
}
