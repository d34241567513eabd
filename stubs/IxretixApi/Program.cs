// Stand-in for the product's two web APIs, written for this project's tests: the document web API
// (routes under /api/, used by Ixretix.ApiConnector) and the capture API (routes under
// /captureapi/, used by Ixretix.CaptureConnector), served from one in-memory store.
// Usage: IxretixApiStandIn [port=5080] [user:password ...] (default user admin:admin); binds 127.0.0.1.
using IxretixApiStandIn;

var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
var users = args.Length > 1 ? args.Skip(1) : new[] { "admin:admin" };
var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = null);
builder.Logging.ClearProviders();
var app = builder.Build();
var store = new Store(Path.Combine(Path.GetTempPath(), "ixretix-standin-" + port), users);
app.Run(store.Handle);
Console.WriteLine($"Ixretix API stand-in listening on http://127.0.0.1:{port}/api/ and /captureapi/");
app.Run();
