/*
 * Starts the app in one of several modes chosen from the command line: writing an icon sheet,
 * running the self-test, installing a package without a window, rendering snapshots, or running as
 * the live Manager in the notification area. The live instance owns a named mutex, and a second
 * launch hands its request to it through one of three named auto-reset events, which background
 * threads in the first instance wait on and pass to the UI thread. The configuration is loaded
 * into the static Config and ConfigPath before the window is built. SuiteMonitor readings and
 * notifications drive the tray icon. Snap renders a window or a single element to a PNG file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace VallaVo.Manager;

public partial class App : Application
{
    /// <summary>
    /// A second launch with --build-status sets this event to make the running instance open its
    /// build status window.
    /// </summary>
    private const string BuildStatusSignalName = "VallaVoSuiteManager.BuildStatus";
    private static EventWaitHandle? _buildSignal;
    /// <summary>
    /// A second launch with --studio-control sets this event to make the running instance open its
    /// studio control window.
    /// </summary>
    private const string StudioControlSignalName = "VallaVoSuiteManager.StudioControl";
    private static EventWaitHandle? _controlSignal;
    /// <summary>
    /// How long notifications are held after a tray-mode start when the config gives no
    /// StartupGraceSeconds.
    /// </summary>
    public const int DefaultStartupGraceSeconds = 120;

    /// <summary>
    /// Held by the live instance for its whole run, and kept in a static field so it stays
    /// referenced.
    /// </summary>
    private static Mutex? _single;
    private static EventWaitHandle? _showSignal;
    private const string ShowSignalName = "VallaVoSuiteManager.Show";

    private TrayHost? _tray;
    private MainWindow? _win;
    /// <summary>
    /// Set on the first hide of each run, so the marker file is checked at most once per process.
    /// </summary>
    private bool _saidStillRunning;
    /// <summary>
    /// Lets OnExit tell a QuitForReal exit from any other, so the monitor and tray are not stopped
    /// twice.
    /// </summary>
    private bool _reallyQuitting;

    /// <summary>
    /// RunSelfTest uses this to reach the console of the process that launched it, since a windowed
    /// app has none of its own.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(uint processId);

    /// <summary>
    /// Stays a default empty config if reading the file fails at startup.
    /// </summary>
    public static SuiteConfig Config { get; private set; } = new();
    public static string ConfigPath { get; private set; } = "";

    public static string? SnapshotPath { get; private set; }
    public static string? SnapshotUpdatesPath { get; private set; }
    public static string? SnapshotSettingsPath { get; private set; }
    public static string? SnapshotSettingsScroll { get; private set; }
    public static string? SnapshotTheme { get; private set; }
    public static string? ConfigOverride { get; private set; }
    public static List<string> SnapshotSettingsEdits { get; } = new();
    public static string? SnapshotBuildPath { get; private set; }
    public static bool BuildStatusRequested { get; private set; }
    public static bool StudioControlRequested { get; private set; }
    public static string? SnapshotControlPath { get; private set; }
    public static string? ControlScriptPath { get; private set; }
    public static string? OutPath { get; private set; }
    /// <summary>
    /// True when any of the five snapshot outputs is set; such runs skip the single-instance guard
    /// and never create the tray or monitor.
    /// </summary>
    public static bool AnySnapshot => SnapshotPath != null || SnapshotUpdatesPath != null || SnapshotBuildPath != null || SnapshotSettingsPath != null || SnapshotControlPath != null;
    public static bool SelfTestMode { get; private set; }
    public static string? DemoCase { get; private set; }
    public static string? ExpandIds { get; private set; }   // comma-separated cases to expand before a snapshot
    public static string? IconSheetPath { get; private set; }
    public static bool TrayMode { get; private set; }
    public static SuiteMonitor? Monitor { get; private set; }
    /// <summary>
    /// The listener threads read this, so a signal that arrives after quitting has begun ends their
    /// loop instead of reopening the window.
    /// </summary>
    public static bool Quitting { get; private set; }

    // The Manager's own colours on the dark ramp, by resource key.
    private static readonly (string Key, string Hex)[] DarkPalette =
    {
        ("GroundBrush",    "#211E1A"), ("CardBrush",      "#2B2823"),
        ("Card2Brush",     "#272420"), ("InsetBrush",     "#332F29"),
        ("LineBrush",      "#3C372F"), ("Line2Brush",     "#4C463C"),
        ("InkBrush",       "#EDE9E2"), ("Ink2Brush",      "#C9C2B5"),
        ("MutedBrush",     "#9A9184"), ("AccentBrush",    "#FF4A1C"),
        ("AccentInkBrush", "#FF7A50"), ("AccentEdgeBrush","#7A4634"),
        ("GoodBrush",      "#5BC492"), ("WarnBrush",      "#D9A94E"),
        ("CritBrush",      "#F0704E"), ("PaperWhiteBrush","#1A1815"),
    };

    /// <summary>
    /// Declared async void because the install path awaits network and installer work; that path
    /// catches its own exceptions.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        // These three options are used only by the --install path.
        string? installPkg = null;
        string? logPath = null;
        bool withRequirements = false;
        // --config FILE overrides the shared path.
        for (int i = 0; i < e.Args.Length; i++)
        {
            string a = e.Args[i];
            // The value of a flag is simply the next argument, or "" when the flag comes last;
            // flags do not consume their value, so each argument is also tested as a flag. For
            // example, "--snapshot a.png --theme dark" sets SnapshotPath to "a.png" and
            // SnapshotTheme to "dark". A repeated flag overwrites, except --settings-edit, which
            // accumulates.
            string next = i + 1 < e.Args.Length ? e.Args[i + 1] : "";
            if (a == "--snapshot") SnapshotPath = next;
            if (a == "--snapshot-updates") SnapshotUpdatesPath = next;
            if (a == "--snapshot-build") SnapshotBuildPath = next;
            if (a == "--build-status") BuildStatusRequested = true;
            if (a == "--studio-control") StudioControlRequested = true;
            if (a == "--snapshot-control") SnapshotControlPath = next;
            if (a == "--control-script") ControlScriptPath = next;
            if (a == "--snapshot-settings") SnapshotSettingsPath = next;
            if (a == "--settings-edit") SnapshotSettingsEdits.Add(next);
            if (a == "--settings-scroll") SnapshotSettingsScroll = next;
            if (a == "--theme") SnapshotTheme = next;
            if (a == "--config") ConfigOverride = next;
            if (a == "--install") installPkg = next;
            if (a == "--with-requirements") withRequirements = true;
            if (a == "--log") logPath = next;
            if (a == "--out") OutPath = next;
            if (a == "--selftest") SelfTestMode = true;
            if (a == "--demo") DemoCase = next;
            if (a == "--expand") ExpandIds = next;
            if (a == "--icon-sheet") IconSheetPath = next;
            if (a == "--tray" || a == "--minimized") TrayMode = true;
        }
        if (ControlScriptPath != null && SnapshotControlPath == null)
            ControlScriptPath = null;   // only meaningful with --snapshot-control

        // Runs before any window exists, so the dark colours are in the application resources when
        // windows resolve their brushes; live runs keep the default palette.
        if (SnapshotTheme == "dark" && AnySnapshot) ForceDarkPalette();

        base.OnStartup(e);

        // Icon-sheet mode exits before the mutex or config are touched, with exit code 0 on
        // success or 1 when writing failed.
        if (IconSheetPath != null)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;  // no window wanted; quit by hand
            int code = 0;
            try { TrayHost.WriteIconSheet(IconSheetPath); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "icon sheet"); code = 1; }
            Shutdown(code);
            return;
        }
        if (SelfTestMode)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // The test runs on a pool thread, and the continuation returns to the dispatcher to
            // shut down with the test's code, or 2 if the task faulted.
            _ = Task.Run(() => RunSelfTest(OutPath))
                    .ContinueWith(t => Dispatcher.Invoke(() => Shutdown(t.IsFaulted ? 2 : t.Result)));
            return;
        }
        // Headless install: every step appends a line to a log that is written to --log at the
        // end, and the exit code is 0 for OK or 1 for FAIL.
        if (installPkg != null)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var lines = new List<string> { $"install {installPkg} @ {DateTime.Now:yyyy-MM-dd HH:mm:ss}" };
            int code = 0;
            try
            {
                // Reads the config from the same source a live run would, but without the mutex,
                // so it can run while the Manager is open.
                var cfg = ConfigOverride != null
                    ? SuiteConfig.Parse(File.ReadAllText(ConfigOverride), Environment.MachineName)
                    : SuiteConfig.Load(out _);
                if (cfg.Updates == null) throw new InvalidOperationException("no updates block in manager-config.json");
                var catalog = await UpdatesCore.FetchCatalogAsync(cfg.Updates);
                var missing = UpdatesCore.MissingRequirements(cfg.Updates, installPkg, catalog);
                if (missing.Count > 0 && !withRequirements)
                    lines.Add($"note: {installPkg} needs {string.Join(", ", missing.Select(m => m.Package))}, not installed here - --with-requirements installs it first");
                // With --with-requirements the missing packages are installed first, in the order
                // returned, then the target; for missing A and B the order is A, B, target.
                // Without it only the note is logged.
                var toInstall = (withRequirements ? missing.Select(m => m.Package) : Enumerable.Empty<string>()).Append(installPkg).ToList();
                foreach (var pkg in toInstall)
                {
                    var rule = UpdatesCore.RuleFor(cfg.Updates, pkg);
                    lines.Add(rule == null
                        ? $"note: '{pkg}' is not a package this Manager knows how to detect; it will install, but the Updates window cannot see it afterwards"
                        : $"{rule.Title ?? pkg}: installs to {rule.InstallsTo ?? "(the installer's default)"}");
                    var before = UpdatesCore.Detect(rule);
                    lines.Add(before.Present ? $"installed before: {before.Version ?? "version unknown"}" : "installed before: no");
                    // A package not in the fetched catalog throws, which stops the loop and logs
                    // FAIL for the whole run.
                    var rel = catalog.FirstOrDefault(r => r.Package == pkg)
                              ?? throw new InvalidOperationException($"package '{pkg}' is not in the registry");
                    // Installer progress messages are appended to the log lines; the run cannot be
                    // cancelled.
                    await UpdatesCore.InstallAsync(rel, null, m => lines.Add(m), CancellationToken.None, rule?.InstallArgs, cfg.Updates.WorkDir);
                    var after = UpdatesCore.Detect(rule);
                    lines.Add(after.Present ? $"detected after: {after.Version ?? "version unknown"}" : "detected after: NOT FOUND");
                    // An install that cannot be detected afterwards is a failure only for packages
                    // that have a detection rule.
                    if (rule != null && !after.Present)
                        throw new InvalidOperationException($"the {pkg} installer finished, but the install cannot be detected (no uninstall key, manifest or folder where the rule looks)");
                    // A version that differs from the registry is only a warning and does not
                    // change the exit code.
                    if (rule != null && after.Version != null && after.Version != rel.Version)
                        lines.Add($"warning: the registry says {rel.Version}, the install says {after.Version}");
                }
                lines.Add("OK");
            }
            catch (Exception ex) { lines.Add("FAIL: " + ex.Message); code = 1; }
            // Without --log the lines are discarded, and any error while writing the log is
            // ignored.
            try { if (logPath != null) File.WriteAllLines(logPath, lines); } catch { }
            Shutdown(code);
            return;
        }

        if (!AnySnapshot)
        {
            // Live instance only. Snapshot runs can start while the real manager
            // is open, and must render independently.
            _single = new Mutex(true, "VallaVoSuiteManager", out bool first);
            // Another live instance already holds the mutex.
            if (!first)
            {
                // A tray-mode start while the Manager is already running exits with no message and
                // no signal.
                if (!TrayMode)
                {
                    bool signalled = false;
                    try
                    {
                        // At most one event is set, tried in order: build status, then studio
                        // control, then show, so a request whose event cannot be opened falls back
                        // to just showing the dashboard.
                        if (BuildStatusRequested && EventWaitHandle.TryOpenExisting(BuildStatusSignalName, out var bsig))
                            using (bsig) signalled = bsig.Set();
                        if (!signalled && StudioControlRequested && EventWaitHandle.TryOpenExisting(StudioControlSignalName, out var csig))
                            using (csig) signalled = csig.Set();
                        if (!signalled && EventWaitHandle.TryOpenExisting(ShowSignalName, out var sig))
                            using (sig) signalled = sig.Set();
                    }
                    catch (Exception) { signalled = false; }
                    // Reached when no event could be opened or set, which includes the case where
                    // the first instance failed to create them.
                    if (!signalled)
                        MessageBox.Show(
                            "The Suite Manager is already running.\n\nLook for its icon in the notification area, beside the clock — double-click it to bring the window back.",
                            "VallaVo", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                Shutdown();
                return;
            }

            // If creating an event fails it stays null, its listener thread is not started, and
            // later launches with that request fall through to the next event.
            try { _showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, ShowSignalName); }
            catch (Exception) { _showSignal = null; }
            try { _buildSignal = new EventWaitHandle(false, EventResetMode.AutoReset, BuildStatusSignalName); }
            catch (Exception) { _buildSignal = null; }
            try { _controlSignal = new EventWaitHandle(false, EventResetMode.AutoReset, StudioControlSignalName); }
            catch (Exception) { _controlSignal = null; }
        }

        try
        {
            if (ConfigOverride != null)
            {
                Config = SuiteConfig.Parse(File.ReadAllText(ConfigOverride), Environment.MachineName);
                ConfigPath = ConfigOverride;
            }
            else
            {
                Config = SuiteConfig.Load(out string p);
                ConfigPath = p;
            }
        }
        catch (Exception ex)
        {
            // On failure Config keeps its previous value, and ConfigPath still names the expected
            // file next to the executable so the UI can point to it.
            ConfigPath = Path.Combine(AppContext.BaseDirectory, "manager-config.json");
            if (!TrayMode)
                MessageBox.Show("Could not read manager-config.json:\n" + ex.Message + "\n\nThe manager will open empty.",
                    "VallaVo", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // The build status tooltip names the file that was read.
        ManagerBuild.ConfigPath = ConfigPath;

        _win = new MainWindow();
        // Snapshot runs show the window and stop here; the default shutdown mode ends the process
        // when the window closes.
        if (AnySnapshot)
        {
            _win.Show();
            return;
        }

        // From here on, closing or hiding the window does not end the process; only an explicit
        // Shutdown does.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // Each Set on the auto-reset event wakes the loop once, and the work is passed to the UI
        // thread with Dispatcher.Invoke. Being a background thread, it does not keep the process
        // alive, and any exception, such as on a disposed handle, ends the loop.
        if (_showSignal != null)
        {
            var signal = _showSignal;
            var listen = new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        signal.WaitOne();
                        if (Quitting) break;
                        Dispatcher.Invoke(ShowDashboard);
                    }
                    catch (Exception) { break; }
                }
            }) { IsBackground = true, Name = "second-launch" };
            listen.Start();
        }
        // Same loop as above, but it also opens the build status window after showing the
        // dashboard.
        if (_buildSignal != null)
        {
            var bsig = _buildSignal;
            var blisten = new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        bsig.WaitOne();
                        if (Quitting) break;
                        Dispatcher.Invoke(() => { ShowDashboard(); _win?.OpenBuildStatusWindow(); });
                    }
                    catch (Exception) { break; }
                }
            }) { IsBackground = true, Name = "build-status-launch" };
            blisten.Start();
        }
        // Same loop again, opening the studio control window.
        if (_controlSignal != null)
        {
            var csig = _controlSignal;
            var clisten = new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        csig.WaitOne();
                        if (Quitting) break;
                        Dispatcher.Invoke(() => { ShowDashboard(); _win?.OpenStudioControlWindow(); });
                    }
                    catch (Exception) { break; }
                }
            }) { IsBackground = true, Name = "studio-control-launch" };
            clisten.Start();
        }

        Monitor = new SuiteMonitor(Config);
        if (TrayMode)
            Monitor.HoldNotificationsFor(TimeSpan.FromSeconds(Math.Max(0, Config.StartupGraceSeconds ?? DefaultStartupGraceSeconds)));
        _tray = new TrayHost();
        _tray.OpenDashboard += ShowDashboard;
        _tray.OpenUpdates   += ShowUpdates;
        _tray.CheckNow      += () => Monitor.CheckUpdatesAsync();
        _tray.Quit          += QuitForReal;

        // The null-conditional calls matter because QuitForReal clears _tray while the monitor may
        // still raise events.
        Monitor.Read   += r => _tray?.SetState(r);
        Monitor.Notify += n => _tray?.Balloon(n);

        // In tray mode the window object exists but starts hidden until the tray or a second
        // launch shows it.
        if (!TrayMode) _win.Show();
        // Started only after the Read and Notify handlers are attached, so the first reading
        // reaches the tray.
        Monitor.Start();
        // In the first instance, requests given on the command line open their windows directly
        // instead of through the events.
        if (BuildStatusRequested)       _win.OpenBuildStatusWindow();
        if (StudioControlRequested)    _win.OpenStudioControlWindow();
    }

    /// Runs off the UI thread.
    private static int RunSelfTest(string? outPath)
    {
        var sw = new System.IO.StringWriter();
        var orig = Console.Out;
        // While the test runs, console output goes both to the original writer and to an in-memory
        // copy, which becomes the report.
        Console.SetOut(new TeeWriter(orig, sw));
        int rc;
        try { rc = SelfTest.Run(); }
        catch (Exception ex) { Console.WriteLine("SELF-TEST CRASHED: " + ex); rc = 2; }
        Console.SetOut(orig);
        var txt = sw.ToString();
        try
        {
            // Casting -1 to uint asks to attach to the parent process's console. Any failure here,
            // such as when there is no parent console, is ignored, and the report is still written
            // to the file.
            AttachConsole(unchecked((uint)-1));
            // The writer restored above was made before the console was attached (a null writer
            // in a windowed process), so the report goes to a writer on the attached output.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            Console.Write(txt);
            Console.Out.Flush();
        }
        catch { }
        // When there is no --out path the report goes to the temp folder, written as UTF-8 without
        // a byte-order mark; a write error is ignored.
        try { File.WriteAllText(outPath ?? Path.Combine(Path.GetTempPath(), "bcm-selftest.txt"), txt, new System.Text.UTF8Encoding(false)); } catch { }
        return rc;
    }

    /// <summary>
    /// Copies each character, string and line write to both writers; TextWriter's other overloads
    /// route through these.
    /// </summary>
    private sealed class TeeWriter : TextWriter
    {
        private readonly TextWriter _a, _b;
        public TeeWriter(TextWriter a, TextWriter b) { _a = a; _b = b; }
        public override System.Text.Encoding Encoding => System.Text.Encoding.UTF8;
        public override void Write(char c) { _a.Write(c); _b.Write(c); }
        public override void Write(string? s) { _a.Write(s); _b.Write(s); }
        public override void WriteLine(string? s) { _a.WriteLine(s); _b.WriteLine(s); }
    }

    /// <summary>
    /// On the first hide of a run, a marker file under LocalApplicationData decides whether to
    /// explain that the app is still running. If the marker already exists, no balloon is shown. If
    /// it cannot be written, the balloon is shown anyway, once per run.
    /// </summary>
    public void HideDashboard()
    {
        _win?.Hide();
        if (_saidStillRunning || _tray == null) return;
        _saidStillRunning = true;
        string marker = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                     "VallaVo Manager", "tray-explained");
        try
        {
            if (File.Exists(marker)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
            File.WriteAllText(marker, DateTime.Now.ToString("O"));
        }
        catch { }
        _tray.BalloonStillRunning();
    }

    private void ShowDashboard()
    {
        // A window that was closed is no longer loaded and cannot be shown again, so a new one is
        // made.
        if (_win == null || !_win.IsLoaded) _win = new MainWindow();
        _win.Show();
        if (_win.WindowState == WindowState.Minimized) _win.WindowState = WindowState.Normal;
        _win.Activate();
    }

    private void ShowUpdates()     { ShowDashboard(); _win?.OpenUpdatesWindow(); }
    public void QuitFromWindow()   => QuitForReal();

    private void QuitForReal()
    {
        // The flags are set first so the listener threads stop reacting, then the monitor stops
        // and the tray icon is removed before Shutdown.
        Quitting = _reallyQuitting = true;
        Monitor?.Stop();
        _tray?.Dispose(); _tray = null;
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // On any other exit the same cleanup runs here; after QuitForReal the tray has already
        // been disposed and cleared.
        if (!_reallyQuitting)                 // window closed some other way
        {
            Monitor?.Stop();
            _tray?.Dispose();
        }
        base.OnExit(e);
    }

    // ---- the dark palette (called from OnStartup, above) -------------------------------

    /// <summary>The dark ramp, for the dark snapshots.</summary>
    private void ForceDarkPalette()
    {
        // Each palette key gets its colour, either by changing the existing brush in place or by
        // adding a new brush.
        foreach (var (key, hex) in DarkPalette)
        {
            var c = (Color)ColorConverter.ConvertFromString(hex);
            // Mutate rather than replace, so brushes already handed out follow along.
            if (Resources[key] is SolidColorBrush b && !b.IsFrozen) b.Color = c;
            else Resources[key] = new SolidColorBrush(c);
        }
    }
}

/// <summary>
/// Render a WPF window to PNG.
/// </summary>
public static class Snap
{
    /// <summary>
    /// The window must already be laid out: its actual size is truncated to whole pixels at 96 DPI,
    /// so 800.6 by 600.4 gives an 800 by 600 image.
    /// </summary>
    public static void Save(Window w, string path)
    {
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
            (int)w.ActualWidth, (int)w.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(w);
        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        using var fs = System.IO.File.Create(path);
        enc.Save(fs);
    }

    /// <summary>
    /// One element, rendered on a caller-chosen ground, with an optional margin around it.
    /// </summary>
    public static void SaveElement(System.Windows.FrameworkElement el,
        System.Windows.Media.Brush ground, string path, double margin = 0)
    {
        // The canvas is the element plus the margin on every side, rounded up; a 100.4-wide
        // element with margin 8 gives ceil(116.4) = 117 pixels.
        double w = System.Math.Ceiling(el.ActualWidth + margin * 2);
        double h = System.Math.Ceiling(el.ActualHeight + margin * 2);
        if (w < 1 || h < 1) return;       // not laid out - nothing to paint
        var dv = new System.Windows.Media.DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            dc.DrawRectangle(ground, null, new System.Windows.Rect(0, 0, w, h));
            // The element is painted unscaled through a VisualBrush, pinned to the top-left corner
            // of a rectangle offset by the margin, so the ground shows as a border around it.
            dc.DrawRectangle(new System.Windows.Media.VisualBrush(el)
                {
                    Stretch = System.Windows.Media.Stretch.None,
                    AlignmentX = System.Windows.Media.AlignmentX.Left,
                    AlignmentY = System.Windows.Media.AlignmentY.Top,
                }, null,
                new System.Windows.Rect(margin, margin, el.ActualWidth, el.ActualHeight));
        }
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
            (int)w, (int)h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(dv);
        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        using var fs = System.IO.File.Create(path);
        enc.Save(fs);
    }
}
