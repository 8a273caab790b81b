using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using VallaVo.Shared;

namespace VallaVo.Manager;

/// <summary>Build status (SPEC-build-status.md): which code runs behind every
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
                if (v is not { State: ServiceVersionState.Reported })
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
            var plus = raw.IndexOf('+');       // SourceRevisionId builds carry a sha after + (Bible §10)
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

/// <summary>SPEC-build-status.md — Build status.</summary>
public partial class BuildStatusWindow : Window
{
    private readonly SuiteConfig _cfg;
    /// <summary>
    /// The 3-second timeout bounds every version fetch and sync read made through this client.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(3) };
    private bool _busy;

    /// <summary>Set once the first reading has been applied — a window that
    /// shows only after its content exists reads as opening fast, and the
    /// error paths count as "loaded" too.</summary>
    private readonly TaskCompletionSource _firstLoad = new();
    public Task FirstLoadTask => _firstLoad.Task;

    public BuildStatusWindow(SuiteConfig cfg)
    {
        _cfg = cfg;
        InitializeComponent();
        // TrySetResult, not SetResult, because Loaded can fire more than once. RefreshAsync
        // catches its own errors, so a failed first read still completes the task.
        Loaded += async (_, _) => { await RefreshAsync(); _firstLoad.TrySetResult(); };
    }

    private async Task RefreshAsync()
    {
        // Loaded and the Refresh button both land here on the UI thread, where the awaits also
        // resume, so a plain bool is enough to stop a second read overlapping the first.
        if (_busy) return;
        _busy = true;
        RefreshBtn.IsEnabled = false;
        StatusText.Text = "reading …";
        try
        {
            var r = await ReadAsync();

            // One GitView per worktree gitdir, shared by every row that reads it.
            var views = new Dictionary<string, GitView>(StringComparer.OrdinalIgnoreCase);
            GitView Git(string gitDir)
            {
                // Trailing separators are cut and keys compare case-insensitively, so "C:\x\.git\"
                // and "c:\x\.git" share one view. The cache lives for one refresh only, so every
                // Refresh reads git's files again.
                var key = gitDir.TrimEnd('\\', '/');
                return views.TryGetValue(key, out var v) ? v : views[key] = GitView.FromGitDir(gitDir);
            }

            ServiceGrid.ItemsSource = BuildStatus.Services(_cfg.Services, r, Git);

            var apps = new List<BuildRow> { BuildStatus.Self(Git) };
            apps.AddRange(BuildStatus.ExesFrom(_cfg).Select(e => BuildStatus.App(e, Git)));
            AppGrid.ItemsSource = apps;

            // Master can belong to ANY checkout: a running process's or the
            // Manager's own — ask the gitdirs named in this reading first.
            GitView? any = null;
            // Master is taken from the first version report that names a gitdir; the Manager's own
            // gitdir is asked only when no report names one.
            foreach (var v in r.Versions.Values)
                if (v.GitDir.Length > 0 && (any = Git(v.GitDir)) != null) break;
            any ??= ManagerBuild.GitDir.Length > 0 ? Git(ManagerBuild.GitDir) : null;
            MasterText.Text = BuildStatus.MasterLine(any);
            // WPF bindings read properties, not fields, and tuple elements are fields, so each
            // entry is copied into an anonymous object whose When, Commit and Message are
            // properties the template can bind.
            RecentList.ItemsSource = BuildStatus.Recent(any).Select(x => new { x.When, x.Commit, x.Message }).ToList();

            // Services that need a restart to run master, and services that are down.
            var stale = ((IEnumerable<BuildRow>)ServiceGrid.ItemsSource).Count(x =>
                x.Badge is "RESTART" or "GHOST");
            var down = ((IEnumerable<BuildRow>)ServiceGrid.ItemsSource).Count(x => x.Badge == "DOWN");
            StatusText.Text = $"read {DateTime.Now:HH:mm:ss}" +
                (down > 0 ? $" · {down} service(s) down" : "") +
                (stale > 0 ? $" · {stale} service(s) need a restart to run master" : " · every running service is judged") +
                " · git's own files, no git process";
        }
        catch (Exception ex)
        {
            // The grids keep the rows of the last successful read.
            StatusText.Text = "could not read: " + ex.Message;
        }
        finally { _busy = false; RefreshBtn.IsEnabled = true; }
    }

    private async Task<SuiteReading> ReadAsync()
    {
        var r = new SuiteReading();
        // Sync platforms first, all in parallel; every sync read shares the
        // same 3s client the library probes use.
        var sync = SuiteMonitor.StartSyncReads(_cfg.Services, _http, null);
        // ToList starts every port probe at once; awaiting them in order afterwards costs only the
        // slowest probe, not the sum. The version is asked only of a port that answered.
        var tasks = _cfg.Services.Where(s => !s.IsSync).Select(async s =>
        {
            var up = await SuiteMonitor.PortUpAsync(s.Port, s.Host);
            var v = up ? await SuiteMonitor.FetchVersionAsync(s, _http) : null;
            return (s.Name, Up: up, Version: v);
        }).ToList();
        foreach (var f in tasks)
        {
            var (name, up, v) = await f;
            r.Services[name] = up;
            if (v != null) r.Versions[name] = v;
        }
        // Sync answers are written after the service probes, so a sync reading sets the
        // reachability of its name.
        foreach (var (name, t) in sync)
        {
            var ans = await t;
            r.Services[name] = ans.Reachable;
            r.Sync[name] = ans;
        }
        return r;
    }

    /// <summary>
    /// Exceptions stay inside RefreshAsync, so this async void handler does not leave them
    /// unhandled.
    /// </summary>
    private async void OnRefresh(object sender, RoutedEventArgs e) => await RefreshAsync();

    private void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}

/// <summary>Resolves XAML dynamic keys ('Ink2Brush', 'GoodBrush', 'CritBrush') through the app resources.
/// TryFindResource + a neutral fallback — never FindResource, which throws when the key is absent.</summary>
public sealed class KeyBrushConverter : IValueConverter
{
    /// <summary>
    /// An unknown key or a missing application falls back to MutedBrush, then to gray, so a row is
    /// never drawn without a brush.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        (value is string key ? Application.Current?.TryFindResource(key) as Brush : null)
        ?? Application.Current?.TryFindResource("MutedBrush") as Brush
        ?? Brushes.Gray;
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
