using System.Collections.Generic;

namespace Ixretix.Objects
{
    /// <summary>
    /// The columns a document list is sorted by, first column first.
    /// </summary>
    public class SearchSort
    {
        public SearchSort()
        {
            this.SortColumns = new List<SortColumn>();
        }

        public List<SortColumn> SortColumns { get; set; }
    }

    /// <summary>
    /// One sort column of a document list and its SQL text for the ssgs_ArchiveData query
    /// (aliases: f = ssFields, mv = the multi-value row, cs = the #cs content-search hits).
    /// </summary>
    public class SortColumn
    {
        /// <summary>
        /// What a sort column refers to.
        /// </summary>
        public enum SortFieldType
        {
            Field,
            MultiValue,
            ContentSearchHit
        }

        /// <summary>
        /// Column is a field id (or HITS for content-search hits); a leading '-' sorts descending.
        /// </summary>
        public SortColumn(string column, SortFieldType sortType)
        {
            this.SortType = sortType;
            this.Descending = column.StartsWith("-");
            this.Column = column.TrimStart('-');
            int fieldId;
            if (int.TryParse(this.Column, out fieldId))
            {
                this.FieldID = fieldId;
            }
        }

        public SortFieldType SortType { get; set; }
        public string Column { get; set; }
        public int FieldID { get; set; }
        public bool Descending { get; set; }

        /// <summary>
        /// The column as the query selects it, e.g. f.Field12, mv.Field12 or cs.HITS.
        /// </summary>
        public string GetSqlColumn()
        {
            switch (this.SortType)
            {
                case SortFieldType.ContentSearchHit:
                    return "cs." + this.Column;
                case SortFieldType.MultiValue:
                    return "mv.Field" + this.FieldID;
                default:
                    return "f.Field" + this.FieldID;
            }
        }

        /// <summary>
        /// The column with its direction, for an order by.
        /// </summary>
        public string GetSqlColumnWithSort()
        {
            return this.GetSqlColumn() + (this.Descending ? " desc" : " asc");
        }

        /// <summary>
        /// The name the column is returned under (CSHits for the content-search hits the reader looks for).
        /// </summary>
        public string GetSqlFieldAlias()
        {
            if (this.SortType == SortFieldType.ContentSearchHit)
            {
                return "CSHits";
            }
            return "SortField" + this.FieldID;
        }
    }
}
