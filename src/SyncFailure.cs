using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;

namespace VallaVo.Manager;

/// One failed sync job as reported by the sync Driver.
public sealed record SyncFailure(
    string Job, string Name, string Cart, DateTime AtUtc, string Reason, string Error,
    bool Refused, bool PlacedSince);
