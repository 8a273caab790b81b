using System.Globalization;

namespace VallaVo.Shared;

/// <summary>One reflog entry: when the checked-out ref moved, and from/to which commit.</summary>
public sealed record ReflogEntry(string Old, string New, DateTimeOffset When, string Message)
{
    public string NewShort => New.Length >= 7 ? New[..7] : New;
}

/// <summary>Reads a repository's state straight from its .git files — no git binary, no child
/// processes.</summary>
public static class GitPlain
{
    // Errors deliberately carry no detail: a failed read is null.
    public static string? ReadText(string p) { try { return File.ReadAllText(p); } catch { return null; } }

    /// <summary>Finds the .git dir or file at-or-above <paramref name="from"/>, following
    /// gitfile indirection. Null if none.</summary>
    public static (string GitDir, string CommonDir, string Root, bool Worktree) ResolveGitDirs(string from)
    {
        // Any path exception also yields the not-found tuple.
        try
        {
            var d = Path.GetFullPath(from);
            while (true)
            {
                var dotGit = Path.Combine(d, ".git");
                if (Directory.Exists(dotGit)) return (dotGit, dotGit, d, Worktree: false);
                if (File.Exists(dotGit))
                {
                    var text = ReadText(dotGit) ?? "";
                    var i = text.IndexOf("gitdir:", StringComparison.Ordinal);
                    // "Not found" is a tuple of nulls, not a null tuple, so callers must test
                    // GitDir.
                    if (i < 0) return (null!, null!, null!, false);
                    // A relative gitdir is resolved against the folder holding the .git file. An
                    // absolute one replaces it in Path.Combine.
                    var gd = Path.GetFullPath(Path.Combine(d, text[(i + "gitdir:".Length)..].Trim()));
                    // In a WORKTREE the commondir file lives IN the worktree's git dir
                    // (.git\worktrees\<name>\commondir, relative "..\.."). refs live at the SHARED dir.
                    return (gd, CommonDirOf(gd), d, Worktree: true);
                }
                var up = Path.GetDirectoryName(d);
                // At the filesystem root GetDirectoryName gives null or the same path, which ends
                // the walk.
                if (string.IsNullOrEmpty(up) || up == d) return (null!, null!, null!, false);
                d = up;
            }
        }
        catch { return (null!, null!, null!, false); }
    }

    /// <summary>Worktree git dirs name the shared dir in a file; a normal repo has none.</summary>
    public static string CommonDirOf(string gitDir)
    {
        var p = Path.Combine(gitDir, "commondir");
        var rel = ReadText(p);
        // A missing commondir file means a normal repo, whose git dir is its own shared dir.
        if (rel == null) return gitDir;
        try { return Path.GetFullPath(Path.Combine(gitDir, rel.Trim())); } catch { return gitDir; }
    }

    /// <summary>Resolves a ref (e.g. refs/heads/master) to a commit hash: loose ref files in
    /// either dir (worktrees may hold shared branches in the parent), else packed-refs. Null if
    /// absent — the caller says absent, never assumes a branch exists.</summary>
    public static string? ReadRef(string refName, string gitDir, string commonDir, int depth = 0)
    {
        // This bounds chains of "ref:" indirection, so a cycle ends as absent instead of recursing
        // forever.
        if (depth > 4) return null;
        // gitDir is tried first, so a ref private to a worktree wins over the shared one.
        foreach (var dir in new[] { gitDir, commonDir })
        {
            var text = ReadText(Path.Combine(dir, refName.Replace('/', Path.DirectorySeparatorChar)));
            if (text != null)
            {
                var h = text.Trim();
                // Only a trimmed line of exactly 40 characters counts as a hash.
                if (h.Length == 40) return h;
                if (h.StartsWith("ref:", StringComparison.Ordinal))
                    return ReadRef(h[4..].Trim(), gitDir, commonDir, depth + 1);
            }
        }
        // Packed refs are read only from the shared dir, and only when no loose file exists.
        var packed = ReadText(Path.Combine(commonDir, "packed-refs"));
        if (packed != null)
            foreach (var line in packed.Split('\n'))
            {
                // This skips header comments and "^" lines, which belong to the tag above them.
                if (line.Length == 0 || line[0] == '#' || line[0] == '^') continue;
                var sp = line.IndexOf(' ');
                if (sp > 0 && line[(sp + 1)..].Trim() == refName) return line[..sp].Trim();
            }
        return null;
    }

    /// <summary>The target branch's tip: master if it exists, else main.</summary>
    public static (string Branch, string Commit)? TargetTip(string gitDir, string commonDir)
    {
        // master wins when both branches exist.
        foreach (var b in new[] { "master", "main" })
        {
            var h = ReadRef("refs/heads/" + b, gitDir, commonDir);
            if (h != null) return (b, h);
        }
        return null;
    }

    /// <summary>.git/logs/refs/heads/&lt;branch&gt; — one line per checkout-visible move, FILE
    /// ORDER OLDEST FIRST ("old new committer &lt;email&gt; ts ±zzzz\ttext"; committer times are
    /// the parseable unix seconds). Returned NEWEST FIRST.</summary>
    public static List<ReflogEntry> ParseReflog(string? text)
    {
        var outList = new List<ReflogEntry>();
        if (string.IsNullOrEmpty(text)) return outList;
        foreach (var raw in text.Split('\n'))
        {
            var l = raw.TrimEnd('\r');
            if (l.Length < 83) continue; // two 40-char hashes plus committer and time: anything shorter is malformed
            var tab = l.IndexOf('\t');
            var left = tab >= 0 ? l[..tab] : l;
            var msg = tab >= 0 ? l[(tab + 1)..] : "";
            var parts = left.Split(' ');
            if (parts.Length < 4 || parts[0].Length != 40 || parts[1].Length != 40) continue;
            var zone = parts[^1];
            // The time and zone are taken from the end because the committer name may contain
            // spaces.
            if (!long.TryParse(parts[^2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var t)) continue;
            var off = TimeSpan.Zero;
            // "+0530" gives +5:30, and "-0130" negates both parts to give -1:30. An unparseable
            // zone keeps offset zero; the instant stays correct and only the display offset
            // differs.
            if (zone.Length == 5 && (zone[0] == '+' || zone[0] == '-')
                && int.TryParse(zone.AsSpan(1, 2), out var oh) && int.TryParse(zone.AsSpan(3, 2), out var om))
                off = new TimeSpan(zone[0] == '-' ? -oh : oh, zone[0] == '-' ? -om : om, 0);
            DateTimeOffset when;
            // Seconds outside DateTimeOffset's range throw, and that line is skipped.
            try { when = DateTimeOffset.FromUnixTimeSeconds(t).ToOffset(off); }
            catch { continue; }
            outList.Add(new ReflogEntry(parts[0], parts[1], when, msg));
        }
        // The file is oldest first; reversing makes index 0 the newest move. JudgeService counts
        // entries before a match as later updates, and JudgeExe reads since[0] as the latest, so
        // both depend on this order.
        outList.Reverse();
        return outList;
    }

    public static List<ReflogEntry> Reflog(string commonDir, string branch)
    {
        var path = Path.Combine(commonDir, "logs", "refs", "heads",
            branch.Replace('/', Path.DirectorySeparatorChar));
        return ParseReflog(ReadText(path));
    }
}

/// <summary>The view of ONE checkout — its own .git, its own target, its own reflog.</summary>
public sealed class GitView
{
    public string CommonDir { get; init; } = "";
    // The target branch (master|main) and its tip commit.
    public (string Branch, string Commit)? Target { get; init; }
    public List<ReflogEntry> Reflog { get; init; } = [];

    public static GitView? FromGitDir(string gitDir)
    {
        // This returns null for a blank or missing dir, never a view with empty fields.
        if (string.IsNullOrWhiteSpace(gitDir) || !Directory.Exists(gitDir)) return null;
        var common = GitPlain.CommonDirOf(gitDir);
        var tgt = GitPlain.TargetTip(gitDir, common);
        return new GitView
        {
            CommonDir = common,
            Target = tgt,
            Reflog = tgt is { } t ? GitPlain.Reflog(common, t.Branch) : [],
        };
    }
}

/// <summary>How a running build relates to its target branch.</summary>
public enum BuildState
{
    Current,
    Behind,
    NotOnTarget,
    RestartNeeded,
    Ghost,
    Unknown,
}

public sealed class BuildVerdict
{
    public BuildState State { get; init; } = BuildState.Unknown;
    /// <summary>How many target-branch updates the running build has missed (-1 unknown).</summary>
    public int UpdatesSince { get; init; } = -1;
    public string TargetBranch { get; init; } = "";
    public string TargetShort { get; init; } = "";
    public string Line { get; init; } = "";     // the full sentence
    public string BrushKey { get; init; } = "MutedBrush";
    public string Badge { get; init; } = "UNKNOWN";
}

/// <summary>The pure verdict logic.</summary>
public static class BuildTruth
{
    static string Short(string s) => s.Length >= 7 ? s[..7] : s;

    /// <param name="ownVsTarget">The service's own report of its build against its target branch:
    /// "same", "differs", "unknown" — used only when the target branch is not readable here.</param>
    public static BuildVerdict JudgeService(string running, bool worktree,
        bool? startedBeforeCommit, (string Branch, string Commit)? target,
        IReadOnlyList<ReflogEntry> reflog, string ownVsTarget = "unknown")
    {
        if (string.IsNullOrEmpty(running))
            return new BuildVerdict
            {
                State = BuildState.Unknown, Badge = "UNKNOWN", BrushKey = "WarnBrush",
                Line = "the service does not say which commit it runs — whether it is current is NOT KNOWN",
            };
        // This is checked before any commit comparison, so a worktree is a ghost even at the tip.
        if (worktree)
            return new BuildVerdict
            {
                State = BuildState.Ghost, Badge = "GHOST", BrushKey = "CritBrush",
                TargetBranch = target?.Branch ?? "", TargetShort = target is { } g ? Short(g.Commit) : "",
                Line = "running from a WORKTREE, not the main checkout — a ghost (CLAUDE.md rule 8); restart it from the main checkout",
            };
        // ownVsTarget is consulted only here. "same" counts only when the service did not start
        // before its commit (one that did cannot contain it); otherwise it falls to unknown.
        if (target is not { } tgt)
            return ownVsTarget switch
            {
                "same" when startedBeforeCommit != true => new BuildVerdict
                {
                    State = BuildState.Unknown, Badge = "AS OF START", BrushKey = "MutedBrush",
                    Line = "matched its target branch WHEN IT STARTED; master is not readable from this machine, so whether it has moved since is not known",
                },
                "differs" => new BuildVerdict
                {
                    State = BuildState.NotOnTarget, Badge = "RESTART", BrushKey = "WarnBrush",
                    Line = "differed from its target branch when it started (its own report) — restart it onto master",
                },
                _ => new BuildVerdict
                {
                    State = BuildState.Unknown, Badge = "UNKNOWN", BrushKey = "WarnBrush",
                    Line = "master is not readable from this machine and the service cannot say — whether it is current is NOT KNOWN",
                },
            };
        var (branch, commit) = tgt;
        // This is a prefix match, so an abbreviated running hash matches the full tip. The
        // empty-string check above is needed because StartsWith("") is always true.
        if (commit.StartsWith(running, StringComparison.OrdinalIgnoreCase))
        {
            // A null startedBeforeCommit is treated as not before, giving Current.
            if (startedBeforeCommit == true) return new BuildVerdict
            {
                State = BuildState.RestartNeeded, Badge = "RESTART", BrushKey = "CritBrush",
                TargetBranch = branch, TargetShort = Short(commit), UpdatesSince = 0,
                Line = $"names {branch}'s tip {Short(commit)} but STARTED BEFORE that commit — it cannot contain it; restart it",
            };
            return new BuildVerdict
            {
                State = BuildState.Current, Badge = "OK", BrushKey = "GoodBrush",
                TargetBranch = branch, TargetShort = Short(commit), UpdatesSince = 0,
                Line = $"runs {branch}'s tip {Short(commit)} — current",
            };
        }
        // Behind, proven from .git files: the running commit is one this machine's REFLOG
        // shows the branch held before its current tip.
        var idx = -1;
        // The first hit in newest-first order is the most recent time the branch held that commit.
        // Later updates are counted from there.
        for (var i = 0; i < reflog.Count; i++) if (reflog[i].New.StartsWith(running, StringComparison.OrdinalIgnoreCase)) { idx = i; break; }
        if (idx >= 0)
        {
            // Example: the reflog holds [C, B, A] newest first and the build runs B at index 1.
            // That gives since = [C], so 1 update, and the latest is C.
            var since = reflog.Take(idx).ToList();
            // since can be empty when the newest reflog entry names the running commit but the ref
            // holds another. The line then omits the date and message.
            var latest = since.Count > 0 ? since[0] : null;
            return new BuildVerdict
            {
                State = BuildState.Behind, Badge = "RESTART", BrushKey = "WarnBrush",
                TargetBranch = branch, TargetShort = Short(commit), UpdatesSince = since.Count,
                Line = $"RESTART NEEDED to run {branch}: it runs {Short(running)}, and {branch} has moved {since.Count} update(s) since"
                    + (latest is null ? $" — now {Short(commit)}" : $" — now {Short(commit)} ({latest.When.LocalDateTime:MM-dd HH:mm}, {Trim(latest.Message)})"),
            };
        }
        // Not a position on the target branch's visible history: a branch build, or an old
        // service past the reflog's 30-90 days.
        return new BuildVerdict
        {
            State = BuildState.NotOnTarget, Badge = "RESTART", BrushKey = "WarnBrush",
            TargetBranch = branch, TargetShort = Short(commit),
            Line = $"runs {Short(running)}, which is not a position {branch} has held on this machine ({branch} is {Short(commit)}) — a branch build, or an old one past the reflog; restart it onto {branch}",
        };
    }

    public static BuildVerdict JudgeExe(DateTime builtLocal, bool insideCheckout,
        (string Branch, string Commit)? target, IReadOnlyList<ReflogEntry> reflog)
    {
        if (!insideCheckout)
            return new BuildVerdict
            {
                State = BuildState.Unknown, Badge = "INSTALLED", BrushKey = "MutedBrush",
                Line = "an installed copy, outside the checkout — its version is its package's; not compared with master",
            };
        if (target is not { } tgt)
            return new BuildVerdict
            {
                State = BuildState.Unknown, Badge = "UNKNOWN", BrushKey = "WarnBrush",
                Line = "master is not readable here — whether this build is current is NOT KNOWN",
            };
        // Join in TIME, in user time (both LOCAL): the reflog lives in .git, which ships nowhere.
        var built = new DateTimeOffset(builtLocal);
        // DateTimeOffset compares instants, so reflog offsets do not skew this. A builtLocal of
        // Unspecified kind is taken as local time.
        var since = reflog.Where(e => e.When > built).ToList();
        if (since.Count == 0) return new BuildVerdict
        {
            State = BuildState.Current, Badge = "OK", BrushKey = "GoodBrush",
            TargetBranch = tgt.Branch, TargetShort = Short(tgt.Commit), UpdatesSince = 0,
            Line = $"built after {tgt.Branch}'s last update ({Short(tgt.Commit)})",
        };
        // since keeps the reflog's newest-first order, so since[0] is the latest update.
        return new BuildVerdict
        {
            State = BuildState.Behind, Badge = "REBUILD?", BrushKey = "WarnBrush",
            TargetBranch = tgt.Branch, TargetShort = Short(tgt.Commit), UpdatesSince = since.Count,
            Line = $"built before {since.Count} {tgt.Branch} update(s) (latest {Short(tgt.Commit)}, {since[0].When.LocalDateTime:MM-dd HH:mm}) — rebuild with -c Release if any of them touch this app",
        };
    }

    public static string Trim(string msg)
    {
        var m = msg.Replace('\t', ' ').Trim();
        // "commit: Merge made by the 'recursive' strategy." adds nothing.
        var i = m.IndexOf(": Merge made by", StringComparison.Ordinal);
        // i > 0 keeps a message that starts with the phrase from being cut to nothing.
        if (i > 0) m = m[..i];
        // Longer messages become their first 87 characters plus an ellipsis.
        return m.Length <= 90 ? m : m[..87] + "…";
    }
}
