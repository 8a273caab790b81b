/*
 * Mutable data classes that hold the hub's report: its meta, alerts, commands and their results,
 * agents with disks and jobs, machine rows and Dante devices. String properties default to "" and
 * list properties are get-only and pre-created, so readers never see null for them. Optional
 * measurements use nullable numbers, so a missing value stays distinct from zero. HubMachineRow
 * links a machine to its pings and its agent, and HubAgent.WatchState looks up a watched process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;

namespace VallaVo.Manager;

/// <summary>
/// The shapes of the hub's report as this Suite Manager holds them.
/// </summary>
public sealed class HubMeta
{
    public string Station    { get; set; } = "";
    public string Host       { get; set; } = "";
    public double Now        { get; set; }
    public double StartedAt  { get; set; }
    public List<string> Interfaces { get; } = new();
    public int Port { get; set; }

    /// <summary>
    /// Keys are compared ordinally, so a lookup is case-sensitive.
    /// </summary>
    public Dictionary<string, string> Guarded { get; } = new(StringComparer.Ordinal);

    public string DjbPath   { get; set; } = "";
    public string DjbSource { get; set; } = "";
    public string DjbHost   { get; set; } = "";
}

public sealed class HubAlertRow
{
    public string Level  { get; set; } = "";
    public string Text   { get; set; } = "";
    public string Since  { get; set; } = "";
    public string Key    { get; set; } = "";
    public string Source { get; set; } = "";
}

public sealed class HubCommand
{
    public string Id      { get; set; } = "";
    public string Label   { get; set; } = "";
    public bool   Confirm { get; set; }
}

public sealed class HubResult
{
    public string Cmd { get; set; } = "";
    public bool   Ok  { get; set; }
    public string At  { get; set; } = "";
    public string Err { get; set; } = "";

    // Identity of one attempt: cmd, outcome, time and error together.
    public string Signature => $"{Cmd}|{(Ok ? 1 : 0)}|{At}|{Err}";
}

public sealed class HubJob
{
    public string Id        { get; set; } = "";
    public string State     { get; set; } = "";
    /// <summary>
    /// Null is kept apart from an empty string; nothing here sets a default.
    /// </summary>
    public string? Exit     { get; set; }
    public string Tail      { get; set; } = "";
    public string StartedAt { get; set; } = "";
}

public sealed class HubDisk
{
    public string Drive   { get; set; } = "";
    /// <summary>
    /// The parsed sizes are nullable, and FreeRaw sits alongside them as a separate string.
    /// </summary>
    public double? FreeGB { get; set; }
    public double? TotalGB{ get; set; }
    public string FreeRaw { get; set; } = "";
}

public sealed class HubAgent
{
    public string Host          { get; set; } = "";
    public bool   Online        { get; set; }
    /// <summary>
    /// Get-only, so callers fill this list with Add and cannot replace it.
    /// </summary>
    public List<HubDisk> Disks  { get; } = new();
    public double? CpuPct       { get; set; }
    public double? MemPct       { get; set; }
    /// <summary>Watched processes by name, with whether each is wanted running.</summary>
    public List<KeyValuePair<string, bool>> Watch { get; } = new();

    /// <summary>The watch entry's own wanted-running flag for this process, or null when the
    /// agent did not list it.</summary>
    public bool? WatchState(string proc)
    {
        // The first entry with a case-sensitive name match wins, so with duplicate names later
        // entries are ignored. Null means the process is not listed, which is distinct from false.
        foreach (var w in Watch)
            if (string.Equals(w.Key, proc, StringComparison.Ordinal)) return w.Value;
        return null;
    }
    /// <summary>
    /// Null when no uptime was given, which is distinct from zero seconds.
    /// </summary>
    public double? UptimeSec    { get; set; }
    public string ClaudeVersion { get; set; } = "";
    public string AgentVersion  { get; set; } = "";
    public List<HubJob> Jobs    { get; } = new();
    public List<HubCommand> Commands { get; } = new();
    public List<HubResult> Results   { get; } = new();
}

public sealed class HubPing
{
    public bool    Ok  { get; set; }
    /// <summary>
    /// Nullable, so a missing time stays distinct from 0 ms.
    /// </summary>
    public double? Ms  { get; set; }
    public string  Via { get; set; } = "";
    public string  Ip  { get; set; } = "";
}

/// <summary>One machine row from the shared inventory.</summary>
public sealed class HubMachineRow
{
    public string Id      { get; set; } = "";
    public string Name    { get; set; } = "";
    public string Role    { get; set; } = "";
    public string Office  { get; set; } = "";
    public string Aoip    { get; set; } = "";
    public bool   Critical{ get; set; }
    public string Status  { get; set; } = "";
    public bool   Self    { get; set; }
    public string AgentId { get; set; } = "";
    /// <summary>
    /// Either ping may be null.
    /// </summary>
    public HubPing? OfficePing { get; set; }
    public HubPing? AoipPing   { get; set; }
    public double? LastChange  { get; set; }
    /// <summary>
    /// Null when the row has no agent object attached.
    /// </summary>
    public HubAgent? Agent     { get; set; }
}

public sealed class HubDanteRow
{
    public string Name    { get; set; } = "";
    public string Label   { get; set; } = "";
    public string Studio  { get; set; } = "";
    public string Model   { get; set; } = "";
    public int    Channels{ get; set; }
    public bool   Critical{ get; set; }
    /// <summary>
    /// The AoIP and office address lists are separate, and either may be empty.
    /// </summary>
    public List<string> IpsAoip   { get; } = new();
    public List<string> IpsOffice { get; } = new();
    public List<string> Services { get; } = new();
    public string Status  { get; set; } = "";
    /// <summary>
    /// Null means no last-seen age was given, which is distinct from 0 ms.
    /// </summary>
    public double? LastSeenAgoMs { get; set; }
    public HubPing? PingAoip   { get; set; }
    public HubPing? PingOffice { get; set; }
}
