using System.Globalization;

namespace VallaVo.Manager;

/// <summary>
/// "Tomorrow vs DJB" - the tray's surfaces for the library's log-difference checker.
///
///   - The balloon fires when the library's notification level says a human must look - an air-critical
///     finding, or the comparison itself broke. Plain reshuffling is `programming` and never interrupts.
///
///   - The dashboard line carries the date, the air-critical count, what both logs share, and the
///     programming total.
///
///   - The tooltip carries the top findings and where the whole report lives.
/// </summary>
public static class LogDiffView
{
    /// <summary>
    /// Shown in the tooltip and in the balloon body as the place the whole report lives.
    /// </summary>
    public const string Where = "Production > Schedule > Tomorrow vs DJB";
    // Deliberately NOT dated: a dated subject would open a fresh balloon cadence every time the date rolls over.
    public const string SubjectKey = "logdiff:tomorrow";

    public static (string State, string Line, string Tone) View(LogDiffReading? r)
    {
        // Null means no read has finished yet. It is shown muted and never alerts.
        if (r is null) return ("checking", "Tomorrow vs DJB: asking the library…", "muted");
        if (!r.Reachable) return ("no reading", $"Tomorrow vs DJB: no reading - {r.Error}", "muted");

        var title = $"Tomorrow vs DJB ({Day(r.Date)})";
        // Tone follows NotifyLevel, so an air-critical reading is at least "warn" even when the
        // library's own level is lower. "good" also needs the library's level to be "ok".
        var tone = r.NotifyLevel == NotifyLevel.Critical ? "crit"
                 : r.NotifyLevel == NotifyLevel.Warn     ? "warn"
                 : r.Level == "ok"                        ? "good" : "muted";
        switch (r.State)
        {
            // Always muted, because nothing has been compared. The next-run time appears only when
            // the comparison is armed and NextRunAt parses.
            case "unchecked":
                var nextLocal = LogDiffView.Local(r.NextRunAt, "HH:mm");
                return ("not checked", title + ": not checked yet"
                    + (!r.Armed ? " · the comparison is not armed on this service" : nextLocal.Length > 0 ? $" · next {nextLocal}" : ""), "muted");
            case "air":
                // The shared clause appears only when Shared is above zero. Air 15 with
                // Differences 13 adds "(2 in both logs)".
                return ("air", $"{title}: {N(r.Air)} air-critical{(r.Shared is > 0 and var s ? $" ({s} in both logs)" : "")}, {N(r.Programming)} programming", tone);
            case "programming":
                return ("programming", $"{title}: no air-critical, {N(r.Programming)} programming", tone);
            case "same":
                return ("same", $"{title}: AirSuite and DJB match", tone);
            case "no-airsuite":
                return ("no AirSuite day", $"{title}: no AirSuite day yet - nothing to compare", tone);
            case "no-djb":
                return ("no DJB log", $"{title}: no DJB day log yet - nothing to compare", tone);
            case "unreadable":
                return ("could not read", $"{title}: could not read a day to compare", tone);
            case "error":
                return ("failed", $"{title}: the comparison failed", tone);
            default:
                return (r.State, $"{title}: {(r.Text.Length > 0 ? r.Text : r.State)}", tone);
        }
    }

    /// <summary>
    /// The tray tooltip: the library's line, its top findings, when the timed comparison runs next, and
    /// where the whole report lives.
    /// </summary>
    public static string? Tooltip(LogDiffReading? r, string url)
    {
        if (r is null) return null;
        if (!r.Reachable) return r.Error + Environment.NewLine + url;

        var lines = new List<string>();
        // An empty or unparseable ComputedAt drops the "(compared …)" suffix.
        var computed = LogDiffView.Local(r.ComputedAt, "yyyy-MM-dd HH:mm");
        lines.Add(r.Text + (computed.Length > 0 ? $"  (compared {computed})" : ""));
        foreach (var t in r.Top) lines.Add("• " + t);
        var next = LogDiffView.Local(r.NextRunAt, "yyyy-MM-dd HH:mm");
        lines.Add(!r.Armed ? "The timed comparison is not armed on this service."
                  : next.Length > 0 ? "Next timed comparison " + next + " (and after each nightly run)."
                  : "The timed comparison is armed.");
        lines.Add("The whole report: " + Where);
        lines.Add(url);
        return string.Join(Environment.NewLine, lines);
    }

    public static NotifySubject? Subject(LogDiffReading? r)
    {
        if (r is null || !r.Reachable) return null;
        var level = r.NotifyLevel;

        // The one Ok the tray may say for this surface - and only when the reading IS the healthy outcome,
        // so a cleared balloon can't follow an unreadable one.
        if (level == NotifyLevel.Ok)
        {
            // Only the two healthy states may produce the Ok subject. Any other Ok reading
            // announces nothing.
            if (r.State is not ("same" or "programming")) return null;
            return new NotifySubject(SubjectKey, "ok", NotifyLevel.Ok,
                "Tomorrow vs DJB: no air-critical difference",
                r.Text.Length > 0 ? r.Text : "AirSuite's day and DJB's log agree on everything that airs.",
                NotifyAction.OpenDashboard);
        }

        // Programming is left out, so a change in reshuffles alone keeps the same fingerprint. A
        // missing count is written as "-", e.g. air:13:13 or air:13:-.
        var fingerprint = $"{r.Date}:{r.State}:{r.Air?.ToString(CultureInfo.InvariantCulture) ?? "-"}:{r.Differences?.ToString(CultureInfo.InvariantCulture) ?? "-"}";

        if (r.AirCritical)
        {
            // Differences 13 with Shared 2 gives "13 difference(s) …, plus 2 in both logs".
            // Differences 0 with Air 3 gives "3 air problem(s) that both logs share". A null count
            // falls to the generic wording.
            var findings = r.Differences is > 0
                ? $"{r.Differences} difference(s) between AirSuite's day and DJB's log" + (r.Shared is > 0 ? $", plus {r.Shared} in both logs" : "")
                : r.Differences == 0 && r.Shared is > 0
                    ? $"{r.Shared} air problem(s) that both logs share"
                    : "air-critical findings between AirSuite's day and DJB's log";
            var body = $"{LogDiffView.Day(r.Date)}: {findings}; {N(r.Programming)} programming. Details: {LogDiffView.Where}."
                     + (r.Top.Count > 0 ? Environment.NewLine + "First: " + r.Top[0] : "");
            return new NotifySubject(SubjectKey, fingerprint, level,
                $"Tomorrow vs DJB: {N(r.Air)} air-critical finding(s)", body, NotifyAction.OpenDashboard);
        }

        // The library declared critical but there is no air-critical finding, so the library's own
        // text carries the reason.
        if (level == NotifyLevel.Critical)
            return new NotifySubject(SubjectKey, fingerprint, level, "Tomorrow vs DJB", LogDiffView.Day(r.Date) + ": " + r.Text, NotifyAction.OpenDashboard);

        // What is left is a Warn reading with no air-critical finding, titled as a comparison that
        // could not be made.
        return new NotifySubject(SubjectKey, fingerprint, level, "Tomorrow vs DJB could not be compared", LogDiffView.Day(r.Date) + ": " + r.Text, NotifyAction.OpenDashboard);
    }

    /// <summary>
    /// Formats as weekday and MM-dd in invariant culture. An empty date reads "tomorrow", and an
    /// unparseable one is shown unchanged.
    /// </summary>
    public static string Day(string date)
    {
        if (!DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return string.IsNullOrEmpty(date) ? "tomorrow" : date;
        return d.ToString("ddd MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A value with no offset is taken as UTC before conversion to local time. A failed parse
    /// yields an empty string, which every caller treats as absent.
    /// </summary>
    private static string Local(string iso, string format)
        => DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var dt) ? dt.ToLocalTime().ToString(format, CultureInfo.InvariantCulture) : "";

    /// <summary>
    /// A missing count shows as "?" rather than 0, so an unknown is not read as none.
    /// </summary>
    private static string N(int? n) => n?.ToString(CultureInfo.InvariantCulture) ?? "?";
}
