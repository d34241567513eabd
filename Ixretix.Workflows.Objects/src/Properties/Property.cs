using System.Collections.Generic;
using System.Linq;

namespace Ixretix.Workflows.Objects.Properties
{
    /// <summary>
    /// One property (index value) of a workflow or process: its value with confidence and
    /// position on a page, the field it comes from, and its multi-value and table rows.
    /// </summary>
    public class Property
    {
        /// <summary>
        /// Where a property's value comes from (the numbers stored in SourceType).
        /// </summary>
        public class PropertySourceType
        {
            public const int Field = 0;
            public const int Remote = 1;
            public const int Created = 2;
        }

        /// <summary>
        /// Property ID; the system properties have negative IDs (see PropertyKeys).
        /// </summary>
        public int ID { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public int Confidence { get; set; }
        public PropertyType Type { get; set; }
        /// <summary>
        /// One of PropertySourceType.
        /// </summary>
        public int SourceType { get; set; }
        public int PortalID { get; set; }
        public int DBID { get; set; }
        public int FieldID { get; set; }
        /// <summary>
        /// Page number (from 1) the value was read from; 0 when it has no position.
        /// </summary>
        public int Page { get; set; }
        public int Left { get; set; }
        public int Right { get; set; }
        public int Top { get; set; }
        public int Bottom { get; set; }
        /// <summary>
        /// Values of a multi-value property.
        /// </summary>
        public List<FieldValue> MValue { get; set; }
        /// <summary>
        /// Columns of a table property, keyed by field ID; each list holds the column's rows.
        /// </summary>
        public Dictionary<int, List<FieldValue>> TableFields { get; set; }

        /// <summary>
        /// A deep copy of the list: new properties with new value and table lists.
        /// </summary>
        public static List<Property> CopyPropertyList(List<Property> properties)
        {
            return properties?.Select(p => p.Copy()).ToList();
        }

        /// <summary>
        /// A copy of this property that shares no list or value object with it.
        /// </summary>
        public Property Copy()
        {
            Property copy = (Property)MemberwiseClone();
            copy.MValue = MValue?.Select(v => v.Copy()).ToList();
            copy.TableFields = TableFields?.ToDictionary(c => c.Key, c => c.Value?.Select(v => v.Copy()).ToList());
            return copy;
        }

        /// <summary>
        /// Empties the value, its confidence and position, the multi-values and the table rows.
        /// </summary>
        public void Clear()
        {
            Value = string.Empty;
            Confidence = 0;
            ClearCoordinates();
            MValue = new List<FieldValue>();
            TableFields = new Dictionary<int, List<FieldValue>>();
        }

        /// <summary>
        /// Drops the position of the value.
        /// </summary>
        public void ClearCoordinates()
        {
            Page = 0;
            Left = 0;
            Right = 0;
            Top = 0;
            Bottom = 0;
        }

        /// <summary>
        /// A page was inserted at list position index (page number index + 1): values on that
        /// page number or later move one page on.
        /// </summary>
        public void PageInserted(int index)
        {
            ShiftPages(p => p > index ? p + 1 : p);
        }

        /// <summary>
        /// The page at list position index was removed: values on it lose their position, values
        /// on later pages move one page back.
        /// </summary>
        public void PageDeleted(int index)
        {
            ShiftPages(p => p == index + 1 ? 0 : p > index + 1 ? p - 1 : p);
        }

        /// <summary>
        /// The page at list position index moved to position newIndex: values on it follow it,
        /// values on the pages between shift by one towards the gap it left.
        /// </summary>
        public void PageMoved(int index, int newIndex)
        {
            int from = index + 1, to = newIndex + 1;
            ShiftPages(p => p == from ? to : from < to && p > from && p <= to ? p - 1 : from > to && p >= to && p < from ? p + 1 : p);
        }

        /// <summary>
        /// The page at list position index was replaced: values read from it lose their position.
        /// </summary>
        public void PageChanged(int index)
        {
            ShiftPages(p => p == index + 1 ? 0 : p);
        }

        /// <summary>
        /// Gives the value, every multi-value and every table row its new page number; a value
        /// whose page becomes 0 loses its position.
        /// </summary>
        private void ShiftPages(System.Func<int, int> map)
        {
            if (Page > 0)
            {
                Page = map(Page);
                if (Page == 0) ClearCoordinates();
            }
            IEnumerable<FieldValue> values = (MValue ?? new List<FieldValue>()).Concat((TableFields ?? new Dictionary<int, List<FieldValue>>()).Values.Where(c => c != null).SelectMany(c => c));
            foreach (FieldValue value in values.Where(v => v.Page > 0))
            {
                value.Page = map(value.Page);
                if (value.Page == 0) value.ClearCoordinates();
            }
        }
    }
}
