using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using VallaVo.Shared;

namespace VallaVo.Manager;

/// <summary>The Build status window.</summary>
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
