// Stand-in for the dtSearch engine written for this project's tests: a search job over an "index" that is a
// folder of document files (an archive's store). It reads each file's text and keeps the files that hold every
// word of the request (or the phrase, when the request is in quotes). The user fields of a hit are DocId (the
// file's 8-hex-digit name, as the archive stores it) and the lines Name=Value of UserFields.txt in the folder.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace dtSearch.Engine
{
    /// <summary>
    /// Search options; other bits are accepted and have no effect here.
    /// </summary>
    [Flags]
    public enum SearchFlags
    {
        /// <summary>A word also matches its other endings (s, es, ed, ing).</summary>
        dtsSearchStemming = 0x1,
        /// <summary>A word also matches words within Fuzziness letters of it.</summary>
        dtsSearchFuzzy = 0x2
    }

    /// <summary>
    /// One search over the folders in IndexesToSearch.
    /// </summary>
    public class SearchJob : IDisposable
    {
        /// <summary>The index folders to search.</summary>
        public List<string> IndexesToSearch { get; } = new List<string>();

        /// <summary>Search options.</summary>
        public SearchFlags SearchFlags { get; set; }

        /// <summary>The words to find; a request in double quotes is one phrase.</summary>
        public string Request { get; set; }

        /// <summary>The most hits kept (0: all), best first.</summary>
        public int MaxFilesToRetrieve { get; set; }

        /// <summary>Letters a word may differ by under dtsSearchFuzzy.</summary>
        public int Fuzziness { get; set; }

        /// <summary>The hits of the last Execute.</summary>
        public SearchResults Results { get; private set; } = new SearchResults();

        /// <summary>
        /// Runs the search.
        /// </summary>
        public void Execute()
        {
            string request = (Request ?? "").Trim();
            bool phrase = request.Length > 1 && request.StartsWith("\"") && request.EndsWith("\"");
            List<string> words = Words(request).Where(w => phrase || !(w == "and" || w == "or")).ToList();
            List<SearchResultsItem> hits = new List<SearchResultsItem>();
            foreach (string folder in IndexesToSearch.Where(Directory.Exists))
            {
                string fieldFile = Path.Combine(folder, "UserFields.txt");
                string[] fieldLines = File.Exists(fieldFile) ? File.ReadAllLines(fieldFile) : new string[0];
                foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                {
                    string name = Path.GetFileNameWithoutExtension(file);
                    name = name.Substring(name.LastIndexOfAny(new[] { '\\', '/' }) + 1);
                    if (words.Count == 0 || !Regex.IsMatch(name, "^[0-9A-Fa-f]{8}$"))
                    {
                        continue;
                    }
                    List<string> text = Words(File.ReadAllText(file));
                    SearchResultsItem item = phrase ? MatchPhrase(text, words) : MatchWords(text, words);
                    if (item == null)
                    {
                        continue;
                    }
                    foreach (string line in fieldLines.Where(l => l.Contains("=")))
                    {
                        item.UserFields[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
                    }
                    item.UserFields["DocId"] = Convert.ToInt32(name, 16).ToString();
                    hits.Add(item);
                }
            }
            hits = hits.OrderByDescending(h => h.HitCount).ToList();
            Results = new SearchResults(MaxFilesToRetrieve > 0 ? hits.Take(MaxFilesToRetrieve).ToList() : hits);
        }

        private static List<string> Words(string text)
        {
            return Regex.Matches(text.ToLowerInvariant(), @"\w+").Cast<Match>().Select(m => m.Value).ToList();
        }

        private SearchResultsItem MatchWords(List<string> text, List<string> words)
        {
            SearchResultsItem item = new SearchResultsItem();
            foreach (string word in words)
            {
                List<string> found = text.Where(t => Same(t, word)).ToList();
                if (found.Count == 0)
                {
                    return null;
                }
                item.HitCount += found.Count;
                item.HitsByWord = item.HitsByWord.Union(found).ToArray();
            }
            return item;
        }

        private SearchResultsItem MatchPhrase(List<string> text, List<string> words)
        {
            SearchResultsItem item = new SearchResultsItem();
            for (int i = 0; i + words.Count <= text.Count; i++)
            {
                if (words.Select((w, j) => Same(text[i + j], w)).All(b => b))
                {
                    item.HitCount++;
                    item.HitsByWord = item.HitsByWord.Union(text.Skip(i).Take(words.Count)).ToArray();
                }
            }
            return item.HitCount > 0 ? item : null;
        }

        private bool Same(string textWord, string word)
        {
            if (textWord == word)
            {
                return true;
            }
            if ((SearchFlags & SearchFlags.dtsSearchStemming) != 0 && Stem(textWord) == Stem(word))
            {
                return true;
            }
            return (SearchFlags & SearchFlags.dtsSearchFuzzy) != 0 && Fuzziness > 0 && Distance(textWord, word) <= Fuzziness;
        }

        private static string Stem(string word)
        {
            foreach (string end in new[] { "ing", "ed", "es", "s" })
            {
                if (word.Length > end.Length + 2 && word.EndsWith(end))
                {
                    return word.Substring(0, word.Length - end.Length);
                }
            }
            return word;
        }

        private static int Distance(string a, string b)
        {
            int[] row = Enumerable.Range(0, b.Length + 1).ToArray();
            for (int i = 1; i <= a.Length; i++)
            {
                int diag = row[0];
                row[0] = i;
                for (int j = 1; j <= b.Length; j++)
                {
                    int keep = row[j];
                    row[j] = Math.Min(Math.Min(row[j] + 1, row[j - 1] + 1), diag + (a[i - 1] == b[j - 1] ? 0 : 1));
                    diag = keep;
                }
            }
            return row[b.Length];
        }

        /// <summary>
        /// Nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The hits of a search, read one at a time.
    /// </summary>
    public class SearchResults
    {
        private readonly List<SearchResultsItem> items;

        internal SearchResults(List<SearchResultsItem> hits = null)
        {
            items = hits ?? new List<SearchResultsItem>();
        }

        /// <summary>The number of hits.</summary>
        public int Count
        {
            get { return items.Count; }
        }

        /// <summary>The hit chosen by GetNthDoc.</summary>
        public SearchResultsItem CurrentItem { get; private set; }

        /// <summary>
        /// Makes hit n (from 0) the current item.
        /// </summary>
        public bool GetNthDoc(int n)
        {
            CurrentItem = n >= 0 && n < items.Count ? items[n] : null;
            return CurrentItem != null;
        }
    }

    /// <summary>
    /// One document found.
    /// </summary>
    public class SearchResultsItem
    {
        /// <summary>The document's fields (DocId and the index's user fields).</summary>
        public NameValueCollection UserFields { get; } = new NameValueCollection();

        /// <summary>How often the request's words occur in the document.</summary>
        public int HitCount { get; set; }

        /// <summary>The document's words that matched.</summary>
        public string[] HitsByWord { get; set; } = new string[0];
    }
}
