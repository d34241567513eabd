using System.Collections.Generic;
using Ixretix.Capture.Objects.Models;
using Ixretix.Workflows.Objects.Properties;

namespace Ixretix.Workflows.Objects.Nodes
{
    /// <summary>
    /// One test of a Conditional node: the property ID at location Type compared by Conditional
    /// with Value (or with each of Criteria).
    /// </summary>
    public class Condition
    {
        public PropertyLocation Type { get; set; }
        /// <summary>
        /// Field or property ID tested; for a search location, the saved search ID.
        /// </summary>
        public int ID { get; set; }
        public Comparator Conditional { get; set; }
        public List<Criterion> Criteria { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// A value a saved-search condition fills into search field ID.
    /// </summary>
    public class Criterion
    {
        public int ID { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// How a condition compares. The numbers are the repository's search operators (1 equal,
    /// 2 like, 3 at least, 4 at most, 5 not equal, 6 blank, 7 not blank), so a converted search
    /// criterion keeps its meaning; several names are kept for one comparison because the parts
    /// use them all.
    /// </summary>
    public enum Comparator
    {
        IsEqualTo = 1,
        Is = IsEqualTo,
        Contains = 2,
        GreaterThanOrEqual = 3,
        LessThanOrEqual = 4,
        IsNotEqualTo = 5,
        IsNot = IsNotEqualTo,
        DoesNotExist = 6,
        IsEmpty = DoesNotExist,
        Exists = 7,
        IsNotEmpty = Exists,
        MatchBaseField = 8,
        GreaterThan = 9,
        LessThan = 10
    }

    /// <summary>
    /// Who takes a queue action: a user (Basic) or the engine itself (System).
    /// </summary>
    public enum ActionType
    {
        Basic = 0,
        System = 1
    }

    /// <summary>
    /// Where Export Data writes.
    /// </summary>
    public enum DestinationTypes
    {
        File = 0,
        Database = 1
    }

    /// <summary>
    /// Data type of a repository field (the numbers of the field's Type), and the multi-value kind.
    /// </summary>
    public enum FieldType
    {
        Text = 1,
        Number = 2,
        Date = 3,
        Decimal = 4,
        MultiValue = 5
    }

    /// <summary>
    /// One change a Set Field node makes to field FieldId.
    /// </summary>
    public class SetFieldOperation
    {
        public int FieldId { get; set; }
        public SetFieldOperationType Type { get; set; }
        /// <summary>
        /// Value set, or the replacement; may hold replacements such as {f_Name}.
        /// </summary>
        public string Value { get; set; }
        /// <summary>
        /// Text or pattern replaced (for the replace kinds).
        /// </summary>
        public string Match { get; set; }
    }

    /// <summary>
    /// Kind of a Set Field operation: set the value, replace the text matching a pattern, or set
    /// the value where the pattern matches.
    /// </summary>
    public enum SetFieldOperationType
    {
        Set = 0,
        ReplaceRegex = 1,
        RegexSet = 2
    }

    /// <summary>
    /// Maps property ID to column Column of the DataXChange table.
    /// </summary>
    public class DXCField
    {
        public int ID { get; set; }
        public string Column { get; set; }
    }

    /// <summary>
    /// A key of a DataXChange lookup: property ID's Value matched against Column.
    /// </summary>
    public class DXCFieldSource
    {
        /// <summary>
        /// The key of property id, read from column, with its value.
        /// </summary>
        public DXCFieldSource(int id, string column, string value)
        {
            ID = id;
            Column = column;
            Value = value;
        }

        public int ID { get; set; }
        public string Column { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// A way out of a Validation node: a user's choice (Name) or an automatic one (on
    /// confidence, on data type, or after a timer), leading to the node Edge names.
    /// </summary>
    public class ValidationAction
    {
        public string Name { get; set; }
        /// <summary>
        /// Key of the node the action leads to.
        /// </summary>
        public string Edge { get; set; }
        public List<SecuredUser> SecuredUsers { get; set; }
        /// <summary>
        /// Taken when every value reaches MinConfidence.
        /// </summary>
        public bool Confidence { get; set; }
        public int MinConfidence { get; set; }
        /// <summary>
        /// Taken when every value fits its field type.
        /// </summary>
        public bool DataType { get; set; }
        /// <summary>
        /// Taken when the process has waited Duration minutes.
        /// </summary>
        public bool Timer { get; set; }
        public int Duration { get; set; }
        /// <summary>
        /// Keep the validated result for template learning.
        /// </summary>
        public bool ValidStorage { get; set; }
    }

    /// <summary>
    /// A field a Validation node shows.
    /// </summary>
    public class ShownField
    {
        public int PortalId { get; set; }
        public int DBID { get; set; }
        public int FieldId { get; set; }
    }
}
