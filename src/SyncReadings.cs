using System.Text.RegularExpressions;

namespace VallaVo.Manager;

// The pure half of the watch on the sync engine: this file turns the engine's own
// answers (SyncStatusDoc / SyncLedgerEntry) into what the page says about them.
// Only SyncProbe touches the network, and only with GET requests.

/// <summary>
/// One polling moment, already lined up against the last one: the raw answers plus
/// what they add up to — when the engine was last heard from, and the receipts kept
/// from an earlier read when the ledger could not be read this time.
/// </summary>
public sealed class SyncReading
{
    public bool Reachable { get; init; }   // something is listening on the engine's port
    public bool Answered { get; init; }    // /api/status returned a usable answer
    public string? Error { get; init; }    // why it is not, when it is not
    public DateTime AtUtc { get; init; }

    /// <summary>The last moment /api/status ANSWERED with a usable document — silent
    /// outages age from here, not from when the strip noticed.</summary>
    public DateTime? LastContactUtc { get; init; }

    /// <summary>Since when the port has accepted connections with /api/status silent
    /// under them — a HANG, detectable only by a deadline. Null the moment
    /// /api/status answers, and never set while the port is simply closed.</summary>
    public DateTime? NotAnsweringSinceUtc { get; init; }

    public SyncStatusDoc? Status { get; init; }
    /// <summary>Null when the ledger could not be read this time — the receipts the
    /// screen was already showing stay put, stamped with LedgerAtUtc.</summary>
    public List<SyncLedgerEntry>? Ledger { get; init; }
    /// <summary>
    /// The time of the read that produced Ledger, which can be older than AtUtc.
    /// </summary>
    public DateTime? LedgerAtUtc { get; init; }
    public string? LedgerError { get; init; }

    /// <summary>
    /// These stay zero whenever no status document is available.
    /// </summary>
    public int JobsTotal { get; init; }
    public int JobsEnabled { get; init; }
    public int JobsRunning { get; init; }
    public TimeSpan? Uptime { get; init; }
    /// <summary>
    /// Must match the ask made by the probe; LedgerTruncated compares the ledger's count against
    /// it.
    /// </summary>
    public int LedgerRequested { get; init; } = SyncDefaults.LedgerLines;

    /// <summary>The soonest enabled job, or null when none is due.</summary>
    public SyncPoint? NextDue { get; init; }
    /// <summary>
    /// Further enabled jobs due in the same minute as NextDue.
    /// </summary>
    public int NextDueMore { get; init; }
    /// <summary>The newest answer placed, ledger or status.</summary>
    public SyncPoint? LastPlaced { get; init; }
    /// <summary>Failures from the last <see cref="SyncDefaults.Window"/>, newest first.</summary>
    public List<SyncFailure> Failures { get; init; } = new();
    /// <summary>The count among <see cref="Failures"/> that were REFUSALS (computed, not
    /// stored, so a JSON round-trip of this record cannot lie about it).</summary>
    public int Refused => Failures.Count(f => f.Refused);
    /// <summary>Retried ATTEMPTS, not failures.</summary>
    public int Retries { get; init; }
    /// <summary>True when the ledger returned its whole ask and still begins inside the
    /// window — "nothing in the window" is then no longer the whole truth, so the
    /// headline does not claim it.</summary>
    public bool LedgerTruncated { get; init; }
    public DateTime? LedgerOldestUtc { get; init; }

    /// <summary>Enabled jobs with a live wait deadline, soonest air time (or deadline) first.</summary>
    public List<SyncWait> Waiting { get; init; } = new();
    /// <summary>The WARNING subset: air time (or deadline) inside
    /// <see cref="SyncDefaults.AtRiskWindow"/> with the source seen within
    /// <see cref="SyncDefaults.ActiveShowWindow"/>. Ordered like <see cref="Waiting"/>.</summary>
    public List<SyncWait> AtRisk { get; init; } = new();
    /// <summary>Waits inside <see cref="SyncDefaults.AtRiskWindow"/> whose source has not
    /// been seen recently. Ordered like <see cref="Waiting"/>.</summary>
    public List<SyncWait> Quiet { get; init; } = new();
    /// <summary>Enabled jobs with a live watch deadline.</summary>
    public int Watching { get; init; }
    /// <summary>The writer locks the engine reports that have jobs behind them.</summary>
    public List<SyncLockInfo> Locks { get; init; } = new();
    /// <summary>One of the locks has someone in it who should not be, or nobody in it
    /// while enabled work is due to write.</summary>
    public bool LockAttention =>
        Locks.Any(l => l.EnabledJobs > 0 && (!l.Ok || l.Writer == "none"));

    /// <summary>Fault when nothing is reachable; Normal only with a full answer, a readable
    /// ledger, no failures, nothing at risk and no lock needing attention.</summary>
    public PlantBoard.PlantSeverity Severity =>
        !Reachable ? PlantBoard.PlantSeverity.Fault
        : Answered && Status != null && LedgerError == null && Ledger != null
          && Failures.Count <= 0 && AtRisk.Count <= 0 && !LockAttention
            ? PlantBoard.PlantSeverity.Normal
            : PlantBoard.PlantSeverity.Attention;

    /// <summary>Should the ledger be asked for THIS poll? Always when there is no good
    /// earlier read; otherwise when the backstop has elapsed, or a job has run since the
    /// ledger was last read.</summary>
    public static bool LedgerDue(SyncReading? previous, SyncStatusDoc status, DateTime nowUtc)
    {
        // A missing, unstamped or failed earlier read always forces a fetch, so a ledger error
        // clears on the very next poll that status answers.
        if (previous?.Ledger == null || previous.LedgerAtUtc is not { } had || previous.LedgerError != null)
            return true;
        // The backstop re-reads an unchanged ledger so entries written without a job run still
        // show up eventually.
        if (nowUtc - had >= SyncDefaults.LedgerBackstop) return true;
        // A job run we do not have yet.
        return status.Jobs.Any(j => j.LastRunAtUtc is { } r && r > had);
    }

    public static SyncReading Build(SyncProbeResult p, SyncReading? previous, DateTime nowUtc)
    {
        var status = p.StatusJson != null ? SyncStatusDoc.Parse(p.StatusJson) : null;
        // A status document that parses but reports not OK is treated as a stopped engine, using
        // the document's own error, with no hang clock.
        if (status is { Ok: false })
            return new SyncReading { Reachable = false, Answered = false, AtUtc = nowUtc,
                Error = status.Error, LastContactUtc = previous?.LastContactUtc };

        if (status is { Ok: true })
        {
            List<SyncLedgerEntry>? ledger; DateTime? ledgerAt; string? ledgerErr;
            // A ledger that fails to parse keeps the earlier receipts with their old stamp and
            // shows only this time's error.
            if (p.LedgerJson != null)
            {
                if (SyncLedgerEntry.ParseList(p.LedgerJson, out var ledgerError) is { } l)
                { ledger = l; ledgerAt = nowUtc; ledgerErr = null; }
                else
                { ledger = previous?.Ledger; ledgerAt = previous?.LedgerAtUtc; ledgerErr = ledgerError; }
            }
            else if (p.LedgerError != null)
            { ledger = previous?.Ledger; ledgerAt = previous?.LedgerAtUtc; ledgerErr = p.LedgerError; }
            else { ledger = previous?.Ledger; ledgerAt = previous?.LedgerAtUtc; ledgerErr = previous?.LedgerError; }

            // LedgerRequested follows the read that produced the receipts, so truncation is judged
            // against the ask those receipts answered. The hang clock stays null here, which
            // resets it.
            return Derive(new SyncReading
            {
                Reachable = true, Answered = true, AtUtc = nowUtc,
                LastContactUtc = nowUtc, Status = status,
                Ledger = ledger, LedgerAtUtc = ledgerAt, LedgerError = ledgerErr,
                LedgerRequested = p.LedgerJson != null ? p.LedgerRequested : previous?.LedgerRequested ?? p.LedgerRequested,
            }, nowUtc);
        }

        // /api/status did not answer a usable document. Closed port: the engine is
        // stopped. A hang is an ACCEPTING port with every read still silent.
        if (!p.PortOpen)
            return new SyncReading { Reachable = false, Answered = false, AtUtc = nowUtc,
                Error = "nothing is listening" + (p.StatusError is { Length: > 0 } e0 ? " (" + e0 + ")" : ""),
                LastContactUtc = previous?.LastContactUtc };

        // The hang clock starts at the first silent poll with an open port; with no earlier
        // reading, elapsed is zero. A closed port or a usable answer resets it, because neither
        // carries NotAnsweringSinceUtc forward.
        var since = previous?.NotAnsweringSinceUtc ?? nowUtc;
        var elapsed = nowUtc - since;
        var detail = p.StatusError is { Length: > 0 } e1 ? e1 : "no answer";
        // Once hung, NotAnsweringSinceUtc is kept, so the reported start stays fixed on later
        // polls.
        if (elapsed >= SyncDefaults.HungAfter)
            return new SyncReading { Reachable = false, Answered = false, AtUtc = nowUtc,
                NotAnsweringSinceUtc = since,
                Error = $"the port accepts, but /api/status has not answered since {since.ToLocalTime():HH:mm:ss} ({detail}) - hung",
                LastContactUtc = previous?.LastContactUtc };
        // Too early to call it hung: keep the last knowledge, mark THIS answer, and
        // carry the hang clock forward.
        return Derive(new SyncReading
        {
            Reachable = true, Answered = false, AtUtc = nowUtc, NotAnsweringSinceUtc = since,
            Error = detail, LastContactUtc = previous?.LastContactUtc,
            Status = previous?.Status, Ledger = previous?.Ledger,
            LedgerAtUtc = previous?.LedgerAtUtc, LedgerError = previous?.LedgerError,
            LedgerRequested = previous?.LedgerRequested ?? p.LedgerRequested,
        }, nowUtc);
    }

    // The cart number named in a destination (DJB_<n>), else the fallback.
    private static readonly Regex CartInName = new(@"DJB_(\d+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Takes the first match, case-insensitively: "djb_12_a" gives "12"; with no match, or a null
    /// destination, the fallback is returned.
    /// </summary>
    public static string CartOf(string? dest, string fallback) =>
        CartInName.Match(dest ?? "") is { Success: true } m ? m.Groups[1].Value : fallback;

    private static SyncReading Derive(SyncReading r, DateTime nowUtc)
    {
        // With no status, now or earlier, nothing can be derived; counts stay zero and lists stay
        // empty.
        var status = r.Status; if (status == null) return r;
        var byId = new Dictionary<string, SyncJobInfo>(StringComparer.Ordinal);
        // Ids are compared ordinally, the first job with a given id wins, and empty ids are never
        // looked up.
        foreach (var j in status.Jobs) if (j.Id.Length > 0 && !byId.ContainsKey(j.Id)) byId[j.Id] = j;

        // A job's shown name: its own, else the status's name for it, else its id.
        string NameFor(string job, string name) =>
            name.Length > 0 ? name
            : byId.TryGetValue(job, out var info) && info.Name.Length > 0 ? info.Name : job;
        // The cart the status lists for a job, or "" when it lists none.
        string CartFor(string job) => byId.TryGetValue(job, out var info) ? info.Cart : "";

        // Next due: enabled, with a computed time.
        SyncPoint? nextDue = null; int nextMore = 0;
        var due = status.Jobs.Where(j => j.Enabled && j.NextRunAtUtc != null).OrderBy(j => j.NextRunAtUtc!.Value).ToList();
        if (due.Count > 0)
        {
            var j = due[0];
            nextDue = new SyncPoint(j.Id, NameFor(j.Id, j.Name), j.Cart, j.NextRunAtUtc!.Value);
            // Counts the other jobs due in the same clock minute as the soonest one. For example,
            // 10:00:20 first, then 10:00:50 and 10:01:05, gives 1.
            var minute = Trunc(j.NextRunAtUtc.Value);
            nextMore = due.Skip(1).Count(x => Trunc(x.NextRunAtUtc!.Value) == minute);
        }
        // Last placed: whichever moves it more recently — the ledger or the status.
        SyncPoint? lastPlaced = null;
        // Only a strictly later time replaces the current one, so on a tie the status entry, read
        // first, wins.
        void place(string job, string name, string cart, DateTime? at)
        { if (at is { } t && (lastPlaced == null || t > lastPlaced.AtUtc)) lastPlaced = new(job, NameFor(job, name), cart, t); }
        foreach (var j in status.Jobs) place(j.Id, j.Name, CartOf(j.LastPlacedDest, j.Cart), j.LastPlacedAtUtc);
        var ledger = r.Ledger ?? new List<SyncLedgerEntry>();
        foreach (var e in ledger) if (e.IsPlacement) place(e.Job, e.Name, CartOf(e.Dest, CartFor(e.Job)), e.AtUtc);

        var window = nowUtc - SyncDefaults.Window;
        var failures = new List<SyncFailure>();
        int retries = 0;
        foreach (var e in ledger)
        {
            // Entries with no time, or from before the window, count neither as failures nor as
            // retries.
            if (!e.IsFailure || e.AtUtc is not { } at || at < window) continue;
            if (!e.IsFinal) { retries++; continue; }                          // a retried attempt, not a failure
            // A final failure counts as recovered when the same job later placed a file or
            // reported "unchanged". The whole ledger is searched for this, not just the window.
            var recovered = ledger.Any(x => x.Job == e.Job && x.AtUtc is { } t && t > at &&
                                           (x.IsPlacement || string.Equals(x.Action, "unchanged", StringComparison.OrdinalIgnoreCase)));
            failures.Add(new SyncFailure(e.Job, NameFor(e.Job, e.Name), CartOf(e.Dest, CartFor(e.Job)),
                at, e.Reason.Length > 0 ? e.Reason : e.Action, e.Error, e.IsRefusal, recovered));
        }
        // Newest first, regardless of the ledger's own order.
        failures.Sort((a, b) => b.AtUtc.CompareTo(a.AtUtc));

        // Live waits: the engine's own deadline, not "next due".
        var waiting = status.Jobs.Where(j => j.Enabled && j.WaitingUntilUtc is { } w && w > nowUtc)
            .Select(j => new SyncWait(j.Id, NameFor(j.Id, j.Name), j.Cart, j.WaitingAirAtUtc, j.WaitingUntilUtc!.Value,
                                      j.WaitingReason, j.WaitingSinceUtc, j.LastSourceUtc))
            .OrderBy(w => w.AirAtUtc ?? w.UntilUtc).ToList();

        // Waits close to air (or to their deadline) split by whether the source was seen recently.
        bool inWindow(SyncWait w) => (w.AirAtUtc ?? w.UntilUtc) - nowUtc <= SyncDefaults.AtRiskWindow;
        // A source never seen is not active, so its wait goes to Quiet, not AtRisk.
        bool active(SyncWait w) => w.LastSourceUtc is { } ls && nowUtc - ls <= SyncDefaults.ActiveShowWindow;
        // A negative remaining time also counts as near, so a wait whose air time has already
        // passed stays in the window.
        var near = waiting.Where(inWindow).ToList();
        var atRisk = near.Where(active).ToList();
        var quiet = near.Where(w => !active(w)).ToList();
        var watching = status.Jobs.Count(j =>
            j.Enabled && j.WatchingUntilUtc is { } u && u > nowUtc);

        // DefaultIfEmpty yields DateTime.MinValue for an empty ledger, and the next line turns
        // that into null.
        DateTime? oldest = ledger.Where(e => e.AtUtc.HasValue).Select(e => e.AtUtc!.Value).DefaultIfEmpty().Min();
        if (oldest == default(DateTime)) oldest = null;

        // Truncated means the full ask came back and even the oldest entry is inside the window,
        // so older failures may be missing.
        return new SyncReading
        {
            Reachable = r.Reachable, Answered = r.Answered, Error = r.Error, AtUtc = r.AtUtc,
            LastContactUtc = r.LastContactUtc, NotAnsweringSinceUtc = r.NotAnsweringSinceUtc, Status = status,
            Ledger = r.Ledger, LedgerAtUtc = r.LedgerAtUtc, LedgerError = r.LedgerError,
            LedgerRequested = r.LedgerRequested,
            JobsTotal = status.Jobs.Count,
            JobsEnabled = status.Jobs.Count(j => j.Enabled),
            JobsRunning = status.Jobs.Count(j => j.Running),
            Uptime = status.StartedAtUtc is { } s0 && nowUtc >= s0 ? nowUtc - s0 : null,
            NextDue = nextDue, NextDueMore = nextMore, LastPlaced = lastPlaced,
            Failures = failures, Retries = retries,
            LedgerTruncated = r.Ledger != null && r.Ledger.Count >= r.LedgerRequested &&
                              oldest is { } o && o > window,
            LedgerOldestUtc = oldest,
            Waiting = waiting, AtRisk = atRisk, Quiet = quiet, Watching = watching,
            Locks = status.WriterLocks.Where(l => l.EnabledJobs > 0 || l.Jobs > 0).ToList(),
        };
    }
    /// <summary>
    /// Drops the seconds and sub-second ticks, keeping the Kind.
    /// </summary>
    private static DateTime Trunc(DateTime t) => new(t.Year, t.Month, t.Day, t.Hour, t.Minute, 0, t.Kind);
}

/// <summary>
/// One polling moment's READING of the sync server, before it is lined up against
/// the last reading. <see cref="PortOpen"/> is asked only when status never answered.
/// </summary>
public sealed class SyncProbeResult
{
    /// <summary>
    /// Left unset, both this and StatusError are null; nothing here requires exactly one of them.
    /// </summary>
    public string? StatusJson { get; init; }
    public string? StatusError { get; init; }
    public bool PortOpen { get; init; }
    public string? LedgerJson { get; init; }
    public string? LedgerError { get; init; }
    /// <summary>
    /// Stays 1000 unless an object initializer sets it; init-only, so it is fixed after
    /// construction.
    /// </summary>
    public int LedgerRequested { get; init; } = SyncDefaults.LedgerLines;
}

/// <summary>
/// The ONE place the HTTP calls live. Both are read-only: GET /api/status,
/// and GET /api/ledger only when <see cref="SyncReading.LedgerDue"/> says.
/// </summary>
public static class SyncProbe
{
    public static async Task<SyncReading> ReadAsync(System.Net.Http.HttpClient http, ServiceDef svc,
        SyncReading? previous, DateTime nowUtc, int ledgerLines = SyncDefaults.LedgerLines)
    {
        var api = SyncDefaults.ApiBaseFor(svc);
        string? body = null, err = null;
        try
        {
            // ConfigureAwait(false): nothing after the await needs the UI thread.
            using var resp = await http.GetAsync(api + "/api/status").ConfigureAwait(false);
            if (resp.IsSuccessStatusCode) body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            else err = "HTTP " + (int)resp.StatusCode + " from /api/status";
        }
        catch (TaskCanceledException) { err = $"timed out after {http.Timeout.TotalSeconds:0}s"; }
        catch (System.Net.Http.HttpRequestException e) { err = Short(e); }
        catch (Exception e) { err = e.Message; }

        // Only when the answer is missing — a hang and a closed port
        // need different headlines.
        var portOpen = body == null &&
            await SuiteMonitor.PortUpAsync(SyncDefaults.PortFor(svc), SyncDefaults.HostFor(svc), 0).ConfigureAwait(false);

        string? ledger = null, ledgerErr = null;
        // Status is parsed here only to decide the ledger fetch; Build parses it again. The ledger
        // is only asked for when status is OK.
        var status = body != null ? SyncStatusDoc.Parse(body) : null;
        if (status is { Ok: true } && SyncReading.LedgerDue(previous, status, nowUtc))
        {
            try
            {
                // n caps how many entries come back; Build uses the same number to detect
                // truncation.
                using var resp = await http.GetAsync(api + "/api/ledger?n=" + ledgerLines).ConfigureAwait(false);
                if (resp.IsSuccessStatusCode) ledger = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                else ledgerErr = "HTTP " + (int)resp.StatusCode + " from /api/ledger";
            }
            catch (TaskCanceledException) { ledgerErr = $"timed out after {http.Timeout.TotalSeconds:0}s"; }
            catch (System.Net.Http.HttpRequestException e) { ledgerErr = Short(e); }
            catch (Exception e) { ledgerErr = e.Message; }
        }

        return SyncReading.Build(new SyncProbeResult
        {
            StatusJson = body, StatusError = err, PortOpen = portOpen,
            LedgerJson = ledger, LedgerError = ledgerErr, LedgerRequested = ledgerLines,
        }, previous, nowUtc);
    }

    /// <summary>
    /// A refused connection gets a short fixed text, while other socket errors keep their own
    /// message.
    /// </summary>
    private static string Short(System.Net.Http.HttpRequestException ex) =>
        ex.InnerException is System.Net.Sockets.SocketException se
            ? (se.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionRefused ? "connection refused" : se.Message)
            : ex.Message;
}
