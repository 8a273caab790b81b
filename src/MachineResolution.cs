namespace VallaVo.Manager;

/// <summary>
/// What the committed config resolved to on this machine, and how that resolution was made.
///
/// Resolution is computed once, where the config is read, and travels with the JSON.
/// The UI asks this object instead of rediscovering the rule.
/// </summary>
public sealed record MachineResolution(
    bool HasSections,   // false = no machines block: the shared top level applies to every machine
    bool Matched,       // a machines-block entry for this machine was found
    string Machine,     // the value that was matched against; "" when HasSections is false
    string? Key,        // the matched section's key when Matched, else null
    int SectionCount)   // how many entries the machines block holds
{
    /// <summary>Unknown until a config has been read — neither grey nor green is right.</summary>
    public static readonly MachineResolution None = new(false, false, "", null, 0);

    /// <summary>
    /// A matched resolution always carries SectionCount 0, and Describe never reads the count for a
    /// match.
    /// </summary>
    public static MachineResolution For(string machine, string key)
        => new(true, true, machine, key, 0);

    /// <summary>
    /// Key is always null here; Describe names the machine and how many sections were searched.
    /// </summary>
    public static MachineResolution Unmatched(string machine, int count)
        => new(true, false, machine, null, count);

    /// <summary>For the banner text, so the banner and the save prompt cannot describe it differently.</summary>
    public string Describe()
    {
        // Without sections, Matched, Machine and Key are ignored.
        if (!HasSections) return "no per-machine sections; the config applies as written";
        return Matched
            ? "machine section '" + Key + "' applied for " + Machine
            : "no section for '" + Machine + "' among " + SectionCount + "; the shared top level applies unchanged";
    }
}
