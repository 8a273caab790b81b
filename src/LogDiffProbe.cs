/*
 * Reads the library's brief comparison of tomorrow's log over HTTP and turns every outcome into a
 * LogDiffReading instead of throwing. UrlFor picks the URL, either a configured override or the
 * library origin plus BriefPath. ReadAsync fetches it and passes the body to LogDiffReading.Parse.
 * A 404, any other non-success status, a timeout and any other exception each become a Failed
 * reading with its own reason. Demo builds the same JSON shape locally from the supplied clock and
 * sends it through Parse, so demo readings take the same path as live ones.
 */
using System.Net;

namespace VallaVo.Manager;

/// <summary>
/// One read of the library's tomorrow-vs-DJB comparison.
///
/// A library that predates the endpoint answers HTTP 404 - that is named as the deployment gap rather than
/// blamed on the network.
///
/// Demo switches for the x86 emulator:
///   logdiff-air         - 13 air-critical findings
///   logdiff-unchecked   - the job has not reached that day yet
///   anything else       - same spots, 74 reshuffled (programming only, healthy)
/// </summary>
public static class LogDiffProbe
{
    /// <summary>
    /// Appended to the library origin whenever no explicit URL is configured.
    /// </summary>
    public const string BriefPath = "/api/prog/log-diff?brief=1";
    public const string DefaultUrl = "http://127.0.0.1:8107/api/prog/log-diff?brief=1";

    /// <summary>
    /// An override counts only if it has non-whitespace content, and it is trimmed before use. A
    /// null, empty or blank setting falls back to origin plus BriefPath.
    /// </summary>
    public static string UrlFor(SuiteConfig cfg)
        => string.IsNullOrWhiteSpace(cfg.LogDiffUrl)
            ? MachineRegistry.LibraryOrigin(cfg) + BriefPath
            : cfg.LogDiffUrl.Trim();

    public static async Task<LogDiffReading> ReadAsync(HttpClient http, string url)
    {
        // Captured before the request, so ReadAt marks when the read began, on failure as well as
        // success.
        var now = DateTime.Now;
        // HttpClient timeouts surface as TaskCanceledException and get their own wording. Every
        // other exception is reported through its innermost exception's message.
        try
        {
            using var res = await http.GetAsync(url).ConfigureAwait(false);
            // Checked before the generic non-success branch, so a library without this endpoint is
            // reported as lacking it rather than as a plain HTTP error.
            if (res.StatusCode == HttpStatusCode.NotFound)
                return LogDiffReading.Failed("HTTP 404 - this library does not serve the comparison (it predates feat/log-diff, 2026-09-23)", now);
            if (!res.IsSuccessStatusCode) return LogDiffReading.Failed($"HTTP {(int)res.StatusCode} from the library", now);
            // Parse turns malformed or wrongly shaped JSON into a Failed reading, so this branch
            // also cannot throw for bad content.
            return LogDiffReading.Parse(await res.Content.ReadAsStringAsync().ConfigureAwait(false), now);
        }
        catch (TaskCanceledException) { return LogDiffReading.Failed("the library did not answer in time", now); }
        catch (Exception e) { return LogDiffReading.Failed("the library is not answering (" + e.GetBaseException().Message + ")", now); }
    }

    /// <summary>Local synthetic readings for the x86 emulator.</summary>
    public static LogDiffReading Demo(string which, DateTime now)
    {
        // Formatted with the invariant culture so the date keeps the fixed yyyy-MM-dd digits
        // whatever the machine's culture is.
        var tomorrow = now.AddDays(1).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // Converted to UTC with milliseconds and a Z suffix, the ISO form that the view later
        // parses back to local time.
        var comEx = now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
        // Today's 23:40 local time expressed in UTC. For example, at 10:15 local in UTC+2 this
        // gives 21:40Z on the same date.
        var nextEx = now.Date.AddHours(23).AddMinutes(40).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);

        // Only the two exact strings select their cases, and any other value gets the healthy
        // programming-only reading. In the air case, air and differences are both 13, so Shared
        // comes out 0.
        return which switch
        {
            "logdiff-air" => LogDiffReading.Parse($$"""
                {"date":"{{tomorrow}}","state":"air","level":"warning",
                 "text":"{{tomorrow}}: 13 air-critical finding(s) (13 difference(s)), 88 programming difference(s)",
                 "computedAt":"{{comEx}}","air":13,"differences":13,"programming":88,
                 "top":["clock-placed spot 314 airs 23 time(s) on DJB's log and 24 on AirSuite's day","hour 04: the legal ID airs at 04:00:00 (+0:00) on AirSuite's day and 03:54:47 (-5:13) on DJB's - 5:13 apart (tolerance 2:00)","hour 06: the legal ID airs at 06:00:00 (+0:00) on AirSuite's day and 05:52:08 (-7:52) on DJB's - 7:52 apart (tolerance 2:00)"],
                 "armed":true,"nextRunAt":"{{nextEx}}"}
                """, now),
            "logdiff-unchecked" => LogDiffReading.Parse($$"""
                {"date":"{{tomorrow}}","state":"unchecked","level":"info","text":"{{tomorrow}} has not been compared yet","armed":true,"nextRunAt":"{{nextEx}}"}
                """, now),
            _ => LogDiffReading.Parse($$"""
                {"date":"{{tomorrow}}","state":"programming","level":"info",
                 "text":"{{tomorrow}}: 0 air-critical finding(s), 74 programming difference(s)",
                 "computedAt":"{{comEx}}","air":0,"differences":0,"programming":74,
                 "top":[],"armed":true,"nextRunAt":"{{nextEx}}"}
                """, now),
        };
    }
}
