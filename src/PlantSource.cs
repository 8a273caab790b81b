using System.Collections.Generic;
using System.Linq;

namespace VallaVo.Manager;

/// <summary>
/// Which list the plant's pipelines are drawn against.
///
/// The Machines window WRITES the station's machine registry on the library; the
/// station window DREW its own manager-config list. Two windows on one subject,
/// two choices - so the diagram could say a machine was untagged while "Go to the
/// service's setting" opened an editor listing it. The station window now draws
/// the same machines the Machines window edits, read from its station - and it
/// says, out loud, which list it is drawing.
///
/// The own list (manager-config.json) is still the FALLBACK: a desk that cannot
/// reach its library, or whose library has nothing registered, is no less able to
/// see the services of this machine. But the silence that let the two mingle is
/// gone - the tag under the Plant view always names the source. This is a pure
/// function: it returns the list and the words; the view only paints them.
/// </summary>
public static class PlantSource
{
    /// <summary>What the station window would like to know, plus the list to draw.</summary>
    public sealed record View(
        /// <summary>The machines to draw: the registry's, or the own list.</summary>
        List<PlantMachineDef> Machines,
        /// <summary>true - this list is the station's machine registry (Machines window).</summary>
        bool FromRegistry,
        /// <summary>One line under the diagram, in plain English.</summary>
        string Source,
        /// <summary>The brush the line is painted with (a StaticResource key).</summary>
        string BrushKey,
        /// <summary>What the drawn list holds - the redraw trigger.</summary>
        string Signature);

    /// <summary>Resolve the list to draw against: the registry if it has machines, else the own list.</summary>
    public static View Resolve(PlantRegistryReading? r, PlantConfig? own)
    {
        // With no own config and no registry to draw there is nothing to fall back on: an empty
        // list, no words, and the fixed signature "none" so the view still has a stable redraw key.
        if (own is null && r is not { Reachable: true, Set: true })
            return new View([], false, "", "MutedBrush", "none");

        // A missing config, or one without a Machines array, counts as an empty list, so the
        // fallback and the id lookup below never see null.
        var mine = own?.Machines ?? [];
        View Own(string why, string brush) => new(mine, false,
            "Machines: this desk's own list (manager-config.json) - " + why, brush, Sig(mine, false));

        // Checked in this order: not read yet, not answering, then answering but empty. Each falls
        // back to the own list, and only the unreachable library is painted as a warning.
        if (r is null)
            return Own("the library's machine registry has not been read yet.", "MutedBrush");
        if (!r.Reachable)
            return Own($"the library is not answering ({r.Error}), so the machine registry could not be read.", "WarnBrush");
        if (!r.Set)
            return Own("the library's machine registry is empty (Settings > Machines: ADOPT, then Save).", "MutedBrush");

        // Any fields THIS desk's own list adds to a registry machine (a role the
        // registry has not given, say). Ids are unique, but a hand-written config
        // repeating one must not throw - first wins.
        var byId = mine
            .Where(m => !string.IsNullOrWhiteSpace(m.Id))
            .GroupBy(m => m.Id, System.StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), System.StringComparer.OrdinalIgnoreCase);

        var fromReg = new List<PlantMachineDef>();
        // Registry order is kept. The registry wins every field it fills. The own list supplies
        // Role only when the registry leaves it blank, and Note always comes from the own list.
        foreach (var m in r.Machines)
        {
            // o stays null when this desk lists no such id, so Role falls to "" and Note to null.
            byId.TryGetValue(m.Id, out var o);
            // Empty registry strings become null for Lan, Aoip and Host, and State survives only
            // as "planned" or "unconfigured"; any other value draws as null.
            fromReg.Add(new PlantMachineDef
            {
                Id = m.Id,
                Name = m.Name.Length > 0 ? m.Name : m.Id,
                Role = m.Role.Length > 0 ? m.Role : o?.Role ?? "",
                Lan = m.Lan.Length > 0 ? m.Lan : null,
                Aoip = m.Aoip.Length > 0 ? m.Aoip : null,
                HubId = m.Id,
                State = m.State is "planned" or "unconfigured" ? m.State : null,
                Note = o?.Note,
                Host = m.Host.Length > 0 ? m.Host : null,
            });
        }

        // The read time is shown to the second, e.g. "read 14:05:09.", so a stale registry reading
        // is visible.
        return new View(fromReg, true,
            "Machines: the station's machine registry (library, Settings > Machines) - read "
                + r.At.ToString("HH:mm:ss") + ".", "MutedBrush", Sig(fromReg, true));
    }

    /// <summary>
    /// The signature of the drawn list: which list it is, and every field of every
    /// machine in it, so any change to them changes the signature.
    /// </summary>
    static string Sig(IEnumerable<PlantMachineDef> list, bool fromRegistry) =>
        (fromRegistry ? "R|" : "O|") + string.Join("¦", list.Select(m =>
            string.Join("|", m.Id, m.Name, m.Role, m.Lan, m.Aoip, m.HubId, m.State, m.Note, m.Host)));

    /// <summary>
    /// The services whose machine id is blank or not among the plant's machines -
    /// the ones the diagram CANNOT draw. Shared by the legacy list and the registry,
    /// so "untagged" and "drawn here" agree whichever list is on screen.
    /// </summary>
    public static List<ServiceDef> Unplaced(
        IEnumerable<ServiceDef> services,
        IReadOnlyCollection<PlantMachineDef> machines) =>
        services.Where(s =>
            string.IsNullOrWhiteSpace(s.Machine)
            || !machines.Any(m => string.Equals(m.Id, s.Machine.Trim(), System.StringComparison.OrdinalIgnoreCase))).ToList();
}
