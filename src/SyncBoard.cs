/*
 * Turns one service's SyncReading into a dashboard row (a state word, a brush key, panel lines and
 * a tooltip) and into an optional notification subject about mix carts at risk. View picks one
 * state by a fixed precedence, then appends detail lines and tooltip sections in a set order.
 * AtRiskSubject reports only when the service answered with a status, and gives a per-service id
 * plus a signature built from the set of at-risk jobs. When, Span, Cart, Why, Clip and LockLine
 * are shared formatting helpers. When converts to the machine's local time relative to the
 * supplied nowUtc, so the text depends on the time zone; no static state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace VallaVo.Manager
{
    /// <summary>
    /// What the dashboard shows for AirSuite Sync, and the one sentence it says when the mix
    /// carts on the air are at risk. Pure: a flight-board surface must be testable without one.
    ///
    /// Nothing here guesses a state from silence. A service that is down is shown DOWN — no
    /// count of carts, no "running" — and never as zero at-risk mixes.
    /// </summary>
    public static class SyncBoard
    {
        /// <summary>The row's right-hand state and the panel lines for one service's reading.</summary>
        public static SyncRowView View(ServiceDef svc, SyncReading r, DateTime nowUtc)
        {
            // The port is used only in the DOWN line below.
            int port = SyncDefaults.PortFor(svc);
            var lines = new List<SyncLine>();
            var tip = new StringBuilder();
            // The header is written before any branch so the early DOWN return carries it too.
            tip.AppendLine($"{svc.Name}  ·  {SyncDefaults.ApiBaseFor(svc)}/api/status");

            // An unreachable service returns at once with a single line: no status, lock, waiting
            // or failure detail is shown. Error falls back to "not answering", and the last good
            // read is appended only when LastContactUtc has a value.
            if (!r.Reachable)
            {
                lines.Add(new SyncLine(
                    (r.Error ?? "not answering") + $" on :{port}" +
                    (r.LastContactUtc is { } c ? " · last good read " + When(c, nowUtc, true) : ""),
                    "MutedBrush", true));
                tip.AppendLine();
                tip.AppendLine("DOWN. Nothing carts-related is known while it is down: placements");
                tip.AppendLine("scheduled now are not happening. Start it, or open the Sync window.");
                return new SyncRowView
                {
                    StateText = "down",
                    BrushKey = "CritBrush",
                    Lines = lines,
                    Tooltip = tip.ToString().TrimEnd(),
                };
            }

            string state;
            string brush;
            // The first matching branch wins. For example, a reading with failures and at-risk
            // mixes shows "FAILED" or "REFUSED" as its state, while the at-risk lines still appear
            // below.
            if (!r.Answered)
            {
                // The service is reachable but gave no status answer. The time uses
                // NotAnsweringSinceUtc and falls back to the reading's AtUtc.
                state = "busy";
                brush = "WarnBrush";
                lines.Add(new SyncLine(
                    "not answering /api/status since " + When(r.NotAnsweringSinceUtc ?? r.AtUtc, nowUtc, true) +
                    $" ({r.Error ?? "no answer"}); the port is open" +
                    (r.LastContactUtc is { } c ? " — figures below are from " + When(c, nowUtc, true) : ""),
                    "WarnBrush", true));
            }
            else if (r.Failures.Count > 0)
            {
                // Refused entries are counted apart from the rest. With 5 failures of which 2 were
                // refused, the state is "3 FAILED · 2 REFUSED"; with 2 failures, both refused, it
                // is "2 REFUSED".
                int refused = r.Refused;
                int failed = r.Failures.Count - refused;
                state = failed > 0
                    ? $"{failed} FAILED" + (refused > 0 ? $" · {refused} REFUSED" : "")
                    : $"{refused} REFUSED";
                brush = "WarnBrush";
            }
            else if (r.LedgerError != null || r.Ledger == null)
            {
                // A ledger that errored or was never read makes the state unverified even when
                // nothing is at risk, because the last 24 h of placements cannot be checked.
                state = "unverified";
                brush = "WarnBrush";
            }
            else if (r.AtRisk.Count > 0)
            {
                state = $"{r.AtRisk.Count} AT RISK";
                brush = "WarnBrush";
            }
            else if (r.LockAttention)
            {
                // A lock needing attention sets the state only when every earlier check passed.
                state = "HANDOVER";
                brush = "WarnBrush";
            }
            else
            {
                state = "running";
                brush = "GoodBrush";
            }

            var s = r.Status;
            // Version, next-due and last-placed lines need a status body. A reachable service that
            // did not answer skips them.
            if (s is not null)
            {
                // Known modes get fixed wording, an empty mode says so, and any other mode is
                // shown upper-cased.
                string mode = s.Mode switch
                {
                    "live" => "LIVE",
                    "shadow" => "SHADOW — nothing is placed",
                    "" => "mode not stated",
                    _ => s.Mode.ToUpperInvariant(),
                };
                // The line is muted only for "live"; shadow, unstated and unknown modes all get
                // the warning brush.
                lines.Add(new SyncLine(
                    (s.Version.Length > 0 ? $"v{s.Version}" : "version not stated") +
                    " · " + mode +
                    (r.Uptime is { } up ? " · up " + Span(up) : "") +
                    $" · {r.JobsEnabled} of {r.JobsTotal} jobs on" +
                    (r.JobsRunning > 0 ? $" · {r.JobsRunning} running" : ""),
                    s.Mode == "live" ? "MutedBrush" : "WarnBrush", false));

                // NextDueMore counts further jobs beyond the one named and is shown only when
                // positive.
                lines.Add(new SyncLine(
                    r.NextDue is { } nd
                        ? $"next: {nd.Name}{Cart(nd.Cart)} at {When(nd.AtUtc, nowUtc)}" +
                          (r.NextDueMore > 0 ? $" (+{r.NextDueMore} more)" : "")
                        : "next: no enabled job is scheduled",
                    "MutedBrush", false));
                lines.Add(new SyncLine(
                    r.LastPlaced is { } lp
                        ? $"last placed: {lp.Name}{Cart(lp.Cart)}, {When(lp.AtUtc, nowUtc)}"
                        : "last placed: none recorded",
                    "MutedBrush", false));
            }

            // Each lock in the reading adds its own line, formatted by LockLine.
            foreach (var k in r.Locks)
                lines.Add(LockLine(k, nowUtc));

            // At risk first: that is what the operator opened this for.
            foreach (var w in r.AtRisk.Take(3))
                lines.Add(new SyncLine(
                    $"AT RISK: {w.Name}{Cart(w.Cart)} — no mix yet, airs " +
                    (w.AirAtUtc is { } air ? When(air, nowUtc) : When(w.UntilUtc, nowUtc)) +
                    $" (in {Span((w.AirAtUtc is { } airAt ? airAt : w.UntilUtc) - nowUtc)})" +
                    Why(w.Reason) + "; last week's mix airs if it does not come",
                    "WarnBrush", true));
            // At most three at-risk mixes are listed by name. With 5 at risk, the fourth line
            // reads "… and 2 more at risk".
            if (r.AtRisk.Count > 3)
                lines.Add(new SyncLine($"… and {r.AtRisk.Count - 3} more at risk", "WarnBrush"));

            // The day count comes from ActiveShowWindow truncated to whole days. Only the first
            // three quiet shows are named, and " …" marks any beyond them.
            if (r.Quiet.Count > 0)
                lines.Add(new SyncLine(
                    $"{r.Quiet.Count} quiet show(s) air within the hour with no new mix (none in " +
                    $"{(int)SyncDefaults.ActiveShowWindow.TotalDays} days): " +
                    string.Join(", ", r.Quiet.Take(3).Select(w => w.Name + Cart(w.Cart))) +
                    (r.Quiet.Count > 3 ? " …" : "") + " — last week's mix airs",
                    "MutedBrush", true));

            // Waiting entries already shown as at risk or quiet are left out here, so no mix is
            // reported twice.
            var others = r.Waiting.Where(w => !r.AtRisk.Contains(w) && !r.Quiet.Contains(w)).ToList();
            // The line appears if anything is left or anything is being watched. "no mix
            // outstanding" therefore shows only when Watching is positive and no other mix is
            // waiting.
            if (others.Count > 0 || r.Watching > 0)
                lines.Add(new SyncLine(
                    (others.Count > 0
                        ? $"waiting for {others.Count} mix(es) — next air {others[0].Name} " +
                          (others[0].AirAtUtc is { } air ? When(air, nowUtc) : When(others[0].UntilUtc, nowUtc))
                        : "no mix outstanding") +
                    (r.Watching > 0 ? $" · watching {r.Watching} for a re-upload until air" : ""),
                    "MutedBrush", true));

            if (r.Failures.Count > 0)
            {
                // The first failure entry is treated as the latest, which matches the tooltip's
                // newest-first heading.
                var latest = r.Failures[0];
                int refused = r.Refused;
                int failed = r.Failures.Count - refused;
                string kind = failed > 0 && refused > 0
                    ? $"{failed} failed, {refused} refused"
                    : failed > 0 ? $"{failed} failed" : $"{refused} refused";
                lines.Add(new SyncLine(
                    $"{kind} in 24 h — latest {latest.Name}{Cart(latest.Cart)} {When(latest.AtUtc, nowUtc)}: {latest.Reason}" +
                    (latest.PlacedSince ? " (ran clean since)" : "") +
                    (r.Failures.Count > 1 ? $"; +{r.Failures.Count - 1} more" : ""),
                    "WarnBrush", true));
            }

            // A ledger error takes precedence. The truncation note shows only when the ledger was
            // read but reaches back less than 24 h and has an oldest time.
            if (r.LedgerError != null)
                lines.Add(new SyncLine(
                    $"ledger not readable ({r.LedgerError}) — placements in the last 24 h are UNVERIFIED",
                    "WarnBrush", true));
            else if (r.LedgerTruncated && r.LedgerOldestUtc is { } oldest)
                lines.Add(new SyncLine(
                    "the ledger read reaches back only to " + When(oldest, nowUtc) + ", not 24 h",
                    "MutedBrush", true));

            // The tooltip detail starts here. Fields the service left empty show "(not stated)"
            // rather than being dropped.
            tip.AppendLine();
            if (s is not null)
            {
                tip.AppendLine("station      " + (s.StationId.Length > 0 ? s.StationId : "(not stated)"));
                tip.AppendLine("version      " + (s.Version.Length > 0 ? s.Version : "(not stated)") +
                               "   (the service reports no commit)");
                tip.AppendLine("mode         " + (s.Mode.Length > 0 ? s.Mode : "(not stated)"));
                // The start time is shown in local time with seconds and invariant formatting,
                // independent of the operator's culture.
                if (s.StartedAtUtc is { } st)
                    tip.AppendLine("started      " + st.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                if (s.JobsPath.Length > 0)
                    tip.AppendLine("jobs         " + s.JobsPath);
                if (s.DataDir.Length > 0)
                    tip.AppendLine("data         " + s.DataDir);
            }
            // "never" means no ledger read time was recorded. The line count is added only when a
            // ledger list exists, even if it is empty.
            tip.AppendLine("ledger read  " + (r.LedgerAtUtc is { } la ? When(la, nowUtc, true) : "never") +
                           (r.Ledger is null ? "" : " · " + r.Ledger.Count + " line(s)"));
            if (r.Retries > 0)
                tip.AppendLine($"retries      {r.Retries} failed attempt(s) in 24 h that were retried");

            if (r.Waiting.Count > 0)
            {
                tip.AppendLine();
                // The at-risk window is given in whole minutes, truncated.
                tip.AppendLine("WAITING FOR A LATE SOURCE (soonest air first; at risk inside " +
                               $"{(int)SyncDefaults.AtRiskWindow.TotalMinutes} min):");
                // At most ten waiting entries are listed. The air time falls back to UntilUtc when
                // no air time is known.
                foreach (var w in r.Waiting.Take(10))
                    tip.AppendLine("  airs " + (w.AirAtUtc is { } air ? When(air, nowUtc) : When(w.UntilUtc, nowUtc)) +
                                   "  stop " + When(w.UntilUtc, nowUtc) + "  " + w.Name + Cart(w.Cart) + Why(w.Reason));
                if (r.Waiting.Count > 10)
                    tip.AppendLine($"  … and {r.Waiting.Count - 10} more");
            }

            if (r.Failures.Count > 0)
            {
                tip.AppendLine();
                tip.AppendLine("FAILED OR REFUSED IN THE LAST 24 H (newest first):");
                // At most eight failures are listed, and each error text is clipped to 110
                // characters by Clip.
                foreach (var f in r.Failures.Take(8))
                    tip.AppendLine("  " + When(f.AtUtc, nowUtc) + "  " + f.Name + Cart(f.Cart) + "  " +
                                   (f.Refused ? "REFUSED " : "") + f.Reason +
                                   (f.Error.Length > 0 ? " — " + Clip(f.Error, 110) : "") +
                                   (f.PlacedSince ? "  (ran clean since)" : ""));
                if (r.Failures.Count > 8)
                    tip.AppendLine($"  … and {r.Failures.Count - 8} more — open the Sync window's ledger");
            }

            tip.AppendLine();
            // The tooltip ends with the exact executable and arguments the Open Sync action uses.
            tip.AppendLine("Open Sync runs " + SyncDefaults.ExeFor(svc) + " " + SyncDefaults.OpenArgs(svc));
            tip.AppendLine("(or brings it forward if it is already open).");

            return new SyncRowView
            {
                StateText = state,
                BrushKey = brush,
                Lines = lines,
                Tooltip = tip.ToString().TrimEnd(),
            };
        }

        /// <summary>
        /// An empty cart adds nothing, so names without a cart read cleanly.
        /// </summary>
        static string Cart(string cart) => cart.Length > 0 ? " → cart " + cart : "";

        /// <summary>
        /// Mix-show carts with no mix yet that air within the hour — the one subject AirSuite
        /// notifies on (doctrine: the service knows, the manager says). "Mixes arrived" once there
        /// are none — waiting is the whole job; only this one subject, and only at that hour, so
        /// there is no daily attended round here.
        /// </summary>
        public static NotifySubject? AtRiskSubject(string svcName, SyncReading r, DateTime nowUtc)
        {
            // Only facts the service actually stated notify anything. A service we cannot read
            // must never look like "no mixes at risk", and this subject's id is its identity.
            if (!r.Reachable || !r.Answered || r.Status is null) return null;

            // The id depends only on the service name, so successive readings update the same
            // subject rather than creating new ones.
            string id = "sync:at-risk:" + svcName;
            // No at-risk mixes gives an Ok subject with the fixed signature "none".
            if (r.AtRisk.Count == 0)
                return new NotifySubject(id, "none", NotifyLevel.Ok, "Mixes arrived",
                    "Every mix-show cart that airs within the hour has its mix.", NotifyAction.OpenDashboard);

            // The membership is the subject: a second station coming at risk changes it even when
            // the count ticks back down. Job ids + air times in UTC round trip.
            string sig = string.Join("|", r.AtRisk.Select(w => w.Job + "@" +
                (w.AirAtUtc is { } a ? a : w.UntilUtc).ToString("o", CultureInfo.InvariantCulture))
                .OrderBy(x => x, StringComparer.Ordinal));

            // The first at-risk entry drives the headline name and the body, and the rest are only
            // counted.
            var w0 = r.AtRisk[0];
            // A single mix is named in the headline. Several give a count, for example "3 mixes
            // not here yet".
            string headline = r.AtRisk.Count == 1
                ? "Mix not here: " + w0.Name
                : $"{r.AtRisk.Count} mixes not here yet";
            string body = w0.Name + Cart(w0.Cart) + " airs " +
                (w0.AirAtUtc is { } air ? When(air, nowUtc) : When(w0.UntilUtc, nowUtc)) +
                " and AirSuite Sync has no mix for it yet" + Why(w0.Reason) +
                ". Last week's mix airs if it does not arrive." +
                (r.AtRisk.Count > 1 ? $" (+{r.AtRisk.Count - 1} more)" : "");

            // Any non-empty at-risk set raises a warning carrying the membership signature.
            return new NotifySubject(id, sig, NotifyLevel.Warn, headline, body,
                NotifyAction.OpenDashboard);
        }

        /// The reason in the words a chasing operator needs, where a plain word would hide the
        /// action. Unknown words pass through untouched — a new reason must show, not vanish.
        static string Why(string reason) => reason switch
        {
            "no-source-dir" or "no-source-file" => "",
            "source-settling" => " · a file is arriving",
            "audio-incomplete" => " · the upload is cut short",
            "writer-lock" => " · found, but the lock says another writer owns the cart",
            "" => "",
            _ => " · " + reason,
        };

        /// <summary>A lock answer, as one coloured line — ownership is never left implied.</summary>
        public static SyncLine LockLine(SyncLockInfo l, DateTime nowUtc)
        {
            // The "since" text is added only when the lock reports a start time.
            string since = l.SinceUtc is { } s ? " since " + When(s, nowUtc) : "";
            string jobs = l.EnabledJobs + " Sync job(s)";
            // When the lock could not be read, the line warns only if Sync jobs are enabled; with
            // none enabled it stays muted.
            if (!l.Ok)
                return new SyncLine($"writer lock UNREADABLE ({(l.Error.Length > 0 ? l.Error : "no answer")}) — {jobs} place nothing on those carts",
                    l.EnabledJobs > 0 ? "WarnBrush" : "MutedBrush", true);
            // Each known writer gets its own wording. Any other writer name is quoted as reported
            // and shown with the warning brush.
            return l.Writer switch
            {
                "airsuite-sync" => new SyncLine($"mix carts: AirSuite Sync writes them{since} · {jobs}", "MutedBrush"),
                "studio-sync" => new SyncLine($"mix carts: Studio Sync still writes them{since} · {jobs} armed, placing nothing", "MutedBrush"),
                "none" => new SyncLine("mix carts: HANDOVER — nobody writes them" + since +
                                       " · finish the switch or roll back",
                    l.EnabledJobs > 0 ? "WarnBrush" : "MutedBrush", true),
                _ => new SyncLine("mix carts: lock names \"" + l.Writer + "\"", "WarnBrush"),
            };
        }

        /// <summary>
        /// Strings longer than n are cut to n characters, the last one being the ellipsis. With n =
        /// 110, a 200-character error becomes 109 characters plus "…".
        /// </summary>
        static string Clip(string s, int n) => s.Length <= n ? s : s[..(n - 1)] + "…";

        /// <summary>An instant in the operator's own clock (the ledger is stated in UTC).</summary>
        public static string When(DateTime utc, DateTime nowUtc, bool seconds = false)
        {
            // Both instants are converted to local time so the day comparison happens in the
            // operator's own calendar.
            var local = utc.ToLocalTime();
            var now = nowUtc.ToLocalTime();
            string clock = local.ToString(seconds ? "HH:mm:ss" : "HH:mm", CultureInfo.InvariantCulture);
            // On the same local day only the clock is shown.
            if (local.Date == now.Date) return clock;
            // Within seven days either side, a weekday abbreviation is added; further out, the
            // month abbreviation and day are shown instead.
            if (Math.Abs((local.Date - now.Date).TotalDays) < 7)
                return local.ToString("ddd ", CultureInfo.InvariantCulture) + clock;
            return local.ToString("MMM d ", CultureInfo.InvariantCulture) + clock;
        }

        /// <summary>A compact duration: "37s", "1h 12m", "3d 4h".</summary>
        public static string Span(TimeSpan s)
        {
            // Each tier truncates, so 1 day 4 h 30 m gives "1d 4h", 72 minutes gives "1h 12m" and
            // 90 seconds gives "1m".
            if (s.TotalDays >= 1) return $"{(int)s.TotalDays}d {s.Hours}h";
            if (s.TotalHours >= 1) return $"{(int)s.TotalHours}h {s.Minutes:00}m";
            if (s.TotalMinutes >= 1) return $"{(int)s.TotalMinutes}m";
            // A negative span, such as an air time already passed, falls through every tier and
            // shows "0s".
            return $"{Math.Max(0, (int)s.TotalSeconds)}s";
        }
    }
}
