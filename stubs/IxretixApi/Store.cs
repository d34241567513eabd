// Stand-in for the product's two web APIs, written for this project's tests: the in-memory store and
// the routes of the document web API (Ixretix.ApiConnector) and the capture API (Ixretix.CaptureConnector). JSON is handled generically:
// what is POSTed or PUT is kept as sent and read back; a few routes compute their reply from it.
// Licence features and registration always answer "not licensed"; GET api/licenses hands out tokens (the all-zero one passes with a valid Basic login).
// The OCR words of a cached file's page are read by tesseract (PDF pages rendered by pdftoppm first).
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace IxretixApiStandIn;

public class Req
{
    public string Method, RawQuery, User;
    public string[] S, L;
    public Dictionary<string, string> Q = new(StringComparer.OrdinalIgnoreCase);
    public byte[] Body = Array.Empty<byte>();
    public IFormCollection Form;
    public HttpRequest Http;
    public bool Capture;
    public string Q1(string k) => Q.TryGetValue(k, out var v) ? v : null;
    public JsonNode Json => Body.Length == 0 ? null : JsonNode.Parse(Body);
}

public class Res
{
    public int Status = 200;
    public byte[] Bytes = Array.Empty<byte>();
    public string Type = "application/json";
}

public class Store
{
    static readonly HashSet<string> Collections = new(StringComparer.OrdinalIgnoreCase)
    { "databases", "archives", "fields", "tablefields", "lists", "searches", "dxc", "inboxes", "stamps", "workflow",
      "field", "tablefield", "list", "portal", "template", "templategroup", "gfinstances", "process", "templates" };
    const string Version = "5.2.1";
    const string Zero = "00000000-0000-0000-0000-000000000000";
    // The capture server version it reports: 3.0.0, or the environment variable IXRETIX_CAPTURE_VERSION.
    static readonly string CaptureVersion = Environment.GetEnvironmentVariable("IXRETIX_CAPTURE_VERSION") ?? "3.0.0";

    readonly Dictionary<string, JsonNode> items = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, JsonObject> users = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, string> tokens = new();
    readonly Dictionary<string, JsonObject> jobs = new();
    readonly Dictionary<string, SortedDictionary<int, byte[]>> chunks = new();
    readonly List<JsonObject> docs = new(), grants = new();
    readonly string dir;
    readonly object gate = new();
    int nextId = 1;

    public Store(string dir, IEnumerable<string> seedUsers)
    {
        this.dir = dir;
        Directory.CreateDirectory(dir);
        foreach (var u in seedUsers)
        {
            var p = u.Split(':', 2);
            users[p[0]] = new JsonObject { ["name"] = p[0], ["password"] = p.Length > 1 ? p[1] : "" };
        }
    }

    public async Task Handle(HttpContext ctx)
    {
        var r = new Req { Http = ctx.Request, Method = ctx.Request.Method.ToUpperInvariant() };
        r.S = (ctx.Request.PathBase + ctx.Request.Path).Value.Split('/', StringSplitOptions.RemoveEmptyEntries);
        r.L = r.S.Select(s => s.ToLowerInvariant()).ToArray();
        r.RawQuery = Uri.UnescapeDataString(ctx.Request.QueryString.Value?.TrimStart('?') ?? "");
        foreach (var kv in ctx.Request.Query) r.Q[kv.Key] = kv.Value.ToString();
        if (ctx.Request.HasFormContentType) r.Form = await ctx.Request.ReadFormAsync();
        else { using var ms = new MemoryStream(); await ctx.Request.Body.CopyToAsync(ms); r.Body = ms.ToArray(); }
        if (Environment.GetEnvironmentVariable("IXRETIX_STANDIN_LOG") == "1") Console.WriteLine($"{r.Method} {ctx.Request.Path}{ctx.Request.QueryString} {Encoding.UTF8.GetString(r.Body)}");
        Res res;
        lock (gate)
        {
            try { res = Route(r); }
            catch (Exception e) { res = Err(r, 500, e.Message); }
        }
        ctx.Response.StatusCode = res.Status;
        ctx.Response.ContentType = res.Type;
        await ctx.Response.Body.WriteAsync(res.Bytes);
    }

    // ---- replies and JSON helpers ----
    static Res J(JsonNode n) => new() { Bytes = Encoding.UTF8.GetBytes(n?.ToJsonString() ?? "null") };
    static Res Text(object s) => new() { Bytes = Encoding.UTF8.GetBytes(s?.ToString() ?? ""), Type = "text/plain" };
    static Res Raw(byte[] b) => new() { Bytes = b, Type = "application/octet-stream" };
    static Res Err(Req r, int code, string msg) =>
        new() { Status = code, Bytes = Encoding.UTF8.GetBytes((r.Capture ? (JsonNode)JsonValue.Create(msg) : new JsonObject { ["Message"] = msg }).ToJsonString()) };
    static Res Expired(Req r) => Err(r, 499, "LicenseExpired: the licence token is not valid or has been released.");
    static JsonNode G(JsonNode o, string name) =>
        o is JsonObject obj ? obj.FirstOrDefault(kv => string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)).Value : null;
    static string Str(JsonNode n) => n is JsonValue v ? v.ToString() : n?.ToJsonString();
    static int Int(JsonNode n) => n != null && int.TryParse(Str(n), out var i) ? i : 0;
    static JsonNode Copy(JsonNode n) => n?.DeepClone();
    static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    static string Hash(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
    static Res Empty() => Text("");

    static string[] M(Req r, string method, string pattern)
    {
        var p = pattern.Length == 0 ? Array.Empty<string>() : pattern.Split('/');
        if ((method != null && r.Method != method) || p.Length != r.L.Length) return null;
        var v = new List<string>();
        for (int i = 0; i < p.Length; i++)
        {
            if (p[i] == "*") v.Add(r.S[i]);
            else if (p[i].EndsWith("*") && r.L[i].StartsWith(p[i].TrimEnd('*'))) v.Add(r.S[i].Substring(p[i].Length - 1));
            else if (p[i] != r.L[i]) return null;
        }
        return v.ToArray();
    }

    List<JsonNode> Children(string key)
    {
        var depth = key.Split('/').Length + 1;
        return items.Where(kv => kv.Key.StartsWith(key + "/", StringComparison.OrdinalIgnoreCase) && kv.Key.Split('/').Length == depth)
            .OrderBy(kv => int.TryParse(kv.Key.Split('/').Last(), out var i) ? i : int.MaxValue).Select(kv => kv.Value).ToList();
    }

    JsonNode Item(string key) => items.TryGetValue(key, out var n) ? n : null;

    static JsonNode SetId(JsonNode body, string id)
    {
        if (body is JsonObject o)
        {
            foreach (var k in o.Select(kv => kv.Key).Where(k => k.Equals("ID", StringComparison.OrdinalIgnoreCase)).ToList()) o.Remove(k);
            o["ID"] = int.TryParse(id, out var i) ? JsonValue.Create(i) : JsonValue.Create(id);
        }
        return body;
    }

    /// <summary>What is POSTed to a collection is created with a new ID; PUT stores at the path; GET reads back.</summary>
    Res Generic(Req r, string key)
    {
        key = key.TrimEnd('/');
        var last = key.Split('/').Last();
        switch (r.Method)
        {
            case "GET":
                if (items.TryGetValue(key, out var n)) return J(n);
                if (Collections.Contains(last)) return J(new JsonArray(Children(key).Select(Copy).ToArray()));
                return Err(r, 404, "Not found: " + key);
            case "POST" when r.Json is JsonObject:
                var id = (nextId++).ToString();
                var created = SetId(r.Json, id);
                items[key + "/" + id] = created;
                return J(created);
            case "POST":
            case "PUT":
                items[key] = SetId(r.Json, last);
                return J(items[key]);
            case "DELETE":
                var gone = items.Keys.Where(k => k.Equals(key, StringComparison.OrdinalIgnoreCase) || k.StartsWith(key + "/", StringComparison.OrdinalIgnoreCase)).ToList();
                if (gone.Count == 0) return Err(r, 404, "Not found: " + key);
                gone.ForEach(k => items.Remove(k));
                return J(true);
        }
        return Err(r, 405, "Method not allowed");
    }

    string BasicUser(Req r)
    {
        var h = r.Http.Headers.Authorization.ToString();
        if (!h.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return null;
        var p = Encoding.UTF8.GetString(Convert.FromBase64String(h.Substring(6).Trim())).Split(':', 2);
        p[0] = p[0].Substring(p[0].LastIndexOf('\\') + 1); // DOMAIN\user signs in as user
        return p.Length == 2 && users.TryGetValue(p[0], out var u) && Str(G(u, "password")) == p[1] ? p[0] : null;
    }

    Res Route(Req r)
    {
        // the document web API is also served under /ixretixapi/, the path the setup wizard (Wizard) writes
        if (r.L.Length > 1 && r.L[0] == "ixretixapi") (r.S, r.L) = (r.S[1..], r.L[1..]);
        if (r.L.Length > 0 && (r.L[0] == "api" || r.L[0] == "captureapi"))
        {
            r.Capture = r.L[0] == "captureapi";
            r.S = r.S[1..];
            r.L = r.L[1..];
            return r.Capture ? Capture(r) : Api(r);
        }
        return Err(r, 404, "Not found");
    }

    // ================= document web API (Ixretix.ApiConnector) =================
    Res Api(Req r)
    {
        string[] v;
        if ((r.User = BasicUser(r)) == null) return Err(r, 401, "Authorization has been denied for this request.");
        if (M(r, "GET", "admin") != null && r.Q1("function") == "version") return J(JsonValue.Create(Version));
        if (M(r, "GET", "admin/isfeaturelicensed") != null) return Text(0);
        if (M(r, null, "admin/registration") != null)
            return r.Method == "GET" && r.Q1("features") == "true" ? J(new JsonObject()) : Err(r, 403, "Not licensed: no registration is held.");
        if (M(r, "GET", "licenses") != null)
        {
            var t = NewToken();
            tokens[t] = r.User;
            return J(new JsonObject { ["Token"] = t, ["UserName"] = r.User });
        }
        if ((v = M(r, "GET", "licenses/*")) != null)
            return tokens.TryGetValue(v[0], out var owner) ? J(new JsonObject { ["Token"] = v[0], ["UserName"] = owner }) : Expired(r);
        // The all-zero token stands for the request's own Basic login (the release nodes use it): accepted, its release a no-op.
        if ((v = M(r, "DELETE", "licenses/*")) != null) return v[0] == Zero || tokens.Remove(v[0]) ? J(true) : Expired(r);

        // every call that carries a token needs a live one (header, token=..., or the bare query of the archive-create route)
        bool bare = M(r, "POST", "dbs/*/admin/archives") != null;
        var header = r.Http.Headers["Auth-Token"].ToString();
        var token = header.Length > 0 ? header : bare ? r.RawQuery : r.Q1("token");
        if ((header.Length > 0 || bare || r.Q.ContainsKey("token")) && (token == null || !tokens.ContainsKey(token)) && token != Zero) return Expired(r);

        // ---- user administration ----
        if (M(r, "GET", "admin/users") != null) return J(UsersAndGroups(r.Q1("type")));
        if (M(r, "POST", "admin/users") != null)
        {
            var b = (JsonObject)r.Json;
            var name = Str(G(b, "name"));
            if (string.IsNullOrEmpty(name) || users.ContainsKey(name)) return Err(r, 409, "User name is empty or already exists.");
            users[name] = b;
            return Empty();
        }
        if ((v = M(r, "PUT", "admin/users/*")) != null)
        {
            if (!users.TryGetValue(v[0], out var u)) return Err(r, 404, "User not found.");
            u["password"] = Str(G(r.Json, "password"));
            return Empty();
        }
        if ((v = M(r, "DELETE", "admin/users/*")) != null)
        {
            if (!users.Remove(v[0])) return Err(r, 404, "User not found.");
            grants.RemoveAll(g => string.Equals(Str(g["user"]), v[0], StringComparison.OrdinalIgnoreCase));
            return Empty();
        }
        if ((v = M(r, "GET", "admin/users/*/recipient")) != null)
        {
            if (!users.TryGetValue(v[0], out var u)) return Err(r, 404, "User not found.");
            var deleg = Str(G(u, "delegate"));
            if (!string.IsNullOrEmpty(deleg) && users.TryGetValue(deleg, out var d)) u = d;
            var mail = Str(G(u, "email"));
            return string.IsNullOrEmpty(mail) ? Err(r, 404, "The user has no e-mail address.") : J(JsonValue.Create(mail));
        }
        if (M(r, "GET", "admin/tree") != null) return J(Tree());
        if ((v = M(r, "POST", "admin/security/*")) != null) return PostSecurity(r, v[0].ToLowerInvariant());
        if (M(r, "GET", "admin/security/archives") != null)
        {
            var g = FindGrant("archives", r.Q1("database"), r.Q1("archive"), r.Q1("user"));
            return Text(g == null ? 0 : Int(G(g["permissions"], "level")));
        }
        if (M(r, "GET", "admin/security/searches") != null)
            return J(new JsonArray(grants.Where(g => Str(g["kind"]) == "searches" && Str(g["database"]) == r.Q1("database")
                    && string.Equals(Str(g["user"]), r.Q1("user"), StringComparison.OrdinalIgnoreCase))
                .Select(g => (JsonNode)new JsonObject { ["Id"] = Int(g["id"]), ["Properties"] = Str(G(g["permissions"], "view")) == "true" ? 1 : 0 }).ToArray()));

        // ---- administration: generic store, with these exceptions ----
        if ((v = M(r, "GET", "admin/databases/*")) != null && r.Q1("rebuild") == "true")
            return Item("api/admin/databases/" + v[0]) != null ? J(true) : Err(r, 404, "Database not found.");
        if ((v = M(r, "POST", "admin/databases/*/archives/*/indexrebuild")) != null)
            return Item($"api/admin/databases/{v[0]}/archives/{v[1]}") != null ? J(true) : Err(r, 404, "Archive not found.");
        if (M(r, "PUT", "admin/databases/*/lists") != null) return Err(r, 501, "Assembly-bound lists cannot be loaded by the stand-in.");
        if ((v = M(r, "GET", "admin/databases/*/fields/*") ?? M(r, "GET", "admin/databases/*/searches/*")) != null)
        {
            var n = Item("api/" + string.Join('/', r.S));
            return n == null ? Err(r, 404, "Not found.") : J(new JsonArray(Copy(n)));
        }
        if ((v = M(r, "DELETE", "admin/databases/*")) != null) docs.RemoveAll(d => Int(d["Database"]) == int.Parse(v[0]));
        if (r.L[0] == "admin") return Generic(r, "api/" + string.Join('/', r.S));

        // ---- browsing ----
        if (M(r, "GET", "dbs") != null)
            return J(new JsonObject { ["Databases"] = new JsonArray(Children("api/admin/databases").Select(d => Project(d, "Name")).ToArray()) });
        if ((v = M(r, "GET", "dbs/*/admin/fields")) != null)
            return J(new JsonArray(Children($"api/admin/databases/{v[0]}/fields").Select(f => Project(f, "Name", "Type", "Parent")).ToArray()));
        if ((v = M(r, "POST", "dbs/*/admin/archives")) != null) return CreateOrUpdateArchive(r, v[0]);
        if ((v = M(r, "GET", "dbs/*/archives/*")) != null)
        {
            if (r.Q1("type") == "fields") return ArchiveFields(r, v[0], v[1]);
            if (r.Q.ContainsKey("DocumentID"))
            {
                var d = FindDoc(v[0], v[1], r.Q1("DocumentID"));
                return d == null ? Err(r, 404, "Document not found.") : J(JsonValue.Create(Str(d["Hash"])));
            }
            if (v[1] != "0" && Item($"api/admin/databases/{v[0]}/archives/{v[1]}") == null) return Err(r, 404, "Archive not found.");
            return J(new JsonObject { ["Archives"] = new JsonArray(ArchivesUnder(v[0], int.Parse(v[1])).ToArray()) });
        }
        if ((v = M(r, "POST", "dbs/*/archives/*")) != null)
        {
            if (!r.Q.ContainsKey("documentID")) return Index(r, v[0], v[1]);
            var d = FindDoc(v[0], v[1], r.Q1("documentID"));
            if (d == null || Str(d["Hash"]) != r.Q1("secureid")) return Err(r, 404, "Document not found or secure id invalid.");
            ((JsonArray)d["Audit"]).Add(r.Json);
            return Empty();
        }
        if ((v = M(r, "GET", "dbs/*/archives/*/searches")) != null)
            return J(new JsonArray(Children($"api/admin/databases/{v[0]}/searches").Where(s => SearchArchives(s).Contains(int.Parse(v[1])))
                .Select(s => SearchReply(v[0], s)).ToArray()));
        if ((v = M(r, "GET", "dbs/*/searches/*")) != null)
        {
            var s = Item($"api/admin/databases/{v[0]}/searches/{v[1]}");
            return s == null ? Err(r, 404, "Search not found.") : J(SearchReply(v[0], s));
        }
        if ((v = M(r, "POST", "dbs/*/archives/*/searches/*")) != null) return RunSearch(r, v[0], v[1], v[2]);
        if ((v = M(r, null, "dbs/*/archives/*/documents/*") ?? M(r, null, "dbs/*/archives/*/documents/*/*")) != null) return Document(r, v);
        if ((v = M(r, "GET", "lockdownstatus/dbs/*/archive/*/document/*")) != null)
        {
            var d = FindDoc(v[0], v[1], v[2]);
            return d == null ? Err(r, 404, "Document not found.") : Text(d["Lockdown"].GetValue<bool>() ? "true" : "false");
        }
        if ((v = M(r, "GET", "dbs/*/lists/*")) != null)
        {
            var l = Item($"api/admin/databases/{v[0]}/lists/{v[1]}");
            if (l == null) return Err(r, 404, "List not found.");
            return J(new JsonObject { ["ID"] = int.Parse(v[1]), ["Name"] = Str(G(l, "Name")), ["Items"] = Copy(G(l, "Values")) ?? new JsonArray() });
        }
        if (M(r, "GET", "indexes") != null)
        {
            string db = r.Q1("database"), field = r.Q1("Field"), f1 = r.Q1("Filter1") ?? "", f2 = r.Q1("Filter2") ?? "";
            var values = docs.Where(d => Str(d["Database"]) == db).SelectMany(d => ((JsonArray)d["Fields"]).Where(f => Str(G(f, "ID")) == field))
                .Select(f => Str(G(f, "VAL"))).Where(x => x != null && x.Contains(f1, StringComparison.OrdinalIgnoreCase) && x.Contains(f2, StringComparison.OrdinalIgnoreCase))
                .Distinct().OrderBy(x => x).Select(x => (JsonNode)JsonValue.Create(x)).ToArray();
            return J(new JsonObject { ["ID"] = Int(JsonValue.Create(field)), ["Name"] = Str(G(Item($"api/admin/databases/{db}/fields/{field}"), "Name")), ["Items"] = new JsonArray(values) });
        }

        // ---- inboxes, uploads, files ----
        if (M(r, "GET", "inboxes") != null)
            return J(new JsonObject { ["Inboxes"] = new JsonArray(Children("api/admin/inboxes").Select(InboxReply).ToArray()) });
        if ((v = M(r, null, "inboxes/*")) != null)
        {
            if (Item("api/admin/inboxes/" + v[0]) is not JsonObject inbox) return Err(r, 404, "Inbox not found.");
            if (r.Method == "GET") return J(InboxReply(inbox));
            var file = r.Q1("filepath");
            if (string.IsNullOrEmpty(file) || !File.Exists(Path.Combine(dir, file))) return Err(r, 404, "Uploaded file not found.");
            if (inbox["Files"] is not JsonArray files) inbox["Files"] = files = new JsonArray();
            files.Add(file);
            return Empty();
        }
        if (M(r, null, "upload") != null) return Upload(r);
        if (M(r, "POST", "files") != null)
        {
            var saved = r.Form.Files.Select(f => (f.Name, Name: SaveUpload(f, Guid.NewGuid().ToString("N") + Path.GetExtension(f.FileName)))).ToList();
            if (saved.Count == 0) return Err(r, 400, "No file was posted.");
            return saved[0].Item1 == "File" ? Text(saved[0].Name) : J(new JsonArray(saved.Select(s => (JsonNode)new JsonObject { ["name"] = s.Name }).ToArray()));
        }
        if (M(r, "GET", "tempfiles") != null)
        {
            var path = Path.Combine(dir, Path.GetFileName(r.Q1("cachedFile") ?? ""));
            return File.Exists(path) ? Raw(File.ReadAllBytes(path)) : Err(r, 404, "Cached file not found.");
        }
        if (M(r, "POST", "tempfiles") != null)
        {
            var path = Path.Combine(dir, Path.GetFileName(r.Q1("cachedFile") ?? ""));
            return File.Exists(path) ? Words(r, path, Int(JsonValue.Create(r.Q1("Page")))) : Err(r, 404, "Cached file not found.");
        }
        if (r.L[0] == "freeforms")
            return Generic(r, "api/" + string.Join('/', r.S) + (r.Q.ContainsKey("formName") ? "/" + r.Q1("formName") : ""));
        return Generic(r, "api/" + string.Join('/', r.S));
    }

    static JsonNode Project(JsonNode o, params string[] keys)
    {
        var p = new JsonObject { ["ID"] = Copy(G(o, "ID")) };
        foreach (var k in keys)
            if ((Copy(G(o, k)) ?? (k == "Parent" ? 0 : null)) is JsonNode n && (k != "Type" || int.TryParse(Str(n), out _))) p[k] = n;
        return p;
    }

    static JsonNode InboxReply(JsonNode i)
    {
        var p = Project(i, "Name", "Files");
        p["Path"] = Str(G(G(i, "BasePath"), "Path") ?? G(i, "BasePath"));
        return p;
    }

    IEnumerable<JsonNode> ArchivesUnder(string db, int parent)
    {
        var all = Children($"api/admin/databases/{db}/archives");
        return all.Where(a => Int(G(a, "Parent")) == parent).Select(a =>
        {
            var p = Project(a, "Name", "Parent", "Permissions", "FullTextPath", "DBProperties");
            var id = Int(G(a, "ID"));
            p["Properties"] = (Int(G(a, "Properties")) & ~2) | (all.Any(c => Int(G(c, "Parent")) == id) ? 2 : 0);
            return p;
        });
    }

    Res ArchiveFields(Req r, string db, string arch)
    {
        var a = Item($"api/admin/databases/{db}/archives/{arch}");
        if (a == null && arch != "0") return Err(r, 404, "Archive not found.");
        // archive 0: the database's root field list
        var ids = arch == "0" ? Children($"api/admin/databases/{db}/fields").Select(f => Int(G(f, "ID"))) : (G(a, "Fields") as JsonArray)?.Select(Int) ?? Enumerable.Empty<int>();
        return J(new JsonArray(ids.Select(id => Item($"api/admin/databases/{db}/fields/{id}")).Where(f => f != null)
            .Select(f => Project(f, "Name", "Type", "Parent", "Prop", "Mask")).ToArray()));
    }

    Res CreateOrUpdateArchive(Req r, string db)
    {
        if (Item("api/admin/databases/" + db) == null) return Err(r, 404, "Database not found.");
        var b = r.Json;
        var arch = (JsonObject)Copy(G(b, "archive"));
        var id = Int(G(arch, "Id"));
        var key = $"api/admin/databases/{db}/archives/{id}";
        if (id <= 0 || Item(key) == null) key = $"api/admin/databases/{db}/archives/{id = nextId++}";
        arch["Fields"] = Copy(G(b, "Fields")) ?? new JsonArray();
        items[key] = SetId(arch, id.ToString());
        return Text(id);
    }

    JsonObject FindDoc(string db, string arch, string id) =>
        docs.FirstOrDefault(d => Str(d["Database"]) == db && Str(d["Archive"]) == arch && Str(d["Id"]) == id);

    JsonNode DocReply(JsonObject d) => new JsonObject { ["Id"] = Copy(d["Id"]), ["Hash"] = Copy(d["Hash"]), ["Fields"] = Fields(d) };

    /// <summary>A document's fields in its archive's field order, whatever order they were saved in.</summary>
    JsonArray Fields(JsonObject d)
    {
        var order = ((G(Item($"api/admin/databases/{d["Database"]}/archives/{d["Archive"]}"), "Fields") as JsonArray) ?? new JsonArray()).Select(Int).ToList();
        return new JsonArray(((JsonArray)d["Fields"]).OrderBy(f => order.IndexOf(Int(G(f, "ID"))) is var i && i < 0 ? int.MaxValue : i).Select(Copy).ToArray());
    }

    /// <summary>Indexing turns uploaded files into documents carrying the posted field values.</summary>
    Res Index(Req r, string db, string arch)
    {
        var a = Item($"api/admin/databases/{db}/archives/{arch}");
        if (a == null) return Err(r, 404, "Archive not found.");
        var b = r.Json;
        var fields = ((G(b, "fields") as JsonArray) ?? new JsonArray()).Select(f => (Id: Int(G(f, "id")), Val: Str(G(f, "value")))).ToList();
        var allowed = (G(a, "Fields") as JsonArray)?.Select(Int).ToHashSet();
        if (r.Q1("validateallfields") == "True" && allowed != null && fields.FirstOrDefault(f => !allowed.Contains(f.Id)) is var bad && bad.Id != 0)
            return Err(r, 400, $"Field {bad.Id} is not a field of archive {arch}.");
        var ids = new JsonArray();
        foreach (var f in ((G(b, "files") as JsonArray) ?? new JsonArray()).Select(x => Str(G(x, "name"))))
        {
            var path = Path.Combine(dir, Path.GetFileName(f ?? ""));
            if (!File.Exists(path)) return Err(r, 404, $"Uploaded file {f} not found.");
            var doc = new JsonObject
            {
                ["Id"] = nextId++, ["Database"] = int.Parse(db), ["Archive"] = int.Parse(arch), ["Hash"] = NewToken(), ["File"] = path,
                ["Fields"] = new JsonArray(fields.GroupBy(x => x.Id).Select(g => (JsonNode)new JsonObject
                {
                    ["ID"] = g.Key, ["VAL"] = g.First().Val,
                    ["MVAL"] = new JsonArray(g.Count() > 1 ? g.Select(x => (JsonNode)JsonValue.Create(x.Val)).ToArray() : Array.Empty<JsonNode>())
                }).ToArray()),
                ["Audit"] = new JsonArray(), ["Lockdown"] = false
            };
            docs.Add(doc);
            ids.Add(Int(doc["Id"]));
        }
        return J(ids);
    }

    Res Document(Req r, string[] v)
    {
        var d = FindDoc(v[0], v[1], v[2]);
        if (d == null) return Err(r, 404, "Document not found.");
        if (!string.Equals(Str(d["Hash"]), r.Q1("secureid"), StringComparison.Ordinal)) return Err(r, 403, "The secure id does not match the document.");
        var op = v.Length > 3 ? v[3].ToLowerInvariant() : "";
        switch (r.Method, op)
        {
            case ("GET", ""):
                return r.Q1("AllData") == "True" ? J(Fields(d)) : J(new JsonObject { ["Docs"] = new JsonArray(DocReply(d)) });
            case ("GET", "move"):
                var dest = r.Q1("DestinationArchive");
                if (Item($"api/admin/databases/{v[0]}/archives/{dest}") == null) return Err(r, 404, "Destination archive not found.");
                d["Archive"] = int.Parse(dest);
                return Text(d["Id"]);
            case ("GET", "filesize"):
                return Text(new FileInfo(Str(d["File"])).Length);
            case ("GET", "file" or "email" or "print" or "export" or "launch" or "downloadpdf"):
                return Raw(File.ReadAllBytes(Str(d["File"])));
            case ("POST", "save"):
                var b = r.Json;
                var fields = (JsonArray)d["Fields"];
                foreach (var f in (G(G(b, "IndexData"), "IndexFields") as JsonArray) ?? new JsonArray())
                {
                    var old = fields.FirstOrDefault(x => Int(G(x, "ID")) == Int(G(f, "ID")));
                    if (old != null) fields.Remove(old);
                    fields.Add(new JsonObject { ["ID"] = Int(G(f, "ID")), ["VAL"] = Copy(G(f, "VAL")), ["MVAL"] = Copy(G(f, "MVAL")) ?? new JsonArray() });
                }
                var fileName = Str(G(b, "FileName"));
                if (!string.IsNullOrEmpty(fileName))
                {
                    var path = Path.Combine(dir, Path.GetFileName(fileName));
                    if (!File.Exists(path)) return Err(r, 404, $"Uploaded file {fileName} not found.");
                    d["File"] = path;
                }
                if (r.Q1("log") == "True" || r.Q.ContainsKey("UpdatedBy"))
                    ((JsonArray)d["Audit"]).Add(new JsonObject { ["Message"] = "Document updated", ["UserName"] = r.Q1("UpdatedBy") ?? r.User, ["Time"] = DateTime.Now });
                return Empty();
        }
        return Err(r, 405, "This view of the document is not available.");
    }

    static IEnumerable<int> SearchArchives(JsonNode s) =>
        ((G(s, "Archives") as JsonArray) ?? new JsonArray()).Select(a => a is JsonObject ? Int(G(a, "ID")) : Int(a));

    static JsonNode SearchReply(string db, JsonNode s)
    {
        var id = Int(G(s, "ID"));
        return new JsonObject
        {
            ["Id"] = id, ["Name"] = Str(G(s, "Name")), ["Hash"] = Hash($"search:{db}:{id}"), ["Settings"] = Int(G(s, "Settings")),
            ["Archives"] = new JsonArray(SearchArchives(s).Select(a => (JsonNode)new JsonObject { ["ID"] = a }).ToArray()),
            ["Detail"] = new JsonArray(((G(s, "Parameters") as JsonArray) ?? new JsonArray()).Select((p, i) => (JsonNode)new JsonObject
                { ["ID"] = i + 1, ["FID"] = Int(G(p, "Field")), ["Prompt"] = Str(G(p, "Prompt")), ["Operator"] = Int(G(p, "Condition")) }).ToArray())
        };
    }

    /// <summary>Runs a stored search on one archive: criteria are prompt (Detail) id → value, matched case-insensitively
    /// against the prompt's field (a single value or any of a multi-value); empty values are ignored.</summary>
    Res RunSearch(Req r, string db, string arch, string id)
    {
        var s = Item($"api/admin/databases/{db}/searches/{id}");
        if (s == null) return Err(r, 404, "Search not found.");
        if (r.Q1("secureid") != Hash($"search:{db}:{id}")) return Err(r, 403, "The search hash does not match.");
        var detail = (JsonArray)SearchReply(db, s)["Detail"];
        var criteria = ((r.Json as JsonObject) ?? new JsonObject()).Where(kv => !string.IsNullOrEmpty(Str(kv.Value)))
            .Select(kv => new KeyValuePair<string, JsonNode>(Str(G(detail.FirstOrDefault(d => Str(G(d, "ID")) == kv.Key), "FID")) ?? kv.Key, kv.Value)).ToList();
        var docId = r.Q1("documentid");
        var hits = docs.Where(d => Str(d["Database"]) == db && Str(d["Archive"]) == arch && (string.IsNullOrEmpty(docId) || docId == "0" || Str(d["Id"]) == docId)
            && criteria.All(c => ((JsonArray)d["Fields"]).Any(f => Str(G(f, "ID")) == c.Key &&
                (string.Equals(Str(G(f, "VAL")), Str(c.Value), StringComparison.OrdinalIgnoreCase) || ((G(f, "MVAL") as JsonArray)?.Any(m => string.Equals(Str(m), Str(c.Value), StringComparison.OrdinalIgnoreCase)) ?? false))))).ToList();
        int page = Math.Max(1, Int(JsonValue.Create(r.Q1("page")))), len = Int(JsonValue.Create(r.Q1("recordsperpage")));
        var pageDocs = len > 0 ? hits.Skip((page - 1) * len).Take(len) : hits;
        return J(new JsonObject { ["Docs"] = new JsonArray(pageDocs.Select(DocReply).ToArray()), ["Count"] = hits.Count });
    }

    Res Upload(Req r)
    {
        var time = r.Q1("time");
        if (r.Method == "POST" && (r.Q.ContainsKey("database") || r.Q.ContainsKey("inbox")))
        {
            if (r.Q.ContainsKey("database") && Item($"api/admin/databases/{r.Q1("database")}/archives/{r.Q1("archive")}") == null) return Err(r, 404, "Archive not found.");
            if (r.Q.ContainsKey("inbox") && Item("api/admin/inboxes/" + r.Q1("inbox")) == null) return Err(r, 404, "Inbox not found.");
            var name = r.Q.ContainsKey("inbox") ? time + "_" + Path.GetFileName(r.Q1("filename")) : time + r.Q1("filetype");
            var job = new JsonObject { ["JobID"] = Guid.NewGuid().ToString(), ["ChunkLimit"] = 1048576, ["Name"] = name };
            jobs[time] = job;
            chunks[time] = new SortedDictionary<int, byte[]>();
            return J(new JsonObject { ["JobID"] = Str(job["JobID"]), ["ChunkLimit"] = 1048576 });
        }
        if (time == null || !jobs.TryGetValue(time, out var j)) return Err(r, 404, "Upload job not found.");
        if (r.Method == "POST")
        {
            var b = r.Json;
            if (Str(G(b, "JobID")) != Str(j["JobID"])) return Err(r, 400, "The chunk belongs to another job.");
            chunks[time][Int(G(b, "Index"))] = Convert.FromBase64String(Str(G(b, "RawData")));
            return Empty();
        }
        if (r.Q1("JobID") != Str(j["JobID"])) return Err(r, 400, "Job id does not match.");
        File.WriteAllBytes(Path.Combine(dir, Str(j["Name"])), chunks[time].Values.SelectMany(x => x).ToArray());
        jobs.Remove(time);
        chunks.Remove(time);
        return J(JsonValue.Create(Str(j["Name"])));
    }

    string SaveUpload(IFormFile f, string name)
    {
        using var fs = File.Create(Path.Combine(dir, name));
        f.CopyTo(fs);
        return name;
    }

    /// <summary>The words tesseract reads on a page (from 1) of a PDF or TIFF file, each with its position in pixels.</summary>
    Res Words(Req r, string path, int page)
    {
        var image = path;
        var temp = Path.Combine(Path.GetTempPath(), "ixretix-ocr-" + Guid.NewGuid().ToString("N"));
        try
        {
            if (File.ReadAllBytes(path).Take(4).SequenceEqual("%PDF"u8.ToArray()))
            {
                if (Run("pdftoppm", $"-r 300 -png -singlefile -f {page} -l {page} \"{path}\" \"{temp}\"") != null || !File.Exists(temp + ".png"))
                    return Err(r, 400, $"Page {page} of the file cannot be read.");
                (image, page) = (temp + ".png", 1);
            }
            var tsv = Run("tesseract", $"\"{image}\" stdout tsv") == null ? File.ReadAllText(temp + ".tsv") : null;
            if (tsv == null) return Err(r, 400, "The file cannot be read by OCR.");
            var words = tsv.Split('\n').Skip(1).Select(l => l.TrimEnd('\r').Split('\t'))
                .Where(c => c.Length == 12 && c[0] == "5" && c[1] == page.ToString() && c[11].Trim().Length > 0)
                .Select(c => (JsonNode)new JsonObject { ["Text"] = c[11], ["Left"] = int.Parse(c[6]), ["Top"] = int.Parse(c[7]),
                    ["Right"] = int.Parse(c[6]) + int.Parse(c[8]), ["Bottom"] = int.Parse(c[7]) + int.Parse(c[9]) });
            return J(new JsonObject { ["Words"] = new JsonArray(words.ToArray()) });
        }
        finally
        {
            foreach (var f in Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(temp) + "*")) File.Delete(f);
        }

        // Runs the program with its standard output in temp.tsv; null when it ends well, else its error text.
        string Run(string program, string arguments)
        {
            var info = new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true, RedirectStandardError = true };
            using var process = Process.Start(info);
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            File.WriteAllText(temp + ".tsv", output.Result);
            return process.ExitCode == 0 ? null : error;
        }
    }

    // ---- security ----
    JsonObject FindGrant(string kind, string db, string id, string user) =>
        grants.FirstOrDefault(g => Str(g["kind"]) == kind && Str(g["database"]) == db && Str(g["id"]) == id
            && string.Equals(Str(g["user"]), user, StringComparison.OrdinalIgnoreCase));

    Res PostSecurity(Req r, string kind)
    {
        var b = r.Json;
        var perms = G(b, "permissions");
        bool remove = Str(G(perms, "remove")) == "true";
        int n = 0;
        foreach (var u in (G(b, "users") as JsonArray) ?? new JsonArray())
            foreach (var t in (G(b, "targets") as JsonArray) ?? new JsonArray())
            {
                var db = Str(G(t, "database") ?? G(t, "id"));
                var old = FindGrant(kind, db, Str(G(t, "id")), Str(G(u, "name")));
                if (old != null) grants.Remove(old);
                if (!remove)
                    grants.Add(new JsonObject { ["kind"] = kind, ["database"] = db, ["id"] = Str(G(t, "id")), ["user"] = Str(G(u, "name")), ["type"] = Int(G(u, "type")), ["permissions"] = Copy(perms) });
                n++;
            }
        return Text($"{n} {kind} permission(s) {(remove ? "removed" : "set")}");
    }

    JsonArray UsersAndGroups(string type)
    {
        var secured = grants.Select(g => (Name: Str(g["user"]), Type: Int(g["type"]))).Distinct().ToList();
        var list = type == "secured" ? secured
            : users.Keys.Where(u => !secured.Any(s => string.Equals(s.Name, u, StringComparison.OrdinalIgnoreCase))).Select(u => (Name: u, Type: 1)).ToList();
        return new JsonArray(list.Select(x => (JsonNode)new JsonObject { ["Name"] = x.Name, ["Type"] = x.Type }).ToArray());
    }

    JsonArray Tree()
    {
        JsonNode ArchiveNode(string db, JsonNode a) => new JsonObject
        {
            ["ID"] = Copy(G(a, "ID")), ["Name"] = Copy(G(a, "Name")), ["Type"] = "Archive",
            ["Children"] = new JsonArray(ArchivesUnder(db, Int(G(a, "ID"))).Select(c => ArchiveNode(db, c)).ToArray())
        };
        return new JsonArray(Children("api/admin/databases").Select(d =>
        {
            var db = Str(G(d, "ID"));
            var kids = ArchivesUnder(db, 0).Select(a => ArchiveNode(db, a))
                .Concat(Children($"api/admin/databases/{db}/searches").Select(s => (JsonNode)new JsonObject { ["ID"] = Copy(G(s, "ID")), ["Name"] = Copy(G(s, "Name")), ["Type"] = "Search" }));
            return (JsonNode)new JsonObject { ["ID"] = Copy(G(d, "ID")), ["Name"] = Copy(G(d, "Name")), ["Type"] = "Database", ["Children"] = new JsonArray(kids.ToArray()) };
        }).ToArray());
    }

    // ================= capture API (Ixretix.CaptureConnector) =================
    Res Capture(Req r)
    {
        string[] v;
        r.User = BasicUser(r) ?? (r.Http.Headers["EngineToken"].ToString().Length > 0 && r.Http.Headers["UID"].ToString().Length > 0 ? "engine" : null);
        if (M(r, "GET", "version") != null) return J(new JsonObject { ["Value"] = CaptureVersion });
        if (r.User == null) return Err(r, 401, "Unauthorized");
        if (M(r, "GET", "admin/registration") != null) return J(new JsonArray());
        if (M(r, null, "admin/registration") != null) return Err(r, 403, "Not licensed: registration is refused.");
        if ((v = M(r, "GET", "license/*")) != null) return J(false);
        if (M(r, "GET", "admin/user") != null || M(r, "GET", "admin/user/groups") != null)
        {
            if (!users.TryGetValue(r.Q1("username") ?? "", out var u)) return Err(r, 404, "User not found");
            var groups = Copy(G(u, "groups")) ?? new JsonArray();
            if (r.L.Length == 3) return J(groups);
            return J(new JsonObject { ["UserName"] = Str(G(u, "name")), ["Name"] = Str(G(u, "name")), ["Email"] = Copy(G(u, "email")), ["Groups"] = groups });
        }
        if ((v = M(r, "GET", "portal/*/workflow/*")) != null) return Generic(r, "captureapi/workflow/" + v[1]);
        if ((v = M(r, "GET", "portals/workflows/*")) != null)
            return J(new JsonArray(Children("captureapi/workflow").Where(w => G(w, "Nodes") is JsonObject nodes
                && nodes.Any(n => string.Equals(Str(G(n.Value, "AssemblyID")), v[0], StringComparison.OrdinalIgnoreCase))).Select(Copy).ToArray()));
        if ((v = M(r, null, "customnode/*")) != null)
        {
            var path = Path.Combine(dir, "customnode-" + Path.GetFileName(v[0]));
            if (r.Method == "PUT") { File.WriteAllBytes(path, r.Body); return Empty(); }
            return File.Exists(path) ? Raw(File.ReadAllBytes(path)) : Err(r, 404, "Custom node not found");
        }
        if ((v = M(r, "GET", "customnode/*/hash")) != null)
        {
            var path = Path.Combine(dir, "customnode-" + Path.GetFileName(v[0]));
            return File.Exists(path) ? J(JsonValue.Create(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))))) : Err(r, 404, "Custom node not found");
        }
        if ((v = M(r, null, "customnode/*/config")) != null) return Generic(r, $"captureapi/customnode/{v[0]}/config");
        if ((v = M(r, "GET", "portal/*/database/*/*/*")) != null && r.L[4] is "field" or "tablefield" or "list")
        {
            var n = Item($"api/admin/databases/{v[1]}/{r.L[4]}s/{v[3]}");
            return n == null ? Err(r, 404, "Not found") : J(n);
        }
        if ((v = M(r, "POST", "portal/*/process")) != null)
        {
            if (Item("captureapi/portal/" + v[0]) == null) return Err(r, 404, "Portal not found");
            var id = nextId++;
            items[$"captureapi/portal/{v[0]}/process/{id}"] = SetId(r.Json, id.ToString());
            return Text(id);
        }
        if (M(r, "POST", "upload") != null)
        {
            var f = r.Form?.Files.FirstOrDefault();
            if (f == null) return Err(r, 400, "No file was posted");
            var name = r.Q1("unique") == "true" ? Guid.NewGuid().ToString("N") + Path.GetExtension(f.FileName) : Path.GetFileName(f.FileName);
            return J(JsonValue.Create(Path.Combine(dir, SaveUpload(f, name))));
        }
        if ((v = M(r, null, "*/*/freeforms/*/bytes")) != null)
        {
            var key = "captureapi/" + string.Join('/', r.S);
            if (r.Method == "GET") return Item(key) is JsonNode b ? J(b) : Err(r, 404, "Form template not found");
            using var ms = new MemoryStream();
            r.Form.Files[v[2]].CopyTo(ms);
            items[key] = Convert.ToBase64String(ms.ToArray());
            return Empty();
        }
        if ((v = M(r, "GET", "*/*/freeforms")) != null)
            return J(new JsonArray(items.Keys.Where(k => k.StartsWith($"captureapi/{v[0]}/{v[1]}/freeforms/", StringComparison.OrdinalIgnoreCase) && k.EndsWith("/bytes"))
                .Select(k => (JsonNode)JsonValue.Create(k.Split('/')[4])).ToArray()));
        return Generic(r, "captureapi/" + string.Join('/', r.S));
    }
}
