// Stand-in for MongoDB, written for this project's tests: applies a replacement document or the update
// operators the project sends ($set with the positional $, $push, $addToSet, $pull) to a stored document.
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;

namespace MongoDB.StandIn
{
    /// <summary>
    /// Applies update documents to copies of stored documents.
    /// </summary>
    public static class Updates
    {
        /// <summary>
        /// Returns the updated copy of a document. The filter is the query that found it; the
        /// positional $ stands for the first array element that lets the filter match.
        /// </summary>
        public static BsonDocument Apply(BsonDocument doc, BsonDocument update, Func<BsonDocument, bool> filter)
        {
            if (update.ElementCount == 0 || !update.GetElement(0).Name.StartsWith("$"))
            {
                return Replace(doc, update);
            }
            var result = doc.DeepClone().AsBsonDocument;
            foreach (var op in update)
            {
                if (!op.Value.IsBsonDocument)
                {
                    throw new MongoError(9, "FailedToParse", "Modifiers operate on fields but we found type " + op.Value.BsonType + " instead");
                }
                if (op.Value.AsBsonDocument.ElementCount == 0)
                {
                    throw new MongoError(9, "FailedToParse", "'" + op.Name + "' is empty. You must specify a field like so: {" + op.Name + ": {<field>: ...}}");
                }
                foreach (var field in op.Value.AsBsonDocument)
                {
                    var path = Positional(doc, field.Name.Split('.'), filter);
                    switch (op.Name)
                    {
                        case "$set":
                            Set(result, path, field.Value.DeepClone());
                            break;
                        case "$push":
                            Array(result, path, op.Name).AddRange(Each(field.Value));
                            break;
                        case "$addToSet":
                            var set = Array(result, path, op.Name);
                            foreach (var v in Each(field.Value))
                            {
                                if (!set.Any(x => Query.Compare(x, v) == 0)) set.Add(v);
                            }
                            break;
                        case "$pull":
                            Pull(result, path, field.Value);
                            break;
                        default:
                            throw new MongoError(9, "FailedToParse", "Unknown modifier: " + op.Name + " (not implemented by this stand-in)");
                    }
                }
            }
            if (Query.Compare(result.GetValue("_id", BsonNull.Value), doc.GetValue("_id", BsonNull.Value)) != 0)
            {
                throw new MongoError(66, "ImmutableField", "Performing an update on the path '_id' would modify the immutable field '_id'");
            }
            return result;
        }

        static BsonDocument Replace(BsonDocument doc, BsonDocument replacement)
        {
            if (replacement.Names.Any(n => n.StartsWith("$")))
            {
                throw MongoError.BadValue("The dollar ($) prefixed field '" + replacement.Names.First(n => n.StartsWith("$")) + "' is not valid in a replacement");
            }
            var result = replacement.DeepClone().AsBsonDocument;
            if (result.TryGetValue("_id", out var id) && Query.Compare(id, doc["_id"]) != 0)
            {
                throw new MongoError(66, "ImmutableField", "After applying the update, the (immutable) field '_id' was found to have been altered to _id: " + id.ToJson());
            }
            result.Remove("_id");
            result.InsertAt(0, new BsonElement("_id", doc["_id"]));
            return result;
        }

        /// <summary>
        /// Replaces a "$" step of a path by the index of the first element of that array for which
        /// the filter matches the document with the array cut down to that element.
        /// </summary>
        static string[] Positional(BsonDocument doc, string[] path, Func<BsonDocument, bool> filter)
        {
            int at = System.Array.IndexOf(path, "$");
            if (at < 0) return path;
            var arrayPath = path.Take(at).ToArray();
            var values = Query.Resolve(doc, arrayPath);
            if (at > 0 && values.Count == 1 && values[0] is BsonArray array)
            {
                for (int i = 0; i < array.Count; i++)
                {
                    var probe = doc.DeepClone().AsBsonDocument;
                    Set(probe, arrayPath, new BsonArray { array[i] });
                    if (filter(probe))
                    {
                        var result = (string[])path.Clone();
                        result[at] = i.ToString();
                        return result;
                    }
                }
            }
            throw MongoError.BadValue("The positional operator did not find the match needed from the query.");
        }

        /// <summary>
        /// Sets the value at a path, creating the documents on the way; a numeric step into an array
        /// sets that element.
        /// </summary>
        static void Set(BsonDocument doc, string[] path, BsonValue value)
        {
            BsonValue container = doc;
            for (int i = 0; i < path.Length; i++)
            {
                bool last = i == path.Length - 1;
                if (container is BsonDocument d)
                {
                    if (last) d[path[i]] = value;
                    else if (!d.Contains(path[i])) d[path[i]] = new BsonDocument();
                    if (!last) container = d[path[i]];
                }
                else if (container is BsonArray a && int.TryParse(path[i], out int index) && index >= 0)
                {
                    while (a.Count <= index) a.Add(last ? BsonNull.Value : new BsonDocument());
                    if (last) a[index] = value;
                    else if (a[index].IsBsonNull) a[index] = new BsonDocument();
                    if (!last) container = a[index];
                }
                else
                {
                    throw new MongoError(28, "PathNotViable", "Cannot create field '" + path[i] + "' in element {" + path[i - 1] + ": " + container.ToJson() + "}");
                }
            }
        }

        /// <summary>
        /// The array at a path for $push/$addToSet, created empty when the field is missing.
        /// </summary>
        static BsonArray Array(BsonDocument doc, string[] path, string op)
        {
            var values = Query.Resolve(doc, path);
            if (values.Count == 1 && values[0] == null)
            {
                var created = new BsonArray();
                Set(doc, path, created);
                return created;
            }
            if (values.Count == 1 && values[0] is BsonArray array) return array;
            throw MongoError.BadValue("The field '" + string.Join(".", path) + "' must be an array but is of type " + (values.FirstOrDefault()?.BsonType.ToString() ?? "missing") + " (" + op + ")");
        }

        static IEnumerable<BsonValue> Each(BsonValue value)
        {
            if (value is BsonDocument d && d.ElementCount > 0 && d.GetElement(0).Name.StartsWith("$"))
            {
                if (d.ElementCount != 1 || d.GetElement(0).Name != "$each" || !d[0].IsBsonArray)
                {
                    throw MongoError.BadValue("only a single $each is implemented by this stand-in");
                }
                return d[0].AsBsonArray.Select(v => v.DeepClone()).ToList();
            }
            return new[] { value.DeepClone() };
        }

        /// <summary>
        /// $pull: removes the elements equal to a value, or, for a document, the elements matching
        /// it as a condition ({$gte: 6}) or as a query on element documents ({FieldID: 3, DBID: 1}).
        /// </summary>
        static void Pull(BsonDocument doc, string[] path, BsonValue condition)
        {
            var values = Query.Resolve(doc, path);
            if (values.Count == 1 && values[0] == null) return;
            if (!(values.Count == 1 && values[0] is BsonArray array))
            {
                throw MongoError.BadValue("Cannot apply $pull to a non-array value");
            }
            Func<BsonValue, bool> remove;
            var d = condition as BsonDocument;
            if (d != null && d.ElementCount > 0 && d.GetElement(0).Name.StartsWith("$") && !new[] { "$and", "$or", "$nor" }.Contains(d.GetElement(0).Name))
            {
                var test = Query.CompileCondition(d);
                remove = el => test(new List<BsonValue> { el });
            }
            else if (d != null)
            {
                var query = Query.Compile(d);
                remove = el => el is BsonDocument e && query(e);
            }
            else
            {
                var test = Query.CompileCondition(condition);
                remove = el => test(new List<BsonValue> { el });
            }
            for (int i = array.Count - 1; i >= 0; i--)
            {
                if (remove(array[i])) array.RemoveAt(i);
            }
        }
    }
}
