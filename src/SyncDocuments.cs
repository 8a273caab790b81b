using System;
using System.Collections.Generic;
using System.Text.Json;

namespace VallaVo.Manager;

// =====================================================================
//  AirSuite Sync — the engine's documents
//
//  The status document and the ledger are PARSED, not to spec: only the
//  fields the Manager renders are read. No new JSON type system.
// =====================================================================

/// <summary>
/// The engine's status document, parsed (and MAY be a failure — Error
/// set). A failure is returned rather than thrown: the Manager draws the
/// difference between "not there / nothing yet" and "there, and saying
/// something else".
/// </summary>
public sealed class SyncStatusDoc
{
    /// <summary>
    /// Error stays null on a successful parse and is set only through Failed.
    /// </summary>
    public bool Ok { get; init; }
    public string Error { get; init; }
    public string StationId { get; init; } = "";
    public string Service { get; init; } = "";
    public string Version { get; init; } = "";
    public string Mode { get; init; } = "";
    public DateTime? StartedAtUtc { get; init; }
    public string DataDir { get; init; } = "";
    public string JobsPath { get; init; } = "";
    public List<SyncJobInfo> Jobs { get; init; } = new();
    // The engine's per-destination writer-lock registry (the wire's
    // writerLocks), in document order. An absent list is no writerLocks.
    public List<SyncLockInfo> WriterLocks { get; init; } = new();

    public static SyncStatusDoc Failed(string why) => new() { Ok = false, Error = why };

    public static SyncStatusDoc Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return Failed("answered, but not with a JSON object");

            // An empty or absent service still passes; only a document that names a different
            // service is turned away, and the name is matched without regard to case.
            var service = SJ.Text(root, "service");
            if (service.Length > 0 &&
                !string.Equals(service, "airsuite-sync", StringComparison.OrdinalIgnoreCase))
                return Failed("answered as '" + service + "', not as airsuite-sync");
            // The jobs list is the one field required to accept the document. A missing or
            // non-array jobs is a failure, while an empty array is a valid status with no jobs.
            if (!root.TryGetProperty("jobs", out var jobsEl) ||
                jobsEl.ValueKind != JsonValueKind.Array)
                return Failed("answered, but not with an AirSuite Sync status document (no jobs list)");

            var jobs = new List<SyncJobInfo>();
            foreach (var j in jobsEl.EnumerateArray())
            {
                // Entries that are not objects are skipped silently, so Jobs can be shorter than
                // the wire's array.
                if (j.ValueKind != JsonValueKind.Object) continue;
                var dest = SJ.Obj(j, "dest");
                var last = SJ.Obj(j, "lastPlaced");
                var waiting = SJ.Obj(j, "waiting");
                var watching = SJ.Obj(j, "watching");
                var lk = SJ.Obj(j, "writerLock");
                // An absent enabled counts as enabled, while running and both lock flags count as
                // false.
                jobs.Add(new SyncJobInfo {
                    AirTime = SJ.Text(j, "airTime"),
                    WaitingUntilUtc = SJ.Utc(waiting, "until"),
                    WaitingAirAtUtc = SJ.Utc(waiting, "airAt"),
                    WaitingSinceUtc = SJ.Utc(waiting, "since"),
                    WaitingReason = SJ.Text(waiting, "reason"),
                    WatchingUntilUtc = SJ.Utc(watching, "until"),
                    LastSourceUtc = SJ.Utc(j, "lastSourceAt"),
                    LockFile = SJ.Text(lk, "file"),
                    LockWriter = SJ.Text(lk, "writer"),
                    LockOurs = SJ.Bool(lk, "ours", false),
                    LockOk = SJ.Bool(lk, "ok", false),
                    Id = SJ.Text(j, "id"),
                    Name = SJ.Text(j, "name"),
                    Enabled = SJ.Bool(j, "enabled", true),
                    Cart = SJ.Text(dest, "cart"),
                    NextRunAtUtc = SJ.Utc(j, "nextRunAt"),
                    LastRunAtUtc = SJ.Utc(j, "lastRunAt"),
                    LastOutcome = SJ.Text(j, "lastOutcome"),
                    LastPlacedAtUtc = SJ.Utc(last, "at"),
                    LastPlacedDest = SJ.Text(last, "dest"),
                    Running = SJ.Bool(j, "running", false) });
            }
            // Unlike jobs, a missing or non-array writerLocks is not a failure; it just leaves
            // WriterLocks empty.
            var locks = new List<SyncLockInfo>();
            if (root.TryGetProperty("writerLocks", out var locksEl) &&
                locksEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var l in locksEl.EnumerateArray())
                {
                    if (l.ValueKind != JsonValueKind.Object) continue;
                    // Absent job counts read as zero rather than null, so the Summary never has to
                    // test them.
                    locks.Add(new SyncLockInfo(
                        SJ.Text(l, "file"), SJ.Text(l, "writer"),
                        SJ.Bool(l, "ok", false), SJ.Bool(l, "ours", false),
                        SJ.Text(l, "error"), SJ.Utc(l, "since"),
                        SJ.Int(l, "jobs") ?? 0, SJ.Int(l, "enabledJobs") ?? 0));
                }
            }
            return new SyncStatusDoc
            {
                Ok = true, StationId = SJ.Text(root, "station_id"),
                Service = service, Version = SJ.Text(root, "version"),
                Mode = SJ.Text(root, "mode").Trim().ToLowerInvariant(),
                StartedAtUtc = SJ.Utc(root, "startedAt"),
                DataDir = SJ.Text(root, "dataDir"),
                JobsPath = SJ.Text(root, "jobsPath"),
                Jobs = jobs,
                WriterLocks = locks,
            };
        }
        catch (Exception e)
        {
            // Every exception, including malformed JSON, comes back as a failed document rather
            // than being thrown, with the parser's message kept after the prefix.
            return Failed("unreadable status: " + e.Message);
        }
    }
}

/// <summary>
/// One shared destination's writer lock, from the engine's own verdict
/// (the wire's writerLocks[]). Immutable and self-contained — Since is
/// UTC — so the Summary renders it with no further engine reads.
/// </summary>
public sealed record SyncLockInfo(
    string File, string Writer, bool Ok, bool Ours,
    string Error, DateTime? SinceUtc, int Jobs, int EnabledJobs);

/// <summary>
/// One parsed ledger line. Every ledger line is success or failure, and a
/// copy refused on unknown content / sha / manifest / transfer / emptiness
/// / audio is the refusal that most implicates the storage — so it is
/// counted as a refusal (Reason set by the engine; only the reason list is
/// the Manager's classification of it).
/// </summary>
public sealed class SyncLedgerEntry
{
    /// <summary>
    /// This set is matched without regard to case, so "EMPTY" and "empty" are the same reason.
    /// </summary>
    public static readonly HashSet<string> RefusalReasons =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "unknown-content", "sha256-mismatch", "manifest-missing",
            "short-transfer", "long-transfer", "size-unknown",
            "empty", "audio-incomplete", "audio-too-short",
        };

    public DateTime? AtUtc { get; init; }
    public string Job { get; init; } = "";
    public string Name { get; init; } = "";
    // placed | failed | skipped | refused-retrying | refused
    public string Action { get; init; } = "";
    public string Reason { get; init; } = "";
    public string Dest { get; init; } = "";
    public string Error { get; init; } = "";
    // 1-based attempt and the attempt cap, when the engine wrote them.
    // An absent attempt (or `of`) is a line that predates them.
    public int? Attempt { get; init; }
    public int? Of { get; init; }

    /// <summary>
    /// The prefix match covers both "refused" and "refused-retrying". A "failed" line with reason
    /// "empty" is not a refused action, but IsRefusal still counts it through the reason list. A
    /// "refused-retrying" line at attempt 2 of 3 is not final, while at 3 of 3 it is.
    /// </summary>
    public bool IsRefusedAction =>
        Action.StartsWith("refused", StringComparison.OrdinalIgnoreCase);

    // A failure: a final "failed", or any refused action.
    public bool IsFailure =>
        string.Equals(Action, "failed", StringComparison.OrdinalIgnoreCase) ||
        IsRefusedAction;

    // …and the verdicts the Manager counts as STORAGE refusals: a direct
    // refusal, or a failure with a content-problem reason.
    public bool IsRefusal =>
        IsRefusedAction ||
        (IsFailure && RefusalReasons.Contains(Reason));

    // Anything but a refusal is final; a refusal is final on its last
    // attempt, or when it carries no attempt count.
    public bool IsFinal =>
        !IsRefusedAction ||
        Attempt == null || Of == null || Attempt >= Of;

    public bool IsPlacement =>
        string.Equals(Action, "placed", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The ledger may be a bare array or an object whose entries is an array. On success error is
    /// null and the list may be empty; on failure the result is null and error holds the reason.
    /// </summary>
    public static List<SyncLedgerEntry> ParseList(string json, out string error)
    {
        // error is cleared first, so a caller can rely on a null error meaning the parse
        // succeeded.
        error = null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            JsonElement arr;
            if (root.ValueKind == JsonValueKind.Array) arr = root;
            else if (root.ValueKind == JsonValueKind.Object &&
                     root.TryGetProperty("entries", out var e) &&
                     e.ValueKind == JsonValueKind.Array) arr = e;
            else { error = "answered, but not with a ledger"; return null; }

            var list = new List<SyncLedgerEntry>();
            foreach (var x in arr.EnumerateArray())
            {
                if (x.ValueKind != JsonValueKind.Object) continue;
                list.Add(new SyncLedgerEntry {
                    AtUtc = SJ.Utc(x, "ts") ?? SJ.Utc(x, "t"),
                    Job = SJ.Text(x, "job"),
                    Name = SJ.Text(x, "name"),
                    Action = SJ.Text(x, "action"),
                    Reason = SJ.Text(x, "reason"),
                    Dest = SJ.Text(x, "dest"),
                    Error = SJ.Text(x, "error"),
                    Attempt = SJ.Int(x, "attempt"),
                    Of = SJ.Int(x, "of") });
            }
            return list;
        }
        catch (Exception e)
        {
            error = "unreadable ledger: " + e.Message;
            return null;
        }
    }
}

/// <summary>A job run point: when and which job.</summary>
public sealed record SyncPoint(string Job, string Name, string Cart, DateTime AtUtc);

/// <summary>
/// A job that is WAITING since <see cref="SinceUtc"/> (the engine's
/// waiting-begin), until <see cref="UntilUtc"/>. All timestamps are UTC.
/// </summary>
public sealed record SyncWait(
    string Job, string Name, string Cart, DateTime? AirAtUtc,
    DateTime UntilUtc, string Reason, DateTime? SinceUtc,
    DateTime? LastSourceUtc = default);
