using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace VallaVo.Manager;

/// <summary>
/// The machine registry read on its own path, separate from the Hub probe:
/// GET /api/plant/machines on the library origin.
/// </summary>
public static class PlantRegistryProbe
{
    /// <summary>The compact read.</summary>
    public static string BriefUrl(SuiteConfig cfg) => MachineRegistry.LibraryOrigin(cfg) + "/api/plant/machines?brief=1";

    /// <summary>The full read, bare path.</summary>
    public static string FullUrl(SuiteConfig cfg) => MachineRegistry.LibraryOrigin(cfg) + "/api/plant/machines";

    /// <summary>
    /// Whether a new read is due: after a good reading once <paramref name="basic"/> has passed,
    /// after a failed one once <paramref name="backoff"/> has passed. Pure.
    /// </summary>
    public static bool Due(DateTime? lastAt, bool lastOk, DateTime now, TimeSpan basic, TimeSpan backoff)
        => lastAt == null || now - lastAt.Value >= (lastOk ? basic : backoff);

    /// <summary>One read. Never throws; the record carries the reason.</summary>
    public static async Task<PlantRegistryReading> ReadAsync(HttpClient http, string url)
    {
        // Taken before the request, so a failed reading still carries when it was tried.
        var at = DateTime.Now;
        // An HttpClient timeout surfaces as TaskCanceledException and reads as "no answer in
        // time". Any other failure reports its innermost exception message.
        try
        {
            using var res  = await http.GetAsync(url).ConfigureAwait(false);
            string    json = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!res.IsSuccessStatusCode)
            {
                // A 404 is specific and worth saying in words: this library predates the
                // registry. Everything else carries the library's own error when it gave one.
                var parsed = PlantRegistryReading.Parse(json, at);
                // "+" binds tighter than "?:", so the library's own error is appended only to the
                // non-404 text. An error starting with "the library answered" is left off.
                return PlantRegistryReading.Failed(
                    res.StatusCode == HttpStatusCode.NotFound
                        ? "HTTP 404 - this library has no machine registry yet (it predates settings batch 3)"
                        : $"HTTP {(int)res.StatusCode} from the library"
                      + (parsed.Error.Length > 0 && !parsed.Error.StartsWith("the library answered") ? " - " + parsed.Error : ""),
                    at);
            }
            // A success status still goes through Parse, which decides whether the body is a
            // registry reading.
            return PlantRegistryReading.Parse(json, at);
        }
        catch (TaskCanceledException) { return PlantRegistryReading.Failed("no answer in time", at); }
        catch (Exception ex)           { return PlantRegistryReading.Failed(ex.GetBaseException().Message, at); }
    }

    /// <summary>
    /// The comparison read: the registry and the settings copies, one answer. A 404 says in
    /// words that this library predates settings batch 3. Never throws.
    /// </summary>
    public static async Task<MachineDriftReading> ReadDriftAsync(HttpClient http, string url)
    {
        var at = DateTime.Now;
        try
        {
            using var res  = await http.GetAsync(url).ConfigureAwait(false);
            string    json = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Unlike ReadAsync, a failed status does not parse the body, so only the status text
            // is reported.
            if (!res.IsSuccessStatusCode)
                return MachineDriftReading.Failed(
                    res.StatusCode == HttpStatusCode.NotFound
                        ? "HTTP 404 - this library has no machine registry yet (it predates settings batch 3)"
                        : $"HTTP {(int)res.StatusCode} from the library", at);
            return MachineDriftReading.Parse(json, at);
        }
        catch (TaskCanceledException) { return MachineDriftReading.Failed("no answer in time", at); }
        catch (Exception ex)           { return MachineDriftReading.Failed(ex.GetBaseException().Message, at); }
    }
}
