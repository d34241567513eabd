// Stand-in for MongoDB, written for this project's tests: filter matching, the BSON comparison order,
// sorting and projections, done the way a MongoDB server does them for the queries the project sends.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MongoDB.Bson;

namespace MongoDB.StandIn
{
    /// <summary>
    /// A server error: code, code name and message, as a MongoDB server reports it.
    /// </summary>
    public class MongoError : Exception
    {
        public int Code { get; }
        public string CodeName { get; }

        public MongoError(int code, string codeName, string message) : base(message)
        {
            Code = code;
            CodeName = codeName;
        }

        public static MongoError BadValue(string message) => new MongoError(2, "BadValue", message);
    }

    /// <summary>
    /// Filters compiled to predicates, the comparison order of BSON values, sort and projection.
    /// </summary>
    public static class Query
    {
        /// <summary>
        /// Compiles a filter document; errors in it (an empty $or, an unknown operator) are raised here,
        /// before any document is looked at, as on a real server.
        /// </summary>
        public static Func<BsonDocument, bool> Compile(BsonDocument filter)
        {
            var parts = filter.Select(e => CompileElement(e.Name, e.Value)).ToList();
            return d => parts.All(p => p(d));
        }

        static Func<BsonDocument, bool> CompileElement(string name, BsonValue value)
        {
            if (name == "$and" || name == "$or" || name == "$nor")
            {
                if (!value.IsBsonArray || value.AsBsonArray.Count == 0)
                {
                    throw MongoError.BadValue("$and/$or/$nor must be a nonempty array");
                }
                var clauses = value.AsBsonArray.Select(c => c.IsBsonDocument
                    ? Compile(c.AsBsonDocument)
                    : throw MongoError.BadValue("$or/$and/$nor entries need to be full objects")).ToList();
                if (name == "$and") return d => clauses.All(c => c(d));
                if (name == "$or") return d => clauses.Any(c => c(d));
                return d => !clauses.Any(c => c(d));
            }
            if (name == "$comment") return d => true;
            if (name.StartsWith("$")) throw MongoError.BadValue("unknown top level operator: " + name);
            var path = name.Split('.');
            var test = CompileCondition(value);
            return d => test(Resolve(d, path));
        }

        /// <summary>
        /// A condition on the values found at one path: an operator document ({$gt: 5}) or a value to
        /// equal. The candidates hold null for a missing field.
        /// </summary>
        public static Func<List<BsonValue>, bool> CompileCondition(BsonValue value)
        {
            if (IsOperatorDocument(value))
            {
                var doc = value.AsBsonDocument;
                var parts = new List<Func<List<BsonValue>, bool>>();
                foreach (var e in doc)
                {
                    if (e.Name == "$options")
                    {
                        if (!doc.Contains("$regex")) throw MongoError.BadValue("$options needs a $regex");
                        continue;
                    }
                    parts.Add(CompileOperator(e.Name, e.Value, doc));
                }
                return vs => parts.All(p => p(vs));
            }
            return AnyValue(EqualTo(value));
        }

        static bool IsOperatorDocument(BsonValue value)
        {
            return value is BsonDocument d && d.ElementCount > 0 && d.GetElement(0).Name.StartsWith("$");
        }

        static Func<List<BsonValue>, bool> CompileOperator(string op, BsonValue arg, BsonDocument all)
        {
            switch (op)
            {
                case "$eq":
                    return AnyValue(EqualTo(arg));
                case "$ne":
                    var eq = AnyValue(EqualTo(arg));
                    return vs => !eq(vs);
                case "$gt":
                    return AnyValue(v => Rank(v) == Rank(arg) && Compare(v, arg) > 0);
                case "$gte":
                    return AnyValue(v => Rank(v) == Rank(arg) && Compare(v, arg) >= 0);
                case "$lt":
                    return AnyValue(v => Rank(v) == Rank(arg) && Compare(v, arg) < 0);
                case "$lte":
                    return AnyValue(v => Rank(v) == Rank(arg) && Compare(v, arg) <= 0);
                case "$in":
                case "$nin":
                    if (!arg.IsBsonArray) throw MongoError.BadValue(op + " needs an array");
                    var tests = arg.AsBsonArray.Select(EqualTo).ToList();
                    var any = AnyValue(v => tests.Any(t => t(v)));
                    return op == "$in" ? any : vs => !any(vs);
                case "$exists":
                    bool wanted = arg.ToBoolean();
                    return vs => vs.Any(v => v != null) == wanted;
                case "$regex":
                    var regex = ToRegex(arg, all.GetValue("$options", "").ToString());
                    return AnyValue(v => v is BsonString s && regex.IsMatch(s.Value));
                case "$elemMatch":
                    if (!arg.IsBsonDocument) throw MongoError.BadValue("$elemMatch needs an Object");
                    Func<BsonValue, bool> element;
                    var inner = arg.AsBsonDocument;
                    if (IsOperatorDocument(inner) && !new[] { "$and", "$or", "$nor" }.Contains(inner.GetElement(0).Name))
                    {
                        var condition = CompileCondition(inner);
                        element = el => condition(new List<BsonValue> { el });
                    }
                    else
                    {
                        var query = Compile(inner);
                        element = el => el is BsonDocument d && query(d);
                    }
                    return vs => vs.Any(v => v is BsonArray a && a.Any(element));
                case "$not":
                    if (arg is BsonRegularExpression)
                    {
                        var match = AnyValue(EqualTo(arg));
                        return vs => !match(vs);
                    }
                    if (!IsOperatorDocument(arg)) throw MongoError.BadValue("$not needs a regex or a document");
                    var negated = CompileCondition(arg);
                    return vs => !negated(vs);
                default:
                    throw MongoError.BadValue("unknown operator: " + op + " (not implemented by this stand-in)");
            }
        }

        /// <summary>
        /// True when a candidate or, for an array, one of its elements passes the test.
        /// </summary>
        static Func<List<BsonValue>, bool> AnyValue(Func<BsonValue, bool> test)
        {
            return vs => vs.Any(v => test(v) || (v is BsonArray a && a.Any(test)));
        }

        /// <summary>
        /// Equality as in a query: null also matches a missing field, numbers of any type compare by
        /// value, and a regular expression matches strings.
        /// </summary>
        static Func<BsonValue, bool> EqualTo(BsonValue wanted)
        {
            if (wanted is BsonRegularExpression re)
            {
                var regex = ToRegex(re, "");
                return v => (v is BsonString s && regex.IsMatch(s.Value)) || (v != null && v.Equals(re));
            }
            return v => Compare(v, wanted) == 0;
        }

        static Regex ToRegex(BsonValue pattern, string options)
        {
            string text = pattern is BsonRegularExpression re ? re.Pattern : pattern.ToString();
            if (pattern is BsonRegularExpression re2 && options == "") options = re2.Options;
            var result = RegexOptions.None;
            foreach (char c in options)
            {
                switch (c)
                {
                    case 'i': result |= RegexOptions.IgnoreCase; break;
                    case 'm': result |= RegexOptions.Multiline; break;
                    case 's': result |= RegexOptions.Singleline; break;
                    case 'x': result |= RegexOptions.IgnorePatternWhitespace; break;
                    default: throw new MongoError(51108, "Location51108", "invalid flag in regex options: " + c);
                }
            }
            try
            {
                return new Regex(text, result);
            }
            catch (ArgumentException e)
            {
                throw new MongoError(51091, "Location51091", "Regular expression is invalid: " + e.Message);
            }
        }

        /// <summary>
        /// The values at a dotted path. Arrays on the way are looked into (each element that is a
        /// document, or the element at a numeric step); a missing field gives null.
        /// </summary>
        public static List<BsonValue> Resolve(BsonValue value, string[] path)
        {
            var found = new List<BsonValue>();
            Resolve(value, path, 0, found);
            return found;
        }

        static void Resolve(BsonValue value, string[] path, int i, List<BsonValue> found)
        {
            if (i == path.Length)
            {
                found.Add(value);
            }
            else if (value is BsonDocument doc)
            {
                Resolve(doc.TryGetValue(path[i], out var child) ? child : null, path, i + 1, found);
            }
            else if (value is BsonArray array)
            {
                int before = found.Count;
                if (int.TryParse(path[i], out int index) && index >= 0 && index < array.Count)
                {
                    Resolve(array[index], path, i + 1, found);
                }
                foreach (var element in array.OfType<BsonDocument>())
                {
                    Resolve(element, path, i, found);
                }
                if (found.Count == before) found.Add(null);
            }
            else
            {
                found.Add(null);
            }
        }

        /// <summary>
        /// Place of a value's type in the BSON comparison order; a missing value counts as null.
        /// </summary>
        static int Rank(BsonValue v)
        {
            switch (v?.BsonType ?? BsonType.Null)
            {
                case BsonType.MinKey: return 1;
                case BsonType.Null:
                case BsonType.Undefined: return 2;
                case BsonType.Int32:
                case BsonType.Int64:
                case BsonType.Double:
                case BsonType.Decimal128: return 3;
                case BsonType.String:
                case BsonType.Symbol: return 4;
                case BsonType.Document: return 5;
                case BsonType.Array: return 6;
                case BsonType.Binary: return 7;
                case BsonType.ObjectId: return 8;
                case BsonType.Boolean: return 9;
                case BsonType.DateTime: return 10;
                case BsonType.Timestamp: return 11;
                case BsonType.RegularExpression: return 12;
                case BsonType.JavaScript:
                case BsonType.JavaScriptWithScope: return 13;
                default: return 14;
            }
        }

        /// <summary>
        /// Compares two values in the BSON order: by type rank first (numbers of all types are one
        /// rank), then by value.
        /// </summary>
        public static int Compare(BsonValue a, BsonValue b)
        {
            int ra = Rank(a), rb = Rank(b);
            if (ra != rb) return ra.CompareTo(rb);
            switch (ra)
            {
                case 3:
                    if ((a.IsInt32 || a.IsInt64) && (b.IsInt32 || b.IsInt64)) return a.ToInt64().CompareTo(b.ToInt64());
                    if (a.IsDecimal128 || b.IsDecimal128) return a.ToDecimal().CompareTo(b.ToDecimal());
                    return a.ToDouble().CompareTo(b.ToDouble());
                case 4:
                    return string.CompareOrdinal(Text(a), Text(b));
                case 5:
                    var da = a.AsBsonDocument;
                    var db = b.AsBsonDocument;
                    for (int i = 0; i < Math.Min(da.ElementCount, db.ElementCount); i++)
                    {
                        var ea = da.GetElement(i);
                        var eb = db.GetElement(i);
                        int c = Rank(ea.Value).CompareTo(Rank(eb.Value));
                        if (c == 0) c = string.CompareOrdinal(ea.Name, eb.Name);
                        if (c == 0) c = Compare(ea.Value, eb.Value);
                        if (c != 0) return c;
                    }
                    return da.ElementCount.CompareTo(db.ElementCount);
                case 6:
                    var aa = a.AsBsonArray;
                    var ab = b.AsBsonArray;
                    for (int i = 0; i < Math.Min(aa.Count, ab.Count); i++)
                    {
                        int c = Compare(aa[i], ab[i]);
                        if (c != 0) return c;
                    }
                    return aa.Count.CompareTo(ab.Count);
                case 7:
                    var ba = a.AsBsonBinaryData;
                    var bb = b.AsBsonBinaryData;
                    int bc = ba.Bytes.Length.CompareTo(bb.Bytes.Length);
                    if (bc == 0) bc = ba.SubType.CompareTo(bb.SubType);
                    for (int i = 0; bc == 0 && i < ba.Bytes.Length; i++) bc = ba.Bytes[i].CompareTo(bb.Bytes[i]);
                    return bc;
                case 8:
                    return a.AsObjectId.CompareTo(b.AsObjectId);
                case 9:
                    return a.AsBoolean.CompareTo(b.AsBoolean);
                case 10:
                    return a.AsBsonDateTime.MillisecondsSinceEpoch.CompareTo(b.AsBsonDateTime.MillisecondsSinceEpoch);
                case 11:
                    return a.AsBsonTimestamp.Value.CompareTo(b.AsBsonTimestamp.Value);
                case 12:
                    var ra2 = a.AsBsonRegularExpression;
                    var rb2 = b.AsBsonRegularExpression;
                    int rc = string.CompareOrdinal(ra2.Pattern, rb2.Pattern);
                    return rc != 0 ? rc : string.CompareOrdinal(ra2.Options, rb2.Options);
                case 13:
                    return string.CompareOrdinal(a.AsBsonJavaScript.Code, b.AsBsonJavaScript.Code);
                default:
                    return 0;
            }
        }

        static string Text(BsonValue v) => v.IsString ? v.AsString : v.AsBsonSymbol.Name;

        /// <summary>
        /// Sorts by a sort document ({field: 1 or -1, ...}); equal documents keep their stored order.
        /// An array sorts by its smallest element ascending and by its largest descending.
        /// </summary>
        public static IEnumerable<BsonDocument> Sort(IEnumerable<BsonDocument> docs, BsonDocument sort)
        {
            if (sort == null || sort.ElementCount == 0) return docs;
            var keys = sort.Select(e =>
            {
                if (!e.Value.IsNumeric) throw MongoError.BadValue("bad sort specification for " + e.Name + " (only 1 and -1 are implemented)");
                return (Path: e.Name.Split('.'), Direction: e.Value.ToDouble() < 0 ? -1 : 1);
            }).ToList();
            return docs.OrderBy(d => d, Comparer<BsonDocument>.Create((x, y) =>
            {
                foreach (var key in keys)
                {
                    int c = Compare(SortKey(x, key.Path, key.Direction), SortKey(y, key.Path, key.Direction)) * key.Direction;
                    if (c != 0) return c;
                }
                return 0;
            }));
        }

        static BsonValue SortKey(BsonDocument doc, string[] path, int direction)
        {
            var values = Resolve(doc, path).SelectMany(v => v is BsonArray a ? a : (IEnumerable<BsonValue>)new[] { v ?? BsonNull.Value }).ToList();
            if (values.Count == 0) return BsonNull.Value;
            var sorted = values.OrderBy(v => v, Comparer<BsonValue>.Create(Compare));
            return direction > 0 ? sorted.First() : sorted.Last();
        }

        /// <summary>
        /// Applies a projection: inclusion ({a: 1, "b.c": 1}) keeps the named fields and _id;
        /// exclusion ({a: 0, "b.c": 0}) drops them, also inside the documents of an array; a field
        /// path ({ProcessId: "$_id"}, as 4.4 allows) sets a field to the value at that path.
        /// </summary>
        public static BsonDocument Project(BsonDocument doc, BsonDocument projection)
        {
            if (projection == null || projection.ElementCount == 0) return doc.DeepClone().AsBsonDocument;
            bool? inclusion = null;
            bool keepId = true;
            var computed = new BsonDocument();
            foreach (var e in projection)
            {
                bool isPath = e.Value is BsonString s && s.Value.StartsWith("$");
                if (!isPath && !e.Value.IsNumeric && !e.Value.IsBoolean)
                {
                    throw MongoError.BadValue("projection of " + e.Name + " is not implemented by this stand-in (only 0/1 and \"$path\")");
                }
                bool on = isPath || e.Value.ToBoolean();
                if (isPath) computed[e.Name] = e.Value;
                if (e.Name == "_id")
                {
                    keepId = on && !isPath;
                }
                else if (inclusion == null)
                {
                    inclusion = on;
                }
                else if (inclusion != on)
                {
                    throw new MongoError(31254, "Location31254", "Cannot do " + (on ? "inclusion" : "exclusion") + " on field " + e.Name + " in " + (on ? "exclusion" : "inclusion") + " projection");
                }
            }
            var paths = projection.Names.Where(n => n != "_id" && !computed.Contains(n)).Select(n => n.Split('.')).ToList();
            if (inclusion == true || (inclusion == null && (keepId || computed.ElementCount > 0)))
            {
                if (keepId) paths.Add(new[] { "_id" });
                var included = Include(doc, paths);
                foreach (var e in computed)
                {
                    var value = FieldPath(doc, e.Value.AsString.Substring(1).Split('.'), 0);
                    if (value != null) included[e.Name] = value.DeepClone();
                }
                return included;
            }
            var result = doc.DeepClone().AsBsonDocument;
            foreach (var path in paths) Exclude(result, path, 0);
            if (!keepId) result.Remove("_id");
            return result;
        }

        /// <summary>
        /// The value of an aggregation field path: through an array it gives the array of the
        /// elements' values; null when missing.
        /// </summary>
        static BsonValue FieldPath(BsonValue value, string[] path, int i)
        {
            if (i == path.Length) return value;
            if (value is BsonDocument d) return d.TryGetValue(path[i], out var child) ? FieldPath(child, path, i + 1) : null;
            if (value is BsonArray a) return new BsonArray(a.Select(el => FieldPath(el, path, i)).Where(v => v != null));
            return null;
        }

        static BsonDocument Include(BsonDocument doc, List<string[]> paths)
        {
            var result = new BsonDocument();
            foreach (var e in doc)
            {
                var mine = paths.Where(p => p[0] == e.Name).ToList();
                if (mine.Count == 0) continue;
                if (mine.Any(p => p.Length == 1))
                {
                    result.Add(e.Name, e.Value.DeepClone());
                    continue;
                }
                var rest = mine.Select(p => p.Skip(1).ToArray()).ToList();
                if (e.Value is BsonDocument sub)
                {
                    result.Add(e.Name, Include(sub, rest));
                }
                else if (e.Value is BsonArray array)
                {
                    result.Add(e.Name, new BsonArray(array.OfType<BsonDocument>().Select(d => Include(d, rest))));
                }
            }
            return result;
        }

        static void Exclude(BsonValue value, string[] path, int i)
        {
            if (value is BsonDocument doc)
            {
                if (i == path.Length - 1) doc.Remove(path[i]);
                else if (doc.TryGetValue(path[i], out var child)) Exclude(child, path, i + 1);
            }
            else if (value is BsonArray array)
            {
                foreach (var element in array) Exclude(element, path, i);
            }
        }
    }
}
