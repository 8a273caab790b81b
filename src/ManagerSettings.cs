using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace VallaVo.Manager;

/// <summary>What one edit came to.</summary>
public sealed class ManagerSaveResult
{
    public bool Ok;
    public string? Error;
    public List<string> Changed = new();
    public List<(string Path, string Error)> Problems = new();
    /// <summary>True when the file moved while this window held it.</summary>
    public bool Conflict;
    public string Revision = "";
    public string? Backup;
}

/// <summary>
/// Reads and writes machine\manager-config.json for the Manager's own
/// configuration window: the checks the file does not itself guarantee,
/// revision compare-and-write, and an atomic backup-and-replace write.
/// The scalar settings are listed in Defs; the services list is edited
/// as rows of its own.
/// </summary>
public static class ManagerSettings
{
    /// <summary>What the window says instead of pretending a save changed something
    /// running - the Manager reads its config once, at start.</summary>
    public const string RestartNote = "relaunch the Manager (it reads its config once, at start) - nothing was relaunched";

    public const int BackupsKept = 10;

    public static ManagerSettingDef? Def(string path)
        => Defs.FirstOrDefault(d => d.Path == path);

    public static string RevisionOf(string text)
    {
        // The first 16 hex digits (64 bits) of SHA-256 over the raw text, BOM included, so any
        // byte change gives a new revision.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant()[..16];
    }

    public static ManagerSettingsDoc Load(string file)
    {
        var doc = new ManagerSettingsDoc { File = file };
        try
        {
            // A missing file loads as an empty document whose revision is that of "", so it can
            // still be compared and written.
            if (!File.Exists(file))
            {
                doc.Root = new JsonObject();
                doc.Revision = RevisionOf("");
                return doc;
            }
            var text = File.ReadAllText(file);
            doc.Revision = RevisionOf(text);
            // The BOM is stripped only for parsing; the revision above was already taken over the
            // untrimmed text.
            doc.Root = JsonNode.Parse(text.TrimStart('\uFEFF')) as JsonObject
                ?? throw new InvalidDataException("not a JSON object");
        }
        catch (Exception ex)
        {
            // Any read or parse failure ends up here, and Ok is false from then on.
            doc.Error = file + ": " + ex.Message;
        }
        return doc;
    }

    /// <summary>The node at a dotted path, or null when nothing is written there.</summary>
    public static JsonNode? Get(JsonObject root, string path)
    {
        JsonNode? node = root;
        foreach (var part in path.Split('.'))
        {
            if (node is not JsonObject o) return null;
            // Keys match case-insensitively, and the first matching key wins.
            var key = o.Select(p => p.Key).FirstOrDefault(k => string.Equals(k, part, StringComparison.OrdinalIgnoreCase));
            if (key == null) return null;
            node = o[key];
        }
        return node;
    }

    /// <summary>True when the dotted path is written out, whatever its value.</summary>
    public static bool Present(JsonObject root, string path)
    {
        var parts = path.Split('.');
        JsonNode? node = root;
        for (var i = 0; i < parts.Length; i++)
        {
            if (node is not JsonObject o) return false;
            var key = o.Select(p => p.Key).FirstOrDefault(k => string.Equals(k, parts[i], StringComparison.OrdinalIgnoreCase));
            if (key == null) return false;
            node = o[key];
        }
        // A key holding JSON null still counts as present, while Get returns null for it.
        return true;
    }

    /// <summary>Write one value into the document; null removes it, so the
    /// reader falls back to its default value.</summary>
    static void Set(JsonObject root, string path, JsonNode? value)
    {
        var parts = path.Split('.');
        var node = root;
        for (var i = 0; i < parts.Length - 1; i++)
        {
            // The existing key's spelling is reused, so a differently cased key is never added
            // beside it.
            var k = node.Select(p => p.Key).FirstOrDefault(key => string.Equals(key, parts[i], StringComparison.OrdinalIgnoreCase));
            if (k == null)
            {
                var nested = new JsonObject();
                node[parts[i]] = nested;
                node = nested;
            }
            else if (node[k] is JsonObject nested)
            {
                node = nested;
            }
            else
            {
                // Refuses to replace a scalar or array with a block, which would throw away what
                // was written there.
                throw new InvalidDataException(string.Join('.', parts.Take(i + 1)) + " is not a block of settings in the file");
            }
        }
        // The key keeps the spelling already in the file, and a new key takes the spelling of the
        // path.
        var last = node.Select(p => p.Key).FirstOrDefault(k => string.Equals(k, parts[^1], StringComparison.OrdinalIgnoreCase))
                   ?? parts[^1];
        if (value == null) node.Remove(last);
        else node[last] = value;
    }

    /// <summary>Check one edit's text and turn it into the JSON value it should
    /// become; the error says why it will not take.</summary>
    public static (bool Ok, JsonNode? Value, string? Error) Parse(ManagerSettingDef d, string text)
    {
        var t = text ?? "";
        // Tabs and line breaks are refused for every type, before any type-specific check.
        if (t.IndexOfAny(new[] { '\r', '\n', '\t' }) >= 0)
            return (false, null, "must be one line");
        switch (d.Type)
        {
            case "int":
                // Parsing uses the invariant culture, and the bounds are inclusive: Min 0, Max 600
                // accepts both 0 and 600.
                if (!int.TryParse(t.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var n))
                    return (false, null, "must be a whole number");
                if (d.Min is { } lo && n < lo) return (false, null, $"must be at least {lo}");
                if (d.Max is { } hi && n > hi) return (false, null, $"must be at most {hi}");
                return (true, JsonValue.Create(n), null);
            case "url":
                if (t.Length == 0)
                    return d.AllowEmpty ? (true, JsonValue.Create(""), null) : (false, null, "cannot be empty");
                // The text is not trimmed here. It needs a scheme followed by a non-empty host,
                // and any whitespace fails it.
                if (!System.Text.RegularExpressions.Regex.IsMatch(t, @"^https?://[^\s/?#]+\S*$",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    return (false, null, "must be an http:// or https:// address");
                return (true, JsonValue.Create(t), null);
            // "string", "path", "secret" and any other type land here, and only "path" is allowed
            // up to 1024 characters.
            default:
                if (t.Length == 0 && !d.AllowEmpty) return (false, null, "cannot be empty");
                if (t.Length > (d.Type == "path" ? 1024 : 200)) return (false, null, "is too long");
                return (true, JsonValue.Create(t), null);
        }
    }

    /// <summary>Write edited scalar settings back: path -> new text, a null
    /// text to use the default. Only values that differ are written.</summary>
    public static ManagerSaveResult Save(string file, string expectedRevision,
                                         IReadOnlyDictionary<string, string> changes,
                                         DateTime? now = null)
    {
        var res = new ManagerSaveResult();
        // The file is read fresh, not taken from the window's copy, so the revision check sees the
        // disk as it is now.
        var doc = Load(file);
        if (!doc.Ok) { res.Error = doc.Error; return res; }
        if (doc.Revision != expectedRevision)
        {
            res.Conflict = true;
            res.Revision = doc.Revision;
            res.Error = "manager-config.json changed since this window read it - nothing was saved; the window re-read it, make the change again";
            return res;
        }
        // Edits go onto a copy, so a failed save leaves the loaded document untouched.
        var root = (JsonObject)doc.Root!.DeepClone();
        foreach (var (path, text) in changes)
        {
            var d = Def(path);
            if (d is null) { res.Problems.Add((path, $"unknown setting \"{path}\" - not one this window edits")); continue; }
            if (d.ReadOnly != null) { res.Problems.Add((path, $"\"{d.Label}\" is read-only here: " + d.ReadOnly)); continue; }
            // A null text (use the default) is always counted as a change, even when the key is
            // absent already.
            if (text == null) { try { Set(root, path, null); res.Changed.Add(path); } catch (Exception ex) { res.Problems.Add((path, ex.Message)); } continue; }
            var p = Parse(d, text);
            if (!p.Ok) { res.Problems.Add((path, $"\"{d.Label}\" {p.Error}")); continue; }
            var same = Get(root, path);
            // Equal JSON text means nothing to write, so an unchanged field neither counts nor
            // triggers a write.
            if (same != null && same.ToJsonString() == p.Value!.ToJsonString()) continue;
            try { Set(root, path, p.Value); res.Changed.Add(path); }
            catch (Exception ex) { res.Problems.Add((path, ex.Message)); }
        }
        // One bad field cancels the whole save, so the file is never partly updated.
        if (res.Problems.Count > 0)
        {
            res.Error = string.Join("; ", res.Problems.Select(p => p.Error)) + " - nothing was saved";
            return res;
        }
        // Nothing differs: it reports success with the old revision, and no backup or write
        // happens.
        if (res.Changed.Count == 0) { res.Ok = true; res.Revision = doc.Revision; return res; }
        var jsonText = root.ToJsonString(new System.Text.Json.JsonSerializerOptions
            { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping })
            + Environment.NewLine;
        // The same checks the app runs at every start, so a bad value is caught
        // here, not at the next relaunch.
        try { SuiteConfig.Parse(jsonText, Environment.MachineName); }
        catch (Exception ex)
        {
            res.Error = "the Manager would not load the result: " + ex.Message + " - nothing was saved";
            return res;
        }
        // The file is checked a second time just before writing, to narrow the gap in which
        // another writer could be overwritten.
        if (File.Exists(file) && RevisionOf(File.ReadAllText(file)) != doc.Revision)
        {
            res.Conflict = true;
            res.Error = "manager-config.json changed while saving - nothing was saved";
            return res;
        }
        res.Backup = WriteAtomic(file, jsonText, now ?? DateTime.Now);
        res.Revision = RevisionOf(jsonText);
        res.Ok = true;
        return res;
    }

    /// <summary>
    /// Back up the file, write the text beside it, then move it onto the path:
    /// one rename swaps the whole document, so the reader sees the old settings
    /// or the new ones. Only the newest backups are kept.
    /// </summary>
    public static string? WriteAtomic(string file, string text, DateTime now)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(file))!;
        var name = Path.GetFileName(file);
        Directory.CreateDirectory(dir);
        string? backup = null;
        if (File.Exists(file))
        {
            // The timestamp sorts by name. The random suffix keeps two saves in the same second
            // from colliding.
            backup = $"{name}.bak-{now:yyyyMMddTHHmmss}-{RandomNumberGenerator.GetHexString(4, true)}";
            File.Copy(file, Path.Combine(dir, backup));
            // This listing already includes the backup just made. Ordinal order is oldest first,
            // so with 12 backups the first 2 are deleted and the newest 10 stay.
            var old = Directory.GetFiles(dir, name + ".bak-*").Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal).ToList();
            foreach (var extra in old.Take(Math.Max(0, old.Count - BackupsKept)))
            {
                try { File.Delete(Path.Combine(dir, extra!)); } catch { /* older backups are best-effort */ }
            }
        }
        // The temp file sits in the target directory so the move is a rename on the same volume.
        // The pid and random part keep concurrent writers apart.
        var temp = Path.Combine(dir, $".{name}.{Environment.ProcessId}.{RandomNumberGenerator.GetHexString(8, true)}.tmp");
        // Written as UTF-8 with no BOM.
        File.WriteAllText(temp, text, new UTF8Encoding(false));
        // Runs only after the backup, so a failure before this line leaves the original file in
        // place. A failed move deletes the temp file before the failure goes on to the caller.
        try { File.Move(temp, file, overwrite: true); }
        catch { File.Delete(temp); throw; }
        return backup;
    }

    /// <summary>One service, the columns the Manager's form shows, plus how it
    /// is started.</summary>
    public static EditRow ServiceRow(JsonObject o)
    {
        var row = EditRow.From(o, ServiceEditable);
        var vbs = Show(Get(o, "vbs"));
        var exe = Show(Get(o, "exe"));
        // Precedence is jevServe, then vbs, then exe; a service with none of them is shown as
        // watched only.
        row["start"] = Get(o, "jevServe") is JsonObject j
            ? "jev-serve.ps1 -Service " + Show(j["service"])
            : vbs.Length > 0 ? "vbs: " + Path.GetFileName(vbs)
            : exe.Length > 0 ? "exe: " + Path.GetFileName(exe)
            : "(watched only - no Start)";
        return row;
    }

    public static List<EditRow> ServiceRows(JsonObject root)
        => (Get(root, "services") as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(ServiceRow).ToList();

    /// <summary>The rows back as the services block - each service keeps the
    /// rest of what was written for it.</summary>
    public static (JsonArray? Services, string? Error) ServicesFromRows(IEnumerable<EditRow> rows)
    {
        var arr = new JsonArray();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var n = 0;
        foreach (var row in rows)
        {
            // n is 1-based and matches the row as the user counts it. The first bad row stops the
            // whole list.
            n++;
            // Starts from the row's Extra copy, so fields the grid does not show survive the round
            // trip.
            var o = (JsonObject)row.Extra.DeepClone();
            var name = row["name"].Trim();
            if (name.Length == 0 || name.Length > 60) return (null, $"service {n}: a name of 1-60 characters");
            // Names are compared case-insensitively, so "Hub" and "hub" count as the same service.
            if (!seen.Add(name)) return (null, $"service {n}: \"{name}\" is named twice");
            o["name"] = name;
            var port = row["port"].Trim();
            // An empty port writes nothing here, and an empty text field below is skipped the same
            // way.
            if (port.Length > 0)
            {
                if (!int.TryParse(port, out var p) || p < 1 || p > 65535)
                    return (null, $"service {n} ({name}): the port is 1-65535, or empty");
                o["port"] = p;
            }
            foreach (var f in new[] { "machine", "host", "kind" })
            {
                var v = row[f].Trim();
                if (v.Length == 0) continue;
                // A name is 1-64 characters, starting with a letter or digit.
                if (!System.Text.RegularExpressions.Regex.IsMatch(v, @"^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$"))
                    return (null, $"service {n} ({name}): {f} is a plain name (letters, digits, . _ -)");
                o[f] = v;
            }
            foreach (var f in new[] { "statusUrl", "versionUrl", "apiBase" })
            {
                var v = row[f].Trim();
                if (v.Length == 0) continue;
                if (!System.Text.RegularExpressions.Regex.IsMatch(v, @"^https?://[^\s/?#]+\S*$",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    return (null, $"service {n} ({name}): {f} must be an http:// or https:// address");
                o[f] = v;
            }
            arr.Add(o);
        }
        return (arr, null);
    }

    /// <summary>Write the services list back under the same compare-and-write
    /// rule as the scalar settings.</summary>
    public static ManagerSaveResult SaveServices(string file, string expectedRevision,
                                                 IEnumerable<EditRow> rows, DateTime? now = null)
    {
        var res = new ManagerSaveResult();
        // Rows are checked before the file is read, so a bad grid never touches the disk.
        var (arr, err) = ServicesFromRows(rows);
        if (arr is null)
        {
            res.Error = err + " - nothing was saved";
            res.Problems.Add(("services", err!));
            return res;
        }
        var doc = Load(file);
        if (!doc.Ok) { res.Error = doc.Error; return res; }
        if (doc.Revision != expectedRevision)
        {
            res.Conflict = true;
            res.Revision = doc.Revision;
            res.Error = "manager-config.json changed since this window read it - nothing was saved; the window re-read it, make the change again";
            return res;
        }
        var root = (JsonObject)doc.Root!.DeepClone();
        var current = Get(root, "services");
        // An unchanged list returns success without a write or a backup.
        if (current != null && current.ToJsonString() == arr.ToJsonString())
        {
            res.Ok = true; res.Revision = doc.Revision;
            return res;
        }
        Set(root, "services", arr);
        var jsonText = root.ToJsonString(new System.Text.Json.JsonSerializerOptions
            { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping })
            + Environment.NewLine;
        try { SuiteConfig.Parse(jsonText, Environment.MachineName); }
        catch (Exception ex)
        {
            res.Error = "the Manager would not load the result: " + ex.Message + " - nothing was saved";
            return res;
        }
        if (File.Exists(file) && RevisionOf(File.ReadAllText(file)) != doc.Revision)
        {
            res.Conflict = true;
            res.Error = "manager-config.json changed while saving - nothing was saved";
            return res;
        }
        res.Backup = WriteAtomic(file, jsonText, now ?? DateTime.Now);
        res.Revision = RevisionOf(jsonText);
        res.Changed.Add("services");
        res.Ok = true;
        return res;
    }

    /// <summary>A Services-tab tile is a web address to open - no app, no exe,
    /// no local window - however it gives its address (href, or port/path).</summary>
    public static bool IsBrowserTile(AppDef a)
        => string.IsNullOrWhiteSpace(a.Window)
           && string.IsNullOrWhiteSpace(a.Exe)
           && (!string.IsNullOrWhiteSpace(a.Href) || a.Port != null || !string.IsNullOrWhiteSpace(a.Path));

    /// <summary>A JSON value as the text it would be typed as; composite values
    /// come back as their JSON.</summary>
    public static string Show(JsonNode? v) => v is JsonValue x && x.TryGetValue<string>(out var s) ? s : (v?.ToJsonString() ?? "");

    /// <summary>
    /// Save refuses any path not listed here, and any entry whose read-only reason is set.
    /// </summary>
    public static readonly ManagerSettingDef[] Defs =
    {
        new("station.call", "Call letters", "Station header", "string",
            "The call sign the dashboard header shows.",
            JsonValue.Create("—"), null, null, null, false, false),
        new("station.city", "City", "Station header", "string", "The city of licence under the call letters.",
            JsonValue.Create(""), null, null, null, true, false),
        new("station.frequency", "Frequency", "Station header", "string", "The dial position, e.g. 99.9 FM.",
            JsonValue.Create(""), null, null, null, true, false),
        new("station.logo", "Station logo", "Station header", "path",
            "The station's logo file. Empty or missing = the type-only header.",
            JsonValue.Create(""), null, null, null, true, false),
        new("station.stationId", "Station id", "Station header", "string",
            "The station this desk belongs to.",
            JsonValue.Create(""), null, null, "identity - it must match the library's station id; set by the installer", false, false),
        new("branding.ownerName", "Owner name", "Owner branding", "string",
            "The owning company named beside its mark.",
            JsonValue.Create(""), null, null, null, true, false),
        new("branding.ownerLogo", "Owner logo", "Owner branding", "path", "The owner's mark. Empty = none.",
            JsonValue.Create(""), null, null, null, true, false),
        new("plant.hubUrl", "Fleet hub address", "Plant board", "url",
            "Studio Control's /api/state, read once per poll with no token. Empty = the machines are listed and never probed.",
            JsonValue.Create(""), null, null, null, true, false),
        new("plant.pollSeconds", "Plant poll", "Plant board", "int", "Seconds between hub reads (0 = the default, 20).",
            JsonValue.Create(20), 0, 600, null, false, false),
        new("startupGraceSeconds", "Logon quiet period", "Notifications", "int",
            "After an autostart, seconds the Manager watches without raising a balloon (0 = off). Covers a cold boot, when every service still reads as down.",
            JsonValue.Create(120), 0, 3600, null, false, false),
        new("updates.supabaseUrl", "Update feed", "Updates", "url", "Where the module catalogue is read.",
            JsonValue.Create(""), null, null, "installer / admin only - the update feed is not a desk setting", false, false),
        new("updates.anonKey", "Update feed key", "Updates", "secret", "The feed's publishable key (public by design).",
            null, null, null, "installer / admin only", false, true),
    };

    /// <summary>
    /// The services rows, for the Manager window's grid: the flat editor face
    /// of the services list.
    /// </summary>
    public static readonly ListColumn[] ServiceColumns =
    {
        new("name", "Name", 170, false),
        new("port", "Port", 55, false),
        new("machine", "Machine", 120, false),
        new("host", "Remote host", 110, false),
        new("kind", "Kind", 55, false),
        new("statusUrl", "Status URL", 220, false),
        new("versionUrl", "Version URL", 150, false),
        new("apiBase", "API base (sync)", 140, false),
        new("start", "How it starts", 170, true),
    };

    /// <summary>
    /// Only these keys come from the grid. "start" is derived in ServiceRow and never written back.
    /// </summary>
    static readonly string[] ServiceEditable = { "name", "port", "machine", "host", "kind", "statusUrl", "versionUrl", "apiBase" };
}
