using System.Text.Json.Serialization;

namespace VallaVo.Manager;

/// <summary>
/// The plant manifest (plant.*): the Studio Hub this Manager reports to,
/// the per-POLL timeout, and the roster of machines whose dialogs it simulates.
///
/// Plant mode is ABSENT in the classic per-machine manager and present only in the commissioning console.
/// </summary>
public sealed class PlantConfig
{
    /// <summary>
    /// Defaults to "" rather than null when the manifest omits it.
    /// </summary>
    public string HubUrl { get; set; } = "";

    /// <summary>
    /// Per-POLL response timeout for the dialog port. Separate from the agent's
    /// service.pollSeconds — a different daemon with a different job.
    /// </summary>
    public int? PollSeconds { get; set; }

    /// <summary>
    /// Starts empty, so a manifest without a roster gives zero machines rather than null.
    /// </summary>
    public List<PlantMachineDef> Machines { get; set; } = [];
}

public sealed class PlantMachineDef
{
    /// <summary>
    /// Id, Name and Role default to "" when omitted.
    /// </summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Role { get; set; } = "";

    /// <summary>host[:port]. Absent/empty on a 'planned' or 'unconfigured' entry.</summary>
    public string? Lan { get; set; }
    public string? Aoip { get; set; }

    /// <summary>A Hub machine id to learn the address from — never uncredited.</summary>
    public string? HubId { get; set; }

    /// <summary>ready (default) | planned | unconfigured. Omitted = ready.</summary>
    public string? State { get; set; }

    /// <summary>Carried verbatim on a card so a 'planned' one still prints where it is wanted.</summary>
    public string? Note { get; set; }

    /// <summary>
    /// Back-compat: the pre-contract shape was one "host" per (machine, network).
    /// Read it as lan when lan is absent.
    /// NEVER write it.
    /// </summary>
    public string? Host { get; set; }

    /// <summary>
    /// JsonIgnore keeps these derived flags out of serialized JSON. The match ignores case, so
    /// "Planned" counts.
    /// </summary>
    [JsonIgnore]
    public bool IsPlanned =>
        string.Equals(State, "planned", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null or unrecognised State leaves both flags false, which is the ready case.
    /// </summary>
    [JsonIgnore]
    public bool IsUnconfigured =>
        string.Equals(State, "unconfigured", StringComparison.OrdinalIgnoreCase);
}
