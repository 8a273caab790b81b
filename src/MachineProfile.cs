namespace VallaVo.Manager;

public sealed class MachineProfile
{
    /// <summary>
    /// null! only silences the nullable warning; a profile built without Station or Groups really
    /// holds null there.
    /// </summary>
    public StationInfo Station { get; set; } = null!;
    public BrandingInfo? Branding { get; set; }
    public List<AppGroup> Groups { get; set; } = null!;
    public List<ServiceDef>? Services { get; set; }

    /// <summary>
    /// Present = this manager is a per-PLANT commissioning console; absent = the classic
    /// per-machine manager. No flag and no version check — the same shape everywhere.
    /// </summary>
    public PlantConfig? Plant { get; set; }
    /// <summary>
    /// These sections stay null when the JSON leaves them out.
    /// </summary>
    public UpdatesConfig? Updates { get; set; }
    public StudioControlConfig? StudioControl { get; set; }
    public int? StartupGraceSeconds { get; set; }
}

/// <summary>Which Studio Hub this machine reports to, and how it proves who it is.</summary>
public sealed class StudioControlConfig
{
    public string? HubUrl { get; set; }
    public string? CredentialFile { get; set; }
    public int? PollSeconds { get; set; }
    public bool? ClaudeTask { get; set; }
}
