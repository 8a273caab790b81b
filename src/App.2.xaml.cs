using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;

namespace VallaVo.Manager;

public partial class App : Application
{
    /// <summary>
    /// Held in a static field so the named mutex stays owned for the life of the process.
    /// </summary>
    static Mutex? _single;
    public static string? SnapshotPath { get; private set; }
    public static string? SnapshotUpdatesPath { get; private set; }

    protected override async void OnStartup(StartupEventArgs e)
    {
        string? installPkg = null, logPath = null;
        for (int i = 0; i < e.Args.Length; i++)
        {
            string a = e.Args[i];
            string next = i + 1 < e.Args.Length ? e.Args[i + 1] : "";
            if (a == "--snapshot") SnapshotPath = next;
            if (a == "--snapshot-updates") SnapshotUpdatesPath = next;
            if (a == "--install") installPkg = next;
            if (a == "--log") logPath = next;
        }
        base.OnStartup(e);
        if (installPkg != null)
        {
            // No window opens in install mode, so the process ends only through Shutdown(code)
            // below.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var lines = new List<string> { $"install {installPkg} @ {DateTime.Now:yyyy-MM-dd HH:mm:ss}" };
            int code = 0;
            try
            {
                var cfg = SuiteConfig.Load(out _);
                if (cfg.Updates == null) throw new InvalidOperationException("no updates block in manager-config.json");
                var cat = await UpdatesCore.FetchCatalogAsync(cfg.Updates);
                // Package names match exactly, and the first matching catalog entry wins.
                var rel = cat.FirstOrDefault(r => r.Package == installPkg)
                    ?? throw new InvalidOperationException($"package '{installPkg}' is not in the registry");
                await UpdatesCore.InstallAsync(rel, null, s => lines.Add(s));
                lines.Add("OK");
            }
            catch (Exception ex) { lines.Add("FAIL: " + ex.Message); code = 1; }
            // Log write errors are ignored so the exit code still reports the install result.
            try { if (logPath != null) File.WriteAllLines(logPath, lines); } catch { }
            Shutdown(code);
            return;
        }
        // Snapshot runs skip the single-instance check and can run beside an open manager.
        if (SnapshotPath == null && SnapshotUpdatesPath == null)
        {
            _single = new Mutex(true, "VallaVoSuiteManager", out bool fresh);
            if (!fresh)
            {
                MessageBox.Show("The Suite Manager is already running.\n\nCheck the taskbar and other monitors.",
                    "VallaVo", MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown();
                return;
            }
        }
        new MainWindow().Show();
    }
}
