using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace VallaVo.Manager;

/// <summary>
/// Remembered per-desk: which holder cards are open and which one is selected. {seeded}
/// records that the one default below has been considered, so a later unplug of a machine
/// does not re-open a card the operator closed.
/// </summary>
public sealed class PlantViewState
{
    /// <summary>Open holder cards by machine id (case-insensitive).</summary>
    public HashSet<string> Expanded { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A blank stored value loads as null. Prune clears an id the registry no longer lists.
    /// </summary>
    public string? Selected { get; set; }

    /// <summary>True once the initial (missing-machine) default has been applied.</summary>
    public bool Seeded { get; set; }

    /// <summary>The collapsed board's own open/closed. Default closed.</summary>
    public bool BoardOpen { get; set; }

    public bool IsExpanded(string id) => Expanded.Contains(id);

    public void SetExpanded(string id, bool on)
    {
        // The set ignores case, so adding "mix1" after "MIX1" changes nothing.
        if (on) Expanded.Add(id); else Expanded.Remove(id);
    }

    /// <summary>Drops open-state and selection for ids the registry no longer knows, so a
    /// removed machine does not leave a ghost card open or re-select itself into existence.</summary>
    public void Prune(IEnumerable<string> knownIds)
    {
        // Built with the same case-insensitive comparer as Expanded, so an id differing only in
        // case is not pruned.
        var known = new HashSet<string>(knownIds, StringComparer.OrdinalIgnoreCase);
        Expanded.RemoveWhere(id => !known.Contains(id));
        if (Selected != null && !known.Contains(Selected)) Selected = null;
    }

    /// <summary>
    /// The once-only default: every machine that is critically missing (Fault) opens on
    /// arrival, and the board opens with it. Has no effect on a later call. Returns whether
    /// the default was applied, so the caller can persist exactly when it fired.
    /// </summary>
    public bool Seed(IEnumerable<(string Id, PlantBoard.PlantSeverity Sev)> rows)
    {
        // Seeded is set before the loop, so even an empty row list uses up the default.
        if (Seeded) return false;
        Seeded = true;
        foreach (var (id, sev) in rows)
            if (sev == PlantBoard.PlantSeverity.Fault && !string.IsNullOrWhiteSpace(id))
            {
                Expanded.Add(id);
                BoardOpen = true;
            }
        return true;
    }

    // ── persistence ────────────────────────────────────────────────────────────
    public static string DefaultPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "VallaVo Manager", "plant-view.json");

    /// <summary>Missing, unreadable, or corrupt remembered state IS the empty state.</summary>
    public static PlantViewState Load(string path)
    {
        // A read failure is caught here. A parse failure is caught inside Parse. Both give a fresh
        // state with Seeded false.
        try { return File.Exists(path) ? Parse(File.ReadAllText(path)) : new PlantViewState(); }
        catch { return new PlantViewState(); }
    }

    public static PlantViewState Parse(string json)
    {
        var s = new PlantViewState();
        try
        {
            using var doc = JsonDocument.Parse(json);
            // A non-object root, for example a bare array, loads as the empty state.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return new PlantViewState();
            if (doc.RootElement.TryGetProperty("expanded", out var ex) && ex.ValueKind == JsonValueKind.Array)
                foreach (var item in ex.EnumerateArray())
                    if (item.ValueKind == JsonValueKind.String)
                    {
                        var id = item.GetString();
                        if (!string.IsNullOrEmpty(id)) s.Expanded.Add(id);
                    }
            if (doc.RootElement.TryGetProperty("selected", out var sel) && sel.ValueKind == JsonValueKind.String)
            { var v = sel.GetString(); s.Selected = string.IsNullOrWhiteSpace(v) ? null : v; }
            // Only a literal JSON true counts. Absent, false or the string "true" all read false,
            // so an unreadable file lets Seed fire again.
            s.Seeded = doc.RootElement.TryGetProperty("seeded", out var sd) && sd.ValueKind == JsonValueKind.True;
            s.BoardOpen = doc.RootElement.TryGetProperty("boardOpen", out var bo) && bo.ValueKind == JsonValueKind.True;
            return s;
        }
        catch { return new PlantViewState(); }
    }

    /// <summary>
    /// Ids are sorted case-insensitively, so saving the same open set writes the same file.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(new
    {
        expanded = Expanded.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray(),
        selected = Selected,
        seeded   = Seeded,
        boardOpen = BoardOpen,
    }, new JsonSerializerOptions { WriteIndented = true });

    // A studio desk with a read-only data disk must not turn an opened card into a crash.
    public void Save(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;   // nothing configured - caller mistake, never a crash
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // UTF8Encoding(false) writes no byte-order mark.
            File.WriteAllText(path, ToJson(), new UTF8Encoding(false));
        }
        catch { /* best effort - remembered board state is a nicety, not operation */ }
    }
}
