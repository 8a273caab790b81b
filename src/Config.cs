using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VallaVo.Manager;

/// <summary>
/// Settings for the whole suite. An optional per-machine profile can replace individual sections
/// after loading.
/// The station, launch groups and services shown by the manager. Any field
/// may be omitted. Load order: a manager-config.json next to the exe wins,
/// else the one in %LOCALAPPDATA%\VallaVo Manager\.
/// </summary>
public sealed class SuiteConfig
{
    /// <summary>
    /// Keys are matched without regard to case, so "machines" in the file binds to Machines.
    /// </summary>
    static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    public StationInfo Station { get; set; } = new();

    public List<AppGroup> Groups { get; set; } = new();

    public BrandingInfo? Branding { get; set; }

    public List<ServiceDef> Services { get; set; } = new();

    public PlantConfig? Plant { get; set; }

    /// Optional — in-app updater config. Absent → no catalog fetch and no
    /// update count on the Updates button.
    public UpdatesConfig? Updates { get; set; }

    public string? TomorrowLogUrl { get; set; }

    public string? StationIdentityUrl { get; set; }

    public string? TrafficReadinessUrl { get; set; }

    public string? LogDiffUrl { get; set; }

    public bool? LogDiffAirCritical { get; set; }

    public string? LogIntegrityUrl { get; set; }

    public StudioControlConfig? StudioControl { get; set; }

    // Per-machine config. Optional: configs without a top-level "machines" section behave exactly
    // as before. When present, ApplyMachine picks the block matching this PC's hostname (case-insensitive)
    // and merges it over the top level, so one shared manager-config.json serves every workstation.
    public Dictionary<string, MachineProfile>? Machines { get; set; }

    public int? StartupGraceSeconds { get; set; }

    /// <summary>
    /// Set by ApplyMachine after parsing, never read from the file. It records whether a machine
    /// profile was used.
    /// </summary>
    [JsonIgnore]
    public MachineResolution Resolution { get; private set; } = MachineResolution.None;

    public static SuiteConfig Load(out string configPath)
    {
        var candidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "manager-config.json"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "VallaVo Manager", "manager-config.json"),
        };

        // The file beside the executable wins. If neither file exists, the per-user path is still
        // returned, so the caller gets a usable location.
        configPath = candidates.FirstOrDefault(File.Exists) ?? candidates[1];
        // A missing file gives all defaults, with Resolution left as None. Unreadable or malformed
        // JSON throws to the caller.
        if (!File.Exists(configPath))
            return new SuiteConfig();

        return Parse(File.ReadAllText(configPath), Environment.MachineName);
    }

    public static SuiteConfig Parse(string json, string machineName)
    {
        // A file containing only the JSON literal null deserializes to null, which gives defaults.
        // Malformed JSON throws instead.
        var cfg = JsonSerializer.Deserialize<SuiteConfig>(json, JsonOpts) ?? new SuiteConfig();
        cfg.ApplyMachine(machineName);
        return cfg;
    }

    private void ApplyMachine(string machineName)
    {
        // A null host name becomes an empty string, and surrounding spaces cannot block a match.
        machineName = (machineName ?? "").Trim();
        if (Machines == null || Machines.Count == 0)
        {
            Resolution = MachineResolution.None;
            return;
        }

        // If two keys differ only by case, the first in enumeration order wins.
        var key = Machines.Keys.FirstOrDefault(
            k => string.Equals(k, machineName, StringComparison.OrdinalIgnoreCase));
        if (key == null)
        {
            Resolution = MachineResolution.Unmatched(machineName, Machines.Count);
            return;
        }

        // Each non-null section replaces the top-level one whole, with no deep merge. An empty
        // Groups list therefore clears every group. The status URLs are never overridden per
        // machine.
        var m = Machines[key];
        if (m.Station != null) Station = m.Station;
        if (m.Branding != null) Branding = m.Branding;
        if (m.Groups != null) Groups = m.Groups;
        if (m.Services != null) Services = m.Services;
        if (m.Plant != null) Plant = m.Plant;
        if (m.Updates != null) Updates = m.Updates;
        if (m.StudioControl != null) StudioControl = m.StudioControl;
        if (m.StartupGraceSeconds != null) StartupGraceSeconds = m.StartupGraceSeconds;
        Resolution = MachineResolution.For(machineName, key);
    }
}

public sealed class UpdatesConfig
{
    public string SupabaseUrl { get; set; } = "";
    public string AnonKey { get; set; } = "";
    public List<PkgDetect> Packages { get; set; } = new();
    public string? WorkDir { get; set; }
}

/// Per-package install detection (uninstall key or install folder).
public sealed class PkgDetect
{
    public string Package { get; set; } = "";
    public string? Title { get; set; }
    public string? UninstallKey { get; set; }
    public List<string>? Manifests { get; set; }
    public string? Dir { get; set; }

    /// <summary>Install root for a directory copy (Njoy Go's %PROGRAMFILES%\Njoy Go\Njoy Go\) — when set, install is a content copy, not a msiexec run.</summary>
    public string? InstallsTo { get; set; }

    /// <summary>Extra msiexec args (e.g. "ALLUSERS=1 ENABLEDESKTOPSHORTCUT=1" for jPlayer).</summary>
    public string? InstallArgs { get; set; }

    /// <summary>Packages that must be installed first (e.g. jPlayer needs the Mono runtime msi).</summary>
    public List<string>? Requires { get; set; }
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
    public string Logo { get; set; } = "";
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
    public string? Host { get; set; }
    public string? Path { get; set; }          // page inside the service
    public string? Vbs { get; set; }           // service launcher (start if down)
    public JevServeDef? JevServe { get; set; }
    public string? Profile { get; set; }       // profile folder name under app-profiles;

    /// <summary>Chromium --user-data-dir override (supports [DBPATH]).</summary>
    public string? ProfileDir { get; set; }    // …or a complete path
    public string? Size { get; set; }          // e.g. "1280x800"
    public bool Fullscreen { get; set; }
    public bool Single { get; set; }           // refuse if one is already running
    // --- Direct launch ---
    public string? Href { get; set; }          // open a URL in the default browser
    public string? Exe { get; set; }           // path to a .exe, started directly
    public string? Window { get; set; }
    public string? Args { get; set; }
}

public sealed class ServiceDef
{
    public string Name { get; set; } = "";
    public int Port { get; set; }
    public string? Host { get; set; }
    /// <summary>
    /// The first service with a StatusUrl is polled as the engine for on-air state and now-playing.
    /// </summary>
    public string? StatusUrl { get; set; }
    public string? VersionUrl { get; set; }
    public string? Machine { get; set; }
    public string? Vbs { get; set; }
    public JevServeDef? JevServe { get; set; }

    public string? Kind { get; set; }
    public string? ApiBase { get; set; }
    public string? Exe { get; set; }

    /// <summary>
    /// A null Kind is never sync. Spacing and case in the value are ignored.
    /// </summary>
    public bool IsSync => string.Equals(Kind?.Trim(), "sync", StringComparison.OrdinalIgnoreCase);
}
