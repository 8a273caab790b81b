namespace VallaVo.Manager;

/// <summary>The plant board's severity scale: normal, needs a look, broken.</summary>
public static class PlantBoard
{
    public enum PlantSeverity { Normal, Attention, Fault }
}

/// <summary>Everything the Management Console knows about the machines right now.</summary>
public sealed class SuiteReading
{
    public Dictionary<string, bool> Services { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, ServiceVersionReading> Versions { get; } = new(StringComparer.Ordinal);
    public List<(string Unit, string From, string To)> Updates { get; } = new();
    public Dictionary<string, SyncReading> Sync { get; } = new(StringComparer.Ordinal);
    public EngineReading? Engine { get; set; }
    public bool EngineUnreachable { get; set; }
    public bool UpdatesChecked { get; set; }
    public PlantReading? Plant { get; set; }
    public TomorrowLogReading? Tomorrow { get; set; }
    public StationIdentityReading? Station { get; set; }
    public PlantRegistryReading? Registry { get; set; }
    public MachineDriftReading? Drift { get; set; }
    // These THREE are READINGS: reported in their own tiles, each carrying its own level.
    public TrafficReadinessReading? Traffic { get; set; }
    public LogDiffReading? LogDiff { get; set; }
    public LogIntegrityReading? Integrity { get; set; }

    /// <summary>The single worst finding, for the tray and the summary line.</summary>
    public NotifyLevel Worst()
    {
        var w = NotifyLevel.Ok;
        // A false value means the service is not running. An empty Services map adds nothing, so
        // "no services read" rates Ok here.
        if (Services.Values.Any(v => !v)) w = NotifyLevel.Critical;
        if (EngineUnreachable) w = NotifyLevel.Critical;
        if (Engine != null)
        {
            if (!Engine.RendererHealthy || Engine.EmergencyBlocked || Engine.CriticalAlerts.Count > 0)
                w = NotifyLevel.Critical;
            else if (Engine.WarnAlerts.Count > 0 && w == NotifyLevel.Ok)
                w = NotifyLevel.Warn;
        }
        // Worse levels must compare higher for these checks and the max-style lines below to hold.
        // A sync needing attention never lowers a Critical.
        if (w < NotifyLevel.Critical && Sync.Values.Any(s => s.Severity == PlantBoard.PlantSeverity.Attention))
            w = NotifyLevel.Warn;
        // A readiness, log-diff or integrity finding is a problem even when every service
        // is "running".
        if (Traffic is { } tr && tr.NotifyLevel > w) w = tr.NotifyLevel;
        if (LogDiff is { } ld && ld.NotifyLevel > w) w = ld.NotifyLevel;
        if (Integrity is { } li && li.NotifyLevel > w) w = li.NotifyLevel;
        // Pending updates are only Info, and only when nothing else was found, so they never mask
        // a real problem.
        if (w == NotifyLevel.Ok && Updates.Count > 0) w = NotifyLevel.Info;
        return w;
    }

}
