using System.Text.Json;

namespace VallaVo.Manager;

/// <summary>The server's own opinion of its live state, as carried by its health document —
/// read fail-soft.</summary>
public sealed class EngineReading
{
    /// <summary>How long the renderer's own beat may lag before it counts as stale.</summary>
    public const double StaleAfterSec = 20;

    public bool Muted { get; init; }
    public bool RendererAlive { get; init; }
    public double BeatAgeSec { get; init; }
    public bool EmergencyBlocked { get; init; }

    /// <summary>The renderer is alive and its last beat is younger than
    /// <see cref="StaleAfterSec"/>.</summary>
    public bool RendererHealthy => RendererAlive && BeatAgeSec >= 0 && BeatAgeSec < StaleAfterSec;

    /// <summary><c>"critical"</c> / <c>"warn"</c> messages out of the server's own
    /// <c>alerts[]</c>. The console has no other vocabulary for these.</summary>
    public List<string> CriticalAlerts { get; } = new();
    public List<string> WarnAlerts { get; } = new();

    public string EngineVersion { get; init; } = "";
    public string NowPlaying { get; init; } = "";

    /// <summary>Parse a health body. Returns <c>null</c> for anything that isn't a JSON
    /// object — including an HTML error page — rather than guessing.</summary>
    public static EngineReading? Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // An HTML error page fails Parse and is caught, while a JSON array or string arrives
            // here. Both give null.
            if (root.ValueKind != JsonValueKind.Object) return null;

            bool alive = false;
            // -1 stands for "no beat data". RendererHealthy requires an age of at least 0, so
            // missing timestamps always count as unhealthy.
            double beatAge = -1;
            if (root.TryGetProperty("renderer", out var r) && r.ValueKind == JsonValueKind.Object)
            {
                alive = r.TryGetProperty("alive", out var a) && a.ValueKind == JsonValueKind.True;
                double now = root.TryGetProperty("now", out var n) && n.ValueKind == JsonValueKind.Number ? n.GetDouble() : 0;
                double lastBeat = r.TryGetProperty("lastBeat", out var lb) && lb.ValueKind == JsonValueKind.Number ? lb.GetDouble() : 0;
                // Both values are milliseconds. For example, now 1,000,000 and lastBeat 985,000
                // give 15 s (healthy), and 980,000 gives exactly 20 s (stale, since the limit is
                // exclusive). A beat stamped after now clamps to 0.
                if (now > 0 && lastBeat > 0) beatAge = Math.Max(0, (now - lastBeat) / 1000.0);
            }

            bool emergencyBlocked = false;
            if (root.TryGetProperty("emergency", out var em) && em.ValueKind == JsonValueKind.Object)
                emergencyBlocked = em.TryGetProperty("blocked", out var b) && b.ValueKind == JsonValueKind.True;

            string nowPlaying = "";
            if (root.TryGetProperty("position", out var pos) && pos.ValueKind == JsonValueKind.Object)
            {
                string? title = Str(pos, "title");
                string cart = pos.TryGetProperty("cart", out var c) && c.ValueKind == JsonValueKind.Number ? $" · cart {c.GetInt64()}" : "";
                // A cart number without a title shows nothing, so NowPlaying never carries a bare
                // cart.
                if (!string.IsNullOrEmpty(title)) nowPlaying = title + cart;
            }

            var reading = new EngineReading
            {
                Muted = root.TryGetProperty("muted", out var m) && m.ValueKind == JsonValueKind.True,
                RendererAlive = alive,
                BeatAgeSec = beatAge,
                EmergencyBlocked = emergencyBlocked,
                EngineVersion = Str(root, "engineVersion") ?? "",
                NowPlaying = nowPlaying,
            };

            if (root.TryGetProperty("alerts", out var alerts) && alerts.ValueKind == JsonValueKind.Array)
            {
                foreach (var a in alerts.EnumerateArray())
                {
                    // A malformed entry is skipped rather than failing the whole reading.
                    if (a.ValueKind != JsonValueKind.Object) continue;
                    // "level" wins over "severity", and matching ignores case. Levels outside the
                    // two groups below, info included, are dropped, because only critical and warn
                    // lists exist.
                    string level = (Str(a, "level") ?? Str(a, "severity") ?? "info").ToLowerInvariant();
                    string msg = Str(a, "message") ?? Str(a, "text") ?? Str(a, "id") ?? "alert";
                    switch (level)
                    {
                        case "critical":
                        case "crit":
                        case "error":
                        case "fatal":
                            reading.CriticalAlerts.Add(msg);
                            break;
                        case "warn":
                        case "warning":
                            reading.WarnAlerts.Add(msg);
                            break;
                    }
                }
            }
            return reading;
        }
        catch
        {
            return null;
        }
    }

    // ---- small fail-soft JsonElement helper --------
    internal static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
