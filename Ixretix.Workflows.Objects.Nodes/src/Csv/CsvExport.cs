using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ixretix.Objects;

namespace Ixretix.Data.Csv
{
    /// <summary>
    /// Writes document records to a CSV file: one row per Doc, the archive and document IDs
    /// first, then the field values in the order of Result.Fields, every value in quotes.
    /// </summary>
    public class CsvExport
    {
        private readonly int archiveId;
        private readonly int[] documentIds;
        private readonly string path;
        private readonly bool append;

        /// <summary>
        /// An export of the given documents of the archive to FilePath, added to the end of the
        /// file when Append is set, otherwise replacing it.
        /// </summary>
        public CsvExport(int ArchiveID, int[] DocumentIDs, string FilePath, bool Append)
        {
            archiveId = ArchiveID;
            documentIds = DocumentIDs;
            path = FilePath;
            append = Append;
        }

        /// <summary>
        /// Writes the rows of Data and returns how many. With IncludeHeaders a row of field
        /// names comes first, unless the rows are added to a file that already has some. Several
        /// values of one field are joined by ";". Row n takes the nth document ID, or the last
        /// one when there are more rows (table rows of one document) than IDs.
        /// </summary>
        public int ExportData(bool IncludeHeaders, Result Data)
        {
            List<string> lines = new List<string>();
            if (IncludeHeaders && !(append && File.Exists(path) && new FileInfo(path).Length > 0))
                lines.Add(Line(new[] { "ArchiveID", "DocumentID" }.Concat(Data.Fields.Select(f => f.Name))));
            for (int i = 0; i < Data.Docs.Count; i++)
            {
                lines.Add(Line(new[] { archiveId.ToString(), documentIds[Math.Min(i, documentIds.Length - 1)].ToString() }
                    .Concat((Data.Docs[i].Fields ?? new FieldItem[0]).Select(f => f.MVAL != null && f.MVAL.Count > 0 ? string.Join(";", f.MVAL) : f.VAL))));
            }
            if (append)
                File.AppendAllLines(path, lines);
            else
                File.WriteAllLines(path, lines);
            return Data.Docs.Count;
        }

        private static string Line(IEnumerable<string> values)
        {
            return string.Join(",", values.Select(v => "\"" + (v ?? "").Replace("\"", "\"\"") + "\""));
        }
    }
}
