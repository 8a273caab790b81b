using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;

namespace VallaVo.Manager;

/// One failed sync job as reported by the sync Driver.
public sealed record SyncFailure(
    string Job, string Name, string Cart, DateTime AtUtc, string Reason, string Error,
    bool Refused, bool PlacedSince);

/// Raw probe observations: the status and ledger responses (or their errors), whether the
/// port was open, and how many ledger entries were requested.
public sealed class SyncProbeResult
{
    /// <summary>
    /// Left unset, both this and StatusError are null; nothing here requires exactly one of them.
    /// </summary>
    public string? StatusJson { get; init; }
    public string? StatusError { get; init; }
    public bool PortOpen { get; init; }
    public string? LedgerJson { get; init; }
    public string? LedgerError { get; init; }
    /// <summary>
    /// Stays 1000 unless an object initializer sets it; init-only, so it is fixed after
    /// construction.
    /// </summary>
    public int LedgerRequested { get; init; } = 1000;
}
