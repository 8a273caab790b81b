using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VallaVo.Manager;

/// <summary>
/// Canned airsuite-sync answers (status and poll ledger) for the demo modes.
/// Every time is an offset from the caller's nowUtc, so the demo always
/// shows the same situation.
/// </summary>
public static class SyncSamples
{
    /// <summary>
    /// The 'Z' is literal text, not a conversion, so callers must pass a UTC time. The invariant
    /// culture keeps digits and separators fixed whatever the desk's locale.
    /// </summary>
    public static string Iso(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
        System.Globalization.CultureInfo.InvariantCulture);

    /// GET /api/status body in the airsuite-sync shape: three ftp jobs and
    /// one disabled copy job.
    public static string Status(DateTime nowUtc, string mode = "live", string service = "airsuite-sync")
    {
        var iso = (DateTime dt) => Iso(dt);
        // Doubled braces and quotes are escapes in this verbatim interpolated string, so
        // {{cart}}.{{ext}} reaches the JSON as the literal text {cart}.{ext}. The doubled
        // backslashes become one escaped backslash in the parsed path. WXB has never run, so its
        // run fields are null. FLEX1 gives cart as a JSON number where the others use a string.
        // The disabled copy job has no schedule, lastRunAt, lastOutcome or lastPlaced keys at all.
        return $@"{{""station_id"":""station_demo"",""service"":""{service}"",""version"":""0.1.0"",""mode"":""{mode}"",
 ""startedAt"":""{iso(nowUtc.AddHours(-11))}"",""now"":""{iso(nowUtc)}"",
 ""dataDir"":""C:\\AirSuiteSync\\data"",""jobsPath"":""C:\\AirSuiteSync\\jobs.json"",
 ""jobs"":[
  {{""id"":""accuweather-wxa-2"",""name"":""AccuWeather - WXA (am)"",""type"":""ftp"",""enabled"":true,
   ""dest"":{{""dir"":""E:/Audio"",""cart"":""60001"",""filename"":""DJB_{{cart}}.{{ext}}"",""convert"":""wav""}},
   ""schedule"":""* *:30"",""lastRunAt"":""{iso(nowUtc.AddMinutes(-58))}"",""lastOutcome"":""unchanged"",
   ""lastPlaced"":{{""at"":""{iso(nowUtc.AddHours(-11))}"",""dest"":""E:\\Audio\\DJB_60001.wav""}},
   ""nextRunAt"":""{iso(nowUtc.AddMinutes(2))}"",""running"":false}},
  {{""id"":""accuweather-wxb-3"",""name"":""AccuWeather - WXB (mid)"",""type"":""ftp"",""enabled"":true,
   ""dest"":{{""dir"":""E:/Audio"",""cart"":""60002""}},
   ""schedule"":""* *:30"",""lastRunAt"":null,""lastOutcome"":null,""lastPlaced"":null,
   ""nextRunAt"":""{iso(nowUtc.AddMinutes(2))}"",""running"":false}},
  {{""id"":""abc-news-flex1-5"",""name"":""ABC News - FLEX1"",""type"":""ftp"",""enabled"":true,
   ""dest"":{{""dir"":""E:/Audio"",""cart"":60005}},
   ""schedule"":""* *:45"",""lastRunAt"":""{iso(nowUtc.AddMinutes(-43))}"",""lastOutcome"":""placed"",
   ""lastPlaced"":{{""at"":""{iso(nowUtc.AddMinutes(-43))}"",""dest"":""E:\\Audio\\DJB_60005.mp3""}},
   ""nextRunAt"":""{iso(nowUtc.AddMinutes(17))}"",""running"":false}},
  {{""id"":""mixshow-sunday-6am-s01-64"",""name"":""mixshow sunday 6am s01"",""type"":""copy"",""enabled"":false,
   ""dest"":{{""dir"":""E:/Audio"",""cart"":""75093""}},""nextRunAt"":null,""running"":false}}
 ]}}";
    }

    /// Two copy jobs sharing the mixshow-carts-writer lock: one WAITING on
    /// its source until shortly before air, one WATCHING after it placed.
    ///
    /// lockWriter: the lock file's `writer` field, or null for a lock file
    ///   that could not be parsed.
    /// lastSourceDaysAgo below 0 writes `"lastSourceAt": null`.
    public static string SingleWriterStatus(DateTime nowUtc, string? lockWriter, double airInMin,
        string reason = "no-source-dir", double lastSourceDaysAgo = 7)
    {
        var iso = (DateTime dt) => Iso(dt);
        // A negative value gives a bare JSON null; otherwise a quoted time. The default of 7 gives
        // nowUtc minus 7 days.
        string last = lastSourceDaysAgo < 0 ? "null" : $"\"{iso(nowUtc.AddDays(-lastSourceDaysAgo))}\"";
        // The waiting job's `until` is 2 minutes before airAt. With airInMin 30, until is now+28
        // min and airAt is now+30 min.
        DateTime airAt = nowUtc.AddMinutes(airInMin);
        // A null writer stands for an unparsable lock file, not for an absent one.
        bool locked = lockWriter != null;
        // Only the exact writer name "airsuite-sync" counts as ours; any other name, or any other
        // casing, gives false.
        string ours = lockWriter == "airsuite-sync" ? "true" : "false";
        string since = iso(nowUtc.AddHours(-2)); // when WE took the lock - our own clock
        // One field set feeds both jobs' writerLock and the roster, so all three views of the lock
        // always agree. When unparsed, writer and since are null, ok is false and error is set.
        string field = locked
            ? $"\"file\":\"D:/Station/scripts/mixshow-carts-writer.json\",\"writer\":\"{lockWriter}\",\"ours\":{ours},\"ok\":true,\"error\":null,\"since\":\"{since}\""
            : "\"file\":\"D:/Station/scripts/mixshow-carts-writer.json\",\"writer\":null,\"ours\":false,\"ok\":false,"
              + "\"error\":\"not JSON (Unexpected token)\",\"since\":null";
        string lockObj = "{" + field + "}"; // one object per copy job (its own view)
        string roster = "{" + field + ",\"jobs\":2,\"enabledJobs\":2}"; // the whole lock file
        // The watching job mirrors the waiting one: its airAt (now+4h02m) is 2 minutes after its
        // watching.until (now+4h).
        return $@"{{""station_id"":""station_demo"",""service"":""airsuite-sync"",""version"":""0.1.0"",""mode"":""live"",
 ""startedAt"":""{iso(nowUtc.AddHours(-11))}"",""now"":""{iso(nowUtc)}"",
 ""jobs"":[
  {{""id"":""mixshow-monday-5pm-s01-74"",""name"":""mixshow-monday-5pm-S01 (DJ Sample A)"",""type"":""copy"",""enabled"":true,
   ""dest"":{{""dir"":""E:/Audio"",""cart"":""76053""}},""schedule"":""* 01:01"",""lastRunAt"":""{iso(nowUtc.AddHours(-5))}"",""lastOutcome"":""waiting"",
   ""nextRunAt"":""{iso(nowUtc.AddHours(8))}"",""running"":false,""airTime"":""mon 17:00"",""waitForSource"":true,
   ""lastSourceAt"":{last},
   ""waiting"":{{""since"":""{iso(nowUtc.AddHours(-5))}"",""until"":""{iso(airAt.AddMinutes(-2))}"",""airAt"":""{iso(airAt)}"",""reason"":""{reason}"",""polls"":300}},
   ""watching"":null,""writerLock"":{lockObj}}},
  {{""id"":""mixshow-sunday-5pm-s01-68"",""name"":""mixshow-sunday-5pm-S01 (DJ Sample B)"",""type"":""copy"",""enabled"":true,
   ""dest"":{{""dir"":""E:/Audio"",""cart"":""75093""}},""schedule"":""* 01:01"",""lastRunAt"":""{iso(nowUtc.AddHours(-3))}"",""lastOutcome"":""placed"",
   ""lastPlaced"":{{""at"":""{iso(nowUtc.AddHours(-3))}"",""dest"":""E:\\Audio\\DJB_75093.mp3""}},
   ""nextRunAt"":""{iso(nowUtc.AddHours(8))}"",""running"":false,""airTime"":""sun 17:00"",""waitForSource"":true,
   ""waiting"":null,""watching"":{{""until"":""{iso(nowUtc.AddHours(4))}"",""airAt"":""{iso(nowUtc.AddHours(4).AddMinutes(2))}""}},""writerLock"":{lockObj}}}
 ],
 ""writerLocks"":[{roster}]}}";
    }

    /// One poll line in the airsuite-sync ledger shape (ts, station_id, job,
    /// name, type, trigger, mode, action, reason, then the optional keys).
    public static string Line(DateTime nowUtc, TimeSpan ago, string job, string name,
        string action, string reason, string dest = "", int? attempt = null, int? of = null,
        string error = "")
    {
        // Key order is fixed: ts, station_id, job, name, type, trigger, mode, action, reason, then
        // the optional keys. type, trigger and mode are always ftp, schedule and live.
        var b = new System.Text.StringBuilder("{");
        b.Append($"\"ts\":\"{Iso(nowUtc - ago)}\",\"station_id\":\"station_demo\",\"job\":\"{job}\",\"name\":\"{name}\",");
        b.Append($"\"type\":\"ftp\",\"trigger\":\"schedule\",\"mode\":\"live\",\"action\":\"{action}\",\"reason\":\"{reason}\"");
        // Only dest has its backslashes doubled. job, name, action, reason and error go in
        // unescaped, so they must hold no quote or backslash. An empty dest or error leaves its
        // key out.
        if (dest.Length > 0) b.Append($",\"dest\":\"{dest.Replace("\\", "\\\\")}\"");
        // A null attempt or of leaves the key out. 0 is still written.
        if (attempt != null) b.Append($",\"attempt\":{attempt}");
        if (of != null) b.Append($",\"of\":{of}");
        if (error.Length > 0) b.Append($",\"error\":\"{error}\"");
        return b.Append('}').ToString();
    }

    /// GET /api/log body.
    public static string Ledger(params string[] lines) => "{\"entries\":[" + string.Join(",", lines) + "]}";

    /// The healthy ledger: two placements and one unchanged poll.
    public static string CleanLedger(DateTime nowUtc) => Ledger(
        Line(nowUtc, TimeSpan.FromHours(11), "accuweather-wxa-2", "AccuWeather - WXA (am)", "placed", "new-content", @"E:\Audio\DJB_60001.wav", attempt: 1),
        Line(nowUtc, TimeSpan.FromMinutes(58), "accuweather-wxa-2", "AccuWeather - WXA (am)", "unchanged", "fingerprint", attempt: 1),
        Line(nowUtc, TimeSpan.FromMinutes(43), "abc-news-flex1-5", "ABC News - FLEX1", "placed", "new-content", @"E:\Audio\DJB_60005.mp3", attempt: 1));

    /// The failing ledger: sellerel_mid.mp3 never arrives, so 60002 fails all
    /// three attempts, the last one `ago` before now.
    public static string FailedLedger(DateTime nowUtc, TimeSpan ago) => Ledger(
        Line(nowUtc, TimeSpan.FromHours(11), "accuweather-wxa-2", "AccuWeather - WXA (am)", "placed", "new-content", @"E:\Audio\DJB_60001.wav", attempt: 1),
        Line(nowUtc, ago + TimeSpan.FromSeconds(90), "accuweather-wxb-3", "AccuWeather - WXB (mid)", "failed",
            "no-source-file", attempt: 1, of: 3, error: "/AccuWeather/sellerel_mid.mp3 does not exist"),
        Line(nowUtc, ago + TimeSpan.FromSeconds(60), "accuweather-wxb-3", "AccuWeather - WXB (mid)", "failed",
            "no-source-file", attempt: 2, of: 3, error: "/AccuWeather/sellerel_mid.mp3 does not exist"),
        Line(nowUtc, ago, "accuweather-wxb-3", "AccuWeather - WXB (mid)", "failed",
            "no-source-file", attempt: 3, of: 3, error: "/AccuWeather/sellerel_mid.mp3 does not exist"),
        Line(nowUtc, TimeSpan.FromMinutes(43), "abc-news-flex1-5", "ABC News - FLEX1", "placed", "new-content", @"E:\Audio\DJB_60005.mp3", attempt: 1));

    /// <summary>
    /// The status is always the four-job Status body; only the ledger varies. nowUtc is also passed
    /// to Build, so the relative times in both bodies line up.
    /// </summary>
    public static SyncReading Reading(DateTime nowUtc, string ledgerJson, string mode = "live")
        => SyncReading.Build(new SyncProbeResult { StatusJson = Status(nowUtc, mode), LedgerJson = ledgerJson }, null, nowUtc);
}
