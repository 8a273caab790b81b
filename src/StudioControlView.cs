/*
 * Turns the hub's state document and its rows into display models for the cards: pills, chips,
 * facts, progress bars, machine and device tiles, and footer text, each carrying a tone name.
 * Small shared formatters handle relative age, durations, clock times, number rendering and title
 * normalisation. The card builders OnAir, Stream, Sync, Engine, Machine, Dante and Footer call
 * these formatters. Most ages are the document's own Meta.Now minus a stored epoch-ms stamp, so
 * they follow the hub's clock, while absolute stamps are shown in local time. The class holds no
 * mutable state, and the builders create and return new objects.
 */
using System.Text.RegularExpressions;

namespace VallaVo.Manager;

/// <summary>
/// View-model builders that mirror the hub's embedded page script:
/// freshness, latency chips, mount titles, progress geometry, the sync
/// verdict counting and the engine pills.
/// </summary>
public static class StudioControlView
{
    /// <summary>
    /// Numbers are formatted and parsed with this culture so the decimal separator and digits do
    /// not change with the machine's locale.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    // WebUI: Math.round — .5 ties round up.
    static double JsRound(double x) => Math.Floor(x + 0.5);

    /// <summary>
    /// Indexed by (int)DayOfWeek, where Sunday is 0, so the order must stay Sunday first. Using
    /// this table keeps weekday names in English whatever the current culture is.
    /// </summary>
    static readonly string[] Days = { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" };

    // Hub: fmtAgo. null = "no data" dash; never negative; sub-minute shows
    // whole seconds ("12s ago", not "12.5s ago").
    public static string Ago(double? ms)
    {
        // A null age gets the dash rather than "0s ago", so a missing stamp is never shown as just
        // happening.
        if (ms is null) return "—";
        // Rounding to whole seconds comes before the clamp, so clock skew that gives a negative
        // age shows "0s ago". Example: 12,499 ms becomes 12.499, and Floor(12.999) gives 12, so
        // the result is "12s ago".
        double s = Math.Max(0, JsRound(ms.Value / 1000.0));
        if (s < 60) return s.ToString(Inv) + "s ago";
        // Whole minutes, with halves rounding up. Example: 90 s is 1.5 and rounds to 2, giving "2m
        // ago", so the text jumps from "59s ago" to "1m ago".
        if (s < 3600) return JsRound(s / 60).ToString(Inv) + "m ago";
        // Hours keep one decimal through the "0.0" format. Example: 5,400 s gives "1.5h ago".
        if (s < 86400) return (s / 3600).ToString("0.0", Inv) + "h ago";
        // From one day upward the age shows as days with one decimal, e.g. 129,600 s gives "1.5d
        // ago".
        return (s / 86400).ToString("0.0", Inv) + "d ago";
    }

    // status pill (hub: fmtPill) — tone is one of good|warn|crit|mut.
    public static ScChip Pill(string status) => status switch
    {
        "online"   => new("ONLINE", "good"),
        "offline"  => new("OFFLINE", "crit"),
        "degraded" => new("DEGRADED", "warn"),
        "stale"    => new("STALE", "warn"),
        // "missing" is a device never observed — hub says NOT FOUND (not red)
        "missing"  => new("NOT FOUND", "mut"),
        "unknown"  => new("UNKNOWN", "mut"),
        "aoip-down" => new("AOIP DOWN", "crit"),
        _           => new((status ?? "").ToUpperInvariant(), "mut"),
    };

    // Ping result (hub: fmtReach) — " tcp" marks a reply reached only
    // through the TCP fallback.
    public static (string Text, string Tone) Latency(HubPing? p) =>
        p is null ? ("—", "")
        : !p.Ok ? ("no reply", "crit")
        : (Num(p.Ms) + "ms" + (p.Via == "tcp" ? " tcp" : ""), "good");

    // music-log match comparator (hub: normTitle)
    public static string NormTitle(string? t) =>
        Regex.Replace(Regex.Replace((t ?? "").ToLowerInvariant(), @"\(.*?\)", ""), "[^a-z0-9]+", " ").Trim();

    // mm:ss (h:mm:ss) → ms (hub: parseDur); null on a bad segment, e.g. "1:ab".
    public static double? ParseDur(string? d)
    {
        // A null or empty input splits into one empty part, which counts as zero, so the method
        // returns 0 rather than null. Progress rejects that through its <= 0 check.
        var parts = (d ?? "").Split(':');
        var vals = new double[parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            string t = parts[i].Trim();
            // Empty segments count as zero, so ":30" reads as 30 seconds and "5:" reads as 5
            // minutes.
            if (t.Length == 0) { vals[i] = 0; continue; }
            // NumberStyles.Float accepts fractions, a sign and exponents, so "3:04.5" parses as
            // 184.5 s.
            if (!double.TryParse(t, System.Globalization.NumberStyles.Float, Inv, out double n)) return null;
            vals[i] = n;
        }
        // Three parts are h:m:s and two are m:s. One part, or four or more, uses only the first
        // value as seconds. Example: "1:02:03" gives 3,723 s, returned as 3,723,000 ms.
        double s = vals.Length switch { 3 => vals[0] * 3600 + vals[1] * 60 + vals[2], 2 => vals[0] * 60 + vals[1], _ => vals[0] };
        return s * 1000;
    }

    /// <summary>
    /// Takes milliseconds, floors them to whole seconds and clamps negatives to zero. Minutes are
    /// not wrapped into hours, so 3,725,000 ms shows "62:05".
    /// </summary>
    public static string MmSs(double ms)
    {
        long s = (long)Math.Floor(Math.Max(0, ms) / 1000);
        return (s / 60) + ":" + (s % 60).ToString("00", Inv);
    }

    /// <summary>
    /// Takes seconds rather than milliseconds, which is the unit of the engine heartbeat values.
    /// Example: 125.9 floors to 125 and shows "2:05".
    /// </summary>
    public static string FmtSec(double? s)
    {
        if (s is null) return "—";
        long n = (long)Math.Floor(s.Value);
        return (n / 60) + ":" + (n % 60).ToString("00", Inv);
    }

    // invariant, no trailing zeros (7.0 shows "7", not "7.0")
    public static string Num(double? v) => v is null ? "—" : v.Value.ToString("0.############", Inv);

    /// <summary>
    /// A stamp without an offset is read as UTC and then shown in local time as weekday plus
    /// 24-hour clock, e.g. "Tue 14:05". Blank or unparseable input gives the dash.
    /// </summary>
    public static string When(string? iso) => string.IsNullOrWhiteSpace(iso) ? "—" :
        DateTimeOffset.TryParse(iso, Inv, System.Globalization.DateTimeStyles.AssumeUniversal, out var d)
            ? Days[(int)d.ToLocalTime().DayOfWeek] + " " + d.ToLocalTime().ToString("HH:mm", Inv) : "—";

    // ms → the hub's local time rendering (hub: new Date(ms).toLocaleTimeString)
    public static DateTime Local(double ms) => DateTimeOffset.FromUnixTimeMilliseconds((long)ms).LocalDateTime;

    // ISO → epoch ms
    static double? IsoMs(string? iso) =>
        DateTimeOffset.TryParse(iso ?? "", Inv, System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? d.ToUnixTimeMilliseconds() : null;

    // Parse the music-log start stamp into a local-time DateTime. An explicit
    // offset in the stamp gives the absolute instant; a stamp without one is
    // read as local time.
    public static DateTime? ParseStart(string? s)
    {
        // A blank stamp returns null, so callers drop the progress bar or the next-item start
        // time.
        if (string.IsNullOrWhiteSpace(s)) return null;
        // The en-US culture fixes month-before-day order for slash dates. AdjustToUniversal yields
        // a UTC value, and ToLocalTime converts it back so the result is always local.
        if (DateTime.TryParse(s, System.Globalization.CultureInfo.GetCultureInfo("en-US"),
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeLocal,
                out var d))
            return d.ToLocalTime();
        // An unparseable stamp gives null rather than throwing, so one bad row does not stop the
        // card from rendering.
        return null;
    }

    /// <summary>
    /// An empty or unparseable Since gives an empty string, so no "since" text appears. A stamp
    /// without an offset is taken as UTC.
    /// </summary>
    public static string AlertSince(HubAlertRow a) =>
        a.Since.Length > 0 && DateTimeOffset.TryParse(a.Since, Inv, System.Globalization.DateTimeStyles.AssumeUniversal, out var d)
            ? "since " + d.ToLocalTime().ToString("HH:mm", Inv) : "";

    // Music-log day stamp ("M/d/yyyy") as "Weekday M/d" for the facts row.
    static string LogDay(string mdY)
    {
        // If the stamp is not three integer parts, the raw text is returned unchanged instead of a
        // weekday.
        var p = (mdY ?? "").Split('/');
        if (p.Length != 3 || !int.TryParse(p[0], out int m) || !int.TryParse(p[1], out int d)
            || !int.TryParse(p[2], out int y)) return mdY ?? "";
        // The DateTime constructor throws on impossible values such as month 13, and the catch
        // falls back to the raw stamp. The output reuses the original month and day text, so no
        // zero-padding is added.
        try { return Days[(int)new DateTime(y, m, d).DayOfWeek] + " " + p[0] + "/" + p[1]; }
        catch { return mdY ?? ""; }
    }

    // hub: fmtMusicLog
    public static ScFact MusicLog(HubDjb d)
    {
        // The tooltip lists the built schedules, the settings date and the schedule directory on
        // separate lines. The facts row shows only the short verdict.
        string title = "built: " + (d.SchedBuilt.Count > 0 ? string.Join(", ", d.SchedBuilt) : "none")
            + "\nlast built (schedsettings.ini): " + (d.ScheduleDate.Length > 0 ? d.ScheduleDate : "—")
            + "\n" + d.SchedDir;
        // When schedule data is absent or today's flag is unknown, a red "?" verdict appears only
        // if a schedule exists and an error message is present. Otherwise the ellipsis shows that
        // the data is still pending.
        if (!d.HasSchedule || d.SchedToday is null)
            return d.HasSchedule && d.SchedError.Length > 0
                ? new("MUSIC LOG", "? " + d.SchedError, "crit", title)
                : new("MUSIC LOG", "…", "", title);
        // Only an explicit false for today gives the red verdict; null was already handled above
        // as pending.
        if (d.SchedToday.Value == false) return new("MUSIC LOG", "✗ NO LOG for today", "crit", title);
        // Only an explicit false for tomorrow adds the tail and the warn tone, so an unknown
        // tomorrow stays quiet.
        string tail = d.SchedTomorrow == false ? " · tomorrow ✗" : "";
        return new("MUSIC LOG", "today ✓ · through " + LogDay(d.SchedThrough) + tail,
            tail.Length > 0 ? "warn" : "", title);
    }

    // The show's own position (hub: fmtProgress + onairProgress) from its
    // schedule timestamps — past its duration it reads "awaiting next update".
    public static ScProgress? Progress(HubCut cur, DateTime nowLocal)
    {
        // Both the start stamp and the duration must parse, and the duration must be positive, or
        // no bar is drawn. This also keeps the percentage from dividing by zero.
        var s = ParseStart(cur.Start); var durMs = ParseDur(cur.Duration);
        if (s is null || durMs is null or <= 0) return null;
        // Elapsed time is negative when the start lies in the future, and the percentage clamp
        // then shows 0.
        double elapsed = (nowLocal - s.Value).TotalMilliseconds;
        // Example: a "3:00" duration is 180,000 ms. Started 90 s ago, the bar shows Pct 50 and
        // Left "1:30". After 200 s, Over is set and Pct holds at 100.
        bool over = elapsed > durMs.Value;
        return new ScProgress
        {
            Pct = Math.Min(100, Math.Max(0, elapsed / durMs.Value * 100)),
            Over = over,
            Left = over ? "ended — awaiting next update" : MmSs(elapsed),
            Right = cur.Duration + " · started " + s.Value.ToString("T"),
        };
    }

    // hub: render() OnAir block → ScOnAir (the on-air/djbradio card).
    public static ScOnAir OnAir(HubStateDoc s, DateTime nowLocal)
    {
        // The card starts empty. A missing source, pill or fact simply leaves its collection or
        // field empty.
        var card = new ScOnAir();
        // data-source chip: the host it runs on in the text, the path as tooltip.
        string dsTitle = s.Meta.DjbSource.Length > 0 ? s.Meta.DjbSource : s.Meta.DjbPath;
        // The source chip appears only when a source or a path is known. The tooltip prefers
        // DjbSource and falls back to DjbPath.
        if (dsTitle.Length > 0)
            card.Source = new("djbradio" + (s.Meta.DjbHost.Length > 0 ? " (running on: " + s.Meta.DjbHost + ")" : ""), "", dsTitle);
        var d = s.Djb;
        // Reachable is nullable. Only an explicit false adds the offline pill, so an unknown state
        // adds nothing.
        if (d.Reachable == false) card.Pills.Add(Pill("offline"));
        // Automation pill: on → good, off → warn, anything else muted; a
        // stale value names when its source was last written.
        if (d.HasAutomation)
        {
            // Any state other than "on" or "off", including "unknown", gets the muted tone.
            string tone = d.AutomationState == "on" ? "good" : d.AutomationState == "off" ? "warn" : "mut";
            // An unknown state keeps its raw text but gains the AUTOMATION prefix so the pill
            // still says what it describes.
            string label = d.AutomationState == "unknown" ? "AUTOMATION " + d.AutomationText.ToUpperInvariant() : d.AutomationText.ToUpperInvariant();
            // A stale-since stamp is shown in local time in the current culture's short format, or
            // raw if it does not parse.
            string autoTitle = d.AutomationStale
                ? d.AutomationSource + " last written " + (DateTimeOffset.TryParse(d.AutomationStaleSince, Inv, System.Globalization.DateTimeStyles.AssumeUniversal, out var asx) ? asx.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture) : d.AutomationStaleSince) + " — nowplaying.xml has moved on without it"
                : d.AutomationSource;
            card.Pills.Add(new(label, tone, autoTitle));
            // The tracker-mode pill is added only beside a known automation state, and only when
            // the tracker reports a mode.
            if (d.AutomationState != "unknown" && d.HasTracker && d.TrackerMode.Length > 0)
                card.Pills.Add(new(d.TrackerMode.ToUpperInvariant(), "mut", null));
        }
        // Without a current item the card returns early with a message. Chips, progress, the next
        // item, facts and process chips are all left empty.
        if (d.Current is null)
        {
            card.Empty = d.Reachable == false ? "the JBdata share is unreachable — is the On-Air PC up?" : "no now-playing data";
            return card;
        }
        var cur = d.Current;
        // The category chip uses the accent tone; a blank category shows the dash.
        card.TopChips.Add(new(cur.Category.Length > 0 ? cur.Category : "—", "acc"));
        card.TopChips.Add(new("cut " + (cur.Cut.Length > 0 ? cur.Cut : "—")));
        if (d.TrackerCart.Length > 0) card.TopChips.Add(new("deck cart " + d.TrackerCart));
        if (d.TrackerCountdown.Length > 0) card.TopChips.Add(new("tracker " + d.TrackerCountdown));
        card.Title = cur.Title.Length > 0 ? cur.Title : "—";
        card.Artist = cur.Artist;
        // May be null when the schedule stamps do not parse, in which case the view has no bar.
        card.Progress = Progress(cur, nowLocal);
        // A blank next entry is skipped entirely, so the next-item fields stay unset.
        if (d.Next is { } next && !next.Blank)
        {
            card.NextArtist = next.Artist;
            card.NextTitle = next.Title;
            var nstart = ParseStart(next.Start);
            // The detail text opens with a separator. The start time is left out when the next
            // stamp does not parse.
            card.NextDetail = " · cut " + next.Cut + " · " + next.Duration
                + (nstart is null ? "" : " · at " + nstart.Value.ToString("T"));
        }
        card.Facts.Add(new("DJB VERSION", d.Version.Length > 0 ? d.Version : "—"));
        // The age is Meta.Now minus the epoch-ms activity stamp; a missing stamp gives the dash.
        card.Facts.Add(new("LAST DJB ACTIVITY", Ago(d.LastActivityAt is { } lav ? s.Meta.Now - lav : null)));
        card.Facts.Add(MusicLog(d));
        // The label shows the traffic file name up to its first underscore. Ages below 1.2 days
        // read "fresh". From 1.2 up to 8 days the age shows as rounded days with no tone, e.g. 2.5
        // gives "3d old". Only ages above 8 days warn. An unknown age reads "—".
        card.Facts.Add(new($"TRAFFIC ({(d.HasTraffic ? d.TrafficFile.Split('_')[0] : "—")})",
            d.HasTraffic && d.TrafficAgeDays is { } age ? (age < 1.2 ? "fresh" : JsRound(age).ToString(Inv) + "d old") : "—",
            d.HasTraffic && d.TrafficAgeDays > 8 ? "warn" : ""));
        // Grouping uses en-US, so 12345 shows "12,345 files". A null count shows the ellipsis as
        // still pending.
        card.Facts.Add(new("LIBRARY (JBMusic)", d.LibraryCount is { } lc ? lc.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("en-US")) + " files" : "…"));
        // The ".exe" suffix is removed only when it matches in this exact case, and each process
        // chip is green when running or red when not.
        foreach (var (name, on) in d.Processes)
            card.ProcChips.Add(new((name.EndsWith(".exe", StringComparison.Ordinal) ? name[..^4] : name) + (on ? " ●" : " ✕"), on ? "good" : "crit"));
        // The sync chip shows mode text and a green tone only when Reachable is true. False gives
        // a red cross, and null gives an ellipsis with no tone.
        if (s.Sync is { } sch)
            card.ProcChips.Add(new("Sync " + (sch.Reachable != true ? (sch.Reachable == false ? "✕" : "…") : "● " + sch.Mode.ToLowerInvariant()),
                sch.Reachable != true ? (sch.Reachable == false ? "crit" : "") : "good", "AirSuite Sync " + sch.Url));
        return card;
    }

    // hub: fmtStream
    public static ScStreamView Stream(HubStateDoc s)
    {
        var st = s.Stream;
        // Ok is three-state: true gives the online pill, false the offline pill, and null the
        // unknown pill.
        var sv = new ScStreamView { Pill = st.Ok == true ? Pill("online") : (st.Ok == false ? Pill("offline") : Pill("unknown")) };
        // When the stream server is down, only the error and the last-OK age are shown, and mounts
        // are not listed.
        if (st.Ok == false)
        {
            sv.Error = st.Label + ": " + (st.Error.Length > 0 ? st.Error : "unreachable");
            sv.ErrorChips.Add(new("last OK " + Ago(st.LastOkAt is { } ok ? s.Meta.Now - ok : null)));
            return sv;
        }
        // With no sources, a null Ok means no poll has finished yet. A true Ok means the server
        // answered but has nothing connected.
        if (st.Sources.Count == 0)
        {
            sv.Error = st.Ok is null ? "waiting for the hub's first Icecast poll" : "Icecast up — no sources connected";
            return sv;
        }
        var cur = s.Djb.Current;
        // This key is the normalised artist plus title of the studio's current item. It stays
        // empty when nothing is playing, which turns off the match chip.
        string studio = cur != null ? NormTitle(cur.Artist + " " + cur.Title) : "";
        foreach (var m in st.Sources)
        {
            var mount = new ScMount
            {
                Mount = m.Mount,
                Listeners = Num(m.Listeners), Peak = Num(m.Peak), Kbps = Num(m.Bitrate),
                Title = "♪ " + (m.Title.Length > 0 ? m.Title : "—"),
            };
            mount.Chips.Add(new(m.Name));
            if (studio.Length > 0 && m.Title.Length > 0)
            {
                // Either the mount title contains the studio title, or it equals artist plus
                // title. Example: "Artist - Song (Radio Edit)" normalises to "artist song", which
                // equals the studio key. The null-forgiving cur is sound because the studio key is
                // only non-empty when cur exists.
                bool match = NormTitle(m.Title).Contains(NormTitle(cur!.Title), StringComparison.Ordinal) || studio == NormTitle(m.Title);
                mount.Chips.Add(match
                    ? new("matches studio ✓", "good")
                    : new("differs from studio playout"));
            }
            sv.Mounts.Add(mount);
        }
        // Footer chips carry the stream label and the server id, even when either is empty.
        sv.Foot.Add(new(st.Label));
        sv.Foot.Add(new(st.ServerId));
        return sv;
    }

    // hub: fmtSync — verdict counting; tones trace the hub's className logic.
    public static ScSyncView? Sync(HubStateDoc s)
    {
        var y = s.Sync;
        // Returns null when the document has no sync section, so the card is not built.
        if (y is null) return null;
        var v = new ScSyncView();
        // Three states again, but an explicit false reads UNREACHABLE instead of OFFLINE.
        v.Pills.Add(y.Reachable == true ? Pill("online")
            : y.Reachable == false ? new("UNREACHABLE", "crit") : Pill("unknown"));
        // The mode pill is green only when the mode equals the expected mode; any other mode
        // warns.
        if (y.Mode.Length > 0) v.Pills.Add(new(y.Mode.ToUpperInvariant(), y.Mode == y.ExpectMode ? "good" : "warn"));
        if (y.Version.Length > 0) v.Pills.Add(new("v" + y.Version, "mut"));
        // When the service is not reachable and there is no cached mode, only the error is shown.
        // If a mode is known, the last data is still rendered and the footer adds an unreachable
        // note.
        if (y.Reachable != true && y.Mode.Length == 0)
        {
            v.Error = y.Reachable == false ? "AirSuite Sync unreachable at " + y.Url + ": " + (y.Error.Length > 0 ? y.Error : "no reply")
                : "waiting for AirSuite Sync at " + y.Url + "…";
            return v;
        }
        // Formats a named counter, or uses the default when it is absent. The job totals default
        // to the dash, while 24-hour counters default to "0".
        string C(string t, string dflt) { return y.Count(t) is { } c ? Num(c) : dflt; }
        v.Chips.Add(new(C("enabled", "—") + "/" + C("jobs", "—") + " jobs on"));
        // Placements turn the chip green only when the count is non-zero, and failures below turn
        // it red the same way.
        v.Chips.Add(new("placed 24h " + C("placed24h", "0"), (y.Count("placed24h") ?? 0) != 0 ? "good" : ""));
        v.Chips.Add(new("unchanged 24h " + C("unchanged24h", "0")));
        v.Chips.Add(new("failed 24h " + C("failed24h", "0"), (y.Count("failed24h") ?? 0) != 0 ? "crit" : ""));
        // The refused, expected-miss and running chips appear only when their counts are non-zero.
        if ((y.Count("refused24h") ?? 0) != 0) v.Chips.Add(new("refused 24h " + C("refused24h", "0"), "crit"));
        if ((y.Count("ignored24h") ?? 0) != 0) v.Chips.Add(new("expected misses 24h " + C("ignored24h", "0"), "",
            "failures matching a syncWatch override (ignoreReasons / failures:false), e.g. a mixshow not delivered yet; judged at its deadline instead"));
        if ((y.Count("running") ?? 0) != 0) v.Chips.Add(new("running " + C("running", "0"), "acc"));
        if (y.HasNext)
        {
            // A missing next count is treated as 0. Plural "s" is dropped only for exactly 1, so 0
            // shows "0 jobs".
            double nc = y.NextCount ?? 0;
            v.Chips.Add(new($"next {When(y.NextAt)} · {Num(nc)} job{(nc == 1 ? "" : "s")}", "",
                string.Join(", ", y.NextJobs)));
        }
        // The placement stamp is ISO, so it is converted to epoch ms before being subtracted from
        // Meta.Now.
        if (y.HasLastPlacement)
            v.Chips.Add(new("last placed " + Ago(IsoMs(y.LastPlacementAt) is { } pl ? s.Meta.Now - pl : null) + " · " + y.LastPlacementName, "", y.LastPlacementDest));
        // Rows are added late first, then other-path, then failed, so the most urgent appear on
        // top. Each late detail line joins the last good run, the cart change time and the last
        // error, and each part is dropped when empty.
        foreach (var r in y.Late)
            v.Rows.Add(new("LATE", "crit", r.Name, r.Id, r.Cart.Length > 0 ? "cart " + r.Cart : "",
                (r.Deadline ? "deadline " + When(r.CheckpointAt) : "due " + When(r.DueAt)),
                (r.LastSuccessAt.Length > 0 ? "last good run " + When(r.LastSuccessAt) : "no good run since go-live")
                + (r.CartMtimeAt.Length > 0 ? " · cart file changed " + When(r.CartMtimeAt) : "")
                + (r.LastError.Length > 0 ? " · " + r.LastError : ""),
                r.LastError));
        // These rows use the info tone because the cart changed by another route rather than
        // through a sync placement.
        foreach (var e in y.Elsewhere)
            v.Rows.Add(new("OTHER PATH", "info", e.Name, e.Id, e.Cart.Length > 0 ? "cart " + e.Cart : "",
                "placed " + When(e.PlacedAt),
                "Sync placed nothing " + (e.Deadline ? "for the " + When(e.CheckpointAt) + " deadline" : "since " + When(e.DueAt))
                + "; the cart file changed after " + When(e.FreshAfterAt),
                e.CartFile));
        foreach (var p in y.Failed)
        {
            // Kind "refused" is labelled REFUSED, and any other kind is labelled FAILED, both with
            // the warn tone.
            v.Rows.Add(new(p.Kind == "refused" ? "REFUSED" : "FAILED", "warn", p.Name, p.Id,
                p.Cart.Length > 0 ? "cart " + p.Cart : "",
                p.Reason + " · " + When(p.At), p.Error,
                p.Error));
        }
        // The all-good line appears only when there are no rows. It notes recovery when either
        // 24-hour failure counter is non-zero.
        if (v.Rows.Count == 0)
            v.OkLine = "✓ every enabled job has a good run since its last due slot"
                + ((y.Count("failed24h") ?? 0) != 0 || (y.Count("refused24h") ?? 0) != 0 ? " (earlier failures have recovered)" : "");
        if (y.Reachable == false)
            v.Foot.Add(new("unreachable: " + y.Error + " · showing last known", "crit"));
        // The start stamp is read as UTC when it has no offset and is shown as a local month/day
        // and time. An unparseable stamp adds no chip.
        if (y.StartedAt.Length > 0 && DateTimeOffset.TryParse(y.StartedAt, Inv, System.Globalization.DateTimeStyles.AssumeUniversal, out var up))
            v.Foot.Add(new("Sync up since " + up.ToLocalTime().ToString("MM/dd, HH:mm", Inv)));
        v.Foot.Add(new("late after due slot + " + Num(y.GraceMin) + " min"));
        // Only an explicit false counts; a document without the flag stays silent.
        if (y.LedgerOk == false && y.Reachable != false)
            v.Foot.Add(new("ledger unreadable", "crit"));
        // The chip gives only the number of problems, and the tooltip lists each problem on its
        // own line.
        if (y.Problems.Count > 0)
            v.Foot.Add(new(y.Problems.Count + " config problem(s)", "crit", string.Join("\n", y.Problems)));
        v.Foot.Add(new(y.Url));
        // This accent chip appears only when the flag is set.
        if (y.RadioSpiderWatch)
            v.Foot.Add(new("RadioSpider process watch ON (rollback)", "acc"));
        return v;
    }

    // hub: fmtEngine
    public static ScEngineView? Engine(HubStateDoc s)
    {
        var e = s.Airsuite;
        // Returns null when the document has no engine section, so that card is not built.
        if (e is null) return null;
        var m = new ScEngineView();
        // The three fixed pills always appear, in the order renderer, mode, then mute.
        m.Pills.Add(e.RendererAlive ? new("RENDERER LIVE", "good") : new("RENDERER DOWN", "crit"));
        // Only the "auto" mode is green; any other mode warns.
        m.Pills.Add(new(e.Mode.ToUpperInvariant(), e.Mode == "auto" ? "good" : "warn"));
        m.Pills.Add(e.Muted ? new("MUTED SHADOW", "warn") : new("UNMUTED", "good"));
        if (e.HasBeat)
        {
            m.Chips.Add(new("cart " + (e.BeatCart.Length > 0 ? e.BeatCart : "—"), "acc"));
            // Position and duration are in seconds, and a null value shows as the dash.
            m.Chips.Add(new(FmtSec(e.BeatPos) + " / " + FmtSec(e.BeatDur)));
            m.Chips.Add(new("level " + (e.BeatLevel is { } lv ? lv.ToString("0.00", Inv) : "—")));
        }
        else m.Chips.Add(new("no heartbeat"));
        if (e.HasLog) m.Chips.Add(new($"log {e.LogDate} · {Num(e.LogCount)} items"));
        // Bytes are divided into decimal megabytes and rounded, e.g. 2,600,000 gives "3 MB". Null
        // bytes count as 0.
        if (e.HasCache) m.Chips.Add(new("cache " + Num(e.CacheCount) + " files / " + JsRound((e.CacheBytes ?? 0) / 1e6).ToString(Inv) + " MB"));
        if (e.HasBeat && e.BeatTitle.Length > 0) m.BeatTitle = e.BeatTitle;
        foreach (var a in e.Alerts)
            m.AlertChips.Add(new(a.Text, a.Level == "critical" ? "crit" : ""));
        return m;
    }

    // hub render(): station line — "<station> — production room ops dashboard".
    public static string Subline(HubStateDoc s) => s.Meta.Station + " — production room ops dashboard";

    // uptime "Nd" past two days, otherwise "Nh" (Math.round).
    public static string Uptime(double? sec) =>
        sec is { } x ? (x > 2 * 86400 ? JsRound(x / 86400).ToString(Inv) + "d" : JsRound(x / 3600).ToString(Inv) + "h") : "—";

    // hub: fmtMachine — one machine tile. claudeTaskAllowed gates the
    // agent's task button, which also needs a detected claude version.
    public static ScMachine Machine(HubStateDoc s, HubMachineRow m, bool claudeTaskAllowed)
    {
        // The state chip removes " ago", so a change 300 s ago shows "state since 5m". With no
        // change stamp it shows "steady".
        var hm = new ScMachine { Id = m.Id, AgentId = m.AgentId, Name = m.Name, Critical = m.Critical, Self = m.Self,
            Pill = Pill(m.Status), Role = m.Role,
            StateChip = "state " + (m.LastChange is { } lc ? "since " + Ago(s.Meta.Now - lc).Replace(" ago", "") : "steady") };
        // Network rows appear only for configured addresses, and each gets the latency of its own
        // ping.
        if (m.Office.Length > 0) { var (t, tone) = Latency(m.OfficePing); hm.Nets.Add(new("LAN", m.Office, t, tone)); }
        if (m.Aoip.Length > 0) { var (t, tone) = Latency(m.AoipPing); hm.Nets.Add(new("AOIP", m.Aoip, t, tone)); }
        // A machine without an agent id gets no agent section at all.
        if (m.AgentId.Length == 0) return hm;
        var ag = m.Agent;
        // A missing or offline agent gets a placeholder marked offline, with no metrics.
        if (ag is null || !ag.Online) { hm.Agent = new ScAgent { Offline = true }; return hm; }
        var a = new ScAgent { Cpu = ag.CpuPct, Mem = ag.MemPct, CpuText = (ag.CpuPct is { } cp ? Num(cp) : "—") + "%", MemText = (ag.MemPct is { } mp ? Num(mp) : "—") + "%" };
        a.Chips.Add(new("up " + Uptime(ag.UptimeSec)));
        foreach (var d in ag.Disks) a.Chips.Add(new(d.Drive + " " + (d.FreeRaw.Length > 0 ? d.FreeRaw : "—") + " GB free"));
        // Only the first space-separated word of the version is shown.
        a.Chips.Add(ag.ClaudeVersion.Length > 0 ? new("claude ✦ " + ag.ClaudeVersion.Split(' ')[0], "good") : new("claude not found"));
        // The regex strips a trailing ".exe" in any case, unlike the exact-case check used for the
        // process chips.
        foreach (var (exe, on) in ag.Watch) a.Watch.Add(new(Regex.Replace(exe, @"\.exe$", "", RegexOptions.IgnoreCase) + (on ? " ●" : " ✕"), on ? "good" : "crit"));
        foreach (var c in ag.Commands)
        {
            // Guarded maps a command id to a process name. GuardLive is set only when that
            // process's watch state is explicitly true.
            string? proc = s.Meta.Guarded.TryGetValue(c.Id, out var gp) ? gp : null;
            a.Commands.Add(new()
            {
                AgentId = m.AgentId, Id = c.Id,
                Label = c.Label.Length > 0 ? c.Label : c.Id,
                MachineConfirm = c.Confirm,
                GuardProc = proc ?? "",
                GuardLive = proc != null && ag.WatchState(proc) == true,
            });
        }
        // The task button needs both the caller's permission and a non-empty detected version.
        a.ClaudeTask = claudeTaskAllowed && ag.ClaudeVersion.Length > 0;
        foreach (var r in ag.Results) a.Results.Add(new(r.Cmd + " " + (r.Ok ? "✓" : "✗") + " " + r.At, r.Ok ? "good" : "crit", r.Err.Length > 0 ? r.Err : null));
        // A finished job is green only when its exit text is exactly "0". Any other exit warns,
        // and unfinished jobs have no tone.
        foreach (var j in ag.Jobs)
            a.Jobs.Add(new() { Header = "✦ job " + j.Id + " — " + j.State + (j.Exit != null ? " (exit " + j.Exit + ")" : "") + " · " + j.StartedAt,
                Tone = j.State == "done" ? (j.Exit == "0" ? "good" : "warn") : "", Tail = j.Tail });
        hm.Agent = a;
        return hm;
    }

    // hub: header chip — overall dante verdict.
    public static ScChip DanteHeader(HubStateDoc s)
    {
        // An empty device list gives "0/0 ONLINE" with the good tone, because 0 equals 0.
        int on = s.Dante.Count(d => d.Status == "online");
        return new($"{on}/{s.Dante.Count} ONLINE", on == s.Dante.Count ? "good" : "warn");
    }

    // hub: fmtDante — one dante device card.
    public static ScDante Dante(HubDanteRow d)
    {
        // The label falls back to the device name. Missing is derived from the status, not stored
        // separately.
        var dn = new ScDante { Label = d.Label.Length > 0 ? d.Label : d.Name, Critical = d.Critical, Missing = d.Status == "missing",
            Pill = Pill(d.Status), Role = d.Studio + " · " + d.Name + (d.Model.Length > 0 ? " · " + d.Model : "") };
        // A ping result is attached only to the address it was sent to. Other addresses show blank
        // latency text and no tone.
        foreach (string ip in d.IpsAoip) { var (t, tone) = d.PingAoip is { } pa && pa.Ip == ip ? Latency(pa) : ("", ""); dn.Nets.Add(new("AOIP", ip, t, tone)); }
        foreach (string ip in d.IpsOffice) { var (t, tone) = d.PingOffice is { } po && po.Ip == ip ? Latency(po) : ("", ""); dn.Nets.Add(new("LAN", ip, t, tone)); }
        if (d.Channels > 0) dn.Chips.Add(new(d.Channels + " tx ch"));
        foreach (var sv in d.Services) dn.Chips.Add(new(sv));
        // LastSeenAgoMs is already an age, so it goes straight to Ago; null shows "never".
        dn.Chips.Add(new("mDNS " + (d.LastSeenAgoMs is { } sa ? Ago(sa) : "never")));
        return dn;
    }

    // hub footer items: server, uptime, interfaces, update time, source URL
    // and the website now-playing push state.
    public static List<string> Footer(HubStateDoc s, string hubUrl)
    {
        // Uptime is Meta.Now minus StartedAt with " ago" removed. The update time shows Meta.Now
        // in local long-time format.
        var fl = new List<string>
        {
            $"server {s.Meta.Host}:{s.Meta.Port}",
            "uptime " + Ago(s.Meta.Now - s.Meta.StartedAt).Replace(" ago", ""),
            "interfaces " + string.Join(" · ", s.Meta.Interfaces),
            "updated " + Local(s.Meta.Now).ToString("T"),
            "read from " + hubUrl,
        };
        // The pattern needs a push record with a non-null Ok, so an unknown push state adds no
        // line.
        if (s.NowPlayingPush is { Ok: { } ok } push)
            fl.Add("website now-playing push " + (!ok ? "FAILING: " + push.Error : "ok " + Ago(push.At is { } pa ? s.Meta.Now - pa : null)));
        return fl;
    }
}
