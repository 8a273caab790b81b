/*
 * Runs the suite's main dashboard: it builds station details, one status row per configured
 * service and one launch card per app from the shared config, then keeps them current. A
 * one-second timer drives the clock, and a five-second poll probes each service port over loopback
 * TCP and reads the engine's JSON status. Clicking a card launches the app by URL, by program, or
 * by port, starting the service first if needed. Keyless-start notes written during a launch are
 * read back and expired by the poll. Snapshot runs render one window, save an image and shut the
 * application down.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;

namespace VallaVo.Manager;

public partial class MainWindow : Window
{
    /// <summary>The config App.OnStartup read (or --config FILE), taken when the window is made, so
    /// a window opened from a tray start, before the dashboard is shown, has it too.</summary>
    private readonly SuiteConfig _cfg = App.Config;
    private readonly string _configPath = App.ConfigPath;
    /// <summary>
    /// Shared by the engine status poll and the On-Air check; the three-second timeout keeps a hung
    /// endpoint from stalling either for long.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(3) };
    private DispatcherTimer? _poll;
    private DispatcherTimer? _clock;
    /// <summary>
    /// Filled by BuildUi in config order and read by PollAsync, so each service keeps the same dot
    /// and state text across polls.
    /// </summary>
    private readonly List<(ServiceDef Svc, Ellipse Dot, TextBlock State)> _rows = new();
    /// <summary>A keyless or unconfirmed library start, by port, while its note still holds.</summary>
    private readonly Dictionary<int, KeylessStartNote> _startNotes = new();
    /// <summary>
    /// Non-null only while a Studio Control window is open; its Closed handler resets it.
    /// </summary>
    private StudioControlWindow? _control;

    public MainWindow()
    {
        InitializeComponent();
        // Building waits for Loaded so the named XAML elements exist before BuildUi fills them.
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        BuildUi();

        // Local-time clock, ticking independently of the 5s status poll.
        _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _clock.Tick += (_, _) => ClockText.Text = DateTime.Now.ToString("HH:mm:ss");
        _clock.Start();
        ClockText.Text = DateTime.Now.ToString("HH:mm:ss");

        _poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        // The task is discarded so the timer never waits on a poll.
        _poll.Tick += (_, _) => _ = PollAsync();
        _poll.Start();
        // The first poll is awaited so status rows and the engine line are filled before any
        // snapshot branch captures the window.
        await PollAsync();
        // Not awaited, so a slow or offline catalog fetch does not delay the snapshot branches
        // below.
        _ = UpdateBadgeAsync();  // the Updates button carries the count

        // Snapshot mode: render once after first layout, save one snapshot, exit.
        if (App.SnapshotPath != null)
        {
            // Gives the first layout and render time to finish before the image is taken.
            await Task.Delay(1500);
            Snap.Save(this, App.SnapshotPath);
            Application.Current.Shutdown();
        }
        else if (App.SnapshotUpdatesPath != null)
        {
            // Open Updates, wait for its first load, let layout settle, capture.
            await CaptureAsync("updates", App.SnapshotUpdatesPath, async T =>
            {
                var uw = new UpdatesWindow(_cfg) { Owner = this };
                uw.Show();
                T("updates window shown");
                await uw.FirstLoadTask;
                T("first load complete");
                return uw;
            });
        }
        else if (App.SnapshotBuildPath != null)
        {
            await CaptureAsync("build", App.SnapshotBuildPath, async T =>
            {
                var bw = new BuildStatusWindow(_cfg) { Owner = this };
                bw.Show();
                await bw.FirstLoadTask;
                T("first load complete");
                return bw;
            });
        }
        else if (App.SnapshotSettingsPath != null)
        {
            await CaptureAsync("settings", App.SnapshotSettingsPath, async T =>
            {
                var sw = new ManagerSettingsWindow(_configPath) { Owner = this };
                sw.Show();
                foreach (var edit in App.SnapshotSettingsEdits)
                {
                    // path=value, split at the first '='; an edit that names no field is traced.
                    var eq = edit.IndexOf('=');
                    // eq <= 0 rejects both an edit with no '=' and one that starts with it;
                    // "station.call=ABC" types "ABC" into field "station.call".
                    if (eq <= 0 || !sw.TypeInto(edit[..eq], edit[(eq + 1)..])) T("settings-edit names no field: " + edit);
                }
                // Waits for the settings window's library reads after the edits, so the capture
                // shows both typed values and loaded data.
                await sw.RemoteLoaded;
                T("library reads complete");
                if (!string.IsNullOrEmpty(App.SnapshotSettingsScroll)) sw.ScrollTo(App.SnapshotSettingsScroll);
                return sw;
            });
        }
        else if (App.SnapshotControlPath != null)
        {
            await CaptureAsync("control", App.SnapshotControlPath, async T =>
            {
                var cw = new StudioControlWindow(_cfg) { Owner = this };
                cw.Show();
                await cw.FirstLoadTask;
                T("first load complete");
                if (App.ControlScriptPath != null)
                    foreach (var line in File.ReadAllLines(App.ControlScriptPath).Where(l => l.Trim().Length > 0))
                        if (await cw.RunScriptLineAsync(line.Trim()) is { } why) T($"control-script '{line.Trim()}': {why}");
                return cw;
            });
        }
    }

    /// <summary>
    /// One snapshot run: open the window, let layout settle, capture it, and shut down whether the
    /// capture succeeded or failed. Each step is traced to bcm-trace.log.
    /// </summary>
    private static async Task CaptureAsync(string what, string path, Func<Action<string>, Task<Window>> open)
    {
        var trace = Path.Combine(Path.GetTempPath(), "bcm-trace.log");
        // Trace write errors are swallowed so a locked or unwritable log never interrupts the
        // capture.
        void T(string s) { try { File.AppendAllText(trace, $"{DateTime.Now:HH:mm:ss.fff} {s}\n"); } catch { } }
        try
        {
            T($"{what}-snapshot branch, path=" + path);
            var w = await open(T);
            // A fixed 700 ms pause after the window's own load lets layout settle before
            // Snap.Save.
            await Task.Delay(700);
            Snap.Save(w, path);
            T("saved");
        }
        catch (Exception ex) { T("FAILED: " + ex); }
        // Reached after success or after the catch, so a snapshot run always ends the process.
        Application.Current.Shutdown();
    }

    /// Shows the count of updates the catalog can offer on the Updates button.
    private async Task UpdateBadgeAsync()
    {
        try
        {
            // With no Updates section the button keeps its plain label.
            if (_cfg.Updates == null) return;
            var catalog = await UpdatesCore.FetchCatalogAsync(_cfg.Updates);
            // Counts catalog records for which UpdateAvailable reports a newer release than Detect
            // finds installed for that package.
            var n = catalog.Count(r => UpdatesCore.UpdateAvailable(r, UpdatesCore.Detect(_cfg.Updates, r.Package)));
            UpdatesBtn.Content = n > 0 ? $"Updates ({n})" : "Updates";
            // ClearValue drops the local accent so the button falls back to its styled foreground
            // when the count returns to zero.
            if (n > 0) UpdatesBtn.Foreground = (Brush)FindResource("AccentInkBrush");
            else UpdatesBtn.ClearValue(ForegroundProperty);
        }
        catch { /* offline — the window itself says so */ }
    }

    private void BuildUi()
    {
        var s = _cfg.Station;
        CallText.Text = s.Call;
        CityText.Text = s.City;
        FreqText.Text = s.Frequency;
        StationIdText.Text = s.StationId;
        // The pill collapses when the station ID is blank.
        StationIdPill.Visibility = string.IsNullOrWhiteSpace(s.StationId) ? Visibility.Collapsed : Visibility.Visible;
        // A call of "—" counts as unset, like blank, so the tag line omits call and frequency.
        StationTagText.Text = string.IsNullOrWhiteSpace(s.Call) || s.Call == "—"
            ? "·   the suite, one door"
            : $"·   {s.Call} {s.Frequency} — the suite, one door";

        // With no services, no engine is polled, so this message stays in place.
        if (_cfg.Services.Count == 0)
        {
            EngineStateText.Text = "no services configured — Settings names your station and apps";
            EngineStateText.Foreground = (Brush)FindResource("MutedBrush");
        }

        // Version chip
        var v = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
        VersionText.Text = "Suite Manager " + v.ToString(3) + " · VallaVo";

        // Service rows
        StatusRows.Children.Clear();
        _rows.Clear();
        foreach (var svc in _cfg.Services)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 7) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var dot = new Ellipse
            {
                Width = 9, Height = 9, Margin = new Thickness(1, 1, 8, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Fill = (Brush)FindResource("MutedBrush"),
            };
            var name = new TextBlock { FontSize = 13, Foreground = (Brush)FindResource("Ink2Brush"), VerticalAlignment = VerticalAlignment.Top };
            name.Inlines.Add(svc.Name);
            name.Inlines.Add(new System.Windows.Documents.Run($"  :{svc.Port}")
            {
                Foreground = (Brush)FindResource("MutedBrush"),
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11,
            });
            // The state shows "…" until the first poll sets "running" or "down".
            var state = new TextBlock { FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("MutedBrush"), VerticalAlignment = VerticalAlignment.Top, Text = "…" };

            Grid.SetColumn(dot, 0); Grid.SetColumn(name, 1); Grid.SetColumn(state, 2);
            grid.Children.Add(dot); grid.Children.Add(name); grid.Children.Add(state);
            StatusRows.Children.Add(grid);
            // The row tuple lets PollAsync recolour this dot and state without searching the
            // visual tree.
            _rows.Add((svc, dot, state));
        }

        // Launch-point groups
        GroupsHost.Children.Clear();
        foreach (var g in _cfg.Groups)
        {
            var card = new Border { Style = (Style)FindResource("Panel"), Margin = new Thickness(0, 0, 0, 12) };
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Style = (Style)FindResource("GroupLabel"), Text = g.Name.ToUpperInvariant() });
            var cards = new WrapPanel();
            foreach (var app in g.Apps)
            {
                var inner = new StackPanel();
                inner.Children.Add(new TextBlock { Text = app.Name, FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("InkBrush") });
                inner.Children.Add(new TextBlock
                {
                    Text = app.Desc, FontSize = 11, TextWrapping = TextWrapping.Wrap,
                    Foreground = (Brush)FindResource("MutedBrush"), Margin = new Thickness(0, 4, 0, 0),
                });
                // The AppDef rides on Tag so OnCardClick can recover it from the clicked button.
                var b = new Button { Style = (Style)FindResource("CardButton"), Content = inner, Tag = app };
                b.Click += OnCardClick;
                cards.Children.Add(b);
            }
            panel.Children.Add(cards);
            card.Child = panel;
            GroupsHost.Children.Add(card);
        }
    }

    private async void OnCardClick(object sender, RoutedEventArgs e)
    {
        // Any exception from LaunchAsync, including the missing-program and no-port errors it
        // throws, surfaces as a warning naming the app.
        var app = (AppDef)((Button)sender).Tag;
        try { await LaunchAsync(app); }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Could not open {app.Name}:\n{ex.Message}",
                "VallaVo", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// Three ways to launch:
    ///  • Href — a URL opened in the default browser
    ///  • Exe  — a native program, fire-and-forget
    ///  • Port — an engine or a local web app: make sure the service is up,
    ///    then open /path — in its own browser window when Edge or Chrome
    ///    is installed, so the app does not live in a tab.
    private async Task LaunchAsync(AppDef app)
    {
        // Href wins over Exe, and Exe over Port; the first one set decides the launch.
        if (!string.IsNullOrEmpty(app.Href))
        {
            Process.Start(new ProcessStartInfo(app.Href!) { UseShellExecute = true });
            return;
        }
        if (!string.IsNullOrEmpty(app.Exe))
        {
            // A missing program throws, which OnCardClick turns into a "Could not open" message.
            if (!File.Exists(app.Exe)) throw new FileNotFoundException($"not installed:\n{app.Exe}");
            Process.Start(new ProcessStartInfo(app.Exe!) { UseShellExecute = true });
            return;
        }
        if (app.Port is not int port) throw new InvalidOperationException("app has no port, href or exe");

        // Start the service if it is not already listening.
        if (!await PortUpAsync(port))
        {
            // Host being set marks the app as remote, which LibraryStart.Route uses when picking a
            // route; a route with no case here starts nothing and simply waits for the port.
            switch (LibraryStart.Route(app.Vbs, app.JevServe, remote: !string.IsNullOrWhiteSpace(app.Host)))
            {
                case StartRoute.JevServe:
                    var report = await LibraryStart.RunAsync(LibraryStart.Plan(app.JevServe, LibraryStart.IsElevated()));
                    // A refused or failed start stops here with its detail, skipping the wait
                    // loop.
                    if (report.Outcome is LibraryStartOutcome.Refused or LibraryStartOutcome.Failed)
                    {
                        MessageBox.Show(this, $"{app.Name} was not started.\n\n{report.Detail}",
                            "VallaVo", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    if (report.NotConfirmedKeyed)
                    {
                        var at = DateTime.Now;
                        // The note keeps the started process id and time so PollAsync can tell
                        // whether the unkeyed start still holds.
                        _startNotes[port] = new KeylessStartNote { Pid = report.Pid, At = at, Text = report.RowNote(at) };
                        MessageBox.Show(this, report.KeyWarning(app.Name), "VallaVo", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    break;
                // The script route is taken only when the file exists; otherwise nothing is
                // started and the wait below still runs.
                case StartRoute.Vbs when File.Exists(app.Vbs):
                    Process.Start(new ProcessStartInfo("wscript.exe", $"\"{app.Vbs}\"") { UseShellExecute = true });
                    break;
            }
            // Up to 40 tries with 500 ms pauses, each probe allowed 800 ms, so a dead port is
            // given about 20 to 52 seconds.
            for (int i = 0; i < 40 && !await PortUpAsync(port); i++) await Task.Delay(500);
        }
        // Re-checked after the loop because the loop can end on its count without the port
        // answering.
        if (!await PortUpAsync(port))
        {
            MessageBox.Show(this, $"The {app.Name} service on port {port} did not start.\n\nTry running it manually:\n{app.Vbs}",
                "VallaVo", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Only apps marked Single get this check, which blocks a second window while the renderer
        // reports recent activity.
        if (app.Single && await OnAirAlreadyPlayingAsync(port))
        {
            MessageBox.Show(this, "The On-Air player is already running and playing.\n\n" +
                "If you cannot see it, check other monitors and the taskbar.",
                "VallaVo", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var url = $"http://127.0.0.1:{port}{app.Path ?? "/"}";
        var browser = FindBrowser();
        // Without a known browser the URL goes to the default handler as an ordinary tab.
        if (browser == null) { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); return; }

        // Each app gets its own profile folder: ProfileDir if set, else a fixed root plus Profile
        // or the sanitized app name.
        var profDir = app.ProfileDir
            ?? (@"C:\ValdaRel\app-profiles\" + (app.Profile ?? Sanitize(app.Name)));
        // The profile path is quoted because it may hold spaces; the remaining flags stop the
        // browser from throttling timers or audio while the app window is hidden or in the
        // background.
        var args = new List<string>
        {
            $"--app={url}",
            $"--user-data-dir=\"{profDir}\"",
            "--autoplay-policy=no-user-gesture-required",
            "--disable-background-timer-throttling",
            "--disable-backgrounding-occluded-windows",
            "--disable-renderer-backgrounding",
            "--no-first-run",
            "--no-default-browser-check",
        };
        if (app.Fullscreen) args.Add("--start-fullscreen");
        else if (!string.IsNullOrEmpty(app.Size)) args.Add($"--window-size={app.Size}");
        // UseShellExecute is off so the browser executable is started directly with the joined
        // argument string.
        Process.Start(new ProcessStartInfo(browser, string.Join(" ", args)) { UseShellExecute = false });
    }

    private async Task<bool> OnAirAlreadyPlayingAsync(int port)
    {
        try
        {
            var json = await _http.GetStringAsync($"http://127.0.0.1:{port}/api/status");
            using var doc = JsonDocument.Parse(json);
            var el = doc.RootElement;
            // A status with no renderer object counts as not playing.
            if (!el.TryGetProperty("renderer", out var r)) return false;
            var alive = r.TryGetProperty("alive", out var a) && a.ValueKind == JsonValueKind.True;
            // A missing "now" becomes 0, which fails the now > 0 test, so such a reply never
            // blocks a launch.
            var now = el.TryGetProperty("now", out var n) ? n.GetDouble() : 0;
            var beat = r.TryGetProperty("lastBeat", out var b) ? b.GetDouble() : 0;
            // Treats the fields as milliseconds: now 100000 and lastBeat 90000 give 10 s, under
            // 15, so the player counts as playing.
            return alive && now > 0 && (now - beat) / 1000.0 < 15;
        }
        catch { return false; }
    }

    /// <summary>
    /// Keeps only lowercase letters and digits, so "On-Air Player" becomes "onairplayer".
    /// </summary>
    private static string Sanitize(string s)
        => new string(s.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    private static string? FindBrowser()
    {
        // The registry App Paths entry is tried first; a missing value becomes an empty path,
        // which File.Exists rejects, so the fixed install paths are tried in order.
        string[] candidates =
        {
            Microsoft.Win32.Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\msedge.exe", null, null) as string ?? "",
            @"C:\Program Files\Microsoft\Edge\Application\msedge.exe",
            @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe",
            @"C:\Program Files\Google\Chrome\Application\chrome.exe",
            @"C:\Program Files (x86)\Google\Chrome\Application\chrome.exe",
        };
        return candidates.FirstOrDefault(p => p != null && File.Exists(p));
    }

    /// <summary>
    /// A service counts as up when a loopback TCP connect succeeds within timeoutMs; refusal,
    /// timeout and any other error all return false.
    /// </summary>
    private static async Task<bool> PortUpAsync(int port, int timeoutMs = 800)
    {
        try
        {
            using var c = new TcpClient();
            using var cts = new CancellationTokenSource(timeoutMs);
            await c.ConnectAsync("127.0.0.1", port, cts.Token);
            return c.Connected;
        }
        catch { return false; }
    }

    // ---- Status ---------------------------------------------------------
    private async Task PollAsync()
    {
        // Ports are probed one after another, so N down services can take up to N × 800 ms per
        // poll.
        foreach (var (svc, dot, state) in _rows)
        {
            var up = await PortUpAsync(svc.Port);
            dot.Fill = (Brush)FindResource(up ? "GoodBrush" : "CritBrush");
            state.Text = up ? "running" : "down";
            state.Foreground = (Brush)FindResource(up ? "GoodBrush" : "CritBrush");
            // A start that did not confirm its key keeps its note on the row while it holds.
            if (_startNotes.TryGetValue(svc.Port, out var note))
            {
                // StillTrue gets the row's up state and the node-alive check; once it returns
                // false the note is removed and the row goes back to plain colours.
                if (note.StillTrue(up, LibraryStart.IsNodeAlive))
                {
                    // Appended after the running/down text and recoloured to the warning brush, so
                    // an unconfirmed start stands out from an ordinary running service.
                    state.Text += " · " + note.Text;
                    state.Foreground = (Brush)FindResource("WarnBrush");
                }
                else _startNotes.Remove(svc.Port);
            }
        }

        // Only the first service with a StatusUrl is treated as the engine.
        var engine = _cfg.Services.FirstOrDefault(s => !string.IsNullOrEmpty(s.StatusUrl));
        if (engine != null) await PollEngineAsync(engine);

        // Console presence is judged only by whether its per-user Programs folder exists.
        var consoleDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "ValdaRel Console");
        ConsoleLineText.Text = Directory.Exists(consoleDir)
            ? "ValdaRel Console — installed on this machine."
            : "ValdaRel Console — not installed here. Get it at suite-vendor.example/download.";
    }

    private async Task PollEngineAsync(ServiceDef engine)
    {
        // Reset on every poll, so a failed fetch or a missing title clears the Now line.
        var now = "";
        try
        {
            var json = await _http.GetStringAsync(engine.StatusUrl!);
            using var doc = JsonDocument.Parse(json);
            var el = doc.RootElement;
            bool muted = el.TryGetProperty("muted", out var m) && m.ValueKind == JsonValueKind.True;
            bool alive = el.TryGetProperty("renderer", out var r)
                         && r.TryGetProperty("alive", out var a) && a.ValueKind == JsonValueKind.True;
            var ver = el.TryGetProperty("engineVersion", out var v) && v.ValueKind == JsonValueKind.String
                ? " v" + v.GetString() : "";
            if (el.TryGetProperty("position", out var pos) && pos.ValueKind == JsonValueKind.Object)
            {
                var title = pos.TryGetProperty("title", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() ?? "" : "";
                // The cart number is appended only when it is numeric, and only shown at all when
                // a title is present.
                var cart = pos.TryGetProperty("cart", out var c) && c.ValueKind == JsonValueKind.Number ? $" · cart {c.GetInt64()}" : "";
                if (!string.IsNullOrEmpty(title)) now = title + cart;
            }

            string label; string color;
            // A dead renderer outranks muted, and muted outranks on air, so a muted engine with a
            // down renderer reads "renderer down".
            if (!alive) { label = $"ENGINE{ver} UP — renderer down"; color = "WarnBrush"; }
            else if (muted) { label = $"ENGINE{ver} — SHADOW (muted)"; color = "WarnBrush"; }
            else { label = $"ENGINE{ver} — ON AIR"; color = "GoodBrush"; }
            EngineDot.Fill = (Brush)FindResource(color);
            EngineStateText.Text = label;
            EngineStateText.Foreground = (Brush)FindResource(color);
        }
        catch
        {
            // Any fetch or parse error, including the three-second timeout, shows the engine as
            // offline.
            EngineDot.Fill = (Brush)FindResource("CritBrush");
            EngineStateText.Text = "ENGINE — OFFLINE";
            EngineStateText.Foreground = (Brush)FindResource("CritBrush");
        }
        NowPlayingText.Text = string.IsNullOrEmpty(now) ? "" : "Now: " + now;
    }

    // ---- Chrome ---------------------------------------------------------
    private void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void OnClose(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// In a live run the tray keeps the Manager running: closing the dashboard hides it. A snapshot
    /// run, or a real quit, closes as before.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // While the tray monitor runs and no real quit is under way, closing is cancelled and the
        // dashboard is only hidden.
        if (App.Monitor != null && !App.Quitting)
        {
            e.Cancel = true;
            ((App)Application.Current).HideDashboard();
        }
        // The base handler runs in both cases, seeing the Cancel flag already set when hiding.
        base.OnClosing(e);
    }

    private void OnOpenConfig(object sender, RoutedEventArgs e)
    {
        // A file that does not exist yet opens as an empty document; Save creates it.
        ShowOwned(new ManagerSettingsWindow(_configPath));
    }
    private void OnOpenUpdates(object sender, RoutedEventArgs e) => OpenUpdatesWindow();

    public void OpenUpdatesWindow()
    {
        var win = new UpdatesWindow(_cfg);
        // The badge is refetched when Updates closes, so installs made there show in the button
        // count.
        win.Closed += (_, _) => _ = UpdateBadgeAsync();
        ShowOwned(win);
    }

    public void OpenBuildStatusWindow() => ShowOwned(new BuildStatusWindow(_cfg));

    /// <summary>One Studio Control window at a time: a second request brings the open one forward.</summary>
    public void OpenStudioControlWindow()
    {
        if (_control != null) { _control.Activate(); return; }
        _control = new StudioControlWindow(_cfg);
        // Clearing the field on close lets the next request open a fresh window instead of
        // activating a closed one.
        _control.Closed += (_, _) => _control = null;
        ShowOwned(_control);
    }

    /// <summary>Owned by the dashboard once it has been shown (a tray start may not have shown it).</summary>
    private void ShowOwned(Window w)
    {
        // WPF throws when Owner is a window that has never been shown, so ownership is set only
        // once the dashboard is visible or loaded.
        if (IsVisible || IsLoaded) w.Owner = this;
        w.Show();
    }
}
