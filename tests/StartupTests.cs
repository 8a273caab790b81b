/*
 * Covers what the Manager reads and writes at start and in its settings window. SuiteConfig.Parse
 * applies one host's machines section, ManagerSettings saves single fields under a revision check,
 * and MachineRegistry validates rows before a PUT to the library. BuildStatus judges running
 * versions against a real git repo built in a temp folder, and SelfTest reports itself
 * unavailable. Save takes the revision from the last Load, and a second save with that same
 * revision must be refused once the file has changed.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using VallaVo.Shared;

namespace VallaVo.Manager.Tests;

/// <summary>What a start loads (--config FILE), the settings window's save, build status and --selftest.</summary>
public class StartupTests
{
    /// <summary>
    /// A base config plus a machines section keyed by host name; the DESK-A section replaces
    /// station and empties services.
    /// </summary>
    const string ConfigWithMachines = """
        {"station":{"call":"WVVA","city":"Vallavo"},
         "services":[{"name":"Engine","port":8101,"statusUrl":"http://127.0.0.1:8101/api/status"}],
         "machines":{"DESK-A":{"station":{"call":"DESK"},"services":[]}}}
        """;

    [Fact]
    public void Config_applies_this_hosts_machine_section_and_only_that()
    {
        // Host names match without regard to case: "desk-a" selects DESK-A.
        var mine = SuiteConfig.Parse(ConfigWithMachines, "desk-a");
        Assert.True(mine.Resolution.Matched);
        Assert.Equal("DESK", mine.Station.Call);
        // The section's empty services list replaces the base list instead of merging with it.
        Assert.Empty(mine.Services);

        var other = SuiteConfig.Parse(ConfigWithMachines, "STUDIO-B");
        Assert.False(other.Resolution.Matched);
        Assert.Equal("WVVA", other.Station.Call);
        Assert.Equal("http://127.0.0.1:8101/api/status", Assert.Single(other.Services).StatusUrl);
        // Describe names the host and counts the sections it looked through, here 1.
        Assert.Contains("no section for 'STUDIO-B' among 1", other.Resolution.Describe());
    }

    [Fact]
    public void Settings_save_writes_one_field_keeps_the_rest_and_refuses_a_stale_revision()
    {
        using var dir = new TempDir();
        var file = dir["manager-config.json"];
        File.WriteAllText(file, """{"station":{"call":"OLD","city":"Vallavo"},"custom":{"keep":[1,2]}}""");
        // Load gives the revision of the text it read, which Save checks against the file's
        // current text.
        var read = ManagerSettings.Load(file);

        // Keys are dotted paths into the JSON; only station.call is touched.
        var saved = ManagerSettings.Save(file, read.Revision, new Dictionary<string, string> { ["station.call"] = "WVVA" });
        Assert.True(saved.Ok, saved.Error);
        Assert.Equal(["station.call"], saved.Changed);
        // Backup is a file name relative to the config's folder.
        Assert.True(File.Exists(Path.Combine(dir.Path, saved.Backup!)));
        var root = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
        Assert.Equal("WVVA", (string?)root["station"]!["call"]);
        Assert.Equal("Vallavo", (string?)root["station"]!["city"]);
        // The custom section, unknown to the settings, survives the save unchanged.
        Assert.Equal("[1,2]", root["custom"]!["keep"]!.ToJsonString());

        // A window still holding the first read may not overwrite the newer file.
        var stale = ManagerSettings.Save(file, read.Revision, new Dictionary<string, string> { ["station.city"] = "Elsewhere" });
        // Conflict marks the stale revision as the cause, and the city keeps its saved value.
        Assert.False(stale.Ok);
        Assert.True(stale.Conflict);
        Assert.Equal("Vallavo", (string?)JsonNode.Parse(File.ReadAllText(file))!["station"]!["city"]);

        // A value the Manager would refuse is not written either.
        var bad = ManagerSettings.Save(file, ManagerSettings.RevisionOf(File.ReadAllText(file)),
            new Dictionary<string, string> { ["plant.pollSeconds"] = "9999" });
        // The revision here is read fresh from the file, so the refusal can only come from the
        // value: 9999 is over the 600 ceiling.
        Assert.False(bad.Ok);
        Assert.Contains("at most 600", bad.Error);
    }

    [Fact]
    public async Task Machine_registry_is_checked_before_it_is_saved_and_a_refused_save_says_why()
    {
        // RowOf gives a mutable row of string fields; 300 is above 255, the largest IPv4 octet, so
        // validation fails, naming the row by its 1-based number and id.
        var row = MachineRegistry.RowOf(JsonNode.Parse("""{"id":"studio-a","name":"Studio A","lan":"10.0.0.300"}""")!.AsObject());
        Assert.Equal("machine 1 (studio-a): the office LAN address is IPv4 (e.g. 10.0.0.87)", MachineRegistry.Validate([row]).Error);
        row["lan"] = "10.0.0.21";
        row["critical"] = "yes";
        // Validate turns "yes" into JSON true and returns the records with fields in the order id,
        // name, lan, critical.
        var (records, error) = MachineRegistry.Validate([row]);
        Assert.Null(error);
        Assert.Equal("""[{"id":"studio-a","name":"Studio A","lan":"10.0.0.21","critical":true}]""", records!.ToJsonString());

        // The fake library accepts only expectedRevision 7; any other gets a 409 whose error
        // SaveAsync returns as its message.
        using var library = new Listener((_, body) => JsonNode.Parse(body)!["expectedRevision"]!.GetValue<string>() == "7"
            ? Listener.Text(200, """{"restartNote":"the library reads it at once"}""")
            : Listener.Text(409, """{"error":"the registry moved on to revision 7"}"""));
        var http = new HttpClient();
        Assert.Equal((false, "the registry moved on to revision 7"), await MachineRegistry.SaveAsync(http, library.Origin, MachineRegistry.Body("6", records)));
        Assert.Equal((true, "the library reads it at once"), await MachineRegistry.SaveAsync(http, library.Origin, MachineRegistry.Body("7", records)));
        // Body puts the records under plant.machines, sent as a PUT to /api/settings/library.
        Assert.Contains(library.Seen, s => s.StartsWith("PUT /api/settings/library") && s.Contains("\"plant.machines\":[{\"id\":\"studio-a\""));
    }

    /// <summary>
    /// Runs git with a throwaway identity and signing off, so commits do not depend on the user's
    /// git settings; asserts exit 0 and returns trimmed stdout, such as a commit hash.
    /// </summary>
    static string Git(string dir, params string[] args)
    {
        var psi = new ProcessStartInfo("git") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { "-c", "user.name=t", "-c", "user.email=t@t", "-c", "commit.gpgsign=false" }.Concat(args))
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        return output.Trim();
    }

    [Fact]
    public void Build_status_judges_each_service_and_app_against_master()
    {
        using var repo = new TempDir();
        Git(repo.Path, "init", "-q", "-b", "master");
        // Two empty commits give an older hash and a tip one update ahead of it, which Library's
        // "moved 1 update(s)" line counts.
        Git(repo.Path, "commit", "-q", "--allow-empty", "-m", "first");
        var older = Git(repo.Path, "rev-parse", "HEAD");
        Git(repo.Path, "commit", "-q", "--allow-empty", "-m", "second");
        var tip = Git(repo.Path, "rev-parse", "HEAD");
        var gitDir = repo[".git"];

        var reading = new SuiteReading();
        // Each version report names this repo's git dir and branch master; commitShort is the
        // first 7 characters of the hash.
        string Version(string commit) =>
            $$"""{"version":"1.4.0","commit":"{{commit}}","commitShort":"{{commit[..7]}}","gitDir":"{{gitDir}}","branch":"master","vsTarget":"same"}""";
        reading.Services["Engine"] = true;
        reading.Versions["Engine"] = ServiceVersionReading.Parse(Version(tip));
        reading.Services["Library"] = true;
        reading.Versions["Library"] = ServiceVersionReading.Parse(Version(older));
        // Traffic is down and has no version.
        reading.Services["Traffic"] = false;
        // On another host master is not read here: its own "same" holds only if it started after its commit.
        reading.Services["Remote"] = reading.Services["Early"] = true;
        // Replace adds startedBeforeCommit inside the report's only closing brace; Remote and
        // Early run on host studio-b.
        reading.Versions["Remote"] = ServiceVersionReading.Parse(Version(tip).Replace("}", ",\"startedBeforeCommit\":false}"));
        reading.Versions["Early"] = ServiceVersionReading.Parse(Version(tip).Replace("}", ",\"startedBeforeCommit\":true}"));
        var services = new[] { "Engine", "Library", "Traffic" }.Select(n => new ServiceDef { Name = n, Port = 1 })
            .Concat(new[] { "Remote", "Early" }.Select(n => new ServiceDef { Name = n, Port = 1, Host = "studio-b" }));

        // Rows come back in the order of services: Engine at the tip is OK, Library one commit
        // behind needs RESTART, Traffic is DOWN, Remote on another host is AS OF START, and Early,
        // started before its commit, is UNKNOWN.
        var rows = BuildStatus.Services(services, reading, d => GitView.FromGitDir(d)!);
        Assert.Equal(["OK", "RESTART", "DOWN", "AS OF START", "UNKNOWN"], rows.Select(r => r.Badge));
        Assert.Contains("master has moved 1 update(s)", rows[1].Line);

        var exe = repo["bin/Player.exe"];
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        // The exe is written after both commits, as its text says, and the app reads OK; a path
        // with no file reads MISSING.
        File.WriteAllText(exe, "built after both commits");
        Assert.Equal("OK", BuildStatus.App(new BuildStatus.ExeRef("Player", exe), d => GitView.FromGitDir(d)!).Badge);
        Assert.Equal("MISSING", BuildStatus.App(new BuildStatus.ExeRef("Gone", repo["bin/Gone.exe"]), d => GitView.FromGitDir(d)!).Badge);
        // MasterLine starts with the branch and the tip's 7-character hash.
        Assert.StartsWith("master @ " + tip[..7], BuildStatus.MasterLine(GitView.FromGitDir(gitDir)));
    }

    [Fact]
    public void Selftest_says_it_is_not_in_this_build_and_exits_3()
    {
        // Console output is captured and put back in finally, so a throwing Run leaves later
        // writes on the real console.
        var was = Console.Out;
        var sw = new StringWriter();
        Console.SetOut(sw);
        int rc;
        try { rc = SelfTest.Run(); }
        finally { Console.SetOut(was); }
        Assert.Equal(3, rc);
        Assert.Contains("Exit code 3 = not available in this build", sw.ToString());
    }
}
