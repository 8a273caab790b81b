using System.Linq;
using System.Net.Sockets;

namespace VallaVo.Manager;

/// <summary>
/// The monitor's probes that need no window or timer: the port, version and sync reads the Build
/// status window uses too.
/// </summary>
public sealed partial class SuiteMonitor
{
    /// <summary>Start one read task per sync service, before the port
    /// pass, so the reads overlap it.</summary>
    public static List<(string Name, Task<SyncReading> Read)> StartSyncReads(
        IEnumerable<ServiceDef> services,
        HttpClient http,
        IReadOnlyDictionary<string, SyncReading>? previous)
    {
        var list = new List<(string, Task<SyncReading>)>();
        foreach (var svc in services.Where(s => s.IsSync))
        {
            SyncReading? prev = null;
            // A missing or null dictionary gives a null previous reading.
            previous?.TryGetValue(svc.Name, out prev);
            list.Add((
                svc.Name,
                Task.Run(async () =>
                {
                    try
                    {
                        // The timestamp is taken when the task runs, not when it is queued.
                        return await SyncProbe.ReadAsync(
                            http, svc, prev, System.DateTime.UtcNow, SyncDefaults.LedgerLines);
                    }
                    catch (System.Exception ex)
                    {
                        // A failed read is reported as unreachable.
                        return new SyncReading
                        {
                            Reachable = false,
                            AtUtc = System.DateTime.UtcNow,
                            Error = $"read failed: {ex.Message}"
                        };
                    }
                })));
        }
        return list;
    }

    /// <summary>One read of a service's version endpoint, shaped: an answer
    /// else NoEndpoint / Unreadable / NoAnswer.</summary>
    public static async Task<ServiceVersionReading> FetchVersionAsync(ServiceDef svc, HttpClient http)
    {
        try
        {
            using var resp = await http.GetAsync(VersionUrl(svc));
            // A 404 or 405 means the service has no version endpoint. Any other failure status
            // means Unreadable, and an exception (refused or timed out) means NoAnswer.
            if (resp.StatusCode == System.Net.HttpStatusCode.NotFound
                || resp.StatusCode == System.Net.HttpStatusCode.MethodNotAllowed)
            {
                return new ServiceVersionReading { State = ServiceVersionReading.Outcome.NoEndpoint };
            }
            if (!resp.IsSuccessStatusCode)
                return new ServiceVersionReading { State = ServiceVersionReading.Outcome.Unreadable };
            var body = await resp.Content.ReadAsStringAsync();
            return ServiceVersionReading.Parse(body);
        }
        catch
        {
            return new ServiceVersionReading { State = ServiceVersionReading.Outcome.NoAnswer };
        }
    }

    /// <summary>Where one service's version is asked: the configured
    /// version URL when set, else /api/version on its port (host-aware).</summary>
    public static string VersionUrl(ServiceDef svc) =>
        string.IsNullOrWhiteSpace(svc.VersionUrl)
            ? $"http://{(string.IsNullOrWhiteSpace(svc.Host) ? "127.0.0.1" : svc.Host.Trim())}:{svc.Port}/api/version"
            : svc.VersionUrl;

    /// <summary>TCP connect probe: 800 ms on loopback, 2.5 s to a named host
    /// unless a timeout is given.</summary>
    public static async Task<bool> PortUpAsync(int port, string? host = null, int timeoutMs = 0)
    {
        var useHost = !string.IsNullOrWhiteSpace(host);
        // A zero or negative timeout picks the default: 800 ms for loopback, 2500 ms for a named
        // host.
        if (timeoutMs <= 0) timeoutMs = useHost ? 2500 : 800;
        try
        {
            using var client = new TcpClient();
            using var cts = new CancellationTokenSource(timeoutMs);
            // A timeout cancels the connect, and the catch below turns it into false.
            await client.ConnectAsync(useHost ? host!.Trim() : "127.0.0.1", port, cts.Token);
            return client.Connected;
        }
        catch
        {
            return false;
        }
    }
}
