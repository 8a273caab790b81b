using System.Net.Http;
using System.Text.Json;

namespace VallaVo.Manager;

/// <summary>
/// The manager's DJB-traffic panel: does TODAY's programming log carry its
/// commercials, and does TOMORROW's. It reads the library service's OWN
/// answer over its API:
///   GET http://127.0.0.1:8107/api/traffic/readiness
/// The manager decides nothing about a log. As for the programming log, an
/// unreachable service reads UNKNOWN, NEVER green.
/// </summary>
public sealed class TrafficReadinessReading
{
    public bool Reachable { get; init; }
    /// Why "unknown" when not Reachable; "" otherwise.
    public string Error { get; init; } = "";
    /// ok | missing-today | no-title | unchecked | unreadable | no-service
    /// ("unchecked" = the library answered but never watched the book).
    public string State { get; init; } = "unknown";
    /// ok | warning | critical.
    public string Level { get; init; } = "";
    /// The library's alarm flag.
    public bool Alert { get; init; }
    /// The library's one-line answer.
    public string Text { get; init; } = "";
    /// TODAY's broadcast date, yyyy-MM-dd.
    public string Date { get; init; } = "";
    /// The library's 'HH:mm' check time.
    public string CheckedAt { get; init; } = "";
    /// The nightly check is armed on that host.
    public bool Armed { get; init; }
    /// When the service runs next, or "".
    public string NextRunAt { get; init; } = "";
    /// <summary>
    /// Null when the answer has no object for that day; the panel then says "not checked yet".
    /// </summary>
    public TrafficDayBrief? Today { get; init; }
    public TrafficDayBrief? Tomorrow { get; init; }
    /// When this reading was taken.
    public DateTime ReadAt { get; init; }

    public static TrafficReadinessReading Failed(string why, DateTime now)
        => new() { Reachable = false, Error = why, State = "unknown", ReadAt = now };

    public static TrafficReadinessReading Parse(string json, DateTime now)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            // Unlike the tomorrow-log brief, both state and level must be strings here.
            if (r.ValueKind != JsonValueKind.Object || !r.TryGetProperty("state", out var state)
                || state.ValueKind != JsonValueKind.String || !r.TryGetProperty("level", out var level)
                || level.ValueKind != JsonValueKind.String)
                return Failed("the library answered, but not with a traffic-readiness brief", now);
            return new TrafficReadinessReading
            {
                Reachable = true,
                ReadAt = now,
                State = state.GetString() ?? "unknown",
                Level = level.GetString() ?? "",
                Alert = B(r, "alert"),
                Date = S(r, "date"),
                Text = S(r, "text"),
                CheckedAt = S(r, "checkedAt"),
                Armed = B(r, "armed"),
                NextRunAt = S(r, "nextRunAt"),
                Today = TrafficDayBrief.From(r, "today"),
                Tomorrow = TrafficDayBrief.From(r, "tomorrow"),
            };
        }
        catch (Exception ex) { return Failed("unreadable answer: " + ex.Message, now); }
    }

    internal static string S(JsonElement e, string p) => e.TryGetProperty(p, out var v)
        && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    internal static bool B(JsonElement e, string p) => e.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.True;
    /// <summary>
    /// Absent, non-numeric, fractional or out-of-Int32 values give null. TryGetInt32 never throws,
    /// unlike the revision read in TomorrowLogReading.
    /// </summary>
    internal static int? N(JsonElement e, string p) => e.TryGetProperty(p, out var v)
        && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : null;

    /// The station notifier's level for this reading. An unreachable reading
    /// is Ok here: "cannot see" must never raise an alert about a log it
    /// could not read.
    public NotifyLevel NotifyLevel => Reachable ? Level switch
    {
        "critical" => NotifyLevel.Critical,
        "warning" => NotifyLevel.Warn,
        _ => NotifyLevel.Ok
    } : NotifyLevel.Ok;
}

/// <summary>One day's traffic verdict (the library's per-day answer).</summary>
public sealed class TrafficDayBrief
{
    public string Date { get; init; } = "";
    public string State { get; init; } = "";
    public string Level { get; init; } = "";
    public bool Alert { get; init; }
    public string Text { get; init; } = "";
    public string CheckedAt { get; init; } = "";
    /// <summary>
    /// A null count interpolates as nothing, so an ok day without spotRows reads "today ok (
    /// spots)".
    /// </summary>
    public int? Markers { get; init; }
    public int? NoTitle { get; init; }
    public int? SpotRows { get; init; }

    internal static TrafficDayBrief? From(JsonElement r, string name)
    {
        if (!r.TryGetProperty(name, out var d) || d.ValueKind != JsonValueKind.Object) return null;
        return new TrafficDayBrief
        {
            Date = TrafficReadinessReading.S(d, "date"),
            State = TrafficReadinessReading.S(d, "state"),
            Level = TrafficReadinessReading.S(d, "level"),
            Alert = TrafficReadinessReading.B(d, "alert"),
            Text = TrafficReadinessReading.S(d, "text"),
            CheckedAt = TrafficReadinessReading.S(d, "checkedAt"),
            Markers = TrafficReadinessReading.N(d, "markers"),
            NoTitle = TrafficReadinessReading.N(d, "noTitle"),
            SpotRows = TrafficReadinessReading.N(d, "spotRows"),
        };
    }
}

/// <summary>
/// What the panel says - one (title, text, level) triple so the wording can
/// be judged without a window.
/// level: good | warn | crit | muted; title carries the state word
/// (ok / missing / ... / unknown).
/// </summary>
public static class TrafficReadinessView
{
    /// <summary>
    /// The No Title tail is added only for a count above 0; null fails the pattern. An unrecognised
    /// state prints as its raw word.
    /// </summary>
    private static string Day(TrafficDayBrief? d, string label) => d == null ? label + " not checked yet" : d.State switch
    {
        "ok" => $"{label} ok ({d.SpotRows} spots)",
        "markers" => $"{label} {d.Markers} MARKER(S) NOT IMPORTED" + (d.NoTitle is > 0 ? $", {d.NoTitle} 'No Title'" : ""),
        "no-title" => $"{label} {d.NoTitle} 'NO TITLE IN DATABASE' ROW(S)",
        "no-spots" => label + " NO SPOTS in the log",
        "no-log" => label + " NO DAY LOG",
        "unreadable" => label + " could not be read",
        _ => label + " " + d.State
    };

    public static (string title, string text, string level) View(TrafficReadinessReading? r)
    {
        if (r == null) return ("checking", "DJB traffic: asking the library…", "muted");
        if (!r.Reachable) return ("unknown", "DJB traffic: unknown - " + r.Error, "muted"); // NEVER green when unreachable
        var summary = "DJB traffic: " + Day(r.Today, "today") + " · " + Day(r.Tomorrow, "tomorrow");
        // Any Level other than critical, warning or ok shows muted.
        var level = r.Level switch { "critical" => "crit", "warning" => "warn", "ok" => "good", _ => "muted" };
        // unchecked is muted whatever Level says. It adds the not-armed note only when Armed is
        // false.
        return r.State == "unchecked" // the book served by hand, not checked - keep saying so
            ? ("not checked", summary + (r.Armed ? "" : " · the check is not armed on this service"), "muted")
            : (r.State, summary, level);
    }

    /// The station notifier's one subject.
    /// Identity = both days' states and counts; level = the reading's own.
    /// An unreachable/unknown reading is NO subject; a library that never
    /// watched the book ("unchecked") is no subject either.
    public static NotifySubject? Subject(TrafficReadinessReading? r)
    {
        // Unreachable and unchecked readings raise nothing at all.
        if (r == null || !r.Reachable || r.State == "unchecked") return null;
        var lvl = r.NotifyLevel;
        // Every Ok reading shares the identity "ok", so counts moving while ok make no new
        // subject. A today brief with Date "d", state markers, 3 markers, null NoTitle and level
        // warning, plus no tomorrow, gives "d:markers:3::warning|-".
        var identity = lvl == NotifyLevel.Ok
            ? "ok"
            : DayIdentity(r.Today) + "|" + DayIdentity(r.Tomorrow);
        // Today wins when both days alert.
        var day = r.Today is { Alert: true } ? r.Today : r.Tomorrow is { Alert: true } ? r.Tomorrow : null;
        var title = lvl == NotifyLevel.Ok ? "DJB traffic is imported"
            : ReferenceEquals(day, r.Today) ? "TODAY's log is missing its commercials"
            : "Tomorrow's traffic is not imported";
        // The alerting day's own text, falling back to the reading's text.
        var text = lvl == NotifyLevel.Ok
            ? "The DJB day log carries its spots again."
            : day?.Text ?? r.Text;
        // The key is the same for every reading, so there is only ever one traffic subject.
        return new NotifySubject("traffic:readiness", identity, lvl, title, text,
            NotifyAction.OpenDashboard);
    }

    internal static string DayIdentity(TrafficDayBrief? d) => d is null
        ? "-" : $"{d.Date}:{d.State}:{d.Markers}:{d.NoTitle}:{d.Level}";
}

/// <summary>
/// The poll: one read of the library's traffic-readiness answer. Never throws; an error is a
/// failed (unknown) reading that says why.
/// </summary>
public static class TrafficReadinessProbe
{
    public const string Path = "/api/traffic/readiness";

    /// <summary>TrafficReadinessUrl when set (trimmed), else the library origin plus <see cref="Path"/>.</summary>
    public static string UrlFor(SuiteConfig cfg)
        => string.IsNullOrWhiteSpace(cfg.TrafficReadinessUrl)
            ? MachineRegistry.LibraryOrigin(cfg) + Path
            : cfg.TrafficReadinessUrl.Trim();

    public static async Task<TrafficReadinessReading> ReadAsync(HttpClient http, string url)
    {
        var now = DateTime.Now;
        try
        {
            using var res = await http.GetAsync(url).ConfigureAwait(false);
            if (!res.IsSuccessStatusCode) return TrafficReadinessReading.Failed($"HTTP {(int)res.StatusCode} from the library", now);
            return TrafficReadinessReading.Parse(await res.Content.ReadAsStringAsync().ConfigureAwait(false), now);
        }
        catch (TaskCanceledException) { return TrafficReadinessReading.Failed("the library did not answer in time", now); }
        catch (Exception e) { return TrafficReadinessReading.Failed("the library is not answering (" + e.GetBaseException().Message + ")", now); }
    }
}
