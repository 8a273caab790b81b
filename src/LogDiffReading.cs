using System.Text.Json;

namespace VallaVo.Manager;

/// <summary>
/// One reading of the library's comparison of tomorrow's DJB log with AirSuite's day.
///
/// The headline is NOT "do the logs differ" - they always do - it is the air-critical FINDINGS inside that
/// difference. The whole difference list does not belong anywhere near a balloon; the top findings go into
/// the tooltip.
/// </summary>
public sealed class LogDiffReading
{
    /// <summary>
    /// False only in Failed readings, which set just Error, State and ReadAt. NotifyLevel is then
    /// Ok, so an unreachable library never raises a balloon.
    /// </summary>
    public bool Reachable { get; init; }
    public DateTime ReadAt { get; init; }
    public string Error { get; init; } = "";            // why we couldn't read the library
    public string Date { get; init; } = "";             // yyyy-MM-dd          (empty until checked)
    public string State { get; init; } = "unknown";     // unchecked | air | programming | same | no-djb | no-airsuite | unreadable | error
    public string Level { get; init; } = "";            // critical | warning | ok | info
    public string Text { get; init; } = "";              // one line
    public string ComputedAt { get; init; } = "";        // ISO-8601 UTC; empty when not checked
    /// <summary>
    /// Air and Differences feed Shared. Air 15 with Differences 13 gives 2, Air 13 with Differences
    /// 13 gives 0, and Air below Differences gives null.
    /// </summary>
    public int? Air { get; init; }                       // air-critical findings; null until checked
    public int? Differences { get; init; }
    public int? Programming { get; init; }
    /// <summary>
    /// Holds only non-blank string entries, in the library's order. The balloon quotes the first
    /// one.
    /// </summary>
    public IReadOnlyList<string> Top { get; init; } = Array.Empty<string>();
    public bool Armed { get; init; }                     // is the library's timed comparison armed on this service?
    public string NextRunAt { get; init; } = "";         // ISO-8601 UTC

    /// <summary>Air-critical findings beyond the differences; null when either count is missing or it would be negative.</summary>
    public int? Shared => Air is int a && Differences is int d && a >= d ? a - d : null;

    /// <summary>The reading is either declared "air" or has air-critical findings outstanding.</summary>
    public bool AirCritical => Reachable && (State == "air" || (Air is int n && n > 0));

    /// <summary>
    /// State stays "unknown" and Reachable false, so the views show Error instead of counts.
    /// </summary>
    public static LogDiffReading Failed(string why, DateTime now)
        => new() { Reachable = false, Error = why, State = "unknown", ReadAt = now };

    public static LogDiffReading Parse(string json, DateTime now)
    {
        try
        {
            // Every value is copied out as a string, number or bool before the document is
            // disposed at the end of this block.
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            // Both state and level must be JSON strings. Anything else is reported as a wrong
            // answer rather than parsed as an empty brief.
            if (r.ValueKind != JsonValueKind.Object
                || !r.TryGetProperty("state", out var state) || state.ValueKind != JsonValueKind.String
                || !r.TryGetProperty("level", out var level) || level.ValueKind != JsonValueKind.String)
                return Failed("the library answered, but not with a log-diff brief", now);

            var top = new List<string>();
            // A missing or non-array top leaves the list empty.
            if (r.TryGetProperty("top", out var tops) && tops.ValueKind == JsonValueKind.Array)
                foreach (var t in tops.EnumerateArray())
                    if (t.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(t.GetString()))
                        top.Add(t.GetString()!);

            var hint = level.GetString() ?? "";

            return new LogDiffReading
            {
                Reachable    = true,
                ReadAt       = now,
                State        = state.GetString() ?? "unknown",
                Level        = hint,
                Date         = TrafficReadinessReading.S(r, "date"),
                Text         = TrafficReadinessReading.S(r, "text"),
                ComputedAt   = TrafficReadinessReading.S(r, "computedAt"),
                Air          = TrafficReadinessReading.N(r, "air"),
                Differences  = TrafficReadinessReading.N(r, "differences"),
                Programming  = TrafficReadinessReading.N(r, "programming"),
                Top          = top,
                Armed        = TrafficReadinessReading.B(r, "armed"),
                NextRunAt    = TrafficReadinessReading.S(r, "nextRunAt"),
            };
        }
        catch (Exception e)
        {
            // Malformed JSON or any other read failure becomes a Failed reading, so Parse never
            // throws to its caller.
            return Failed("unreadable answer: " + e.Message, now);
        }
    }

    /// <summary>Whether an air-critical finding counts as CRITICAL rather than a warning while the library's
    /// own level is below critical.</summary>
    public static bool AirIsCritical { get; set; }

    /// <summary>
    /// CRITICAL if the library says so; an outstanding air-critical finding is critical when
    /// <see cref="AirIsCritical"/> is set, else a warning; otherwise warning when the library says warning,
    /// and Ok for everything else, including an unreachable library.
    /// </summary>
    public NotifyLevel NotifyLevel => Reachable
        ? Level == "critical" ? NotifyLevel.Critical
        : AirCritical ? (AirIsCritical ? NotifyLevel.Critical : NotifyLevel.Warn)
        : Level switch { "warning" => NotifyLevel.Warn, "ok" => NotifyLevel.Ok, _ => NotifyLevel.Ok }
        : NotifyLevel.Ok;
}
