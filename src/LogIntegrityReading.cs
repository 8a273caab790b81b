/*
 * Turns the integrity brief into an immutable reading made of a top-level state, level and alert
 * flag plus optional per-day briefs for today and tomorrow. Parse requires an object root with
 * string "state" and "level". If those are absent, or anything throws, it returns a Failed
 * reading, so callers always get an instance and check Reachable. The remaining fields are read
 * through the TrafficReadinessReading helpers and none of them is required. NotifyLevel is derived
 * only from the library's level string.
 */
using System.Text.Json;

namespace VallaVo.Manager;

/// <summary>
/// One reading of the library's UNAUTHORIZED-entries check: did anyone change today's or tomorrow's log
/// without an audited, signed-in edit. The tray echoes the library's finding; it does not recompute whether
/// a change was authorized.
/// </summary>
public sealed class LogIntegrityReading
{
    /// <summary>
    /// Only Failed readings leave this false; every reading built by a successful Parse sets it to
    /// true.
    /// </summary>
    public bool Reachable { get; init; }
    public DateTime ReadAt { get; init; }
    /// <summary>
    /// Filled only by Failed and empty on parsed readings.
    /// </summary>
    public string Error { get; init; } = "";
    /// <summary>
    /// Stays "unknown" on failed readings; on parsed ones it is whatever string the library sent.
    /// </summary>
    public string State { get; init; } = "unknown";
    /// <summary>
    /// Only "critical" and "warning" raise NotifyLevel; any other value, including empty, maps to
    /// Ok.
    /// </summary>
    public string Level { get; init; } = "";
    public string Date { get; init; } = "";
    public string Text { get; init; } = "";
    /// <summary>
    /// Kept as the library's raw string; nothing here parses it as a time.
    /// </summary>
    public string CheckedAt { get; init; } = "";
    public string NextRunAt { get; init; } = "";
    /// <summary>
    /// Read from the top-level "alert" field, not recomputed from the day briefs.
    /// </summary>
    public bool Alert { get; init; }         // today or tomorrow is critical - the balloon's gate
    public bool Armed { get; init; }
    /// <summary>
    /// Null when the brief has no "today" object; the same rule applies to Tomorrow.
    /// </summary>
    public IntegrityDayBrief? Today { get; init; }
    public IntegrityDayBrief? Tomorrow { get; init; }

    /// <summary>
    /// State is "unknown" and Level stays empty, so NotifyLevel for a failed reading is Ok.
    /// </summary>
    public static LogIntegrityReading Failed(string why, DateTime now)
        => new() { Reachable = false, Error = why, State = "unknown", ReadAt = now };

    public static LogIntegrityReading Parse(string json, DateTime now)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            // This shape check separates "answered with something else" from genuinely unreadable
            // JSON, which is caught below.
            if (r.ValueKind != JsonValueKind.Object
                || !r.TryGetProperty("state", out var state) || state.ValueKind != JsonValueKind.String
                || !r.TryGetProperty("level", out var level) || level.ValueKind != JsonValueKind.String)
                return Failed("the library answered, but not with an unauthorized-entry brief", now);

            // Beyond the checked state and level, fields come through the shared helpers, so
            // missing ones do not fail the parse.
            return new LogIntegrityReading
            {
                Reachable  = true,
                ReadAt     = now,
                State      = state.GetString() ?? "unknown",
                Level      = level.GetString() ?? "",
                Alert      = TrafficReadinessReading.B(r, "alert"),
                Date       = TrafficReadinessReading.S(r, "date"),
                Text       = TrafficReadinessReading.S(r, "text"),
                CheckedAt  = TrafficReadinessReading.S(r, "checkedAt"),
                Armed      = TrafficReadinessReading.B(r, "armed"),
                NextRunAt  = TrafficReadinessReading.S(r, "nextRunAt"),
                Today      = IntegrityDayBrief.From(r, "today"),
                Tomorrow   = IntegrityDayBrief.From(r, "tomorrow"),
            };
        }
        catch (Exception e)
        {
            // Catches JSON syntax errors and anything thrown while reading fields, and reports the
            // exception's own message.
            return Failed("unreadable answer: " + e.Message, now);
        }
    }

    /// The library's level: critical, warning, else Ok (also when the library is unreachable).
    public NotifyLevel NotifyLevel => Reachable
        ? Level == "critical" ? NotifyLevel.Critical
        : Level == "warning" ? NotifyLevel.Warn : NotifyLevel.Ok
        : NotifyLevel.Ok;
}

/// <summary>
/// One day's section of the brief, built only when that section is a JSON object.
/// </summary>
public sealed class IntegrityDayBrief
{
    public string Date { get; init; } = "";
    public string State { get; init; } = "";     // ok | findings | no-log | unchecked | error
    public string Level { get; init; } = "";
    public bool Alert { get; init; }
    public string Text { get; init; } = "";
    public string CheckedAt { get; init; } = "";
    /// <summary>
    /// A missing or unreadable count becomes 0, so an absent count looks the same as zero findings;
    /// Warn and OnairUnaudited follow the same rule.
    /// </summary>
    public int Crit { get; init; }
    public int Warn { get; init; }
    public int OnairUnaudited { get; init; }

    /// <summary>
    /// Returns null when the named property is absent or is not an object. For example, "tomorrow":
    /// null or "tomorrow": "ok" yields no brief.
    /// </summary>
    internal static IntegrityDayBrief? From(JsonElement r, string name)
        => r.TryGetProperty(name, out var d) && d.ValueKind == JsonValueKind.Object
            ? new IntegrityDayBrief
              {
                  Date            = TrafficReadinessReading.S(d, "date"),
                  State           = TrafficReadinessReading.S(d, "state"),
                  Level           = TrafficReadinessReading.S(d, "level"),
                  Alert           = TrafficReadinessReading.B(d, "alert"),
                  Text            = TrafficReadinessReading.S(d, "text"),
                  CheckedAt       = TrafficReadinessReading.S(d, "checkedAt"),
                  Crit            = TrafficReadinessReading.N(d, "crit") ?? 0,
                  Warn            = TrafficReadinessReading.N(d, "warn") ?? 0,
                  OnairUnaudited  = TrafficReadinessReading.N(d, "onairUnaudited") ?? 0,
              }
            : null;
}
