using System.Linq;
using System.Text.Json;

namespace VallaVo.Manager;

/// <summary>
/// The library's brief machine registry (GET /api/plant/machines?brief=1): whether it is set,
/// and each machine's id, name, role, addresses, state and Windows host. Never null fields -
/// a reading that could not be had carries its reason in Error.
/// </summary>
public sealed class PlantRegistryReading
{
    public bool Reachable { get; init; }
    public string Error { get; init; } = "";
    /// <summary>The library holds a registry (Settings > Machines was saved).</summary>
    public bool Set { get; init; }
    public DateTime At { get; init; }
    public List<Machine> Machines { get; init; } = [];

    /// <summary>One registry machine as the brief gives it; an absent field is "".</summary>
    public sealed record Machine(string Id, string Name, string Role, string Lan, string Aoip, string State, string Host);

    public static PlantRegistryReading Failed(string why, DateTime at) => new() { Reachable = false, Error = why, At = at };

    /// <summary>Never throws. The library's own error wins; a body with no machines list is not
    /// a registry.</summary>
    public static PlantRegistryReading Parse(string json, DateTime at)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
                return Failed(e.GetString() ?? "the library refused", at);
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("machines", out var ms) || ms.ValueKind != JsonValueKind.Array)
                return Failed("the library answered, but not with the machine registry", at);
            return new PlantRegistryReading
            {
                Reachable = true,
                At = at,
                Set = root.TryGetProperty("set", out var set) && set.ValueKind == JsonValueKind.True,
                Machines = ms.EnumerateArray().Where(m => m.ValueKind == JsonValueKind.Object)
                    .Select(m => new Machine(S(m, "id"), S(m, "name"), S(m, "role"), S(m, "lan"), S(m, "aoip"), S(m, "state"), S(m, "host")))
                    .ToList(),
            };
        }
        catch (Exception ex) { return Failed("unreadable answer: " + ex.Message, at); }
    }

    /// <summary>A string member, or "" when it is absent or not a string.</summary>
    public static string S(JsonElement e, string name) => J.Str(e, name);

    /// <summary>A whole-number member, or 0 when it is absent or not an int.</summary>
    public static int N(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : 0;
}
