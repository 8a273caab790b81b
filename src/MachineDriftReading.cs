using System;
using System.Collections.Generic;
using System.Text.Json;

namespace VallaVo.Manager;

/// <summary>
/// What GET /machines/drift answered - the machine registry read from every copy at
/// once, set against what the library itself holds.
///
/// A sibling of <see cref="PlantRegistryReading"/>, not a member of it: asking for
/// drift costs one HTTP call per copy per machine, so the plant diagram's own
/// desk-sweep never pays it. Only the Machines window - the panel whose one job is
/// "is every copy answering the same?" - asks.
/// </summary>
public sealed class MachineDriftReading
{
    public bool Reachable { get; init; }
    public string Error { get; init; } = "";
    public DateTime At { get; init; }

    /// <summary>The answer the copies were compared against: the library's own,
    /// or `adoption` when it holds none - in which case the comparison cannot MISS
    /// and the words say so.</summary>
    public string Reference { get; init; } = "";

    public int ReferenceCount { get; init; }

    /// <summary>The library's plain account - findings, not a pass.</summary>
    public string Says { get; init; } = "";

    /// <summary>
    /// The lists default to empty, so a Failed reading can be painted without null checks.
    /// </summary>
    public List<Copy> ByCopy { get; init; } = [];
    public List<Identity> Identities { get; init; } = [];
    public List<Row> Rows { get; init; } = [];

    /// <summary>One copy of the registry (or the word that it is gone).</summary>
    public sealed class Copy
    {
        public string Key { get; init; } = "";
        public string App { get; init; } = "";
        public string Error { get; init; } = "";
        /// <summary>
        /// Read is true only when the copy gave "rows" as a JSON number, so a copy that counted
        /// zero rows differs from one that gave no count.
        /// </summary>
        public bool Read { get; init; }
        public int Rows { get; init; }
        public int Agrees { get; init; }
        public int Differs { get; init; }
        public int UnsetHere { get; init; }
        public int Missing { get; init; }
        public int CopyOnly { get; init; }
    }

    /// <summary>An id whose identity fields the copies read differently.</summary>
    public sealed record Identity(string Id, string Host, string From, string Why);

    /// <summary>One id x field compared across the copies.</summary>
    public sealed record Row(string Id, string Copy, string App, string Field,
        string State, string Registry, string Value);

    /// <summary>A reading that could not be had, with the reason why.</summary>
    public static MachineDriftReading Failed(string why, DateTime at) =>
        new() { Reachable = false, Error = why, At = at };

    /// <summary>
    /// Never throws: malformed JSON, a refusal or a missing drift section all come back as a Failed
    /// reading carrying the same time stamp.
    /// </summary>
    public static MachineDriftReading Parse(string json, DateTime at)
    {
        try
        {
            // The document is disposed on return, so every value is copied out as a string or
            // number first; no JsonElement outlives this method.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return Failed("the library answered, but not with the machine registry", at);
            // An "error" string in the answer wins even if a drift section is also present.
            if (root.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
                return Failed(e.GetString() ?? "the library refused", at);
            // Without a drift object there is nothing to compare, and the words tell the desk that
            // the library cannot compare copies.
            if (!root.TryGetProperty("drift", out var d) || d.ValueKind != JsonValueKind.Object)
                return Failed("this library does not compare the copies yet (no drift in its answer - restart it onto a build with feat/machine-registry-readers)", at);

            // Registry and value may arrive as booleans or numbers, not just strings. Booleans
            // become "true"/"false", null and absent become "", and other kinds keep their raw
            // JSON text, so 3 becomes "3".
            static string Txt(JsonElement e, string p) =>
                !e.TryGetProperty(p, out var v) ? "" : v.ValueKind switch
                {
                    JsonValueKind.String => v.GetString() ?? "",
                    JsonValueKind.True => "true",
                    JsonValueKind.False => "false",
                    JsonValueKind.Null => "",
                    _ => v.ToString(),
                };

            var byCopy = new List<Copy>();
            // A missing or non-array section gives an empty list rather than a failure, so one
            // absent section never hides the others.
            if (d.TryGetProperty("byCopy", out var bc) && bc.ValueKind == JsonValueKind.Array)
                foreach (var c in bc.EnumerateArray())
                    byCopy.Add(new Copy
                    {
                        Key = PlantRegistryReading.S(c, "copy"),
                        App = PlantRegistryReading.S(c, "app"),
                        Error = PlantRegistryReading.S(c, "error"),
                        Read = c.TryGetProperty("rows", out var r) && r.ValueKind == JsonValueKind.Number,
                        Rows = PlantRegistryReading.N(c, "rows"),
                        Agrees = PlantRegistryReading.N(c, "agrees"),
                        Differs = PlantRegistryReading.N(c, "differs"),
                        UnsetHere = PlantRegistryReading.N(c, "unsetHere"),
                        Missing = PlantRegistryReading.N(c, "missing"),
                        CopyOnly = PlantRegistryReading.N(c, "copyOnly"),
                    });

            var identities = new List<Identity>();
            if (d.TryGetProperty("identity", out var id) && id.ValueKind == JsonValueKind.Array)
                foreach (var i in id.EnumerateArray())
                    identities.Add(new Identity(PlantRegistryReading.S(i, "id"),
                        PlantRegistryReading.S(i, "host"),
                        PlantRegistryReading.S(i, "from"),
                        PlantRegistryReading.S(i, "why")));

            var rows = new List<Row>();
            if (d.TryGetProperty("rows", out var rs) && rs.ValueKind == JsonValueKind.Array)
                foreach (var r in rs.EnumerateArray())
                    rows.Add(new Row(PlantRegistryReading.S(r, "id"),
                        PlantRegistryReading.S(r, "copy"),
                        PlantRegistryReading.S(r, "app"),
                        PlantRegistryReading.S(r, "field"),
                        PlantRegistryReading.S(r, "state"),
                        Txt(r, "registry"),
                        Txt(r, "value")));

            return new MachineDriftReading
            {
                Reachable = true,
                At = at,
                Reference = PlantRegistryReading.S(d, "reference"),
                ReferenceCount = PlantRegistryReading.N(d, "referenceCount"),
                Says = PlantRegistryReading.S(d, "says"),
                ByCopy = byCopy,
                Identities = identities,
                Rows = rows,
            };
        }
        catch (System.Exception e)
        {
            // The exception message is kept in the words so the desk can see why the answer could
            // not be read.
            return Failed("unreadable answer: " + e.Message, at);
        }
    }
}
