// Screens: the view models each panel of the console is rendered from.
using System.Text;
using System.Text.Json;

namespace VallaVo.Manager;

/// <summary>Tiny guards for reading JSON: absent or wrong-kind -> a safe empty.</summary>
internal static class J
{
    /// <summary>
    /// Only a present, non-null value counts, so an explicit JSON null reads the same as a missing
    /// property.
    /// </summary>
    public static bool Has(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p) && p.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined);

    /// <summary>
    /// Only a JSON string counts: a number such as 42 gives "", not "42". Use Raw when the field
    /// may arrive either way.
    /// </summary>
    public static string Str(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? (p.GetString() ?? "") : "";

    /// <summary>
    /// Numbers come back as their raw JSON text, so 128 gives "128" and 1.50 keeps its trailing
    /// zero. Booleans, objects and arrays give "".
    /// </summary>
    public static string Raw(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p) ? p.ValueKind switch { JsonValueKind.String => p.GetString() ?? "", JsonValueKind.Number => p.GetRawText(), _ => "" } : "";

    /// <summary>
    /// Null means absent or not a JSON number, so a quoted "42" gives null rather than 42.
    /// </summary>
    public static double? Num(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number ? p.GetDouble() : null;

    /// <summary>
    /// Only the literals true and false count: the strings "true" or "1" give null, which callers
    /// must treat as unknown rather than false.
    /// </summary>
    public static bool? Bool(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p) ? p.ValueKind == JsonValueKind.True ? true : p.ValueKind == JsonValueKind.False ? false : null : null;

    /// <summary>
    /// Null unless the property is a JSON object, so callers test HasValue before reading from it.
    /// </summary>
    public static JsonElement? Obj(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Object ? p : null;

    /// <summary>
    /// A missing or non-array property gives an empty sequence, so callers can loop without checks.
    /// The list is built at once, but its elements still belong to the parsed document and must be
    /// read before that document is disposed.
    /// </summary>
    public static IEnumerable<JsonElement> Arr(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Array ? p.EnumerateArray().ToList() : [];
}

/// <summary>One typed pill (tone drives the colour; tip the hover).</summary>
public sealed record ScChip(string Text, string Tone = "", string? Tip = null);

/// <summary>One fact row: a label, a value, a tone.</summary>
public sealed record ScFact(string Label, string Value, string Tone = "", string? Tip = null);

/// <summary>One network row: a machine's NIC with its latency and the latency's tone.</summary>
public sealed record ScNet(string Label, string Ip, string Lat, string LatTone);

/// <summary>The on-air progress bar data.</summary>
public sealed class ScProgress
{
    public string Left { get; init; } = "";
    public string Right { get; init; } = "";
    public double Pct { get; init; }
    public bool Over { get; init; }
}

/// <summary>The ON-AIR view model.</summary>
public sealed class ScOnAir
{
    public ScChip? Source { get; set; }
    public List<ScChip> Pills { get; } = [];
    public List<ScChip> TopChips { get; } = [];
    public string? Empty { get; set; }
    public string Title { get; set; } = "";
    public string Artist { get; set; } = "";
    public ScProgress? Progress { get; set; }
    public string NextDetail { get; set; } = "";
    public string? NextArtist { get; set; }
    public string? NextTitle { get; set; }
    public List<ScFact> Facts { get; } = [];
    public List<ScChip> ProcChips { get; } = [];
}

/// <summary>One stream mount: its pills, listeners, peak, bitrate and title.</summary>
public sealed class ScMount
{
    public string Mount { get; set; } = "";
    public List<ScChip> Chips { get; } = [];
    public string Listeners { get; set; } = "";
    public string Peak { get; set; } = "";
    public string Kbps { get; set; } = "";
    public string Title { get; set; } = "";
}

public sealed class ScStreamView
{
    /// <summary>
    /// Stays "UNKNOWN" in the muted tone until a status read replaces it.
    /// </summary>
    public ScChip Pill { get; set; } = new("UNKNOWN", "mut");
    public List<ScChip> ErrorChips { get; } = [];
    public string? Error { get; set; }
    public List<ScMount> Mounts { get; } = [];
    public List<ScChip> Foot { get; } = [];
}

/// <summary>One Cart Sync row: the cue's name with its cart number, when and why.</summary>
public sealed record ScSyncRow(string Kind, string Tone, string Name, string NameTip, string Cart, string When, string Why, string WhyTip);

public sealed class ScSyncView
{
    public List<ScChip> Pills { get; } = [];
    public List<ScChip> Chips { get; } = [];
    public string? Error { get; set; }
    public string? OkLine { get; set; }
    public List<ScSyncRow> Rows { get; } = [];
    public List<ScChip> Foot { get; } = [];
}

public sealed class ScEngineView
{
    public List<ScChip> Pills { get; } = [];
    public List<ScChip> Chips { get; } = [];
    public string? BeatTitle { get; set; }
    public List<ScChip> AlertChips { get; } = [];
}

/// <summary>One button in an agent's card.</summary>
public sealed class ScCommand
{
    public string AgentId { get; init; } = ""; public string Id { get; init; } = ""; public string Label { get; init; } = ""; public bool MachineConfirm { get; init; }
    public bool GuardLive { get; init; } public string GuardProc { get; init; } = "";
}

/// <summary>One job shown in an agent's card: a header, a tone and its output tail.</summary>
public sealed class ScJob
{
    public string Header { get; init; } = ""; public string Tone { get; init; } = ""; public string Tail { get; init; } = "";
}

/// <summary>A machine's agent: its load, chips, watched items, commands, results and jobs.</summary>
public sealed class ScAgent
{
    public bool Offline { get; set; } public double? Cpu { get; set; } public double? Mem { get; set; } public bool ClaudeTask { get; set; }
    public string CpuText { get; set; } = ""; public string MemText { get; set; } = "";
    public List<ScChip> Chips { get; } = []; public List<ScChip> Watch { get; } = [];
    public List<ScCommand> Commands { get; } = []; public List<ScChip> Results { get; } = []; public List<ScJob> Jobs { get; } = [];
}

public sealed class ScMachine
{
    public string Id { get; set; } = ""; public string AgentId { get; set; } = ""; public string Name { get; set; } = ""; public bool Critical { get; set; }
    /// <summary>
    /// Stays "UNKNOWN" in the muted tone until a status read replaces it.
    /// </summary>
    public ScChip Pill { get; set; } = new("UNKNOWN", "mut"); public string Role { get; set; } = "";
    public List<ScNet> Nets { get; } = []; public string StateChip { get; set; } = "";
    public bool Self { get; set; } public ScAgent? Agent { get; set; }
}

/// <summary>The Dante bridge view: its device label, state pill, role, its own NICs with latency, and chips.</summary>
public sealed class ScDante
{
    /// <summary>
    /// Stays "UNKNOWN" in the muted tone until a status read replaces it.
    /// </summary>
    public string Label { get; set; } = ""; public bool Missing { get; set; } public ScChip Pill { get; set; } = new("UNKNOWN", "mut");
    public string Role { get; set; } = ""; public List<ScNet> Nets { get; } = [];
    public List<ScChip> Chips { get; } = []; public bool Critical { get; set; }
}
