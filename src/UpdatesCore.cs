using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VallaVo.Manager;

/// <summary>
/// One release the registry publishes. Title and InstallsTo are not the registry's: they come
/// from this desk's detection rule, so a caller holding only the release still knows them.
/// </summary>
public sealed record Release
{
    public string Package { get; init; } = "";
    public string Version { get; init; } = "";
    /// <summary>Null shows "stable".</summary>
    public string? Channel { get; init; }
    public long? SizeBytes { get; init; }
    /// <summary>Null = registered, but no artefact to install.</summary>
    public string? Url { get; init; }
    public string? Notes { get; init; }
    /// <summary>The artefact's sha256, hex; the install refuses a download that differs.</summary>
    public string? Sha256 { get; init; }

    [JsonIgnore] public string? Title { get; init; }
    [JsonIgnore] public string? InstallsTo { get; init; }
}

/// <summary>What is on this PC for one package: present or not, and the version when known.</summary>
public sealed record DetectResult(bool Present, string? Version);

/// <summary>Installed against the registry: behind or not, and both versions as text.</summary>
public sealed record UpdateVerdict(bool Behind, string Local, string Latest);

/// <summary>The update check's one rule: which installed package is older than its release.</summary>
public static class UpdateProbe
{
    /// <summary>
    /// Behind only when both versions parse as <see cref="System.Version"/> and the installed one
    /// is lower; an unknown or unparsable version is never called behind.
    /// </summary>
    public static UpdateVerdict Compare(Release release, string? installedVersion)
        => new(Version.TryParse(installedVersion, out var local) && Version.TryParse(release.Version, out var latest)
               && local < latest,
            installedVersion ?? "", release.Version);
}

/// <summary>
/// The release registry (a Supabase table read over its REST API), what this PC has installed,
/// and the install itself: download, sha256, then a zip copied into place or an msiexec run.
/// </summary>
public static class UpdatesCore
{
    public const string Table = "releases";

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Every release the registry publishes; any failure throws to the caller.</summary>
    public static async Task<List<Release>> FetchCatalogAsync(UpdatesConfig cfg)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get,
            cfg.SupabaseUrl.TrimEnd('/') + "/rest/v1/" + Table + "?select=*&order=package");
        req.Headers.TryAddWithoutValidation("apikey", cfg.AnonKey);
        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + cfg.AnonKey);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        using var res = await Http.SendAsync(req, cts.Token).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode)
            throw new HttpRequestException($"the registry answered HTTP {(int)res.StatusCode}");
        var rows = JsonSerializer.Deserialize<List<Release>>(
            await res.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false), JsonOpts) ?? new();
        // The desk's own rule travels with each release: its title and where a zip goes.
        return rows.Select(r =>
        {
            var rule = RuleFor(cfg, r.Package);
            return r with { Title = rule?.Title, InstallsTo = rule?.InstallsTo };
        }).ToList();
    }

    public static PkgDetect? RuleFor(UpdatesConfig? cfg, string pkg)
        => cfg?.Packages.FirstOrDefault(p => p.Package == pkg);

    public static string DisplayName(Release r) => string.IsNullOrWhiteSpace(r.Title) ? r.Package : r.Title;

    public static DetectResult Detect(UpdatesConfig? cfg, string pkg) => Detect(RuleFor(cfg, pkg));

    /// <summary>The uninstall key (Windows only), else the first manifest that exists, else the
    /// folder; no rule finds nothing.</summary>
    public static DetectResult Detect(PkgDetect? rule)
    {
        if (rule == null) return new(false, null);
        if (!string.IsNullOrWhiteSpace(rule.UninstallKey) && OperatingSystem.IsWindows()
            && UninstallVersion(rule.UninstallKey) is { } found)
            return new(true, found.Length > 0 ? found : null);
        foreach (var m in (rule.Manifests ?? new()).Select(Expand))
            if (File.Exists(m)) return new(true, ManifestVersion(m));
        if (!string.IsNullOrWhiteSpace(rule.Dir) && Directory.Exists(Expand(rule.Dir)))
            return new(true, null);
        return new(false, null);
    }

    static string Expand(string path) => Environment.ExpandEnvironmentVariables(path.Trim());

    /// <summary>DisplayVersion under the machine's and this user's Uninstall keys ("" when the key
    /// has none), or null when no such key exists.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    static string? UninstallVersion(string key)
    {
        foreach (var root in new[] { Microsoft.Win32.Registry.LocalMachine, Microsoft.Win32.Registry.CurrentUser })
            foreach (var uninstall in new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\",
                                              @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\" })
            {
                using var k = root.OpenSubKey(uninstall + key);
                if (k != null) return k.GetValue("DisplayVersion") as string ?? "";
            }
        return null;
    }

    /// <summary>The "version" a JSON manifest states, or null.</summary>
    static string? ManifestVersion(string file)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(file));
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && doc.RootElement.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() : null;
        }
        catch { return null; }
    }

    public static bool UpdateAvailable(Release r, DetectResult detected)
        => detected.Present && UpdateProbe.Compare(r, detected.Version).Behind;

    /// <summary>
    /// The requirements of <paramref name="pkg"/>, and theirs, that this PC lacks, in install
    /// order (a requirement before what needs it). One the catalogue does not list is still
    /// returned, as a release with only its package, so the chain stops at it.
    /// </summary>
    public static List<Release> MissingRequirements(UpdatesConfig? cfg, string pkg, IEnumerable<Release> catalog)
        => MissingNames(cfg, pkg).Select(n => catalog.FirstOrDefault(r => r.Package == n)
                                              ?? new Release { Package = n, Title = RuleFor(cfg, n)?.Title })
                                 .ToList();

    static List<string> MissingNames(UpdatesConfig? cfg, string pkg)
    {
        var order = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal) { pkg };
        void Walk(string p)
        {
            foreach (var req in RuleFor(cfg, p)?.Requires ?? new())
            {
                if (!seen.Add(req)) continue;
                Walk(req);
                if (!Detect(cfg, req).Present) order.Add(req);
            }
        }
        Walk(pkg);
        return order;
    }

    /// <summary>What an Updates row says about the package's requirements, or null when it needs
    /// nothing this PC lacks.</summary>
    public static string? RequirementLine(UpdatesConfig? cfg, string pkg, IEnumerable<Release>? catalog)
    {
        var missing = MissingNames(cfg, pkg);
        if (missing.Count == 0) return null;
        return "Needs " + string.Join(" and ", missing.Select(n => RuleFor(cfg, n)?.Title ?? n))
               + ", not installed on this PC - Install offers it first.";
    }

    /// <summary>
    /// Download the artefact, check its sha256, then copy a zip's content to its InstallsTo, or
    /// run msiexec on it. Steps: downloading, verifying, extracting or installing, done; a negative
    /// fraction is a step whose size is unknown.
    /// </summary>
    public static async Task InstallAsync(Release rel, IProgress<(string Step, double Fraction)>? progress = null,
        Action<string>? log = null, CancellationToken ct = default, string? args = null, string? workDir = null)
    {
        if (string.IsNullOrWhiteSpace(rel.Url))
            throw new InvalidOperationException($"{DisplayName(rel)} has no artefact in the registry");
        var dir = string.IsNullOrWhiteSpace(workDir)
            ? Path.Combine(Path.GetTempPath(), "VallaVo Manager", "updates") : Expand(workDir);
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, $"{rel.Package}-{rel.Version}{Path.GetExtension(new Uri(rel.Url).AbsolutePath)}");

        progress?.Report(("downloading", -1));
        log?.Invoke("download " + rel.Url);
        try
        {
            using var res = await Http.GetAsync(rel.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!res.IsSuccessStatusCode)
                throw new HttpRequestException($"HTTP {(int)res.StatusCode}");
            var total = res.Content.Headers.ContentLength ?? rel.SizeBytes;
            await using var src = await res.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using var dst = File.Create(file);
            var buf = new byte[81920];
            long got = 0;
            for (int n; (n = await src.ReadAsync(buf, ct).ConfigureAwait(false)) > 0;)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                got += n;
                if (total > 0) progress?.Report(("downloading", Math.Min(1, got / (double)total)));
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException)
        {
            throw new InvalidOperationException($"the download of {DisplayName(rel)} failed: {ex.Message}", ex);
        }

        progress?.Report(("verifying", -1));
        string sha;
        await using (var f = File.OpenRead(file))
            sha = Convert.ToHexString(await SHA256.HashDataAsync(f, ct).ConfigureAwait(false));
        if (!string.Equals(sha, rel.Sha256?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(file);
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(rel.Sha256)
                ? $"the registry names no sha256 for {DisplayName(rel)}, so the download cannot be verified - nothing was installed"
                : $"the sha256 of {DisplayName(rel)} differs from the registry's (got {sha.ToLowerInvariant()}) - nothing was installed");
        }
        log?.Invoke("sha256 " + sha.ToLowerInvariant() + " verified");

        if (!string.IsNullOrWhiteSpace(rel.InstallsTo))
        {
            progress?.Report(("extracting", -1));
            var to = Expand(rel.InstallsTo);
            Directory.CreateDirectory(to);
            ZipFile.ExtractToDirectory(file, to, overwriteFiles: true);
            log?.Invoke("copied to " + to);
        }
        else
        {
            progress?.Report(("installing", -1));
            var psi = new ProcessStartInfo("msiexec.exe", $"/i \"{file}\" /qn {args}".TrimEnd()) { UseShellExecute = false };
            using var p = Process.Start(psi) ?? throw new InvalidOperationException("msiexec did not start");
            await p.WaitForExitAsync(ct).ConfigureAwait(false);
            log?.Invoke("msiexec exit " + p.ExitCode);
            if (p.ExitCode != 0)
                throw new InvalidOperationException($"msiexec failed on {DisplayName(rel)} (exit {p.ExitCode})");
        }
        progress?.Report(("done", 1));
    }
}
