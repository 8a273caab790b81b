/*
 * Reads the station identity from the library and decides what the header shows.
 * StationIdentityProbe.UrlFor picks the address, and ReadAsync fetches it, turning HTTP errors,
 * timeouts and exceptions into a failed reading instead of throwing. StationIdentityReading.Parse
 * checks the JSON shape and fills the record. StationHeader.For then merges that reading with the
 * desk's own StationInfo, field by field. The Source text it returns says where the values came
 * from and why.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace VallaVo.Manager;

// The station identity read from the station library (GET /api/station/identity), so the
// Manager's header and Settings cards show the call/city/frequency the library holds - not only
// this desk's own manager-config.json, which can carry an older value.
public sealed class StationIdentityReading
{
    /// <summary>
    /// False only on readings built by Failed; Parse sets it true once the JSON has the expected
    /// shape.
    /// </summary>
    public bool   Reachable { get; init; }
    /// <summary>
    /// True only when "set" is the JSON literal true; a string or number counts as not set.
    /// </summary>
    public bool   Set       { get; init; }   // the library has an identity from SETUP
    public string StationId { get; init; } = "";
    public string Call      { get; init; } = "";
    public string Frequency { get; init; } = "";
    public string City      { get; init; } = "";
    public string Brand     { get; init; } = "";
    public string Logo      { get; init; } = "";
    /// <summary>
    /// Stays 0 when "counts" or its "differs" number is absent.
    /// </summary>
    public int    Differs   { get; init; }   // other copies that drifted from this identity
    public string Error     { get; init; } = "";

    public static StationIdentityReading Failed(string why) => new() { Reachable = false, Error = why };

    public static StationIdentityReading Parse(string json)
    {
        // Returns the trimmed string, or "" for a missing, null or non-string property, so the
        // fields are never null.
        static string S(JsonElement e, string k) =>
            e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "").Trim() : "";
        try
        {
            using var doc  = JsonDocument.Parse(json);
            var       root = doc.RootElement;
            // Both the root and its "identity" member must be objects; anything else counts as a
            // reachable library giving the wrong answer.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("identity", out var id) || id.ValueKind != JsonValueKind.Object)
                return Failed("the library answered, but not with a station identity");
            int differs = 0;
            // GetInt32 throws on a non-integer or out-of-range number, and the catch below turns
            // that into an unreadable answer.
            if (root.TryGetProperty("counts", out var counts) && counts.ValueKind == JsonValueKind.Object
                && counts.TryGetProperty("differs", out var d) && d.ValueKind == JsonValueKind.Number)
                differs = d.GetInt32();
            // StationId comes from the root object, while the other fields come from the
            // "identity" object.
            return new StationIdentityReading
            {
                Reachable = true,
                Set       = root.TryGetProperty("set", out var setP) && setP.ValueKind == JsonValueKind.True,
                StationId = S(root, "stationId"),
                Call      = S(id, "call"),
                Frequency = S(id, "frequency"),
                City      = S(id, "city"),
                Brand     = S(id, "brand"),
                Logo      = S(id, "logo"),
                Differs   = differs,
            };
        }
        catch (Exception ex) { return Failed("unreadable answer: " + ex.Message); }
    }
}

// The header's source decides. Any field the library has not set leaves the desk's own value in
// place (SETUP in progress).
public static class StationHeader
{
    public sealed record Shown(string Call, string City, string Frequency, string StationId, string Logo, bool FromLibrary, string Source);

    public static Shown For(StationIdentityReading? r, StationInfo own)
    {
        // A blank or whitespace library value keeps the desk's own value for that field.
        static string Or(string library, string fallback) => string.IsNullOrWhiteSpace(library) ? fallback : library;
        // If the reading is missing, unreachable or not set, every field comes from the desk's own
        // copy and FromLibrary is false.
        if (r == null || !r.Reachable || !r.Set)
        {
            string why = r == null ? "the library has not been asked yet"
                       : !r.Reachable ? "the library is not answering (" + r.Error + ")"
                       : "the library has no station identity yet (SETUP > Stations in AirSuite Production)";
            return new Shown(own.Call, own.City, own.Frequency, own.StationId, own.Logo, false,
                $"This desk's own copy (manager-config.json): {why}.");
        }
        // The merge goes field by field: if the library sets the call but leaves the city blank,
        // the header shows the library call with the desk's city.
        string call = Or(r.Call, own.Call), city = Or(r.City, own.City), freq = Or(r.Frequency, own.Frequency);
        string sid  = Or(r.StationId, own.StationId), logo = Or(r.Logo, own.Logo);
        // The Differs count chooses the wording: 1 gives "1 other copy differs" and 2 gives "2
        // other copies differ"; 0 ends the text with a period.
        return new Shown(call, city, freq, sid, logo, true,
            "The station identity from the library (SETUP > Stations)" + (r.Differs > 0 ? $"; {r.Differs} other cop{(r.Differs == 1 ? "y differs" : "ies differ")} - see Every copy there." : "."));
    }
}

public static class StationIdentityProbe
{
    // The library http origin: the same 8107 the config's LibraryUrl names for /api/machine-settings.
    public const string DefaultUrl = "http://127.0.0.1:8107/api/station/identity?brief=1";

    public static string UrlFor(SuiteConfig cfg)
    {
        if (!string.IsNullOrWhiteSpace(cfg.StationIdentityUrl)) return cfg.StationIdentityUrl.Trim();
        if (!string.IsNullOrWhiteSpace(cfg.TomorrowLogUrl) &&
            Uri.TryCreate(cfg.TomorrowLogUrl.Trim(), UriKind.Absolute, out var u))
            return u.GetLeftPart(UriPartial.Authority) + "/api/station/identity?brief=1";
        return DefaultUrl;
    }

    // One read. Never throws; the record carries the reason.
    public static async Task<StationIdentityReading> ReadAsync(HttpClient http, string url)
    {
        try
        {
            using var res  = await http.GetAsync(url).ConfigureAwait(false);
            // The body of a non-success answer is not read; only the status code reaches the
            // message.
            if (!res.IsSuccessStatusCode)
                return StationIdentityReading.Failed($"HTTP {(int)res.StatusCode} from the library");
            return StationIdentityReading.Parse(await res.Content.ReadAsStringAsync().ConfigureAwait(false));
        }
        catch (TaskCanceledException)
        { return StationIdentityReading.Failed("no answer in time"); }
        catch (Exception ex)
        { return StationIdentityReading.Failed(ex.GetBaseException().Message); }
    }
}
