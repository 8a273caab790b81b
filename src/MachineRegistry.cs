using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VallaVo.Manager;

/// <summary>The machine registry's reading, validation and writing.</summary>
public static class MachineRegistry
{
    /// <summary>The editable registry columns: the key the library record carries, the header, the width.</summary>
    public static readonly ListColumn[] Columns =
    [
        new("id", "Id", 130),
        new("name", "Name", 140),
        new("host", "Windows host", 110),
        new("lan", "Office LAN", 110),
        new("aoip", "AoIP", 110),
        new("critical", "Critical", 60),
        new("agent", "Agent", 55),
        new("state", "State", 90),
        new("room", "Room", 90),
        new("role", "Role", 260),
    ];

    /// <summary>The states the registry knows.</summary>
    public static readonly string[] States = ["active", "planned", "unconfigured"];

    /// <summary>The origin of the library the manager reads the registry from: the same one the station
    /// identity reads, or the local library on 8107.</summary>
    public static string LibraryOrigin(SuiteConfig cfg)
    {
        var url = StationIdentityProbe.UrlFor(cfg);
        // A URL that is not absolute falls back to the local library.
        return Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.GetLeftPart(UriPartial.Authority)
            : "http://127.0.0.1:8107";
    }

    /// <summary>Reads the JSON answer: the registry and its revision, the adopt suggestions for the copies'
    /// machines the registry never named, and the comparison against the copies.</summary>
    public static MachineRegistryDoc Parse(string json)
    {
        var doc = new MachineRegistryDoc();
        JsonObject? root;
        try
        {
            root = JsonNode.Parse(json) as JsonObject;
        }
        catch (Exception ex)
        {
            doc.Error = "unreadable answer: " + ex.Message;
            return doc;
        }
        if (root is null)
        {
            doc.Error = "the library answered, but not with the registry";
            return doc;
        }
        // An error key stops the parse before anything else is read, even when the answer also
        // carries a revision.
        if (root["error"] is not null)
        {
            doc.Error = T(root["error"]);
            return doc;
        }
        doc.Revision = T(root["revision"]);
        doc.Says = T(root["says"]);
        doc.Set = root["set"] is JsonValue set && set.TryGetValue<bool>(out var s) && s;
        doc.EditedOn = T(root["editedOn"]);
        if (root["registry"] is JsonArray reg)
            foreach (var m in reg.OfType<JsonObject>())
                doc.Registry.Add((JsonObject)m.DeepClone());
        if (root["adopt"] is JsonArray adopt)
            foreach (var m in adopt.OfType<JsonObject>())
                doc.Adopt.Add((JsonObject)m.DeepClone());
        if (root["copies"] is JsonArray copies)
            foreach (var c in copies.OfType<JsonObject>())
                doc.Copies.Add(new MachineCopy { App = T(c["app"]), Key = T(c["key"]), File = T(c["file"]),
                    ReadBy = T(c["readBy"]), Rows = c["rows"] is JsonArray rows ? rows.Count : 0,
                    Retire = T(c["retire"]), Error = T(c["error"]) });
        if (root["compare"] is JsonArray compare)
            foreach (var c in compare.OfType<JsonObject>())
                doc.Compare.Add(new MachineCompare { Id = T(c["id"]), App = T(c["app"]), Field = T(c["field"]),
                    State = T(c["state"]), Registry = T(c["registry"]), Value = T(c["value"]) });
        if (root["left"] is JsonArray left)
            foreach (var l in left)
                doc.Left.Add(T(l));
        if (root["adoptWarnings"] is JsonArray warns)
            foreach (var w in warns)
                doc.AdoptWarnings.Add(T(w));
        if (root["counts"] is JsonObject counts)
        {
            doc.Agrees = N(counts["agrees"]);
            doc.Differs = N(counts["differs"]);
            doc.Missing = N(counts["missing"]);
            doc.CopyOnly = N(counts["copyOnly"]);
        }
        // A doc is usable only with a revision, because the save is made under it; the parsed
        // lists stay filled even when Ok is false.
        doc.Ok = doc.Revision.Length > 0;
        if (!doc.Ok)
            doc.Error = "the answer carried no revision";
        return doc;
    }

    /// <summary>
    /// A missing node reads as "", a string as itself, a bool as "true" or "false", and anything
    /// else as its JSON text, e.g. 3 becomes "3".
    /// </summary>
    static string T(JsonNode? n) => n switch
    {
        null => "",
        JsonValue v when v.TryGetValue<string>(out var s) => s,
        JsonValue v when v.TryGetValue<bool>(out var b) => b ? "true" : "false",
        _ => n.ToJsonString(),
    };

    /// <summary>
    /// A missing count, or one that is not an int, reads as 0.
    /// </summary>
    static int N(JsonNode? n) => n is JsonValue v && v.TryGetValue<int>(out var i) ? i : 0;

    /// <summary>The message the Adopt button leaves in the bar: how many proposed records were typed in,
    /// led by the warnings the adoption left; it warns when there are any.</summary>
    public static (string Bar, bool Warn) AdoptMessage(MachineRegistryDoc d)
    {
        var note = d.AdoptWarnings.Count > 0
            ? "CHECK FIRST: " + string.Join(" ", d.AdoptWarnings) + " " : "";
        return (note + $"Typed {d.Adopt.Count} machine(s) in from the copies (Studio Control's first: it alone " +
                      "knows the Windows host and the agent). NOT saved - check them, then Save the registry.",
                d.AdoptWarnings.Count > 0);
    }

    /// <summary>One row as the record the library keeps: every column the grid owns, in its order.</summary>
    public static EditRow RowOf(JsonObject m) => EditRow.From(m, Columns.Select(c => c.Key));

    /// <summary>The grid's rows as the library's records - validated here, so the library never gets a bad
    /// write. The id is held to the chars a key needs; an address is only kept when it is IPv4.
    /// Blank cells are left out.</summary>
    /// <returns>The records in row order, or the reason the save stops here.</returns>
    public static (JsonArray? Records, string? Error) Validate(IEnumerable<EditRow> rows)
    {
        var records = new JsonArray();
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int n = 0;
        var ipv4 = new System.Text.RegularExpressions.Regex(@"^\d{1,3}(\.\d{1,3}){3}$");
        foreach (var row in rows)
        {
            n++;
            // Rows are counted from 1, so the message names the row as the user sees it.
            var at = $"machine {n}";
            var id = row["id"].Trim();
            // The id is 1 to 40 characters and cannot start with a dash; the first row that fails
            // ends the whole validation.
            if (!System.Text.RegularExpressions.Regex.IsMatch(id, "^[a-z0-9][a-z0-9-]{0,39}$"))
                return (null, $"{at}: the id is lower-case letters, digits and dashes (e.g. studio-a)");
            // Duplicates are caught on the trimmed id, so "studio-a " and "studio-a" clash.
            if (!ids.Add(id))
                return (null, $"{at}: the id \"{id}\" is used twice");
            var name = row["name"].Trim();
            if (!System.Text.RegularExpressions.Regex.IsMatch(name, @"^[A-Za-z0-9][A-Za-z0-9 _-]{0,39}$"))
                return (null, $"{at} ({id}): the name is letters, digits, spaces, _ and - (at most 40)");
            var rec = new JsonObject { ["id"] = id, ["name"] = name };
            var host = row["host"].Trim();
            if (host.Length > 0)
            {
                // A host of 1 to 15 characters that cannot start with a dash. A blank host is
                // simply left out of the record.
                if (!System.Text.RegularExpressions.Regex.IsMatch(host, @"^[A-Za-z0-9][A-Za-z0-9-]{0,14}$"))
                    return (null, $"{at} ({id}): the Windows host is a computer name of at most 15 characters");
                rec["host"] = host;
            }
            var role = row["role"].Trim();
            if (role.Length > 200)
                return (null, $"{at} ({id}): the role is at most 200 characters");
            if (role.Length > 0)
                rec["role"] = role;
            // Both addresses follow the same rule, and a blank one is skipped rather than
            // rejected.
            foreach (var (key, label) in new[] { ("lan", "the office LAN"), ("aoip", "the AoIP") })
            {
                string addr = row[key].Trim();
                if (addr.Length == 0) continue;
                // The regex already limits each part to one to three digits, so int.Parse cannot
                // throw here; this check then rejects parts above 255, e.g. 10.0.0.256. Leading
                // zeros such as 010 still pass.
                if (!ipv4.IsMatch(addr) || addr.Split('.').Any(p => int.Parse(p) > 255))
                    return (null, $"{at} ({id}): {label} address is IPv4 (e.g. 10.0.0.87)");
                rec[key] = addr;
            }
            foreach (var key in new[] { "critical", "agent" })
            {
                var text = row[key].Trim().ToLowerInvariant();
                if (text is not "" and not "false" and not "no" and not "0" and not "true" and not "yes" and not "1")
                    return (null, $"{at} ({id}): {key} is true or false");
                // Only true is written. False and blank both leave the key out of the record.
                if (text is "true" or "yes" or "1") rec[key] = true;
            }
            var state = row["state"].Trim();
            if (state.Length > 0)
            {
                // States.Contains is case-sensitive, so "Active" is rejected.
                if (!States.Contains(state))
                    return (null, $"{at} ({id}): state is one of {string.Join(", ", States)}");
                rec["state"] = state;
            }
            var room = row["room"].Trim();
            if (room.Length > 60)
                return (null, $"{at} ({id}): the room is at most 60 characters");
            if (room.Length > 0)
                rec["room"] = room;
            records.Add(rec);
        }
        return (records, null);
    }

    /// <summary>The settings write the manager makes: only the key it edits (plant.machines carries the whole
    /// list as one value), under the revision that was read.</summary>
    public static string Body(string revision, JsonArray records) =>
        new JsonObject
        {
            ["expectedRevision"] = revision,
            ["changes"] = new JsonObject { ["plant.machines"] = records.DeepClone() },
        }.ToJsonString();

    /// <summary>Fetches the registry for the dialog.</summary>
    public static async Task<MachineRegistryDoc> ReadAsync(HttpClient http, string origin)
    {
        try
        {
            using var res = await http.GetAsync(origin + "/api/plant/machines").ConfigureAwait(false);
            var doc = Parse(await res.Content.ReadAsStringAsync().ConfigureAwait(false));
            // An error message from the library wins over the bare HTTP status.
            if (!res.IsSuccessStatusCode && doc.Error.Length == 0)
                doc.Error = $"HTTP {(int)res.StatusCode} from the library";
            return doc;
        }
        catch (Exception ex)
        {
            // The innermost exception is used because its message names the real cause, such as a
            // refused connection.
            return new MachineRegistryDoc { Error = "the library at " + origin + " did not answer: "
                                                    + ex.GetBaseException().Message };
        }
    }

    /// <summary>Saves the registry; the note is the library's restart note, its error, or the bare
    /// status.</summary>
    public static async Task<(bool Ok, string Note)> SaveAsync(HttpClient http, string origin, string body)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Put, origin + "/api/settings/library");
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            using var res = await http.SendAsync(req).ConfigureAwait(false);
            var text = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
            JsonObject? node = null;
            // A body that is not JSON does not change the outcome; only the note falls back.
            try { node = JsonNode.Parse(text) as JsonObject; } catch { /* the note falls back to the bare status */ }
            return res.IsSuccessStatusCode
                ? (true, T(node?["restartNote"]) is { Length: > 0 } note ? note : "saved")
                : (false, T(node?["error"]) is { Length: > 0 } err ? err : $"HTTP {(int)res.StatusCode}");
        }
        catch (Exception ex)
        {
            return (false, "the library at " + origin + " did not answer: " + ex.GetBaseException().Message);
        }
    }
}
