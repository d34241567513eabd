using System.Collections.Generic;

namespace Ixretix.Objects
{
    /// <summary>
    /// A DataXChange lookup source of an archive: the table or procedure and its field mapping.
    /// </summary>
    public class DataXChangeSource
    {
        public int ID { get; set; }
        public int ArchiveID { get; set; }
        public string SourceName { get; set; }
        public string ConnectionString { get; set; }
        public string TableName { get; set; }
        public List<DataXChangeMapping> Mapping { get; set; }
    }

    /// <summary>
    /// Maps an archive field to a column of the source.
    /// </summary>
    public class DataXChangeMapping
    {
        public int FieldID { get; set; }
        public string SourceField { get; set; }
    }

    /// <summary>
    /// A DataXChange source as listed for an archive.
    /// </summary>
    public class DXCSource
    {
        public int ID { get; set; }
        public int ArchiveID { get; set; }
        public string SourceName { get; set; }
    }

    /// <summary>
    /// One matching row of a lookup, as field values.
    /// </summary>
    public class DataXChangeMatch
    {
        public List<FieldItem> Match { get; set; }
    }
}
