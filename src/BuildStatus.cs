using System.Diagnostics;
using System.IO;
using System.Linq;
using VallaVo.Shared;

namespace VallaVo.Manager;

/// <summary>Build status: which code runs behind every
/// service, every app exe and this Manager, judged against the master ref of
/// the checkout it was built from.</summary>
public static class BuildStatus
{
    /// <summary>Every configured service, with a VERDICT for the code behind it. A
    /// reachable port says nothing about which code answers. For a SYNC platform we
    /// read its sync reading for reachability + status instead of judging a checkout.</summary>
    public static List<BuildRow> Services(
        IEnumerable<ServiceDef> services, SuiteReading r, Func<string, GitView> git)
    {
        var rows = new List<BuildRow>();
        foreach (var s in services)
        {
            var where = s.IsSync
                ? SyncDefaults.ApiBaseFor(s)
                : $":{s.Port}" + (string.IsNullOrWhiteSpace(s.Host) ? "" : $" on {s.Host}");

            if (s.IsSync)
            {
                // A sync platform's process is an installed package under C:\AirSuiteSync\ — NOT a checkout.
                r.Sync.TryGetValue(s.Name, out var sr);
                // No sync reading for this name counts as down.
                var up = sr?.Reachable ?? false;
                var st = sr?.Status;
                rows.Add(new BuildRow
                {
                    Name = s.Name,
                    Where = where,
                    State = up ? "running" : "down",
                    StateBrush = up ? "GoodBrush" : "CritBrush",
                    Version = st?.Version ?? "",
                    Commit = st != null && st.Mode.Length > 0 ? "mode " + st.Mode : "",
                    When = st?.StartedAtUtc is { } dt ? "started " + dt.ToLocalTime().ToString("MM-dd HH:mm") : "",
                    // The verdict is the package's; its truth is its own report.
                    Verdict = new BuildVerdict
                    {
                        State = BuildState.Unknown,
                        Badge = up ? "INSTALLED" : "DOWN",
                        BrushKey = up ? "MutedBrush" : "CritBrush",
                        Line = up ? "an installed package (C:\\AirSuiteSync), not a checkout — its version is the package's; update it through the Sync package"
                                  : "not answering — start it from its row on the dashboard",
                    },
                    Tip = sr?.Error ?? "",
                });
                continue;
            }

            // A name missing from the reading counts as down, the same as a closed port.
            if (r.Services.TryGetValue(s.Name, out var port) && port)
            {
                r.Versions.TryGetValue(s.Name, out var v);
                BuildVerdict verdict;
                // Covers both a service never asked (v is null) and one whose report did not come
                // back as Reported.
                if (v is not { State: ServiceVersionReading.Outcome.Reported })
                {
                    verdict = new BuildVerdict
                    {
                        State = BuildState.Unknown,
                        Badge = "UNKNOWN",
                        BrushKey = "WarnBrush",
                        Line = v?.Line ?? "not asked yet — Refresh",
                    };
                }
                else
                {
                    GitView? gv = null;
                    // The gitdir is opened only when Host is empty, i.e. the process runs on this
                    // machine; otherwise the service is judged without a master target.
                    if (string.IsNullOrWhiteSpace(s.Host) && v.GitDir.Length > 0) gv = git(v.GitDir);  // the worktree git knows from outside
                    verdict = BuildTruth.JudgeService(
                        v.Commit.Length > 0 ? v.Commit : v.CommitShort, v.Worktree, v.StartedBeforeCommit,
                        gv?.Target, gv?.Reflog ?? [], v.VsTarget);
                }
                rows.Add(new BuildRow
                {
                    Name = s.Name,
                    Where = where,
                    State = "running",
                    StateBrush = "GoodBrush",
                    Version = v?.Version is { Length: > 0 } ? "v" + v.Version : "",
                    Commit = v == null ? "" : v.CommitShort + (v.Branch.Length > 0 ? $" ({v.Branch})" : ""),
                    When = v?.StartedAt is { } at ? "started " + at.ToString("MM-dd HH:mm") : "",
                    Verdict = verdict,
                    // The process's own words about its checkout and the target it judged itself against.
                    Tip = v != null
                        ? $"checkout {(v.Checkout.Length > 0 ? v.Checkout : "(unknown)")}{(v.Worktree ? "  << WORKTREE" : "")}\n" +
                          $"its own report at start: {v.VsTarget} vs {(v.TargetBranch.Length > 0 ? v.TargetBranch : "target")} {v.TargetCommitShort}"
                        : "",
                });
                continue;
            }

            rows.Add(new BuildRow
            {
                Name = s.Name,
                Where = where,
                State = "down",
                StateBrush = "CritBrush",
                Verdict = new BuildVerdict
                {
                    State = BuildState.Unknown,
                    Badge = "DOWN",
                    BrushKey = "CritBrush",
                    Line = "nothing is listening — start it from its row on the dashboard (the library starts through jev-serve)",
                },
            });
        }
        return rows;
    }

    public sealed record ExeRef(string Name, string Path);

    /// <summary>Every app (and every sync platform window) tile by its exe, deduplicated by exe path:
    /// the first tile naming an exe gives the row its name.</summary>
    public static List<ExeRef> ExesFrom(SuiteConfig cfg)
    {
        var exes = new List<ExeRef>();
        // Paths compare case-insensitively as Windows paths do. App tiles are added before sync
        // windows, so an exe named by both keeps the tile's name.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var g in cfg.Groups)
            foreach (var a in g.Apps)
                if (!string.IsNullOrWhiteSpace(a.Exe) && seen.Add(a.Exe))
                    exes.Add(new ExeRef(a.Name, a.Exe));
        foreach (var s in cfg.Services.Where(s => s.IsSync))
        {
            var exe = SyncDefaults.ExeFor(s);
            if (!string.IsNullOrWhiteSpace(exe) && seen.Add(exe))
                exes.Add(new ExeRef(s.Name + " window", exe));
        }
        return exes;
    }

    /// <summary>A built exe's own row: when it was built (the OS file time),
    /// its stamped version, and the verdict.</summary>
    public static BuildRow App(ExeRef exe, Func<string, GitView> git)
    {
        if (!File.Exists(exe.Path))
            return new BuildRow
            {
                Name = exe.Name, Where = exe.Path,
                State = "not built", StateBrush = "CritBrush",
                Verdict = new BuildVerdict
                {
                    State = BuildState.Unknown,
                    Badge = "MISSING",
                    BrushKey = "CritBrush",
                    Line = "no exe at this path — its tile cannot open it (dotnet build -c Release)",
                },
            };
        var built = DateTime.MinValue;
        string? version = null;
        // A failed read leaves MinValue, which hides the When text and goes to JudgeExe as is.
        try { built = File.GetLastWriteTime(exe.Path); } catch { }
        try
        {
            var v = FileVersionInfo.GetVersionInfo(exe.Path);
            var raw = v.ProductVersion ?? v.FileVersion ?? "";
            version = raw;
            // "1.2.3+abc123" becomes "1.2.3". A '+' at position 0 leaves the raw string.
            var plus = raw.IndexOf('+');       // SourceRevisionId builds carry a sha after +
            if (plus > 0) version = raw[..plus];
        }
        catch { }
        // Which checkout built it.
        var (gitDir, _, checkoutDir, _) = GitPlain.ResolveGitDirs(Path.GetDirectoryName(exe.Path) ?? exe.Path);
        var gv = gitDir != null ? git(gitDir) : null;  // the built-from worktree answers from there
        return new BuildRow
        {
            Name = exe.Name,
            Where = exe.Path,
            State = "built",
            StateBrush = "Ink2Brush",
            Version = version is { Length: > 0 } ? "v" + version : "",
            When = built > DateTime.MinValue ? "built " + built.ToString("MM-dd HH:mm") : "",
            Verdict = BuildTruth.JudgeExe(built, gitDir != null, gv?.Target, gv?.Reflog ?? []),
            Tip = checkoutDir != null
                ? "inside the checkout " + checkoutDir
                : "outside any checkout",
        };
    }

    /// <summary>This Manager's own row — it runs in-process, so its verdict
    /// (worktree, or built from a checkout that is gone) is first-hand.</summary>
    public static BuildRow Self(Func<string, GitView> git)
    {
        var gv = ManagerBuild.GitDir.Length > 0 ? git(ManagerBuild.GitDir) : null;
        BuildVerdict verdict;
        // An empty gitdir means no git files are read at all (gv is null above).
        if (ManagerBuild.GitDir.Length == 0)
            // Installed copies (Program Files, release zips) are artefacts of a
            // build, not a checkout — there is nothing to be behind of.
            verdict = new BuildVerdict
            {
                State = BuildState.Unknown,
                Badge = "INSTALLED",
                BrushKey = "MutedBrush",
                Line = ManagerBuild.UnknownReason.Length > 0
                    ? ManagerBuild.UnknownReason
                    : "an installed copy — not compared with master",
            };
        else
        {
            // A worktree build is reported as Ghost whatever master says, so master is not
            // compared.
            verdict = ManagerBuild.Worktree
                ? new BuildVerdict
                {
                    State = BuildState.Ghost,
                    Badge = "WORKTREE",
                    BrushKey = "WarnBrush",
                    Line = "this Manager runs from a WORKTREE build — the station's shortcut starts the main checkout's",
                }
                : BuildTruth.JudgeExe(ManagerBuild.BuiltAt, true, gv?.Target, gv?.Reflog ?? []);
        }
        return new BuildRow
        {
            Name = "Suite Manager (this window)",
            Where = ManagerBuild.ExePath,
            State = "running",
            StateBrush = "GoodBrush",
            Version = "v" + ManagerBuild.Version,
            Commit = ManagerBuild.CommitShort.Length > 0
                ? ManagerBuild.CommitShort + (ManagerBuild.Branch.Length > 0 ? $" ({ManagerBuild.Branch})" : "")
                : "commit unknown",
            When = ManagerBuild.BuiltAt > DateTime.MinValue ? "built " + ManagerBuild.BuiltAt.ToString("MM-dd HH:mm") : "",
            Verdict = verdict,
            Tip = ManagerBuild.Tooltip,
        };
    }

    public static string MasterLine(GitView? gv)
    {
        // Target is a (name, sha) pair; without it there is nothing to compare against. A readable
        // one prints as "master @ 1a2b3c4 · moved yyyy-MM-dd HH:mm (message) · <common dir>".
        if (gv?.Target is not (var master, var sha))
            return "master is not readable from this machine — no live comparison is possible";
        var last = gv.Reflog.FirstOrDefault();
        return master + " @ " + sha[..7] +
               (last != null ? $" · moved {last.When.LocalDateTime:yyyy-MM-dd HH:mm} ({BuildTruth.Trim(last.Message)})" : "") +
               " · " + gv.CommonDir;
    }

    /// <summary>
    /// The first n reflog entries are taken, the order MasterLine relies on when it treats the
    /// first entry as the latest move.
    /// </summary>
    public static List<(string When, string Commit, string Message)> Recent(GitView? gv, int n = 14) =>
        gv == null
            ? []
            : gv.Reflog.Take(n).Select(e => (e.When.LocalDateTime.ToString("MM-dd HH:mm"), e.NewShort,
                BuildTruth.Trim(e.Message))).ToList();
}
