using System.Text.Json;

namespace VallaVo.Manager;

/// <summary>What one service reports about the checkout it was BUILT from, via its
/// <c>/api/version</c> endpoint.</summary>
///
/// <remarks>IGNORANCE IS REPORTED AS IGNORANCE: <c>NoEndpoint</c> means the service has no
/// version endpoint at all, <c>NoAnswer</c> means it did not answer, and <c>Unreadable</c>
/// means the endpoint answered, just not with a version.</remarks>
public sealed class ServiceVersionReading
{
    public enum Outcome { Reported, NoEndpoint, NoAnswer, Unreadable }

    public Outcome State { get; init; } = Outcome.NoAnswer;

    public string Version { get; init; } = "";

    public string CommitShort { get; init; } = "";
    public string Commit { get; init; } = "";
    public string GitDir { get; init; } = "";
    public string Branch { get; init; } = "";
    public string Checkout { get; init; } = "";
    public bool Worktree { get; init; }

    public string TargetBranch { get; init; } = "";
    public string TargetCommitShort { get; init; } = "";
    /// <summary>same | differs | unknown — the SERVICE'S OWN finding, against its OWN clone,
    /// forwarded verbatim. Never reconstructed here from the two commits.</summary>
    public string VsTarget { get; init; } = "unknown";

    public bool? StartedBeforeCommit { get; init; }
    public DateTime? StartedAt { get; init; }
    public string UnknownReason { get; init; } = "";

    /// <summary>
    /// A version string alone is not enough. Known needs a short commit, so "v1.2" with no commit
    /// is still treated as ignorance.
    /// </summary>
    public bool Known => State == Outcome.Reported && CommitShort.Length > 0;

    public bool Stale => Known && VsTarget == "differs";

    /// <summary>A reported service running from a worktree checkout, REGARDLESS of what
    /// <c>startedBeforeCommit</c> says.</summary>
    public bool Ghost => State == Outcome.Reported && Worktree;

    /// <summary>One line, with a colour intent — no invented precision.</summary>
    public string Line
    {
        get
        {
            switch (State)
            {
                case Outcome.NoEndpoint:
                    return "does not report a version — cannot tell what it is running";
                case Outcome.NoAnswer:
                    return "version unknown — the service did not answer /api/version";
                case Outcome.Unreadable:
                    return "version unreadable — it answered, but not with a version";
            }

            var head = Version.Length > 0 ? "v" + Version : "version not stated";
            if (!Known) return head + " · COMMIT UNKNOWN" + (UnknownReason.Length > 0 ? " — " + UnknownReason : "");

            var f = head + " · " + CommitShort + (Branch.Length > 0 ? " (" + Branch + ")" : "");
            if (Worktree) f += " · from WORKTREE " + Checkout;

            var tgt = VsTarget == "same" ? " — matches " + (TargetBranch.Length > 0 ? TargetBranch : "target")
                      : VsTarget == "differs" ? " — STALE: " + (TargetBranch.Length > 0 ? TargetBranch : "target") + " is " + TargetCommitShort
                      : " — target unknown, so whether this is current is NOT KNOWN";
            f += tgt;

            if (StartedBeforeCommit == true) f += " · STARTED BEFORE ITS OWN COMMIT — restart it";
            return f;
        }
    }

    public string BrushKey
    {
        get
        {
            // Every form of not knowing is coloured as a warning. MutedBrush is reached only when
            // the service is known, matches its target, is not a worktree and did not start before
            // its commit.
            if (State != Outcome.Reported || !Known || VsTarget == "unknown") return "WarnBrush";
            return Ghost || Stale || StartedBeforeCommit == true ? "WarnBrush" : "MutedBrush";
        }
    }

    public static ServiceVersionReading Parse(string? json)
    {
        try
        {
            // A null body becomes "", which JsonDocument.Parse rejects, so it lands in the catch
            // as Unreadable. Parse only ever yields Reported or Unreadable; NoEndpoint and
            // NoAnswer are never produced here.
            using var doc = JsonDocument.Parse(json ?? "");
            var r = doc.RootElement;
            string S(string k) => r.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";
            bool B(string k) => r.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.True;
            // S and B are called only after this check. TryGetProperty on a non-object element
            // throws, which would end in the catch anyway.
            if (r.ValueKind != JsonValueKind.Object) return new ServiceVersionReading { State = Outcome.Unreadable };

            // Stays null when the key is missing or not a boolean. That means "not stated", and
            // Line adds no restart warning for it.
            bool? started = null;
            if (r.TryGetProperty("startedBeforeCommit", out var sbc))
            {
                if (sbc.ValueKind == JsonValueKind.True) started = true;
                else if (sbc.ValueKind == JsonValueKind.False) started = false;
            }
            DateTime? startedAt = null;
            // RoundtripKind keeps a trailing Z or offset, so ToLocalTime converts correctly. A
            // timestamp with no zone is Unspecified, and ToLocalTime treats that as UTC.
            if (DateTime.TryParse(S("startedAt"), null, System.Globalization.DateTimeStyles.RoundtripKind, out var dt))
                startedAt = dt.ToLocalTime();

            // A body that names neither a version nor a commit answered, but not with a
            // version.
            if (S("version").Length == 0 && S("commit").Length == 0 && S("commitSource").Length == 0)
                return new ServiceVersionReading { State = Outcome.Unreadable };

            // A body with only commitSource still counts as Reported. With no commitShort it is
            // not Known, so Line shows COMMIT UNKNOWN and BrushKey warns. An absent vsTarget
            // becomes "unknown", which keeps Stale false.
            return new ServiceVersionReading
            {
                State = Outcome.Reported,
                Version = S("version"),
                CommitShort = S("commitShort"),
                Commit = S("commit"),
                GitDir = S("gitDir"),
                Branch = S("branch"),
                Checkout = S("checkout"),
                Worktree = B("worktree"),
                TargetBranch = S("targetBranch"),
                TargetCommitShort = S("targetCommitShort"),
                VsTarget = S("vsTarget").Length > 0 ? S("vsTarget") : "unknown",
                StartedBeforeCommit = started,
                StartedAt = startedAt,
                UnknownReason = S("unknownReason"),
            };
        }
        catch
        {
            return new ServiceVersionReading { State = Outcome.Unreadable };
        }
    }
}
