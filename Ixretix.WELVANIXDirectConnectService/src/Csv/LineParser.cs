using System.Collections.Generic;
using System.Text;

namespace Ixretix.Data.Csv
{
    /// <summary>
    /// Splits one line of delimited text into its fields. A field may be enclosed in the string
    /// delimiter, so it can hold the field delimiter; a doubled string delimiter inside it stands
    /// for one, e.g. a,"b,""c""",d gives a | b,"c" | d.
    /// </summary>
    public class LineParser
    {
        /// <summary>
        /// Encloses a field; a quotation mark when empty.
        /// </summary>
        public string StringDelimeter { get; set; }

        /// <summary>
        /// Separates the fields; a comma when empty.
        /// </summary>
        public string FieldDelimeter { get; set; }

        /// <summary>
        /// The fields of the line, without their enclosing string delimiters.
        /// </summary>
        public List<string> ParseLine(string line)
        {
            string quote = string.IsNullOrEmpty(StringDelimeter) ? "\"" : StringDelimeter;
            string separator = string.IsNullOrEmpty(FieldDelimeter) ? "," : FieldDelimeter;
            List<string> fields = new List<string>();
            StringBuilder field = new StringBuilder();
            bool quoted = false;
            int i = 0;
            while (i < line.Length)
            {
                if (string.CompareOrdinal(line, i, quote, 0, quote.Length) == 0)
                {
                    if (quoted && string.CompareOrdinal(line, i + quote.Length, quote, 0, quote.Length) == 0)
                    {
                        field.Append(quote);
                        i += quote.Length;
                    }
                    else
                    {
                        quoted = !quoted;
                    }
                    i += quote.Length;
                }
                else if (!quoted && string.CompareOrdinal(line, i, separator, 0, separator.Length) == 0)
                {
                    fields.Add(field.ToString());
                    field.Clear();
                    i += separator.Length;
                }
                else
                {
                    field.Append(line[i]);
                    i++;
                }
            }
            fields.Add(field.ToString());
            return fields;
        }
    }
}
