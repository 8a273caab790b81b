/*
 * Fetches the library's unauthorized-entries brief and returns a LogIntegrityReading for every
 * outcome rather than an exception. UrlFor picks either a trimmed configured URL or the library
 * origin plus BriefPath. ReadAsync reports non-success statuses, timeouts and other exceptions as
 * Failed readings and hands successful bodies to LogIntegrityReading.Parse. Demo builds briefs
 * with separate today and tomorrow sections locally and sends them through the same Parse.
 */
namespace VallaVo.Manager;

/// <summary>
/// One read of the library's unauthorized-entries check. Demo switches for the x86 emulator:
/// integrity-onair (an on-air critical: an on-air row removed with no audit row) and anything else (the
/// normal all-ok answer).
/// </summary>
public static class LogIntegrityProbe
{
    /// <summary>
    /// Appended to the library origin whenever no explicit integrity URL is configured.
    /// </summary>
    public const string BriefPath = "/api/prog/log-integrity?brief=1";
    public const string DefaultUrl = "http://127.0.0.1:8107/api/prog/log-integrity?brief=1";

    /// <summary>
    /// Whitespace-only settings count as unset; a real override is trimmed.
    /// </summary>
    public static string UrlFor(SuiteConfig cfg)
        => string.IsNullOrWhiteSpace(cfg.LogIntegrityUrl)
            ? MachineRegistry.LibraryOrigin(cfg) + BriefPath
            : cfg.LogIntegrityUrl.Trim();

    public static async Task<LogIntegrityReading> ReadAsync(HttpClient http, string url)
    {
        // Taken before the request so ReadAt reflects the start of the read, including on failure.
        var now = DateTime.Now;
        try
        {
            using var res = await http.GetAsync(url).ConfigureAwait(false);
            // Every non-success status, 404 included, gets the same wording with its numeric code.
            if (!res.IsSuccessStatusCode) return LogIntegrityReading.Failed($"HTTP {(int)res.StatusCode} from the library", now);
            return LogIntegrityReading.Parse(await res.Content.ReadAsStringAsync().ConfigureAwait(false), now);
        }
        catch (TaskCanceledException) { return LogIntegrityReading.Failed("the library did not answer in time", now); }
        catch (Exception e) { return LogIntegrityReading.Failed("the library is not answering (" + e.GetBaseException().Message + ")", now); }
    }

    /// <summary>Local synthetic readings for the x86 emulator.</summary>
    public static LogIntegrityReading Demo(string which, DateTime now)
    {
        // Today's date labels the top-level brief and the today section in both demo answers.
        var today = now.ToString("yyyy-MM-dd");
        var tomorrow = now.AddDays(1).ToString("yyyy-MM-dd");
        // Reused as the tomorrow section in both demo answers, so tomorrow is always clean and
        // only today can carry a finding.
        var ok = $$"""{"date":"{{tomorrow}}","state":"ok","level":"ok","alert":false,"text":"{{tomorrow}}: every change to its logs is an audited, signed-in edit","crit":0,"warn":0}""";
        // Only "integrity-onair" yields the critical, alerting reading; any other value yields the
        // all-ok brief.
        return which switch
        {
            "integrity-onair" => LogIntegrityReading.Parse($$"""
                {"state":"findings","level":"critical","alert":true,"date":"{{today}}","text":"{{today}}: 1 unauthorized change(s) - ON-AIR edit: remove of \"ON AIR ROW\" in {{today}}.json v4 - made in the on-air player's log panel with NO audit row",
                 "armed":true,"today":{"date":"{{today}}","state":"findings","level":"critical","alert":true,"text":"{{today}}: 1 unauthorized change(s) - ON-AIR edit with NO audit row","crit":1,"warn":0,"onairUnaudited":1},
                 "tomorrow":{{ok}} }
                """, now),
            _ => LogIntegrityReading.Parse($$"""
                {"state":"ok","level":"ok","alert":false,"date":"{{today}}","text":"ok","armed":true,
                 "today":{"date":"{{today}}","state":"ok","level":"ok","alert":false,"text":"ok","crit":0,"warn":0},
                 "tomorrow":{{ok}} }
                """, now),
        };
    }
}
