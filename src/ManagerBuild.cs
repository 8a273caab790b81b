using System.IO;
using System.Reflection;
using System.Text.Json;

namespace VallaVo.Manager;

/// <summary>
/// Provenance of the Manager build.
///
/// Deliberately NOT <c>Shared/BuildInfo.cs</c>
/// (<c>VallaVo.Manager.BuildInfo</c>): that names the <i>installed suite</i> —
/// the version and commit the MSI was cut from — and it trusts <c>build-stamp.json</c>.
/// This is about <i>this executable</i>, and it reads git first: a stamp is not rewritten
/// when a branch moves, so the stamp is the wrong source for "is the code I am running
/// the code a person is editing". See <c>Studio-Hub/Studio-Hub/HubBuild.cs</c>.
/// </summary>
public static class ManagerBuild
{
    public static string Version { get; }
    public static string CommitShort { get; }
    public static string Branch { get; }

    /// <summary>Which branch of the target repo was consulted. Empty = VS target unknown.</summary>
    public static string TargetBranch { get; }
    public static string TargetCommitShort { get; }

    /// <summary>"same" | "differs" | "unknown" — VS vs the running binary.</summary>
    public static string VsTarget { get; }

    public static bool Worktree { get; }
    public static string Checkout { get; }
    public static string ExePath { get; }
    public static DateTime BuiltAt { get; }

    /// <summary>The config file the manager read. Settable.</summary>
    public static string ConfigPath { get; set; } = "";

    public static string UnknownReason { get; }

    // Raw commit and the resolved .git of THIS build.
    public static string GitDir { get; }   // .git of the checkout this build was made from; "" if none below here
    public static string CommonDir { get; }  // shared store — where a worktree keeps branches and remotes
    public static string Commit { get; }   // full SHA

    static ManagerBuild()
    {
        Version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
        ExePath = AppContext.BaseDirectory;
        DateTime built;
        // If the write time cannot be read, BuiltAt stays DateTime.MinValue, and the tooltip then
        // leaves out its "built" line.
        try { built = File.GetLastWriteTime(Assembly.GetExecutingAssembly().Location); }
        catch { built = DateTime.MinValue; }
        BuiltAt = built;

        // Git first; build-stamp.json only when there is no .git.
        var commit = ""; var branch = "";
        var targetSha = ""; string consulted = "";
        var checkout = ""; bool wt = false;
        string reason = "";
        string gitDir = ""; string commonDir = "";   // the .git of the checkout this build came from

        try
        {
            var (gd, cd, co, w) = VallaVo.Shared.GitPlain.ResolveGitDirs(AppContext.BaseDirectory);
            if (gd is not null)
            {
                checkout = co; wt = w;
                // With no separate common dir, branches and remotes live in the .git itself, so
                // CommonDir falls back to it.
                gitDir = gd; commonDir = cd ?? gd;
                var head = VallaVo.Shared.GitPlain.ReadText(Path.Combine(gd, "HEAD"))?.Trim();
                if (head is not null && head.StartsWith("ref:", StringComparison.Ordinal))
                {
                    // Strips the "ref:" prefix. "ref: refs/heads/dev" gives branch "dev"; a ref
                    // outside refs/heads is kept whole as the branch name.
                    var refn = head[4..].Trim();
                    branch = refn.StartsWith("refs/heads/", StringComparison.Ordinal) ? refn["refs/heads/".Length..] : refn;
                    commit = VallaVo.Shared.GitPlain.ReadRef(refn, gd, cd!, 0) ?? "";
                }
                else if (head is not null && head.Length == 40)
                {
                    // A bare 40-character HEAD is a detached full SHA. Any other HEAD leaves
                    // commit empty, and that sets the reason below.
                    branch = "(detached)"; commit = head;
                }

                // VS target: refs/heads/master then main, full SHA, nothing else. The first
                // branch that resolves is the one compared against.
                foreach (var b in new[] { "master", "main" })
                {
                    // master is tried before main, so when both exist only master is compared.
                    var sha = VallaVo.Shared.GitPlain.ReadRef("refs/heads/" + b, gd, cd!, 0);
                    if (sha is not null) { consulted = b; targetSha = sha; break; }
                }

                if (commit.Length == 0)
                    reason = "a .git was found but HEAD did not resolve to a commit";
            }
            else
            {
                // No git: a folder copied off someone else's machine, an installed copy. The
                // stamp is then the only thing that can answer, and it trusts itself
                var stamp = StampFile(AppContext.BaseDirectory);
                if (stamp is not null)
                {
                    (commit, branch, checkout) = stamp.Value;
                    // A stamp that names no commit still supplies its branch and checkout.
                    if (commit.Length == 0) reason = "build-stamp.json names no commit";
                }
                else
                {
                    reason = "no .git and no build-stamp.json above " + AppContext.BaseDirectory
                        + " — this is an installed copy and cannot say what commit it came from";
                }
            }
        }
        catch (Exception ex) { reason = "could not read git state: " + ex.Message; }

        // Any exception above leaves only what was gathered before it. Commits shorter than 7
        // characters give an empty short form, which reads as unknown.
        CommitShort = commit.Length >= 7 ? commit[..7] : "";
        Commit      = commit;
        GitDir      = gitDir;
        CommonDir   = commonDir;
        Branch    = branch;
        TargetBranch = consulted;
        TargetCommitShort = targetSha.Length >= 7 ? targetSha[..7] : "";
        Checkout = checkout;
        Worktree = wt;
        UnknownReason = reason;
        // An exact, case-sensitive string compare of full SHAs. Either side missing makes it
        // "unknown", never "differs".
        VsTarget  = commit.Length > 0 && targetSha.Length > 0
            ? (commit == targetSha ? "same" : "differs")
            : "unknown";
    }

    /// <summary>One line for the title bar.</summary>
    public static string Line
    {
        get
        {
            var s = "Suite Manager  ·  " + Version;
            // A missing commit ends the line here, so no target state is shown without one.
            if (CommitShort.Length == 0) return s + "  ·  commit unknown";
            s += "  ·  " + CommitShort;
            if (Worktree) s += " (worktree)";

            // A match adds nothing to the title. Only a mismatch or an unknown target is called
            // out.
            return s + VsTarget switch
            {
                "same"    => "",
                "differs" => "  ·  STALE, " + (TargetBranch.Length > 0 ? TargetBranch : "target")
                             + " is " + TargetCommitShort,
                _         => "  ·  target unknown",
            };
        }
    }

    /// <summary>
    /// Everything, for a tooltip or a mouse-over.
    /// </summary>
    public static string Tooltip
    {
        get
        {
            var s = new System.Text.StringBuilder();
            s.AppendLine("version      " + Version);
            s.AppendLine("commit       " + (CommitShort.Length > 0 ? CommitShort : "UNKNOWN"));
            if (UnknownReason.Length > 0) s.AppendLine("             " + UnknownReason);
            if (Branch.Length > 0)        s.AppendLine("branch       " + Branch);
            if (Checkout.Length > 0)      s.AppendLine("checkout     " + Checkout + (Worktree ? "   << WORKTREE" : ""));
            s.AppendLine(TargetCommitShort.Length > 0
                ? "target       " + TargetBranch + " " + TargetCommitShort
                : "target       NOT KNOWN — no comparison is being made");
            // MinValue marks a write time that could not be read.
            if (BuiltAt > DateTime.MinValue)
                s.AppendLine("built        " + BuiltAt.ToString("yyyy-MM-dd HH:mm:ss"));
            s.AppendLine("running from " + ExePath);
            s.AppendLine();
            s.AppendLine("config read  " + (ConfigPath.Length > 0 ? ConfigPath : "(none — the manager opened empty)"));

            // The common mistake: reading the config INSIDE the build output directory. Edits
            // to the source config do not reach that copy until a rebuild.
            if (ConfigPath.Length > 0 && ConfigPath.StartsWith(ExePath.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                s.AppendLine("             ^ this is the BUILT COPY in the output directory, not the");
                s.AppendLine("               source file. Edits to the source need a rebuild to appear.");
            }
            // TrimEnd drops the newline that the last AppendLine leaves behind.
            return s.ToString().TrimEnd();
        }
    }

    private static string? ReadText(string p) => VallaVo.Shared.GitPlain.ReadText(p);

    /// <summary>Looks up to six folders upward for build-stamp.json; null when none is found or it does not parse.
    /// </summary>
    private static (string Commit, string Branch, string Checkout)? StampFile(string from)
    {
        // Checks the starting folder and up to five of its parents, six folders in all.
        var d = Path.GetFullPath(from);
        for (int i = 0; i < 6; i++)
        {
            var txt = ReadText(Path.Combine(d, "build-stamp.json"));
            if (txt is not null)
            {
                // The first build-stamp.json found ends the search. If it does not parse, the
                // result is null and no higher folder is tried.
                try
                {
                    using var doc = JsonDocument.Parse(txt);
                    var r = doc.RootElement;
                    // A key that is missing or not a string reads as "".
                    string S(string k) => r.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.String
                        ? e.GetString() ?? "" : "";
                    return (S("commit"), S("branch"), S("checkout"));
                }
                catch { return null; }
            }
            var p = Path.GetDirectoryName(d);
            // At a drive root, GetDirectoryName returns null, so the walk stops there.
            if (string.IsNullOrEmpty(p) || p == d) break;
            d = p;
        }
        return null;
    }
}
