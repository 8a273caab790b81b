namespace VallaVo.Manager;

/// <summary>
/// The tray's surfaces for the unauthorized-entries check. The detail lives with the tool - the library
/// keeps the finding list, and the reason is per change in the log editor's Unauthorized tab - so the tray
/// sentence is one thought, not a second place to look things up.
/// </summary>
public static class LogIntegrityView
{
    /// <summary>
    /// Null and unchecked read alike. A findings day with Crit 2 and Warn 1 reads "today 2
    /// UNAUTHORIZED, 1 to review". With Crit 0 only the review count shows.
    /// </summary>
    private static string Day(IntegrityDayBrief? d, string label)
    {
        if (d is null || d.State == "unchecked") return label + " not checked yet";
        return d.State switch
        {
            "ok"       => label + " ok",
            "no-log"   => label + " no log",
            "findings" => d.Crit > 0
                ? $"{label} {d.Crit} UNAUTHORIZED" + (d.Warn > 0 ? $", {d.Warn} to review" : "")
                : $"{label} {d.Warn} to review",
            "error"    => label + " the check failed",
            _          => label + " " + d.State,
        };
    }

    public static (string State, string Line, string Tone) View(LogIntegrityReading? r)
    {
        if (r is null) return ("checking", "Log entries: asking the library…", "muted");
        if (!r.Reachable) return ("unknown", "Log entries: unknown - " + r.Error, "muted");

        var line = $"Log entries: {Day(r.Today, "today")} · {Day(r.Tomorrow, "tomorrow")}";
        var tone = r.Level switch { "critical" => "crit", "warning" => "warn", "ok" => "good", _ => "muted" };
        // Unchecked is always muted, whatever the level. The armed note is added only when the
        // check is not armed.
        if (r.State == "unchecked") return ("not checked", line + (r.Armed ? "" : " · the check is not armed on this service"), "muted");
        return (r.State, line, tone);
    }

    // The fingerprint identifies WHICH findings are being announced (per-date counts, not just states), so
    // a different problem, or the same one with a different count, is a new subject and a fresh balloon.
    internal static string DayFingerprint(IntegrityDayBrief? d)
        => d is null ? "-" : $"{d.Date}:{d.State}:{d.Crit}:{d.Warn}:{d.Level}";

    public static NotifySubject? Subject(LogIntegrityReading? r)
    {
        if (r is null || !r.Reachable) return null;
        // "ok" is the only Ok the tray may say about this surface; an unchecked reading says nothing at all.
        if (r.State == "unchecked") return null;
        // True for Warn or Critical. The title, body and fingerprint all branch on it.
        var problem = r.NotifyLevel != NotifyLevel.Ok;
        // Every Ok reading gets the fingerprint "ok", so clean readings form one subject whatever
        // their dates or counts.
        var fingerprint = problem ? $"{DayFingerprint(r.Today)}|{DayFingerprint(r.Tomorrow)}" : "ok";
        // The finding line: a critical day wins, then an alerting day, then a day with findings,
        // today before tomorrow each time.
        var leadDay = r.Today is { Alert: true, Crit: > 0 } ? r.Today
                    : r.Tomorrow is { Alert: true, Crit: > 0 } ? r.Tomorrow
                    : r.Today is { Alert: true } ? r.Today
                    : r.Tomorrow is { Alert: true } ? r.Tomorrow
                    : r.Today is { State: "findings" } ? r.Today
                    : r.Tomorrow is { State: "findings" } ? r.Tomorrow : null;
        var title = !problem ? "Log entries are all accounted for"
            : r.NotifyLevel == NotifyLevel.Critical
                ? "UNAUTHORIZED change to " + (leadDay == r.Today ? "TODAY's" : "tomorrow's") + " log"
                : "A log change to review (" + (leadDay == r.Today ? "today" : "tomorrow") + ")";
        var body = !problem
            ? "Every change to today's and tomorrow's logs is an audited, signed-in edit again."
            : (leadDay?.Text ?? r.Text) + " - see the Log editor's Unauthorized tab.";
        // The key is fixed and undated, so successive readings stay one subject and only the
        // fingerprint tells them apart.
        return new NotifySubject("log:integrity", fingerprint, r.NotifyLevel, title, body, NotifyAction.OpenDashboard);
    }
}
