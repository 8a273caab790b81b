using System.Net.Http;
using System.Text.Json;

namespace VallaVo.Manager;

/// <summary>
/// The manager's READY/NOT READY panel: has tomorrow's programming log been
/// generated, validated and published.
///
/// It reads the library service's OWN conclusion over its API:
/// GET http://127.0.0.1:8107/api/prog/nightly?brief=1. The manager never
/// inspects the log itself. Failure handling: an unreachable service, and
/// one answering without a readiness brief, are BOTH UNKNOWN - never GREEN.
/// </summary>
public sealed class TomorrowLogReading
{
    /// <summary>
    /// True only from Parse after a brief with a string state; Failed always leaves it false.
    /// </summary>
    public bool Reachable { get; init; }
    /// Why "unknown" when not Reachable; "" otherwise.
    public string Error { get; init; } = "";
    /// Tomorrow's broadcast date, yyyy-MM-dd.
    public string Date { get; init; } = "";
    /// ok | missing | stale | pending | generating | failed | no-service.
    public string State { get; init; } = "unknown";
    /// The library's own one-line answer.
    public string Text { get; init; } = "";
    /// ok | warning | critical.
    public string Level { get; init; } = "";
    public bool Alarm { get; init; }
    public string AlarmAt { get; init; } = "";
    /// True while DJB still airs beside the generated day.
    public bool Shadow { get; init; } = true;
    /// Armed on the gate's own schedule.
    public bool Armed { get; init; }
    /// The library's "HH:mm" check time.
    public string At { get; init; } = "";
    /// The published revision number (0 = nothing published for the date).
    public int Revision { get; init; }
    /// When that revision was published ("" = never).
    public string PublishedAt { get; init; } = "";
    /// The FAILED stage's check names - [] when fit.
    public List<string> FailedChecks { get; } = new();
    /// When this reading was taken.
    public DateTime ReadAt { get; init; }

    /// <summary>
    /// Shadow keeps its default of true here, but View returns on !Reachable before reading it.
    /// </summary>
    public static TomorrowLogReading Failed(string why, DateTime now)
        => new() { Reachable = false, Error = why, State = "unknown", ReadAt = now };

    public static TomorrowLogReading Parse(string json, DateTime now)
    {
        // An absent, null or non-string value gives "". A number is never turned into text.
        static string S(JsonElement e, string p) => e.TryGetProperty(p, out var v)
            && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        // Only a literal JSON true counts; the string "true" or the number 1 reads false.
        static bool B(JsonElement e, string p) => e.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.True;
        try
        {
            // Malformed JSON throws here and lands in the catch below. Strings are copied out with
            // GetString before the document is disposed.
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            // The brief needs only a string state. An array root, a missing state or a numeric
            // state becomes unknown rather than a guessed answer.
            if (r.ValueKind != JsonValueKind.Object || !r.TryGetProperty("state", out var state)
                || state.ValueKind != JsonValueKind.String)
                return Failed("the library answered, but not with a tomorrow-log brief", now);
            // Shadow clears only on an explicit false; a missing or null value keeps it true.
            // Revision needs a number inside a published object. GetInt32 throws on 1.5 or
            // anything beyond Int32, and the catch then turns the whole reading unknown.
            var reading = new TomorrowLogReading
            {
                Reachable = true,
                ReadAt = now,
                Date = S(r, "date"),
                State = state.GetString() ?? "unknown",
                Text = S(r, "text"),
                Level = S(r, "level"),
                Alarm = B(r, "alarm"),
                AlarmAt = S(r, "alarmAt"),
                Shadow = !r.TryGetProperty("shadow", out var sh) || sh.ValueKind != JsonValueKind.False,
                Armed = B(r, "armed"),
                At = S(r, "at"),
                Revision = r.TryGetProperty("published", out var pub) && pub.ValueKind == JsonValueKind.Object
                    && pub.TryGetProperty("revision", out var rev) && rev.ValueKind == JsonValueKind.Number
                    ? rev.GetInt32() : 0,
                PublishedAt = r.TryGetProperty("published", out var pub2) && pub2.ValueKind == JsonValueKind.Object
                    ? S(pub2, "publishedAt") : ""
            };
            // An absent failed object leaves the list empty. Non-string entries are skipped.
            if (r.TryGetProperty("failed", out var f) && f.ValueKind == JsonValueKind.Object
                && f.TryGetProperty("checks", out var checks) && checks.ValueKind == JsonValueKind.Array)
                foreach (var c in checks.EnumerateArray())
                    if (c.ValueKind == JsonValueKind.String) reading.FailedChecks.Add(c.GetString() ?? "");
            return reading;
        }
        catch (Exception ex) { return Failed("unreadable answer: " + ex.Message, now); }
    }
}

/// <summary>
/// What the panel says - one (title, text, level) triple so the wording can
/// be judged without a window.
/// level: good | warn | crit | muted; title carries the state word
/// (ok / missing / edited / failed / unknown ...).
/// </summary>
public static class TomorrowLogView
{
    public static (string title, string text, string level) View(TomorrowLogReading? r)
    {
        // Null means no poll has finished yet.
        if (r == null) return ("checking", "Tomorrow's log: asking the library…", "muted");
        if (!r.Reachable)
            return ("unknown", "Tomorrow's log: unknown - " + r.Error, "muted"); // NEVER green when unreachable
        // TryParse uses the current culture. A date it cannot read is shown raw.
        var date = DateTime.TryParse(r.Date, out var d) ? d.ToString("ddd MM-dd") : r.Date;
        // The suffix is added for ok, failed, missing, stale and pending. It is left off for
        // generating and for unrecognised states.
        var shadow = r.Shadow ? " · shadow (DJB still airs)" : "";
        // failed is crit only when Level is critical, else warn. missing goes critical→crit, then
        // alarm→warn, else muted. stale is titled "edited". An unrecognised state shows its own
        // word as the title, at muted.
        return r.State switch
        {
            "ok" => ("ok", $"Tomorrow's log ({date}): ok - published r{r.Revision}{shadow}", "good"),
            "failed" => ("failed", $"Tomorrow's log ({date}): FAILED - "
                + (r.FailedChecks.Count > 0 ? string.Join(", ", r.FailedChecks) + " failed" : r.Text) + shadow,
                r.Level == "critical" ? "crit" : "warn"),
            "missing" => ("missing", $"Tomorrow's log ({date}): missing - {r.Text}"
                + (r.Alarm ? $" (past {r.AlarmAt})" : "") + shadow,
                r.Level == "critical" ? "crit" : r.Alarm ? "warn" : "muted"),
            "stale" => ("edited", $"Tomorrow's log ({date}): published r{r.Revision}, edited since - publish again" + shadow,
                "warn"),
            "pending" => ("not published", $"Tomorrow's log ({date}): generated, not published yet" + shadow,
                r.Alarm ? "warn" : "muted"),
            "generating" => ("running", $"Tomorrow's log ({date}): running now - {r.Text}", "muted"),
            _ => (r.State, $"Tomorrow's log ({date}): {r.Text}", "muted")
        };
    }
}

/// <summary>
/// The poll: the panel's text is BUILT from the library's one-line answers;
/// the manager decides nothing about a log.
/// </summary>
public static class TomorrowLogProbe
{
    /// The library on its own host; SuiteConfig.TomorrowLogUrl overrides it.
    public const string DefaultUrl = "http://127.0.0.1:8107/api/prog/nightly?brief=1";

    /// <summary>
    /// A blank or whitespace-only setting falls back to the default. Otherwise the value is
    /// trimmed.
    /// </summary>
    public static string UrlFor(SuiteConfig cfg)
        => string.IsNullOrWhiteSpace(cfg.TomorrowLogUrl) ? DefaultUrl : cfg.TomorrowLogUrl.Trim();

    public static async Task<TomorrowLogReading> ReadAsync(HttpClient http, string url)
    {
        // Local time, unlike the UTC sync samples. It is stamped before the request, so ReadAt is
        // when the ask started.
        var now = DateTime.Now;
        try
        {
            // HttpClient's timeout surfaces as TaskCanceledException, and so does a cancelled
            // request. Both read as "did not answer in time".
            using var res = await http.GetAsync(url).ConfigureAwait(false);
            // A non-2xx answer stays unknown; its body is not parsed.
            if (!res.IsSuccessStatusCode)
                return TomorrowLogReading.Failed($"HTTP {(int)res.StatusCode} from the library", now);
            // Parse catches its own errors, so a bad body becomes an unknown reading here.
            return TomorrowLogReading.Parse(await res.Content.ReadAsStringAsync().ConfigureAwait(false), now);
        }
        catch (TaskCanceledException) { return TomorrowLogReading.Failed("the library did not answer in time", now); }
        catch (Exception ex) { return TomorrowLogReading.Failed("the library is not answering (" + ex.GetBaseException().Message + ")", now); }
    }

    /// Demo fixtures: the three states the panel must say apart.
    public static TomorrowLogReading Demo(string which, DateTime now)
    {
        // Tomorrow is taken from the local date of now.
        var date = now.AddDays(1).ToString("yyyy-MM-dd");
        // The fixtures go through Parse, the same path as a live answer. Any other name gives the
        // ok case, published r1 at now in round-trip "O" format.
        return which switch
        {
            "tomorrow-failed" => TomorrowLogReading.Parse($"{{\"date\":\"{date}\",\"state\":\"failed\",\"text\":\"NOT fit to publish - hours failed (4 failure(s))\",\"level\":\"warning\",\"alarm\":true,\"alarmAt\":\"23:00\",\"shadow\":true,\"armed\":true,\"at\":\"21:00\",\"failed\":{{\"stage\":\"validate\",\"checks\":[\"hours\"]}}}}", now),
            "tomorrow-missing" => TomorrowLogReading.Parse($"{{\"date\":\"{date}\",\"state\":\"missing\",\"text\":\"no generated day for {date} - the nightly job is not armed on this service\",\"level\":\"warning\",\"alarm\":true,\"alarmAt\":\"23:00\",\"shadow\":true,\"armed\":false,\"at\":\"21:00\"}}", now),
            _ => TomorrowLogReading.Parse($"{{\"date\":\"{date}\",\"state\":\"ok\",\"text\":\"published r1\",\"level\":\"ok\",\"alarm\":false,\"alarmAt\":\"23:00\",\"shadow\":true,\"armed\":true,\"at\":\"21:00\",\"published\":{{\"revision\":1,\"publishedAt\":\"{now:O}\"}}}}", now),
        };
    }
}
