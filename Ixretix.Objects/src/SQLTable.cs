using System.Collections.Generic;

namespace Ixretix.Objects
{
    /// <summary>
    /// A table to create for exported data: its name and columns.
    /// </summary>
    public class SQLTable
    {
        public SQLTable()
        {
            this.Columns = new List<SQLColumn>();
        }

        public string Name { get; set; }
        public List<SQLColumn> Columns { get; set; }
    }

    /// <summary>
    /// A column of an export table and its SQL data type, e.g. varchar(max).
    /// </summary>
    public class SQLColumn
    {
        public string ColumnName { get; set; }
        public string DataType { get; set; }
    }

    /// <summary>
    /// A row of exported data.
    /// </summary>
    public class SQLRow
    {
        public SQLRow()
        {
            this.Cells = new List<SQLCell>();
        }

        public List<SQLCell> Cells { get; set; }
    }

    /// <summary>
    /// The value of one column of a row.
    /// </summary>
    public class SQLCell
    {
        public string ColumnName { get; set; }
        public string Value { get; set; }
    }
}
