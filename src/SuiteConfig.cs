using System.IO;
using System.Linq;
using System.Text.Json;

namespace VallaVo.Manager;

/// The station, launch groups and services shown by the manager. Any field
/// may be omitted. Load order: a manager-config.json next to the exe wins,
/// else the one in %LOCALAPPDATA%\VallaVo Manager\.
public sealed class SuiteConfig
{
    public StationInfo Station { get; set; } = new();
    public List<AppGroup> Groups { get; set; } = new();
    public List<ServiceDef> Services { get; set; } = new();

    /// Optional — in-app updater config. Absent → no catalog fetch and no
    /// update count on the Updates button.
    public UpdatesConfig? Updates { get; set; }

    public static SuiteConfig Load(out string configPath)
    {
        var candidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "manager-config.json"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                         "VallaVo Manager", "manager-config.json"),
        };
        // The first existing file wins. If neither exists, the path points at the LocalAppData
        // one.
        configPath = candidates.FirstOrDefault(File.Exists) ?? candidates[1];
        // A missing file gives all defaults. Unreadable or malformed JSON throws to the caller.
        if (!File.Exists(configPath)) return new SuiteConfig();

        var json = File.ReadAllText(configPath);
        // Case-insensitive, so "call" and "Call" both bind.
        var opt = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        // A JSON literal null also yields the defaults.
        return JsonSerializer.Deserialize<SuiteConfig>(json, opt) ?? new SuiteConfig();
    }
}

public sealed class UpdatesConfig
{
    public string SupabaseUrl { get; set; } = "";
    public string AnonKey { get; set; } = "";
    public List<PkgDetect> Packages { get; set; } = new();
}

/// Per-package install detection (uninstall key or install folder).
public sealed class PkgDetect
{
    public string Package { get; set; } = "";
    public string? UninstallKey { get; set; }
    public string? Dir { get; set; }
}

public sealed class StationInfo
{
    /// <summary>
    /// BuildUi checks for this "—" to show the generic footer tag.
    /// </summary>
    public string Call { get; set; } = "—";
    public string City { get; set; } = "";
    public string Frequency { get; set; } = "";
    public string StationId { get; set; } = "";
}

public sealed class AppGroup
{
    public string Name { get; set; } = "";
    public List<AppDef> Apps { get; set; } = new();
}

/// Three ways to launch, first match wins: Href (URLs opened in the
/// browser), Exe (native programs), Port (engines or local web apps).
public sealed class AppDef
{
    public string Name { get; set; } = "";
    public string Desc { get; set; } = "";
    // --- Port launch (engines & local web apps) ---
    public int? Port { get; set; }
    public string? Path { get; set; }          // page inside the service
    public string? Vbs { get; set; }           // service launcher (start if down)
    public string? Profile { get; set; }       // profile folder name under app-profiles;
    public string? ProfileDir { get; set; }    // …or a complete path
    public string? Size { get; set; }          // e.g. "1280x800"
    public bool Fullscreen { get; set; }
    public bool Single { get; set; }           // refuse if one is already running
    // --- Direct launch ---
    public string? Href { get; set; }          // open a URL in the default browser
    public string? Exe { get; set; }           // path to a .exe, started directly
}

public sealed class ServiceDef
{
    public string Name { get; set; } = "";
    public int Port { get; set; }
    /// <summary>
    /// The first service with a StatusUrl is polled as the engine for on-air state and now-playing.
    /// </summary>
    public string? StatusUrl { get; set; }
}
