/*
 * Runs the updater against a local Listener that serves a release list and two zip packages, with
 * installs going to a temporary directory. Zip builds each package. Registry answers the catalog
 * request and the downloads. Config points UpdatesCore at that origin, and each package is
 * detected through the manifest.json inside its install folder. The tests fetch the catalog,
 * install a requirement before the package that needs it, refuse a hash mismatch, and check how
 * versions are compared.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace VallaVo.Manager.Tests;

/// <summary>The release registry, detection and the install (--install PKG and the Updates window).</summary>
public class UpdatesTests
{
    /// <summary>
    /// Writes manifest.json with the given version, plus one file under bin. Detection reads that
    /// manifest, so the version passed here must match the catalog's version for Detect to report
    /// it after install.
    /// </summary>
    static byte[] Zip(string version)
    {
        using var ms = new MemoryStream();
        // Disposing the archive before ToArray writes the zip's central directory. Reading the
        // stream earlier would yield an incomplete archive.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
        {
            using (var w = new StreamWriter(zip.CreateEntry("manifest.json").Open())) w.Write($$"""{"version":"{{version}}"}""");
            using (var w = new StreamWriter(zip.CreateEntry("bin/tool.txt").Open())) w.Write("tool");
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Lowercase hex SHA-256, the same form the registry lists and the install log reports.
    /// </summary>
    static string Sha(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();

    /// <summary>A registry of two zip packages, desk-tools needing desk-runtime; the tools' listed
    /// sha256 is the one given.</summary>
    static Listener Registry(byte[] tools, byte[] runtime, string? toolsSha = null) => new((req, _) =>
    {
        var path = req.Url!.AbsolutePath;
        // The catalog demands both the apikey header and the Bearer token equal to "anon".
        // Anything else gets 401, which the second test expects FetchCatalogAsync to raise as
        // HttpRequestException.
        if (path == "/rest/v1/releases")
        {
            if (req.Headers["apikey"] != "anon" || req.Headers["Authorization"] != "Bearer anon")
                return Listener.Text(401, """{"message":"no api key"}""");
            // Download URLs are built from the request's own authority, so they point back at this
            // listener whatever port it got.
            var o = "http://" + req.Url.Authority;
            return Listener.Text(200, $$"""
                [{"package":"desk-runtime","version":"1.2.0","channel":null,"sizeBytes":{{runtime.Length}},"url":"{{o}}/files/runtime.zip","notes":"","sha256":"{{Sha(runtime)}}"},
                 {"package":"desk-tools","version":"2.1.0","channel":"beta","sizeBytes":{{tools.Length}},"url":"{{o}}/files/tools.zip","notes":"n","sha256":"{{toolsSha ?? Sha(tools)}}"}]
                """);
        }
        if (path == "/files/tools.zip") return (200, tools);
        if (path == "/files/runtime.zip") return (200, runtime);
        // Any other path returns 404 with an empty body.
        return Listener.Text(404, "");
    });

    /// <summary>
    /// Only desk-tools receives the requirement list and a Title; desk-runtime has neither.
    /// </summary>
    static UpdatesConfig Config(string origin, TempDir dir, params string[] toolsRequire) => new()
    {
        SupabaseUrl = origin, AnonKey = "anon", WorkDir = dir["work"],
        Packages =
        {
            new PkgDetect { Package = "desk-tools", Title = "Desk tools", InstallsTo = dir["tools"],
                            Manifests = [dir["tools/manifest.json"]], Requires = toolsRequire.ToList() },
            new PkgDetect { Package = "desk-runtime", InstallsTo = dir["runtime"], Manifests = [dir["runtime/manifest.json"]] },
        },
    };

    [Fact]
    public async Task Install_puts_the_requirement_first_then_the_package_and_detects_both()
    {
        using var dir = new TempDir();
        using var registry = Registry(Zip("2.1.0"), Zip("1.2.0"));
        // Here desk-tools requires desk-runtime, so runtime is reported missing until it is
        // installed.
        var cfg = Config(registry.Origin, dir, "desk-runtime");

        // As App.OnStartup runs --install desk-tools --with-requirements.
        var catalog = await UpdatesCore.FetchCatalogAsync(cfg);
        Assert.Equal("Desk tools", UpdatesCore.DisplayName(catalog.Single(r => r.Package == "desk-tools")));
        var missing = UpdatesCore.MissingRequirements(cfg, "desk-tools", catalog);
        Assert.Equal(["desk-runtime"], missing.Select(m => m.Package));
        Assert.NotNull(UpdatesCore.RequirementLine(cfg, "desk-tools", catalog));
        var log = new List<string>();
        // Requirements are installed first, then desk-tools is appended last, giving the order
        // runtime, then tools.
        foreach (var pkg in missing.Select(m => m.Package).Append("desk-tools"))
        {
            var rule = UpdatesCore.RuleFor(cfg, pkg);
            // Before install, no manifest exists at the rule's path, so Detect reports absent.
            Assert.False(UpdatesCore.Detect(rule).Present);
            var rel = catalog.First(r => r.Package == pkg);
            await UpdatesCore.InstallAsync(rel, null, log.Add, CancellationToken.None, rule?.InstallArgs, cfg.WorkDir);
            Assert.Equal(new DetectResult(true, rel.Version), UpdatesCore.Detect(rule));
        }
        Assert.True(File.Exists(dir["tools/bin/tool.txt"]));
        Assert.Contains(log, l => l.StartsWith("sha256 ") && l.EndsWith(" verified"));
        Assert.Null(UpdatesCore.RequirementLine(cfg, "desk-tools", catalog));
        // Once both packages are installed at their catalog versions, no release counts as an
        // update.
        Assert.DoesNotContain(catalog, r => UpdatesCore.UpdateAvailable(r, UpdatesCore.Detect(cfg, r.Package)));
    }

    [Fact]
    public async Task A_download_whose_sha256_differs_is_refused_and_nothing_is_copied()
    {
        using var dir = new TempDir();
        // The listed tools hash differs from the real download's hash, so verification must fail.
        using var registry = Registry(Zip("2.1.0"), Zip("1.2.0"), toolsSha: new string('0', 64));
        var cfg = Config(registry.Origin, dir);
        var tools = (await UpdatesCore.FetchCatalogAsync(cfg)).Single(r => r.Package == "desk-tools");

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => UpdatesCore.InstallAsync(tools, workDir: cfg.WorkDir));
        Assert.Contains("sha256", ex.Message);
        // The refusal happens before copying: no install folder is created and no file is left in
        // the work directory.
        Assert.False(Directory.Exists(dir["tools"]));
        Assert.Empty(Directory.GetFiles(dir["work"]));

        // Without the key the registry refuses, and the caller hears it.
        cfg.AnonKey = "wrong";
        await Assert.ThrowsAsync<HttpRequestException>(() => UpdatesCore.FetchCatalogAsync(cfg));
    }

    [Fact]
    public void Compare_calls_behind_only_a_version_that_is_provably_older()
    {
        var rel = new Release { Package = "p", Version = "2.10.0" };
        // The parts are compared as numbers, so 10 beats 9. A plain string comparison would rank
        // "2.9.5" above "2.10.0".
        Assert.Equal(new UpdateVerdict(true, "2.9.5", "2.10.0"), UpdateProbe.Compare(rel, "2.9.5"));
        Assert.False(UpdateProbe.Compare(rel, "2.10.0").Behind);
        // A prerelease suffix, or no installed version at all, is not provably older, so neither
        // counts as behind.
        Assert.False(UpdateProbe.Compare(rel, "2.10.0-beta").Behind);
        Assert.False(UpdateProbe.Compare(rel, null).Behind);
    }
}
