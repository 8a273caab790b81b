/*
 * Exercises LibraryStart from plan to running process. Plan chooses how to start the library from
 * what the repo folder holds and whether the caller is elevated. ReadReport turns a launcher's
 * exit code and output into an outcome, and RunAsync runs a plan and yields such a report. The
 * tests use a TempDir as the repo folder and check that the key environment variable never reaches
 * a planned child. They also check that a keyless start's row note holds only while its node
 * process lives.
 */
namespace VallaVo.Manager.Tests;

/// <summary>A tile's library started through jev-serve (LibraryStart), and the note its row keeps.</summary>
public class LibraryStartTests
{
    /// <summary>
    /// Node is the first PATH entry holding a file named node, else the bare name "node", so the
    /// keyless plans name a concrete executable when one is found.
    /// </summary>
    static readonly string Node = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
        .Select(d => Path.Combine(d, "node")).FirstOrDefault(File.Exists) ?? "node";

    /// <summary>
    /// Def points the script and credential file at fixed paths inside repo, so creating or
    /// deleting tools/jev-serve.ps1 is what moves Plan between its cases; the credential file
    /// itself is never created.
    /// </summary>
    static JevServeDef Def(TempDir repo, string service = "library")
        => new() { Script = repo["tools/jev-serve.ps1"], Service = service, CredentialFile = repo["keys/jev.key"] };

    [Fact]
    public void Plan_starts_jev_serve_else_a_keyless_node_else_refuses()
    {
        using var repo = new TempDir();
        // Setting the key variable in this process lets the later asserts show that Plan strips it
        // from each child's environment instead of passing the inherited value on.
        Environment.SetEnvironmentVariable(LibraryStart.KeyEnv, "inherited");
        Directory.CreateDirectory(repo["tools"]);
        // An empty script is enough here, because this test only asks Plan to build start info and
        // never runs it.
        File.WriteAllText(repo["tools/jev-serve.ps1"], "");

        var ps = LibraryStart.Plan(Def(repo), elevated: false);
        Assert.Equal(LibraryStartKind.JevServe, ps.Kind);
        var args = ps.StartInfo!.ArgumentList.ToList();
        // The first six arguments are skipped, so only the tail is pinned: the service name, the
        // fallback switch and the credential file path, in that order.
        Assert.Equal(["-Service", "library", "-FallbackWithoutKey", "-CredentialFile", repo["keys/jev.key"]], args.Skip(6));
        Assert.Equal(repo.Path, ps.StartInfo.WorkingDirectory);
        Assert.False(ps.StartInfo.Environment.ContainsKey(LibraryStart.KeyEnv));

        File.Delete(repo["tools/jev-serve.ps1"]);
        // With neither the script nor library/server.js present, Plan has no way to start and
        // refuses.
        Assert.Equal(LibraryStartKind.Refused, LibraryStart.Plan(Def(repo), false, nodeExe: Node).Kind);
        Directory.CreateDirectory(repo["library"]);
        File.WriteAllText(repo["library/server.js"], "");
        var node = LibraryStart.Plan(Def(repo), false, nodeExe: Node);
        Assert.Equal(LibraryStartKind.KeylessFallback, node.Kind);
        // The keyless fallback runs node with server.js as its single argument, working in the
        // library folder rather than the repo root.
        Assert.Equal((Node, repo["library"], "server.js"), (node.StartInfo!.FileName, node.StartInfo.WorkingDirectory, node.StartInfo.ArgumentList.Single()));
        Assert.False(node.StartInfo.Environment.ContainsKey(LibraryStart.KeyEnv));

        // Elevation overrides a start that is otherwise possible: the same repo that just gave
        // KeylessFallback now refuses with ElevatedWhy.
        var elevated = LibraryStart.Plan(Def(repo), elevated: true, nodeExe: Node);
        Assert.Equal((LibraryStartKind.Refused, LibraryStart.ElevatedWhy), (elevated.Kind, elevated.Why));
        // A service name containing a space is refused with its own reason, and that reason
        // appears in Why even though elevated is also true.
        Assert.Contains("not a service name", LibraryStart.Plan(Def(repo, "Bad Name"), elevated: true).Why);
    }

    [Fact]
    public void Report_says_whether_the_key_loaded_and_why_a_start_failed()
    {
        // The report is the JSON line in stdout; a leading plain line such as "starting" does not
        // stop it being found.
        Assert.Equal(LibraryStartOutcome.Started,
            LibraryStart.ReadReport(0, "starting\n{\"pid\":4242,\"started\":true,\"keyReady\":true}\n", "", false).Outcome);
        // started true with keyReady false maps to StartedWithoutKey, and the pid is read from the
        // same object.
        var keyless = LibraryStart.ReadReport(0, "{\"pid\":4242,\"credentialFile\":\"C:\\\\k\",\"started\":true,\"keyReady\":false}", "", false);
        Assert.Equal((LibraryStartOutcome.StartedWithoutKey, 4242), (keyless.Outcome, keyless.Pid!.Value));
        Assert.True(keyless.NotConfirmedKeyed);
        Assert.Contains("WITHOUT the Jev key", keyless.KeyWarning("Library"));
        // RowNote shows only hour and minute of the given time, so 10:05:00 becomes "10:05".
        Assert.Equal("started here 10:05 WITHOUT the Jev key - ingest suggestions are off", keyless.RowNote(new DateTime(2026, 12, 13, 10, 5, 0)));

        // Exit code 0 without a JSON report does not count as a start; Detail says nothing was
        // reported.
        Assert.Equal("jev-serve printed no report.", LibraryStart.ReadReport(0, "just text", "", false).Detail);
        // On a non-zero exit the detail takes the text after "jev-serve failed: " from the stderr
        // line carrying it and adds the exit code; the earlier "warming up" line is dropped.
        var failed = LibraryStart.ReadReport(1, "", "warming up\njev-serve failed: port 8107 is busy\n", false);
        Assert.Equal((LibraryStartOutcome.Failed, "jev-serve failed (exit 1): port 8107 is busy"), (failed.Outcome, failed.Detail));
        // A timeout has no exit code; the outcome is KeyUnknown rather than Failed, and the detail
        // names the 45 s limit.
        var timedOut = LibraryStart.ReadReport(null, "", "", timedOut: true);
        Assert.Equal(LibraryStartOutcome.KeyUnknown, timedOut.Outcome);
        Assert.Contains("did not finish within 45 s", timedOut.Detail);
    }

    [Fact]
    public async Task Keyless_start_runs_node_and_its_row_note_holds_while_that_node_lives()
    {
        using var repo = new TempDir();
        Directory.CreateDirectory(repo["library"]);
        // An idle timer keeps node running, so the process is still alive when the note is first
        // checked.
        File.WriteAllText(repo["library/server.js"], "setInterval(() => {}, 1000);");
        var plan = LibraryStart.Plan(Def(repo), false, nodeExe: Node);

        // RunAsync really launches node here; the report's Detail is the plan's own Why and its
        // Pid is the launched process.
        var report = await LibraryStart.RunAsync(plan);
        Assert.Equal(LibraryStartOutcome.StartedWithoutKey, report.Outcome);
        Assert.Equal(plan.Why, report.Detail);
        var note = new KeylessStartNote { Pid = report.Pid, At = DateTime.Now, Text = report.RowNote(DateTime.Now) };
        using (var p = System.Diagnostics.Process.GetProcessById(report.Pid!.Value))
        {
            // While that pid lives the note holds, even with up false.
            Assert.True(note.StillTrue(up: false, LibraryStart.IsNodeAlive));
            // Kill and WaitForExit finish before the handle is disposed, so the process has fully
            // exited before the next check.
            p.Kill();
            p.WaitForExit();
        }
        // Once the process is gone the note no longer holds, even with up true.
        Assert.False(note.StillTrue(up: true, LibraryStart.IsNodeAlive));

        // The same plan rerun with a script that exits at once: RunAsync catches the early exit
        // and reports Failed, with node's exit code 3 in the detail.
        File.WriteAllText(repo["library/server.js"], "process.exit(3);");
        var quick = await LibraryStart.RunAsync(plan);
        Assert.Equal(LibraryStartOutcome.Failed, quick.Outcome);
        Assert.StartsWith("node server.js exited immediately (code 3)", quick.Detail);
    }
}
