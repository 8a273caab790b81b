/*
 * Reads the sync service's JSON without throwing on missing or mistyped fields: the SJ helpers
 * return "", null, a caller's default or the default element instead. Int and Utc parse through
 * Text, so a value sent as a JSON number or as a string reads the same. SyncJobInfo carries one
 * job's fields, with empty strings rather than null for absent text.
 */
using System.Globalization;
using System.Text.Json;

namespace VallaVo.Manager;

/// <summary>Lenient readers for the sync service's JSON.</summary>
internal static class SJ
{
    /// <summary>A string, number or boolean as text; "" when absent.</summary>
    public static string Text(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v))
            return "";
        // Numbers keep their raw text, so 1.50 stays "1.50"; null, arrays and objects give "".
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? "",
            JsonValueKind.Number => v.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => ""
        };
    }

    /// <summary>A boolean, a non-zero number, or "true"/"yes"/"on"/"1".</summary>
    public static bool Bool(JsonElement e, string name, bool dflt = false)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v))
            return dflt;
        switch (v.ValueKind)
        {
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            case JsonValueKind.Number:
                // Any non-zero number is true: 2 or -0.5 give true, 0 gives false.
                return v.TryGetDouble(out var d) && d != 0d;
            case JsonValueKind.String:
                // Compared after trimming and lowercasing, so " Yes " is true; any other text,
                // such as "no" or "2", is false rather than the default.
                var text = (v.GetString() ?? "").Trim().ToLowerInvariant();
                return text == "true" || text == "yes" || text == "on" || text == "1";
            default:
                // Null, arrays and objects fall back to the caller's default.
                return dflt;
        }
    }

    /// <summary>
    /// Only whole numbers parse: a value of 1.5 or "3e2" gives null.
    /// </summary>
    public static int? Int(JsonElement e, string name) =>
        int.TryParse(Text(e, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            ? n
            : null;

    public static DateTime? Utc(JsonElement e, string name) => Utc(Text(e, name));

    /// <summary>A timestamp read as UTC when it carries no offset.</summary>
    public static DateTime? Utc(string s)
    {
        // A timestamp without an offset is taken as UTC; one with an offset is converted, so a
        // +02:00 time comes back two hours earlier.
        if (s.Length <= 0
            || !DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeUniversal, out var at))
        {
            return null;
        }
        return at.UtcDateTime;
    }

    /// <summary>A nested object, or the default element when absent.</summary>
    public static JsonElement Obj(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object
            || !e.TryGetProperty(name, out var v)
            || v.ValueKind != JsonValueKind.Object)
        {
            // The default element has kind Undefined, so passing it into Text, Bool or Obj again
            // returns "", the default or another default element, letting nested reads chain over
            // absent objects.
            return default;
        }
        return v;
    }
}

/// <summary>
/// One sync job as reported by the sync service's API.
/// </summary>
public sealed class SyncJobInfo
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Cart { get; init; } = "";
    public bool Enabled { get; init; }
    public DateTime? NextRunAtUtc { get; init; }
    public DateTime? LastRunAtUtc { get; init; }
    public string LastOutcome { get; init; } = "";

    public bool Running { get; init; }
    public DateTime? WaitingUntilUtc { get; init; }
    public DateTime? WaitingAirAtUtc { get; init; }
    public string WaitingReason { get; init; } = "";

    public DateTime? WaitingSinceUtc { get; init; }

    public DateTime? WatchingUntilUtc { get; init; }

    public DateTime? LastSourceUtc { get; init; }

    public bool LockOurs { get; init; }
    public bool LockOk { get; init; }

    public string LockFile { get; init; } = "";
    public string LockWriter { get; init; } = "";

    public string LastPlacedDest { get; init; } = "";
    public string AirTime { get; init; } = "";
    public DateTime? LastPlacedAtUtc { get; init; }
}
