using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace VallaVo.Manager;

/// <summary>
/// Starting a library: the jev-serve script, or a bare node server.js when the
/// script is missing. Kept apart from the Manager window so it can be tested on
/// its own.
/// </summary>
public static class LibraryStart
{
    // KEEP IN SYNC: the same string is defined in
    // scripts/LiveContentJudge.Library.vbs (LIVE_CONTENT_JUDGE_KEY) and, for the
    // hand-run server, in tools/jev-serve.ps1 — all three must read the same
    // variable.
    public const string KeyEnv = "LIVE_CONTENT_JUDGE_KEY";

    /// <summary>
    /// Shown instead of starting anything when the Manager is elevated: a
    /// library started from an elevated process cannot see the drives a
    /// non-elevated Explorer has mapped (a music drive mapped to a network
    /// share), so it would come up unable to read the music. Running the
    /// (otherwise harmless) Update step elevated must not poison a start.
    /// </summary>
    public const string ElevatedWhy = "The Manager is running as administrator. A library started from an elevated process cannot see the mapped drives (a music drive mapped to a network share), so it would come up unable to read the music. Nothing was started. Close the Manager and open it normally, then try again.";

    // KEEP IN SYNC with VBS_TIMEOUT_SECONDS in LiveContentJudge.Library.vbs
    // (120 there): jev-serve's WebSocket handshake alone is bounded at 30 s, so
    // 45 s binds before the VBS does and its report is what gets parsed.
    public static readonly TimeSpan ScriptTimeout = TimeSpan.FromSeconds(45);

    /// <summary>
    /// Built from the system folder rather than looked up on PATH, so another powershell.exe
    /// earlier on PATH is not the one run.
    /// </summary>
    public static string PowerShellExe =>
        Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe");

    public static bool IsElevated()
    {
        try
        {
            using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
            return new System.Security.Principal.WindowsPrincipal(id)
                .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        // Unknown ⇒ refuse (a wrong elevation check must fail toward the
        // safe option: nothing started, and why said).
        catch { return true; }
    }

    /// <summary>
    /// One lowercase letter, then up to 31 lowercase letters, digits or hyphens, so 1 to 32
    /// characters. "music-lib" passes; "Music", "-lib" and "" do not.
    /// </summary>
    private static readonly Regex ServiceName = new("^[a-z][a-z0-9-]{0,31}$");

    /// <summary>
    /// Which start this library gets: jev-serve, the VBS (the known-good path),
    /// or nothing. Remote libraries never get one.
    /// </summary>
    public static StartRoute Route(string? vbs, JevServeDef? jevServe,
        bool remote) => !remote ? jevServe != null ? StartRoute.JevServe
                : string.IsNullOrWhiteSpace(vbs) ? StartRoute.None : StartRoute.Vbs : StartRoute.None;

    /// <summary>
    /// What starting this library amounts to, decided without running anything.
    /// jev-serve is told to fall back to a bare node server and say so: with the
    /// VBS path the jev app heartbeats `node server.js`, and a start that only
    /// printed its shell PID (gone within a second) left that heartbeat to fail
    /// for the rest of a run, with nothing blamed. The fallback is announced,
    /// never silent: the Activity panel prints it.
    /// </summary>
    public static LibraryStartPlan Plan(JevServeDef? def, bool elevated,
        Func<string, bool>? fileExists = null, string? nodeExe = null)
    {
        // Tests pass a fake here; the real run checks the disk.
        fileExists ??= File.Exists;
        LibraryStartPlan Refuse(string why) =>
            new() { Kind = LibraryStartKind.Refused, Why = why };

        if (def == null || string.IsNullOrWhiteSpace(def.Script))
            return Refuse("No jevServe.script is configured, so there is nothing to start.");
        // A null Service becomes "", which fails the pattern, so the refusal shows ''.
        var service = (def.Service ?? "").Trim();
        if (!ServiceName.IsMatch(service))
            return Refuse($"'{service}' is not a service name jev-serve could be given.");
        // Checked after the configuration checks, so a misconfigured library is reported as
        // misconfigured even when the Manager is elevated.
        if (elevated) return Refuse(ElevatedWhy);

        string script, repoRoot;
        string? credential = null;
        try
        {
            script = Path.GetFullPath(def.Script.Trim());
            // Two levels up from the script: C:\repo\tools\jev-serve.ps1 gives C:\repo. A script
            // at a drive root (C:\jev-serve.ps1) gives C:\, then null, then "", and that is
            // refused below.
            repoRoot = Path.GetDirectoryName(Path.GetDirectoryName(script) ?? "") ?? "";
            if (!string.IsNullOrWhiteSpace(def.CredentialFile))
                credential = Path.GetFullPath(def.CredentialFile.Trim());
        }
        catch (Exception ex) { return Refuse($"The jevServe paths are not usable: {ex.Message}"); }

        // ArgumentList quotes the arguments, but a path containing a double
        // quote is still refused rather than guessed at.
        if (script.Contains('"') || credential?.Contains('"') == true || repoRoot.Contains('"'))
            return Refuse("A path containing a double quote cannot be handed on.");
        if (repoRoot.Length == 0)
            return Refuse($"{script} is not inside a checkout (<repo>\\tools\\jev-serve.ps1).");

        // Only the script's absence leads to the node fallback. A script that is present but fails
        // is reported as a failure and never falls back.
        if (fileExists(script))
        {
            var psi = new ProcessStartInfo(PowerShellExe)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = repoRoot,
            };
            // The host's own switches come before -File. Everything after the script path is
            // handed to the script as its parameters.
            foreach (var a in new[] { "-NoProfile", "-NonInteractive",
                "-ExecutionPolicy", "Bypass", "-File", script,
                "-Service", service, "-FallbackWithoutKey" })
                psi.ArgumentList.Add(a);
            // Only passed when one is configured.
            if (credential != null)
            {
                psi.ArgumentList.Add("-CredentialFile");
                psi.ArgumentList.Add(credential);
            }
            // An inherited key (a `setx`, a library started from another shell)
            // could differ from the one jev-serve loads itself. Removed from the
            // child only: the rest of the environment is untouched.
            psi.Environment.Remove(KeyEnv);
            return new LibraryStartPlan { Kind = LibraryStartKind.JevServe, StartInfo = psi };
        }

        // jev-serve itself is missing (a stale checkout, a deleted tools/): the
        // fallback is a bare node server.js. The server is taken from the
        // library folder, which is <repo>\<service>; neither piece is hard-coded.
        var serviceDir = Path.Combine(repoRoot, service);
        var serverJs = Path.Combine(serviceDir, "server.js");
        if (!fileExists(serverJs))
            return Refuse($"Neither {script} nor {serverJs} exists, so there is nothing to start.");
        // A caller-supplied node path skips the PATH search, so tests need no node on the machine.
        var node = nodeExe ?? FindNode();
        if (string.IsNullOrWhiteSpace(node))
            return Refuse($"{script} is missing and node.exe was not found, so the service cannot be started.");
        var fallback = new ProcessStartInfo(node)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = serviceDir,
        };
        // Relative, so it resolves against WorkingDirectory, the service folder.
        fallback.ArgumentList.Add("server.js");
        // Cleared here too, so the bare server never sees an inherited key. That matches the
        // StartedWithoutKey outcome it is reported as.
        fallback.Environment.Remove(KeyEnv);
        return new LibraryStartPlan
        {
            Kind = LibraryStartKind.KeylessFallback,
            StartInfo = fallback,
            Why = $"tools\\jev-serve.ps1 was not found at {script}, so the key could not be loaded; " +
                  $"the service was started as a bare node server.js.",
        };
    }

    /// <summary>
    /// Reads the JSON line jev-serve.ps1 prints: the pid, the credential file,
    /// whether the service started and whether the key loaded. The last line
    /// that looks like an object is used, so a stray console line cannot cost
    /// the report.
    /// </summary>
    public static LibraryStartReport ReadReport(int? exitCode, string stdout,
        string stderr, bool timedOut)
    {
        // A timeout wins over everything else. The exit code and output are not looked at.
        if (timedOut)
            return new() { Outcome = LibraryStartOutcome.KeyUnknown,
                Detail = $"jev-serve did not finish within {ScriptTimeout.TotalSeconds:F0} s and was stopped." };
        // A null exit code that is not a timeout also lands here. The detail is then "jev-serve
        // failed." with no exit text.
        if (exitCode != 0)
        {
            // jev-serve's own classification is already readable on stderr; show
            // it rather than a bare exit code.
            var line = (stderr ?? "").Split('\n').Select(l => l.Trim()).FirstOrDefault(l =>
                l.StartsWith("jev-serve failed:", StringComparison.OrdinalIgnoreCase));
            // "jev-serve failed: port busy" becomes "port busy". With no such line, the first
            // non-blank stderr line is used. An empty stderr gives "jev-serve failed (exit 1)."
            line = line != null ? line["jev-serve failed:".Length..].Trim() : FirstLine(stderr);
            return new()
            {
                Outcome = LibraryStartOutcome.Failed,
                Detail = $"jev-serve failed{(exitCode is { } c ? $" (exit {c})" : "")}" +
                         (line.Length > 0 ? $": {line}" : "."),
            };
        }
        // Only the last line starting with '{' is tried. If that line is not valid JSON, the
        // result is KeyUnknown even when an earlier line held a good report.
        var json = (stdout ?? "").Split('\n').Select(l => l.Trim())
            .LastOrDefault(l => l.StartsWith('{'));
        if (json == null)
            return new() { Outcome = LibraryStartOutcome.KeyUnknown,
                Detail = "jev-serve printed no report." };
        try
        {
            var doc = JsonDocument.Parse(json).RootElement;
            // The pid must be a JSON number that fits an int. A string, a fraction or an
            // out-of-range value reads as no pid.
            int? pid = doc.TryGetProperty("pid", out var p)
                       && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var n)
                ? n : null;
            string? file = doc.TryGetProperty("credentialFile", out var cf)
                           && cf.ValueKind == JsonValueKind.String ? cf.GetString() : null;
            // Only a JSON true counts. A missing member, false or the string "true" is Failed,
            // even after exit code 0.
            if (!(doc.TryGetProperty("started", out var started) && started.ValueKind == JsonValueKind.True))
                return new()
                {
                    Outcome = LibraryStartOutcome.Failed,
                    CredentialFile = file,
                    Detail = "jev-serve reported that it did not start the service.",
                };
            // keyReady must be a JSON boolean. If it is missing or of any other kind, the pid and
            // credential file are still carried, but the outcome is KeyUnknown.
            var key = doc.TryGetProperty("keyReady", out var kr)
                && (kr.ValueKind == JsonValueKind.True || kr.ValueKind == JsonValueKind.False);
            if (!key)
                return new()
                {
                    Outcome = LibraryStartOutcome.KeyUnknown,
                    Pid = pid,
                    CredentialFile = file,
                    Detail = "jev-serve's report did not say whether the key loaded.",
                };
            return new()
            {
                Outcome = kr.ValueKind == JsonValueKind.True
                    ? LibraryStartOutcome.Started : LibraryStartOutcome.StartedWithoutKey,
                Pid = pid,
                CredentialFile = file,
                Detail = kr.ValueKind == JsonValueKind.True
                    ? ""
                    : "The key file was missing or could not be read by this Windows user.",
            };
        }
        catch (JsonException)
        {
            return new() { Outcome = LibraryStartOutcome.KeyUnknown,
                Detail = "jev-serve's report could not be read." };
        }
    }

    /// <summary>
    /// The report for a start that fell back to a bare node server. The Detail
    /// is the plan's Why: given only a pid, a fallback start read like an
    /// ordinary start, with no note that the route had already degraded once.
    /// </summary>
    public static LibraryStartReport FallbackStarted(LibraryStartPlan plan, int pid) =>
        new()
        {
            Outcome = LibraryStartOutcome.StartedWithoutKey,
            Pid = pid,
            Detail = plan.Why,
        };

    private static string FirstLine(string s) =>
        (s ?? "").Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";

    /// <summary>Runs the plan. Never throws: every failure is a report.</summary>
    public static async Task<LibraryStartReport> RunAsync(LibraryStartPlan plan)
    {
        // A plan without a StartInfo is treated as refused, whatever its Kind.
        if (plan.Kind == LibraryStartKind.Refused || plan.StartInfo == null)
            return new() { Outcome = LibraryStartOutcome.Refused, Detail = plan.Why };

        if (plan.Kind == LibraryStartKind.KeylessFallback)
        {
            try
            {
                // Disposing only releases this handle. The node process keeps running.
                using var node = Process.Start(plan.StartInfo)
                    ?? throw new InvalidOperationException("node did not start");
                // A node that dies within the first two seconds (port already in
                // use, a broken working folder) is a failure, not a start; a
                // process still running then is what "started" has always meant
                // here.
                if (await Task.Run(() => node.WaitForExit(2000)))
                    return new()
                    {
                        Outcome = LibraryStartOutcome.Failed,
                        Detail = $"node server.js exited immediately (code {node.ExitCode}). {plan.Why}",
                    };
                return FallbackStarted(plan, node.Id);
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
            {
                return new() { Outcome = LibraryStartOutcome.Failed,
                    Detail = $"node could not be started: {ex.Message}" };
            }
        }

        var outBuf = new StringBuilder();
        var errBuf = new StringBuilder();
        // Continuations run off the reader thread, so the code awaiting these does not run inside
        // the output event handler.
        var outDone = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var errDone = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var ps = new Process { StartInfo = plan.StartInfo };
        ps.OutputDataReceived += (_, e) =>
        {
            // A null Data marks the end of that stream. The wait after exit relies on it.
            if (e.Data == null) outDone.TrySetResult();
            else lock (outBuf) outBuf.AppendLine(e.Data);
        };
        ps.ErrorDataReceived += (_, e) =>
        {
            if (e.Data == null) errDone.TrySetResult();
            else lock (errBuf) errBuf.AppendLine(e.Data);
        };
        try { ps.Start(); }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            return new() { Outcome = LibraryStartOutcome.Failed,
                Detail = $"Windows PowerShell could not be started: {ex.Message}" };
        }
        // Both pipes are read as the script runs. If one stayed unread, its buffer could fill and
        // stall the script until the timeout.
        ps.BeginOutputReadLine();
        ps.BeginErrorReadLine();

        // The blocking wait runs on a pool thread, up to 45,000 ms, so the caller's thread is not
        // held.
        if (!await Task.Run(() => ps.WaitForExit((int)ScriptTimeout.TotalMilliseconds)))
        {
            // Kill throws if the process has already exited; that race is ignored.
            try { ps.Kill(); } catch { }
            // The report is gone with it; say that rather than guess.
            return ReadReport(null, "", "", timedOut: true);
        }
        // WaitForExit can return before the async readers have been flushed;
        // wait for the streams to close, for at most two seconds.
        await Task.WhenAny(Task.WhenAll(outDone.Task, errDone.Task), Task.Delay(2000));
        string outs, errs;
        // Taken under the same locks as the handlers, since those may still be appending on
        // another thread.
        lock (outBuf) outs = outBuf.ToString();
        lock (errBuf) errs = errBuf.ToString();
        return ReadReport(ps.ExitCode, outs, errs, timedOut: false);
    }

    public static string FindNode()
    {
        // Each PATH entry is trimmed and unquoted. Blank entries, and entries Path.Combine
        // rejects, are skipped.
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "")
                     .Split(Path.PathSeparator))
        {
            try
            {
                if (string.IsNullOrWhiteSpace(dir)) continue;
                var p = Path.Combine(dir.Trim().Trim('"'), "node.exe");
                if (File.Exists(p)) return p;
            }
            catch { }
        }
        var program = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "nodejs", "node.exe");
        return File.Exists(program) ? program : null;
    }

    /// <summary>
    /// The launched process is still running and is a node. A PID is all the
    /// launcher keeps (the jev app's own contract), so a process that has since
    /// exited — or that the OS has handed to something else — reads as dead
    /// rather than throwing. The name check is a second guard against the PID
    /// having been reused by an unrelated program.
    /// </summary>
    public static bool IsNodeAlive(int pid)
    {
        try
        {
            // An unknown pid throws here and so reads as not alive.
            using var p = Process.GetProcessById(pid);
            // ProcessName has no ".exe", so this matches node.exe.
            return !p.HasExited && string.Equals(p.ProcessName, "node",
                StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
}

/// <summary>
/// The note left by a keyless fallback start, with the pid it was bound to (if
/// any) and when it was made.
/// </summary>
public sealed class KeylessStartNote
{
    public int? Pid { get; init; }
    public DateTime At { get; init; }
    public string Text { get; init; } = "";

    /// <summary>
    /// Set only in the no-pid branch, by a probe that found the library up.
    /// </summary>
    private bool _seenUp;

    /// <summary>
    /// Whether the note is still what is true. <paramref name="up"/> is the
    /// loopback probe taken this probing round (its ok flag): with a pid, the
    /// pid alone decides, and a probe from another library on the same port
    /// never counts; without one, the note holds while the library is up and
    /// until it goes down after having been seen up.
    /// <paramref name="alive"/>: the process-liveness check, a parameter so
    /// tests need no process fake.
    /// </summary>
    public bool StillTrue(bool up, Func<int, bool> alive)
    {
        // With a pid, the probe is ignored entirely.
        if (Pid is int p) return alive(p);
        if (up) { _seenUp = true; return true; }
        // Without a pid: probes of up, up, down give true, true, false. A down before any up gives
        // true. An up after the false gives true again.
        return !_seenUp;
    }
}
