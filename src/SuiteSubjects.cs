using System.Linq;

namespace VallaVo.Manager;

/// <summary>
/// The notification subjects of one reading: the readings' own subject builders, one subject per
/// watched service, one for the engine, and one for updates behind. Keys never change and a State
/// changes only when the situation does, so <see cref="NotificationPolicy"/> speaks on a change.
/// </summary>
public static class SuiteSubjects
{
    public static IEnumerable<NotifySubject> From(SuiteReading r)
    {
        var list = new List<NotifySubject?>
        {
            TrafficReadinessView.Subject(r.Traffic),
            LogDiffView.Subject(r.LogDiff),
            LogIntegrityView.Subject(r.Integrity),
        };
        var nowUtc = DateTime.UtcNow;
        list.AddRange(r.Sync.Select(s => SyncBoard.AtRiskSubject(s.Key, s.Value, nowUtc)));

        // Every watched service is a subject while up too, so its recovery can be told.
        foreach (var (name, up) in r.Services)
            list.Add(up
                ? new NotifySubject("service:" + name, "up", NotifyLevel.Ok, name + " is running again",
                    name + " answers on its port again.")
                : new NotifySubject("service:" + name, "down", NotifyLevel.Critical, name + " is down",
                    name + " is not answering on its port."));

        list.Add(Engine(r));

        if (r.Updates.Count > 0)
            list.Add(new NotifySubject("updates", string.Join("|", r.Updates.Select(u => u.Unit + "@" + u.To)),
                NotifyLevel.Info, r.Updates.Count == 1 ? "An update is available" : $"{r.Updates.Count} updates are available",
                string.Join(", ", r.Updates.Select(u => $"{u.Unit} {u.From} → {u.To}")), NotifyAction.OpenUpdates));

        return list.OfType<NotifySubject>();
    }

    /// <summary>The engine's one subject, or null when no engine is read.</summary>
    static NotifySubject? Engine(SuiteReading r)
    {
        const string key = "engine";
        if (r.EngineUnreachable)
            return new(key, "unreachable", NotifyLevel.Critical, "The engine is not answering",
                "Its status feed did not answer - whether it is on air is not known.");
        if (r.Engine is not { } e) return null;
        if (!e.RendererHealthy)
            return new(key, "renderer-down", NotifyLevel.Critical, "The engine's renderer is down",
                e.RendererAlive ? "The renderer's beat is stale." : "The engine answers, but its renderer is not alive.");
        if (e.EmergencyBlocked)
            return new(key, "emergency-blocked", NotifyLevel.Critical, "The engine's emergency path is blocked",
                "The engine reports its emergency fallback blocked.");
        if (e.CriticalAlerts.Count > 0)
            return new(key, "alerts:" + string.Join("|", e.CriticalAlerts), NotifyLevel.Critical,
                "The engine raised a critical alert", string.Join(Environment.NewLine, e.CriticalAlerts));
        return new(key, "ok", NotifyLevel.Ok, "The engine is healthy again", "The engine and its renderer answer.");
    }
}
