// Stand-in for the agent's server (a host). This is NOT the real server: a small HTTPS server on
// this machine, with a self-signed certificate made at start, that answers what the agent sends:
//   POST /{endpoint}?id=..&mac=..&event=..     payload ingestion (JSON body sent as text/plain)
//   GET  /{terms-endpoint}?type=..&lang=..     terms and conditions (default path "terms")
//   GET  /status/                              server status
//   POST /{endpoint}/disconnect-wireguard      WireGuard disconnect (form); connect-wireguard[-oauth]
//                                              always answers "user invalid" (only the plain flow is used)
// Each request it receives is kept as one JSON file in --data (NNNN-<kind>.json); GET /received
// (optionally ?kind=payload) returns them as a JSON array.
// With --vpn it also plays the VPN gateway (Gateway.cs) and serves GET /vpn-link and GET /vpn-peer.
// Start: dotnet run --project stubs/Server -- --urls https://127.0.0.1:8443 --data <dir>
//        [--terms-endpoint terms] [--vpn [--vpn-port 51820] [--vpn-user stubuser]]
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

// Serves the agent's requests on a few routes: each handler first writes a numbered record through
// Store, then replies with fixed JSON. seq starts at the number of record files already in the
// data folder, so if three are there the next record is 0004-<kind>.json. A body that carries
// ACTION is filed as logs before the payload-key check, so it is accepted even without those keys.
// The gateway starts only after the routes are mapped, and it is stopped if Start throws or once
// app.Run returns.
var vpn = args.Contains("--vpn");
var builder = WebApplication.CreateBuilder(args.Where(a => a != "--vpn").ToArray());
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var cfg = builder.Configuration;
var dataDir = Path.GetFullPath(cfg["data"] ?? "stub-data");
var termsEndpoint = cfg["terms-endpoint"] ?? "terms";
Directory.CreateDirectory(dataDir);
var seq = Directory.GetFiles(dataDir, "*-*.json").Length;
var jsonReply = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
var jsonOut = new JsonSerializerOptions(jsonReply) { WriteIndented = true };
string[] payloadKeys = ["ACCOUNTINFO", "TELREVO", "QueryResults"];

var certificate = MakeCertificate();
builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = certificate));
var app = builder.Build();

app.MapPost("/{endpoint}", async (HttpRequest req) =>
{
    var raw = await new StreamReader(req.Body).ReadToEndAsync();
    JsonObject body = null;
    string why;
    try
    {
        body = JsonNode.Parse(raw) as JsonObject;
        var missing = body == null ? [] : payloadKeys.Where(k => !body.ContainsKey(k)).ToArray();
        why = body == null ? "body is not a JSON object" : missing.Length > 0 ? "missing " + string.Join(", ", missing) : null;
    }
    catch (JsonException e) { why = "body is not JSON: " + e.Message; }
    if (body != null && body.ContainsKey("ACTION")) // log upload (SendLogsToServer)
    {
        Store("logs", req, body);
        return Json(new JsonObject { ["result"] = "ok" });
    }
    if (why != null)
    {
        Store("rejected", req, JsonValue.Create(raw));
        return Json(new JsonObject { ["RESULT"] = "error", ["MESSAGE"] = why });
    }
    Store("payload", req, body);
    return Json(new JsonObject { ["AGENT_POLICY_NAME"] = "default", ["AGENT_UPDATE"] = "0" });
});

app.MapGet("/" + termsEndpoint, (HttpRequest req) =>
{
    Store("terms", req, null);
    return Json(new JsonObject
    {
        ["result"] = "ok",
        ["title"] = "Terms of use (stand-in server)",
        ["text"] = "By accepting, you allow this program to read an inventory of this computer " +
                   "(hardware, operating system, network interfaces, routes and local user accounts) " +
                   "and to send it to your organisation's server. Nothing else is collected. " +
                   "If you do not accept, the program closes and sends nothing."
    });
});

app.MapGet("/status/", (HttpRequest req) =>
{
    Store("status", req, null);
    return Json(new JsonObject
    {
        ["db"] = 1,
        ["queue"] = new JsonObject { ["pending_jobs"] = 0, ["running_jobs"] = 0, ["available_workers"] = 1 }
    });
});

app.MapPost("/{endpoint}/disconnect-wireguard", async (HttpRequest req) =>
{
    Store("disconnect", req, await ReadForm(req));
    return Json(new JsonObject { ["result"] = "ok" });
});

foreach (var connect in new[] { "connect-wireguard", "connect-wireguard-oauth" })
    app.MapPost("/{endpoint}/" + connect, async (HttpRequest req) =>
    {
        Store("connect", req, await ReadForm(req));
        return Json(new JsonObject { ["result"] = "error", ["message"] = "connect.wireguard.error.user.invalid" });
    });

app.MapGet("/received", (string? kind) => Results.Text(
    "[" + string.Join(",\n", Directory.GetFiles(dataDir, $"*-{kind ?? "*"}.json").Order().Select(File.ReadAllText)) + "]",
    "application/json"));

Gateway gateway = null;
if (vpn)
{
    gateway = new Gateway();
    try { gateway.Start(dataDir, int.Parse(cfg["vpn-port"] ?? "51820"), cfg["vpn-user"] ?? "stubuser"); }
    catch { gateway.Stop(); throw; }
    File.WriteAllText(Path.Combine(dataDir, "vpn-link.txt"), gateway.Link + "\n");
    Console.WriteLine("VPN gateway up; browser link (also in vpn-link.txt):\n" + gateway.Link);
    app.MapGet("/vpn-link", () => Results.Text(gateway.Link, "text/plain"));
    app.MapGet("/vpn-peer", () => Results.Text(gateway.Peers().ToJsonString(jsonOut), "application/json"));
}

try { app.Run(); }
finally { gateway?.Stop(); }

IResult Json(JsonObject o) => Results.Text(o.ToJsonString(jsonReply), "application/json");

async Task<JsonNode> ReadForm(HttpRequest req)
{
    if (!req.HasFormContentType) return JsonValue.Create(await new StreamReader(req.Body).ReadToEndAsync());
    var form = await req.ReadFormAsync();
    return new JsonObject(form.Select(f => KeyValuePair.Create(f.Key, (JsonNode)f.Value.ToString())));
}

void Store(string kind, HttpRequest req, JsonNode body)
{
    var n = Interlocked.Increment(ref seq);
    var record = new JsonObject
    {
        ["seq"] = n,
        ["time"] = DateTime.UtcNow.ToString("o"),
        ["kind"] = kind,
        ["method"] = req.Method,
        ["path"] = req.Path.Value,
        ["query"] = new JsonObject(req.Query.Select(q => KeyValuePair.Create(q.Key, (JsonNode)q.Value.ToString()))),
        ["contentType"] = req.ContentType,
        ["body"] = body
    };
    var file = Path.Combine(dataDir, $"{n:D4}-{kind}.json");
    File.WriteAllText(file, record.ToJsonString(jsonOut));
    Console.WriteLine($"{req.Method} {req.Path}{req.QueryString} -> {file}");
}

static X509Certificate2 MakeCertificate()
{
    var request = new CertificateRequest("CN=localhost", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName("localhost");
    names.AddDnsName(Dns.GetHostName());
    names.AddIpAddress(IPAddress.Loopback);
    names.AddIpAddress(IPAddress.IPv6Loopback);
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new("1.3.6.1.5.5.7.3.1")], false));
    return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
}
