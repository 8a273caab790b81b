/*
 * Turns a machine drift reading into three display pieces: a one-line summary, a brush resource
 * key and a multi-line detail text. View handles a missing or unreachable reading first. It then
 * builds one summary part per copy from ByCopy and switches to the warning brush when identity
 * flags exist or a live agent's host differs. Short maps copy keys to display names, and both the
 * summary and the detail rows use it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VallaVo.Manager;

/// <summary>
/// The drift line: one sentence, a brush key and a detail body for a machine drift reading.
/// A copy that could not be read is named as unreadable, never counted as agreeing.
/// </summary>
public static class DriftLine
{
    /// <summary>The display name of a settings copy; an unknown key shows as itself.</summary>
    public static string Short(string key) => key switch
    {
        "manager"       => "this desk's file",
        "studioControl" => "Studio Control",
        "stationMap"    => "station map",
        "agentConfigs"  => "agent configs",
        "progMachines"  => "Audio Assignments",
        "liveAgents"    => "agents as reported",
        _               => key,
    };

    public static (string Line, string Brush, string Detail) View(MachineDriftReading? d)
    {
        // A null reading means no comparison has run yet, so the detail is left empty.
        if (d == null) return ("Machine copies: not compared yet.", "MutedBrush", "");
        // The reading's own Error text is appended, so the reason shows in the summary line.
        if (!d.Reachable) return ("Machine copies: not compared - " + d.Error, "MutedBrush", "");

        var parts = new List<string>();
        foreach (var c in d.ByCopy)
        {
            // An unreadable copy is named and skipped, so its zero counts can never make it look
            // like it agrees.
            if (!c.Read) { parts.Add(Short(c.Key) + " unreadable"); continue; }
            var bits = new List<string>();
            // The count picks the wording: 1 gives "1 field differs" and 3 gives "3 fields
            // differ". A copy whose counts are all zero adds no part.
            if (c.Differs > 0)  bits.Add(c.Differs + (c.Differs == 1 ? " field differs" : " fields differ"));
            if (c.Missing > 0)  bits.Add(c.Missing + " missing");
            if (c.CopyOnly > 0) bits.Add(c.CopyOnly + " only there");
            if (bits.Count > 0) parts.Add(Short(c.Key) + ": " + string.Join(", ", bits));
        }

        // A live agent reporting a different host is worth a warning on its own.
        bool hostDrift = d.Rows.Any(r => r.Copy == "liveAgents" && r.Field == "host" && r.State == "differs")
                      || d.ByCopy.Any(c => c.Key == "liveAgents" && c.Differs > 0 && !d.Rows.Any(r => r.Copy == "liveAgents"));
        // The second host-drift test covers liveAgents counted as differing when no liveAgents
        // rows came back to inspect.
        string brush = d.Identities.Count > 0 || hostDrift ? "WarnBrush" : "MutedBrush";

        // Any Reference other than the two known values falls back to the plain prefix.
        string prefix = d.Reference switch
        {
            "registry"   => "Machine copies vs the registry: ",
            "adopt-seed" => "Machine registry EMPTY - copies vs the ADOPT seed: ",
            _            => "Machine copies: ",
        };

        string line;
        if (parts.Count != 0 || d.Identities.Count != 0)
        {
            // For example, 2 identities and one part "station map: 1 field differs" give "Machine
            // copies vs the registry: 2 IDENTITY flags · station map: 1 field differs"; the flags
            // always come before the parts.
            var flags = d.Identities.Count > 0
                ? new[] { d.Identities.Count + " IDENTITY flag" + (d.Identities.Count == 1 ? "" : "s") }
                : Array.Empty<string>();
            line = prefix + string.Join(" · ", flags.Concat(parts));
        }
        else
        {
            // Only a registry reference may claim agreement; any other reference with nothing to
            // show says there was nothing to compare.
            line = d.Reference == "registry"
                ? "Machine copies: every readable copy agrees with the registry."
                : prefix + "nothing to compare.";
        }

        var sb = new StringBuilder();
        sb.AppendLine(d.Says);
        foreach (var id in d.Identities)
            sb.AppendLine("IDENTITY  " + id.Id + ": " + id.Why);
        // At most 24 rows are listed; with 30 rows the line after the loop adds "... and 6 more".
        foreach (var r in d.Rows.Take(24))
        {
            string what = r.State switch
            {
                "differs"    => $"{r.Field}: \"{r.Value}\" (registry \"{r.Registry}\")",
                "unset-here" => r.Field + ": \"" + r.Value + "\" (not in the reference)",
                "missing"    => "not in this copy",
                "copy-only"  => "only in this copy (\"" + r.Value + "\")",
                _            => r.State,
            };
            // The copy name is padded to 19 characters and the id to 20, so the detail lines line
            // up as columns in a fixed-width view.
            sb.AppendLine($"{Short(r.Copy),-19} {r.Id,-20} " + what);
        }
        if (d.Rows.Count > 24) sb.AppendLine($"... and {d.Rows.Count - 24} more");
        sb.Append("Every field: Suite Manager > Settings > Machines. Compared " + d.At.ToString("HH:mm:ss") + "; nothing is written.");

        return (line, brush, sb.ToString());
    }
}
