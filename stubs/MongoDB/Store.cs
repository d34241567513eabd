// Stand-in for MongoDB, written for this project's tests: the in-memory databases and the commands the
// project's driver sends (handshake, find/getMore/killCursors, insert, update, delete, findAndModify,
// count, distinct, index and collection commands), answered in the shape a MongoDB 4.4 server uses.
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;

namespace MongoDB.StandIn
{
    /// <summary>
    /// The documents and indexes of one collection, in insertion order.
    /// </summary>
    class Collection
    {
        public List<BsonDocument> Docs = new List<BsonDocument>();
        public List<BsonDocument> Indexes = new List<BsonDocument> { new BsonDocument { { "v", 2 }, { "key", new BsonDocument("_id", 1) }, { "name", "_id_" } } };
    }

    /// <summary>
    /// A cursor left open by find: the documents not yet returned.
    /// </summary>
    class Cursor
    {
        public string Ns;
        public Queue<BsonDocument> Rest;
    }

    /// <summary>
    /// All databases in memory. Commands run one at a time, so each is atomic.
    /// </summary>
    public class Store
    {
        /// <summary>
        /// The wire version announced: 9 is MongoDB 4.4 (OP_MSG, find/update commands, field paths in
        /// find projections, no $eval).
        /// </summary>
        public const int MaxWireVersion = 9;

        readonly Dictionary<string, Collection> _collections = new Dictionary<string, Collection>();
        readonly Dictionary<long, Cursor> _cursors = new Dictionary<long, Cursor>();
        readonly object _lock = new object();
        long _nextCursor = 1000;

        /// <summary>
        /// Runs one command against a database and returns the reply document; errors come back as
        /// {ok: 0, errmsg, code, codeName}.
        /// </summary>
        public BsonDocument Run(BsonDocument command, string db, int connectionId)
        {
            lock (_lock)
            {
                try
                {
                    var reply = Dispatch(command, db, connectionId);
                    reply["ok"] = 1.0;
                    return reply;
                }
                catch (MongoError e)
                {
                    return new BsonDocument { { "ok", 0.0 }, { "errmsg", e.Message }, { "code", e.Code }, { "codeName", e.CodeName } };
                }
                catch (Exception e) when (e is InvalidCastException || e is KeyNotFoundException || e is ArgumentException)
                {
                    // A command field of the wrong type or missing, e.g. a filter that is not a document.
                    return new BsonDocument { { "ok", 0.0 }, { "errmsg", e.Message }, { "code", 14 }, { "codeName", "TypeMismatch" } };
                }
            }
        }

        BsonDocument Dispatch(BsonDocument cmd, string db, int connectionId)
        {
            string name = cmd.ElementCount > 0 ? cmd.GetElement(0).Name : "";
            string ns = db + "." + (cmd.ElementCount > 0 && cmd[0].IsString ? cmd[0].AsString : "");
            switch (name)
            {
                case "isMaster":
                case "ismaster":
                case "hello":
                    return new BsonDocument
                    {
                        { name == "hello" ? "isWritablePrimary" : "ismaster", true },
                        { "helloOk", true },
                        { "maxBsonObjectSize", 16 * 1024 * 1024 },
                        { "maxMessageSizeBytes", 48000000 },
                        { "maxWriteBatchSize", 100000 },
                        { "localTime", DateTime.UtcNow },
                        { "connectionId", connectionId },
                        { "minWireVersion", 0 },
                        { "maxWireVersion", MaxWireVersion },
                        { "readOnly", false }
                    };
                case "buildInfo":
                case "buildinfo":
                    return new BsonDocument { { "version", "4.4.0" }, { "versionArray", new BsonArray { 4, 4, 0, 0 } }, { "maxBsonObjectSize", 16 * 1024 * 1024 } };
                case "getLastError":
                case "getlasterror":
                    return new BsonDocument { { "n", 0 }, { "err", BsonNull.Value } };
                case "ping":
                case "endSessions":
                    return new BsonDocument();
                case "find":
                    return Find(cmd, ns);
                case "getMore":
                    return GetMore(cmd);
                case "killCursors":
                    var ids = cmd.GetValue("cursors", new BsonArray()).AsBsonArray;
                    var killed = ids.Where(id => _cursors.Remove(id.ToInt64())).ToList();
                    return new BsonDocument
                    {
                        { "cursorsKilled", new BsonArray(killed) }, { "cursorsNotFound", new BsonArray(ids.Except(killed)) },
                        { "cursorsAlive", new BsonArray() }, { "cursorsUnknown", new BsonArray() }
                    };
                case "insert":
                    return Insert(cmd, ns);
                case "update":
                    return Update(cmd, ns);
                case "delete":
                    return Delete(cmd, ns);
                case "findAndModify":
                case "findandmodify":
                    return FindAndModify(cmd, ns);
                case "count":
                    var query = Query.Compile(cmd.GetValue("query", new BsonDocument()).AsBsonDocument);
                    var counted = Docs(ns).Where(query).Skip(cmd.GetValue("skip", 0).ToInt32());
                    int limit = Math.Abs(cmd.GetValue("limit", 0).ToInt32());
                    return new BsonDocument("n", (limit > 0 ? counted.Take(limit) : counted).Count());
                case "distinct":
                    return Distinct(cmd, ns);
                case "createIndexes":
                    return CreateIndexes(cmd, ns);
                case "dropIndexes":
                case "deleteIndexes":
                    return DropIndexes(cmd, ns);
                case "drop":
                    if (!_collections.TryGetValue(ns, out var dropped)) throw NotFound();
                    _collections.Remove(ns);
                    return new BsonDocument { { "ns", ns }, { "nIndexesWas", dropped.Indexes.Count } };
                case "listCollections":
                    var entries = _collections.Keys.Where(k => k.StartsWith(db + ".")).Select(k => new BsonDocument
                    {
                        { "name", k.Substring(db.Length + 1) }, { "type", "collection" }, { "options", new BsonDocument() },
                        { "info", new BsonDocument("readOnly", false) }
                    });
                    var listFilter = Query.Compile(cmd.GetValue("filter", new BsonDocument()).AsBsonDocument);
                    return CursorReply(db + ".$cmd.listCollections", entries.Where(listFilter).ToList(), int.MaxValue, true);
                case "listIndexes":
                    if (!_collections.TryGetValue(ns, out var indexed)) throw NotFound();
                    return CursorReply(ns, indexed.Indexes.Select(i => i.DeepClone().AsBsonDocument).ToList(), int.MaxValue, true);
                default:
                    throw new MongoError(59, "CommandNotFound", "no such command: '" + name + "'");
            }
        }

        static MongoError NotFound() => new MongoError(26, "NamespaceNotFound", "ns not found");

        Collection Get(string ns, bool create = false)
        {
            if (!_collections.TryGetValue(ns, out var c) && create)
            {
                c = new Collection();
                _collections[ns] = c;
            }
            return c;
        }

        IEnumerable<BsonDocument> Docs(string ns) => Get(ns)?.Docs ?? new List<BsonDocument>();

        BsonDocument Find(BsonDocument cmd, string ns)
        {
            var filter = Query.Compile(cmd.GetValue("filter", new BsonDocument()).AsBsonDocument);
            var projection = cmd.GetValue("projection", new BsonDocument()).AsBsonDocument;
            var found = Query.Sort(Docs(ns).Where(filter), cmd.GetValue("sort", new BsonDocument()).AsBsonDocument)
                .Skip(cmd.GetValue("skip", 0).ToInt32());
            int limit = cmd.GetValue("limit", 0).ToInt32();
            bool single = cmd.GetValue("singleBatch", false).ToBoolean() || limit < 0;
            if (limit != 0) found = found.Take(Math.Abs(limit));
            var results = found.Select(d => Query.Project(d, projection)).ToList();
            int batch = cmd.Contains("batchSize") ? cmd["batchSize"].ToInt32() : 101;
            return CursorReply(ns, results, batch, single);
        }

        BsonDocument CursorReply(string ns, List<BsonDocument> results, int batchSize, bool single)
        {
            var first = results.Take(batchSize).ToList();
            long id = 0;
            if (!single && results.Count > first.Count)
            {
                id = _nextCursor++;
                _cursors[id] = new Cursor { Ns = ns, Rest = new Queue<BsonDocument>(results.Skip(first.Count)) };
            }
            return new BsonDocument("cursor", new BsonDocument { { "firstBatch", new BsonArray(first) }, { "id", id }, { "ns", ns } });
        }

        BsonDocument GetMore(BsonDocument cmd)
        {
            long id = cmd[0].ToInt64();
            if (!_cursors.TryGetValue(id, out var cursor))
            {
                throw new MongoError(43, "CursorNotFound", "cursor id " + id + " not found");
            }
            int batchSize = cmd.GetValue("batchSize", 0).ToInt32();
            var batch = new BsonArray();
            while (cursor.Rest.Count > 0 && (batchSize <= 0 || batch.Count < batchSize)) batch.Add(cursor.Rest.Dequeue());
            if (cursor.Rest.Count == 0)
            {
                _cursors.Remove(id);
                id = 0;
            }
            return new BsonDocument("cursor", new BsonDocument { { "nextBatch", batch }, { "id", id }, { "ns", cursor.Ns } });
        }

        BsonDocument Insert(BsonDocument cmd, string ns)
        {
            var collection = Get(ns, true);
            var errors = new BsonArray();
            int n = 0;
            var docs = cmd.GetValue("documents", new BsonArray()).AsBsonArray;
            for (int i = 0; i < docs.Count; i++)
            {
                var doc = docs[i].AsBsonDocument.DeepClone().AsBsonDocument;
                var id = doc.GetValue("_id", null) ?? ObjectId.GenerateNewId();
                doc.Remove("_id");
                doc.InsertAt(0, new BsonElement("_id", id));
                string duplicate = Duplicate(collection, ns, doc, null);
                if (duplicate != null)
                {
                    errors.Add(WriteError(i, 11000, duplicate));
                    if (cmd.GetValue("ordered", true).ToBoolean()) break;
                    continue;
                }
                collection.Docs.Add(doc);
                n++;
            }
            return WriteReply(new BsonDocument("n", n), errors);
        }

        BsonDocument Update(BsonDocument cmd, string ns)
        {
            var errors = new BsonArray();
            int n = 0, modified = 0;
            var statements = cmd.GetValue("updates", new BsonArray()).AsBsonArray;
            for (int i = 0; i < statements.Count; i++)
            {
                var s = statements[i].AsBsonDocument;
                try
                {
                    if (s.GetValue("upsert", false).ToBoolean() || s.Contains("arrayFilters") || !s["u"].IsBsonDocument)
                    {
                        throw MongoError.BadValue("upsert, arrayFilters and pipeline updates are not implemented by this stand-in");
                    }
                    var filter = Query.Compile(s["q"].AsBsonDocument);
                    var collection = Get(ns);
                    if (collection == null) continue;
                    var targets = collection.Docs.Where(filter).ToList();
                    if (!s.GetValue("multi", false).ToBoolean()) targets = targets.Take(1).ToList();
                    foreach (var old in targets)
                    {
                        n++;
                        if (Replace(collection, ns, old, Updates.Apply(old, s["u"].AsBsonDocument, filter))) modified++;
                    }
                }
                catch (MongoError e)
                {
                    errors.Add(WriteError(i, e.Code, e.Message));
                    if (cmd.GetValue("ordered", true).ToBoolean()) break;
                }
            }
            return WriteReply(new BsonDocument { { "n", n }, { "nModified", modified } }, errors);
        }

        /// <summary>
        /// Puts the updated copy in place of the stored document; false when nothing changed.
        /// </summary>
        bool Replace(Collection collection, string ns, BsonDocument old, BsonDocument updated)
        {
            if (updated.Equals(old)) return false;
            string duplicate = Duplicate(collection, ns, updated, old);
            if (duplicate != null) throw new MongoError(11000, "DuplicateKey", duplicate);
            collection.Docs[collection.Docs.IndexOf(old)] = updated;
            return true;
        }

        BsonDocument Delete(BsonDocument cmd, string ns)
        {
            var errors = new BsonArray();
            int n = 0;
            var statements = cmd.GetValue("deletes", new BsonArray()).AsBsonArray;
            for (int i = 0; i < statements.Count; i++)
            {
                var s = statements[i].AsBsonDocument;
                try
                {
                    var filter = Query.Compile(s["q"].AsBsonDocument);
                    var collection = Get(ns);
                    if (collection == null) continue;
                    var targets = collection.Docs.Where(filter).ToList();
                    if (s.GetValue("limit", 0).ToInt32() == 1) targets = targets.Take(1).ToList();
                    foreach (var d in targets) collection.Docs.Remove(d);
                    n += targets.Count;
                }
                catch (MongoError e)
                {
                    errors.Add(WriteError(i, e.Code, e.Message));
                    if (cmd.GetValue("ordered", true).ToBoolean()) break;
                }
            }
            return WriteReply(new BsonDocument("n", n), errors);
        }

        static BsonDocument WriteError(int index, int code, string message)
        {
            return new BsonDocument { { "index", index }, { "code", code }, { "errmsg", message } };
        }

        static BsonDocument WriteReply(BsonDocument reply, BsonArray errors)
        {
            if (errors.Count > 0) reply["writeErrors"] = errors;
            return reply;
        }

        BsonDocument FindAndModify(BsonDocument cmd, string ns)
        {
            bool remove = cmd.GetValue("remove", false).ToBoolean();
            bool hasUpdate = cmd.Contains("update");
            if (remove == hasUpdate)
            {
                throw new MongoError(9, "FailedToParse", remove ? "Cannot specify both an update and remove=true" : "Either an update or remove=true must be specified");
            }
            if (cmd.GetValue("upsert", false).ToBoolean() || cmd.Contains("arrayFilters") || (hasUpdate && !cmd["update"].IsBsonDocument))
            {
                throw MongoError.BadValue("upsert, arrayFilters and pipeline updates are not implemented by this stand-in");
            }
            var filter = Query.Compile(cmd.GetValue("query", new BsonDocument()).AsBsonDocument);
            var fields = cmd.GetValue("fields", new BsonDocument()).AsBsonDocument;
            var collection = Get(ns);
            var old = collection == null ? null : Query.Sort(collection.Docs.Where(filter), cmd.GetValue("sort", new BsonDocument()).AsBsonDocument).FirstOrDefault();
            var lastError = new BsonDocument("n", old == null ? 0 : 1);
            if (old == null)
            {
                lastError["updatedExisting"] = false;
                return new BsonDocument { { "lastErrorObject", lastError }, { "value", BsonNull.Value } };
            }
            BsonDocument value = old;
            if (remove)
            {
                collection.Docs.Remove(old);
            }
            else
            {
                var updated = Updates.Apply(old, cmd["update"].AsBsonDocument, filter);
                Replace(collection, ns, old, updated);
                lastError["updatedExisting"] = true;
                if (cmd.GetValue("new", false).ToBoolean()) value = updated;
            }
            return new BsonDocument { { "lastErrorObject", lastError }, { "value", Query.Project(value, fields) } };
        }

        BsonDocument Distinct(BsonDocument cmd, string ns)
        {
            var filter = Query.Compile(cmd.GetValue("query", new BsonDocument()).AsBsonDocument);
            var path = cmd["key"].AsString.Split('.');
            var values = new BsonArray();
            foreach (var doc in Docs(ns).Where(filter))
            {
                foreach (var v in Query.Resolve(doc, path).Where(v => v != null).SelectMany(v => v is BsonArray a ? a : (IEnumerable<BsonValue>)new[] { v }))
                {
                    if (!values.Any(x => Query.Compare(x, v) == 0)) values.Add(v);
                }
            }
            return new BsonDocument("values", values);
        }

        /// <summary>
        /// The message of the duplicate-key error a document would cause under the _id index or a
        /// unique index, or null. The document being replaced (except) is not counted.
        /// </summary>
        static string Duplicate(Collection collection, string ns, BsonDocument doc, BsonDocument except)
        {
            foreach (var index in collection.Indexes.Where(i => i["name"] == "_id_" || i.GetValue("unique", false).ToBoolean()))
            {
                var key = Key(doc, index);
                if (collection.Docs.Any(d => d != except && Query.Compare(Key(d, index), key) == 0))
                {
                    var shown = string.Join(", ", index["key"].AsBsonDocument.Names.Select((n, i) => n + ": " + key[i].ToJson()));
                    return "E11000 duplicate key error collection: " + ns + " index: " + index["name"] + " dup key: { " + shown + " }";
                }
            }
            return null;
        }

        static BsonArray Key(BsonDocument doc, BsonDocument index)
        {
            return new BsonArray(index["key"].AsBsonDocument.Names.Select(n => Query.Resolve(doc, n.Split('.'))[0] ?? BsonNull.Value));
        }

        BsonDocument CreateIndexes(BsonDocument cmd, string ns)
        {
            bool created = Get(ns) == null;
            var collection = Get(ns, true);
            int before = collection.Indexes.Count;
            foreach (var spec in cmd.GetValue("indexes", new BsonArray()).AsBsonArray.Select(s => s.AsBsonDocument))
            {
                var sameName = collection.Indexes.FirstOrDefault(i => i["name"] == spec["name"]);
                var sameKey = collection.Indexes.FirstOrDefault(i => i["key"].Equals(spec["key"]));
                if (sameName != null && !sameName["key"].Equals(spec["key"]))
                {
                    throw new MongoError(86, "IndexKeySpecsConflict", "An existing index has the same name as the requested index: " + spec["name"]);
                }
                if (sameKey != null && sameName == null)
                {
                    throw new MongoError(85, "IndexOptionsConflict", "Index with name: " + spec["name"] + " already exists with a different name");
                }
                if (sameName != null) continue;
                var index = new BsonDocument("v", 2);
                foreach (var e in spec) index[e.Name] = e.Value;
                if (index.GetValue("unique", false).ToBoolean())
                {
                    var probe = new Collection { Indexes = { index } };
                    foreach (var doc in collection.Docs)
                    {
                        string duplicate = Duplicate(probe, ns, doc, null);
                        if (duplicate != null) throw new MongoError(11000, "DuplicateKey", duplicate);
                        probe.Docs.Add(doc);
                    }
                }
                collection.Indexes.Add(index);
            }
            return new BsonDocument { { "createdCollectionAutomatically", created }, { "numIndexesBefore", before }, { "numIndexesAfter", collection.Indexes.Count } };
        }

        BsonDocument DropIndexes(BsonDocument cmd, string ns)
        {
            var collection = Get(ns) ?? throw NotFound();
            int before = collection.Indexes.Count;
            var which = cmd.GetValue("index", BsonNull.Value);
            if (which == "*")
            {
                collection.Indexes.RemoveAll(i => i["name"] != "_id_");
            }
            else
            {
                var index = collection.Indexes.FirstOrDefault(i => which.IsString ? i["name"] == which : i["key"].Equals(which));
                if (index == null) throw new MongoError(27, "IndexNotFound", "index not found with name [" + which + "]");
                if (index["name"] == "_id_") throw new MongoError(72, "InvalidOptions", "cannot drop _id index");
                collection.Indexes.Remove(index);
            }
            return new BsonDocument("nIndexesWas", before);
        }
    }
}
