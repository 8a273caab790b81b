// STAND-IN, not the station's software: one small HTTP program, bound to 127.0.0.1 only, that
// answers in place of the servers the Suite Manager reads - the release registry (a Supabase
// REST table of releases), the engine's /api/status, the services' /api/version, the sync
// service, the library's API and the Studio hub. Every answer comes from a file in data/; the
// times in those files are written as {{now+SECONDS}}, {{nowms-SECONDS}}, {{today}},
// {{tomorrow+DAYS}} and the like (see Fill, below) and filled in from the clock at each request. What the Manager writes (the
// machine registry, commands and Claude tasks) is kept in memory until the program stops.
//
//   dotnet run --project stubs -- [--registry 8120] [--engine 8101] [--library 8107] [--sync 8112] [--hub 8104]
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

// Answers all five services from one HttpListener, picking the service by the port a request
// arrived on. Each request runs on its own task but inside one lock, so the in-memory machines,
// jobs and results change one request at a time.
var ports = new Dictionary<string, int> { ["registry"] = 8120, ["engine"] = 8101, ["library"] = 8107, ["sync"] = 8112, ["hub"] = 8104 };
for (int i = 0; i + 1 < args.Length; i++)
    if (args[i].StartsWith("--") && ports.ContainsKey(args[i][2..])) ports[args[i][2..]] = int.Parse(args[i + 1]);
var data = Path.Combine(AppContext.BaseDirectory, "data");
var byPort = ports.ToDictionary(p => p.Value, p => p.Key);

// The release registry: each artefact is its folder under data/artefacts zipped, with a manifest
// stating the release's version; its size and sha256 are computed from the zip itself.
var registry = JsonNode.Parse(File.ReadAllText(Path.Combine(data, "registry.json")))!;
var anonKey = (string)registry["anonKey"]!;
var artefacts = new Dictionary<string, byte[]>();
foreach (var rel in registry["releases"]!.AsArray())
{
    var pkg = (string)rel!["package"]!;
    using var ms = new MemoryStream();
    using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
    {
        var dir = Path.Combine(data, "artefacts", pkg);
        foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Order())
            zip.CreateEntryFromFile(f, Path.GetRelativePath(dir, f).Replace('\\', '/'));
        using var w = new StreamWriter(zip.CreateEntry("manifest.json").Open());
        w.Write(new JsonObject { ["package"] = pkg, ["version"] = (string?)rel["version"] }.ToJsonString());
    }
    artefacts[pkg] = ms.ToArray();
}

// What the Manager changes: the machine registry (library) and the agents' results (hub).
var machines = JsonNode.Parse(Fill(File.ReadAllText(Path.Combine(data, "library-machines.json"))))!.AsObject();
var hubToken = File.ReadAllText(Path.Combine(data, "hub-token.txt")).Trim();
var agentResults = new Dictionary<string, JsonArray>();
var agentJobs = new Dictionary<string, JsonArray>();
var jobCounter = 0;
var gate = new object();

var listener = new HttpListener();
foreach (var port in ports.Values) listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine("stand-in servers on 127.0.0.1: " + string.Join(", ", ports.Select(p => $"{p.Key} :{p.Value}")));
while (true)
{
    var ctx = await listener.GetContextAsync();
    _ = Task.Run(() =>
    {
        var req = ctx.Request;
        var body = new StreamReader(req.InputStream).ReadToEnd();
        (int Status, byte[] Bytes, string Type) answer;
        try { lock (gate) answer = Route(byPort[req.Url!.Port], req, body); }
        catch (Exception ex) { answer = Json(500, new JsonObject { ["error"] = ex.Message }.ToJsonString()); }
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} {req.HttpMethod} :{req.Url!.Port}{req.Url.PathAndQuery} -> {answer.Status}");
        ctx.Response.StatusCode = answer.Status;
        ctx.Response.ContentType = answer.Type;
        ctx.Response.ContentLength64 = answer.Bytes.Length;
        ctx.Response.OutputStream.Write(answer.Bytes);
        ctx.Response.Close();
    });
}

(int, byte[], string) Route(string service, HttpListenerRequest req, string body)
{
    var path = req.Url!.AbsolutePath;
    var get = req.HttpMethod == "GET";
    switch (service, path)
    {
        // The select and order=package parts of the query are ignored here, so rows come in
        // registry.json's order, whereas the Supabase REST API would sort them by package.
        case ("registry", "/rest/v1/releases") when get:
            if (req.Headers["apikey"] != anonKey || req.Headers["Authorization"] != "Bearer " + anonKey)
                return Json(401, """{"message":"Invalid API key","hint":"send apikey and Authorization: Bearer <anon key>"}""");
            return Json(200, new JsonArray(registry["releases"]!.AsArray().Select(r => (JsonNode)new JsonObject
            {
                ["package"] = (string?)r!["package"], ["version"] = (string?)r["version"], ["channel"] = r["channel"]?.DeepClone(),
                ["notes"] = (string?)r["notes"], ["sizeBytes"] = artefacts[(string)r["package"]!].Length,
                ["sha256"] = Convert.ToHexString(SHA256.HashData(artefacts[(string)r["package"]!])).ToLowerInvariant(),
                ["url"] = $"http://127.0.0.1:{ports["registry"]}/artefacts/{r["package"]}.zip",
            }).ToArray()).ToJsonString());
        case ("registry", _) when get && path.StartsWith("/artefacts/") && artefacts.TryGetValue(Path.GetFileNameWithoutExtension(path), out var zip):
            return (200, zip, "application/zip");
        case ("engine", "/") when get:
            return (200, Encoding.UTF8.GetBytes("stand-in engine page"), "text/plain");
        case ("engine", "/api/status") when get: return Data("engine-status.json");
        case ("engine", "/api/version") when get: return Data("engine-version.json");
        case ("library", "/api/version") when get: return Data("library-version.json");
        case ("library", "/api/prog/nightly") when get: return Data("library-nightly.json");
        case ("library", "/api/traffic/readiness") when get: return Data("library-traffic-readiness.json");
        case ("library", "/api/prog/log-diff") when get: return Data("library-log-diff.json");
        case ("library", "/api/prog/log-integrity") when get: return Data("library-log-integrity.json");
        case ("library", "/api/station/identity") when get: return Data("library-station-identity.json");
        case ("library", "/api/settings/siblings") when get: return Data("library-siblings.json");
        case ("library", "/api/plant/machines") when get && req.QueryString["brief"] == "1":
            return Json(200, new JsonObject
            {
                ["set"] = machines["set"]?.DeepClone(),
                ["machines"] = new JsonArray(machines["registry"]!.AsArray().Select(m => (JsonNode)new JsonObject(
                    new[] { "id", "name", "role", "lan", "aoip", "state", "host" }.Where(k => m![k] != null)
                        .Select(k => KeyValuePair.Create(k, (JsonNode?)m![k]!.DeepClone())))).ToArray()),
            }.ToJsonString());
        case ("library", "/api/plant/machines") when get: return Json(200, machines.ToJsonString());
        case ("library", "/api/settings/library") when req.HttpMethod == "PUT":
            var put = JsonNode.Parse(body)!;
            if ((string?)put["expectedRevision"] != (string?)machines["revision"])
                return Json(409, new JsonObject { ["error"] = $"the library's settings changed since they were read (now revision {machines["revision"]}) - read them again" }.ToJsonString());
            if (put["changes"]?["plant.machines"] is not JsonArray list)
                return Json(400, """{"error":"changes carry no plant.machines"}""");
            machines["registry"] = list.DeepClone();
            machines["set"] = list.Count > 0;
            machines["revision"] = (int.Parse((string)machines["revision"]!) + 1).ToString(CultureInfo.InvariantCulture);
            return Json(200, """{"restartNote":"saved in the stand-in's memory - nothing to restart"}""");
        case ("sync", "/api/status") when get: return Data("sync-status.json");
        case ("sync", "/api/ledger") when get: return Data("sync-ledger.json");
        case ("hub", "/api/state") when get:
            var state = JsonNode.Parse(Fill(File.ReadAllText(Path.Combine(data, "hub-state.json"))))!;
            foreach (var m in state["machines"]!.AsArray())
                if (m!["agent"] is JsonObject agent && (string?)m["agentId"] is { } id)
                {
                    foreach (var r in agentResults.GetValueOrDefault(id) ?? []) agent["results"]!.AsArray().Add(r!.DeepClone());
                    foreach (var j in agentJobs.GetValueOrDefault(id) ?? []) agent["jobs"]!.AsArray().Add(j!.DeepClone());
                }
            return Json(200, state.ToJsonString());
        case ("hub", _) when req.HttpMethod == "POST" && Regex.Match(path, "^/api/agent/([^/]+)/(command|claude)$") is { Success: true } route:
            return Dispatch(Uri.UnescapeDataString(route.Groups[1].Value), route.Groups[2].Value, req.Headers["x-hub-token"], body);
    }
    return Json(404, """{"error":"not a route of this stand-in"}""");
}

// The hub's agent routes: the token, the agent, the guard, then queued - and the result shows on
// the agent's next state.
(int, byte[], string) Dispatch(string agentId, string kind, string? token, string body)
{
    if (token != hubToken) return Json(401, """{"error":"unauthorized"}""");
    var state = JsonNode.Parse(Fill(File.ReadAllText(Path.Combine(data, "hub-state.json"))))!;
    var machine = state["machines"]!.AsArray().FirstOrDefault(m => (string?)m!["agentId"] == agentId && (bool?)m["agent"]?["online"] == true);
    var input = JsonNode.Parse(body.Length > 0 ? body : "{}")!;
    var at = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
    if (kind == "claude")
    {
        var prompt = (string?)input["prompt"] ?? "";
        if (machine == null || prompt.Trim().Length == 0)
            return Json(400, new JsonObject { ["error"] = machine == null ? "agent not connected" : "missing prompt" }.ToJsonString());
        var jobId = "j" + ++jobCounter;
        Add(agentJobs, agentId, new JsonObject { ["id"] = jobId, ["state"] = "done", ["exit"] = 0, ["startedAt"] = at,
            ["tail"] = "(stand-in) task received: " + (prompt.Length > 60 ? prompt[..60] + "…" : prompt) });
        Add(agentResults, agentId, new JsonObject { ["cmd"] = "claude:" + jobId, ["ok"] = true, ["at"] = at, ["err"] = "" });
        return Json(200, new JsonObject { ["ok"] = true, ["jobId"] = jobId }.ToJsonString());
    }
    var cmd = (string?)input["cmd"] ?? "";
    if (machine == null || !machine["agent"]!["commands"]!.AsArray().Any(c => (string?)c!["id"] == cmd))
        return Json(404, new JsonObject { ["error"] = machine == null ? "agent not connected" : "missing cmd" }.ToJsonString());
    if ((string?)state["meta"]!["guardedCommands"]?[cmd] is { } guard && (bool?)input["force"] != true)
        return Json(409, new JsonObject { ["error"] = "guarded", ["guard"] = guard,
            ["message"] = $"{guard} is watched on {machine["name"]} - send force to run {cmd} anyway" }.ToJsonString());
    Add(agentResults, agentId, new JsonObject { ["cmd"] = cmd, ["ok"] = true, ["at"] = at, ["err"] = "" });
    return Json(200, """{"ok":true}""");
}

static void Add(Dictionary<string, JsonArray> to, string agentId, JsonObject item)
{
    if (!to.TryGetValue(agentId, out var list)) to[agentId] = list = new JsonArray();
    list.Add(item);
}

(int, byte[], string) Data(string name) => Json(200, Fill(File.ReadAllText(Path.Combine(data, name))));

static (int, byte[], string) Json(int status, string json) => (status, Encoding.UTF8.GetBytes(json), "application/json");

// {{now+S}} ISO-8601 UTC, {{nowms+S}} epoch milliseconds, {{today+D}} and {{tomorrow+D}} local
// dates, {{hhmm+S}} a local time of day and {{usnow+S}} a local time as the music log writes
// it (M/d/yyyy h:mm:ss tt): each from the clock at this request.
static string Fill(string text) => Regex.Replace(text, @"\{\{(nowms|now|usnow|today|tomorrow|hhmm)([+-]\d+)?\}\}", m =>
{
    var n = m.Groups[2].Success ? int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : 0;
    var now = DateTimeOffset.Now;
    return m.Groups[1].Value switch
    {
        "nowms" => now.AddSeconds(n).ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture),
        "now" => now.AddSeconds(n).UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
        "today" => now.AddDays(n).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        "tomorrow" => now.AddDays(1 + n).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        "usnow" => now.AddSeconds(n).ToString("M/d/yyyy h:mm:ss tt", CultureInfo.GetCultureInfo("en-US")),
        _ => now.AddSeconds(n).ToString("HH:mm", CultureInfo.InvariantCulture),
    };
});
