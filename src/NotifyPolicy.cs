using System.Collections.Generic;

namespace VallaVo.Manager;

// ---- integrity/notification: separate the READING of fleet state from the NOTIFYING of
// it. Failures pile up RETRIEVABLE — every one of them is still there on the dashboard and
// in the log, which is where an operator looks when THEY go and look — and INTERRUPT only
// when something has CHANGED that a human actually needs to know, and then not again for
// a while.

/// <summary>How bad a finding is. Worse levels compare higher: SuiteReading.Worst relies on the order.</summary>
public enum NotifyLevel { Ok, Info, Warn, Critical }

/// <summary>What clicking a notification opens.</summary>
public enum NotifyAction { OpenDashboard, OpenUpdates }

/// <summary>One thing worth telling a human about, identified by a STABLE key so the same
/// problem does not page twenty times while nothing has changed. <c>Level</c> is separate
/// from <c>State</c>: a service <i>going away</i> is the notable part, not the steady sick.</summary>
public sealed record NotifySubject(
    string Key,
    string State,
    NotifyLevel Level,
    string Title,
    string Body,
    NotifyAction Action = NotifyAction.OpenDashboard);

/// <summary>What a subject becomes once it has earned a notification.</summary>
public sealed record Notification(string Key, NotifyLevel Level, string Title, string Body, NotifyAction Action);

/// <summary>Decides, from one refresh at a time, what is worth RAISING.
///
/// The rule: an <i>identical</i> reading against the same subject never notifies, however
/// long it persists. A <i>changed</i> reading notifies, unless the subject was already
/// notified inside <see cref="MinInterval"/>. Gating on CHANGE plus a rate limit, not on
/// severity alone, keeps a permanently sick subject from paging over and over.</summary>
public sealed class NotificationPolicy
{
    private sealed class Entry
    {
        public string? NotifiedState;             // the LAST state this subject was told about
        public DateTime? NotifiedAt;
        public bool EverToldSomethingBad;          // set once a non-Ok level has been raised
    }

    /// <summary>
    /// Keys are compared ordinally, so keys differing only in case are separate subjects with
    /// separate rate limits.
    /// </summary>
    private readonly Dictionary<string, Entry> _subjects = new(StringComparer.Ordinal);

    /// <summary>Never interrupt more than once per subject inside this window, whatever changes.</summary>
    public TimeSpan MinInterval { get; init; } = TimeSpan.FromMinutes(10);

    /// <summary>Evaluate one refresh. Returns the notification to raise, or null — and null
    /// is the intended majority. Mutates nothing outside this object, so the caller can still
    /// LOG the same readings unconditionally.</summary>
    public Notification? Consider(NotifySubject s, DateTime now)
    {
        // The hold is checked before any lookup, so held refreshes record nothing. When the hold
        // ends, each reading is compared with the last state actually told, and anything that
        // changed during the hold fires then.
        if (Holding(now)) return null;

        if (!_subjects.TryGetValue(s.Key, out var e))
        {
            // First sighting. A subject that first appears already in a healthy state was
            // never broken, and announcing it would only add noise.
            e = new Entry();
            _subjects[s.Key] = e;

            if (s.Level is NotifyLevel.Ok)
            {
                // Recording the healthy state means a later non-Ok reading counts as a change.
                // NotifiedAt stays unset, so that first bad reading is not rate-limited.
                e.NotifiedState = s.State;          // remember it; do not interrupt
                return null;
            }
            return Fire(e, s, now);
        }

        // Nothing has CHANGED → nothing to say. Ever.
        if (string.Equals(e.NotifiedState, s.State, StringComparison.Ordinal)) return null;

        // A subject going QUIET is not itself an event — with ONE exception. A problem that
        // was raised and then resolved says so; but a subject that was never raised as bad
        // and is healthy is not news about anything. That is what the flag is for.
        if (s.Level is NotifyLevel.Ok && !e.EverToldSomethingBad)
        {
            // Only the state moves here, not NotifiedAt. Quiet transitions of a never-bad subject
            // neither notify nor start the rate-limit window.
            e.NotifiedState = s.State;
            return null;
        }

        // It has CHANGED, and it is worth hearing about — but hearing about it again inside
        // ten minutes is noise, whatever the new state is. Health flaps, and a flap that
        // spells red-amber-red-amber over an afternoon is four pages and the channel dies.
        if (e.NotifiedAt is { } t && now - t < MinInterval) return null;

        // A change swallowed by the rate limit leaves NotifiedState as it was. A flap that returns
        // to the told state before the window ends stays silent, and one still different
        // afterwards fires on the next refresh.
        return Fire(e, s, now);
    }

    /// <summary>Hold every notification until this time, e.g. over a known-ahead maintenance
    /// window.</summary>
    public DateTime? HoldUntil { get; set; }

    /// <summary>True while raising is held off. Does NOT hide the readings.</summary>
    public bool Holding(DateTime now) => HoldUntil is { } t && now < t;

    /// <summary>
    /// EverToldSomethingBad is never cleared. After one bad notification, every later change, a
    /// return to Ok included, is eligible to notify.
    /// </summary>
    private static Notification? Fire(Entry e, NotifySubject s, DateTime now)
    {
        e.NotifiedState = s.State;
        e.NotifiedAt = now;
        if (s.Level is not NotifyLevel.Ok) e.EverToldSomethingBad = true;
        return new Notification(s.Key, s.Level, s.Title, s.Body, s.Action);
    }

    /// <summary>How many subjects are being tracked — for the dashboard, so "quiet" is visible
    /// as a number rather than inferred from an empty list.</summary>
    public int Tracked => _subjects.Count;
}
