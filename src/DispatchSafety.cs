using System.Net.Http;

namespace VallaVo.Manager;

/// <summary>A whitelisted command, or a Claude task.</summary>
public enum DispatchKind { Command, Claude }

/// <summary>How the hub answered one send (see <see cref="HubDispatch.Interpret"/>).</summary>
public enum HubVerdict { Queued, Guarded, Denied, Rejected, BadRequest, Unexpected, NoAnswer }

/// <summary>
/// One dispatch a human has <b>filled in and reviewed</b>. Exactly one human action
/// makes one request: <c>POST /api/agent/&lt;id&gt;/command</c> carrying
/// <c>{"cmd": "&lt;command id&gt;"}</c>, or <c>POST /api/agent/&lt;id&gt;/claude</c> carrying the prompt.
/// </summary>
public sealed record DispatchRequest(DispatchKind Kind, string AgentId, string Cmd, string Label,
    bool Force, string? Prompt, string MachineName);

/// <summary>The hub's plain answer to one send, judged the way the operator must read it.</summary>
public sealed class HubAnswer
{
    public HubVerdict Verdict { get; init; }
    public int? Status { get; init; }
    public string Body { get; init; } = "";
    /// <summary>What the hub's audit recorded for this send.</summary>
    public string Audit { get; init; } = "";
    public string Message { get; init; } = "";
    public string? Guard { get; init; }
    public string? JobId { get; init; }
    public DateTime At { get; init; }

    /// <summary>
    /// For example: "HTTP 409 · hub audit: command-blocked · guarded". A NoAnswer carries no
    /// Status, so its line starts "no HTTP answer".
    /// </summary>
    public string Line
    {
        get
        {
            return (Status is { } c ? $"HTTP {c}" : "no HTTP answer")
                + (Audit.Length > 0 ? " · hub audit: " + Audit : "")
                + (Message.Length > 0 ? " · " + Message : "");
        }
    }
}

/// <summary>
/// Everything the operator does between "I wrote a command" and "the hub said". This is the whole
/// set of ways a dispatch may leave the desk:
///
/// <list type="bullet">
/// <item>the command's own button → <see cref="Arm"/> names it, from the agent's offered commands</item>
/// <item>the confirm step → <see cref="Confirm"/> returns the armed request, unforced, while the
/// arm is still fresh</item>
/// <item>only after the hub returns 409 <c>guarded</c> → <see cref="ConfirmForce"/> offers
/// <c>force:true</c>, as its own armed step, on the same clock as the arm</item>
/// </list>
/// </summary>
public sealed class DispatchFlow
{
    /// <summary>
    /// The flow runs Idle → Armed → Sending → Answered. An unforced guarded answer goes to Guarded
    /// instead, and from there ConfirmForce leads back to Sending, then Answered.
    /// </summary>
    public enum Stage { Idle, Armed, Sending, Guarded, Answered }

    /// <summary>An armed command that sits unsent this long is treated as changed its mind.</summary>
    public static readonly TimeSpan ArmLife = TimeSpan.FromSeconds(30);

    public Stage Now { get; private set; }
    public DispatchRequest? Pending { get; private set; }
    /// <summary>
    /// This is set at arm time and again on a guarded answer. Expiry uses a strict '&gt;', so at
    /// exactly 30 s the arm is still good. Only Armed and Guarded can expire.
    /// </summary>
    public DateTime ArmedAt { get; private set; }
    public HubAnswer? Last { get; private set; }

    public string GuardProc { get; private set; } = "";
    public bool GuardLive { get; private set; }
    public bool MachineConfirm { get; private set; }

    /// <summary>True once the arm window has lapsed - checked before every confirm.</summary>
    public bool Expired(DateTime now) => Now is Stage.Armed or Stage.Guarded && now - ArmedAt > ArmLife;

    /// <summary>
    /// Arm one command the machine's agent offers. The guard process comes from the hub's own
    /// guarded list, and whether it is live from the agent's watch list; nothing is sent here.
    /// </summary>
    public string? Arm(HubStateDoc doc, string agentId, string cmdId, DateTime now)
    {
        // Arming while Armed, Guarded or Answered replaces the pending request and clears Last.
        // Only an in-flight send blocks it.
        if (Now == Stage.Sending) return "a dispatch is already on its way — wait for the hub's answer";
        if (doc is null || !doc.Ok)
            return "the hub is not answering — nothing can be armed against a state this window cannot see";

        var row = doc.MachineByAgent(agentId);
        if (row is null) return "the hub lists no machine with agent '" + agentId + "'";
        if (row.Agent is null || !row.Agent.Online)
            return row.Name + "'s agent is not reporting — a command would sit in the hub's queue for a machine that is not listening";

        // The desk takes its button list from the hub's own answer, not from a list frozen here -
        // so a command the hub does not publish is refused at the desk, before the hub has to.
        var offered = row.Agent.Commands.FirstOrDefault(c => c.Id == cmdId);
        if (offered is null)
            return row.Name + "'s agent does not offer '" + cmdId + "' — only the commands its own whitelist advertises can be sent";

        // The hub's own guarded list names the process that guards this command.
        doc.Meta.Guarded.TryGetValue(cmdId, out var fence);
        GuardProc = fence ?? "";
        // The guard counts as live only when the watch state is exactly true. Unknown reads as not
        // live.
        GuardLive = fence is not null && row.Agent.WatchState(fence) == true;

        MachineConfirm = offered.Confirm;
        // An empty label falls back to the command id. An arm is always unforced.
        Pending = new DispatchRequest(DispatchKind.Command, agentId,
            cmdId, offered.Label.Length > 0 ? offered.Label : cmdId, false, null, row.Name);
        ArmedAt = now;
        Now = Stage.Armed;
        Last = null;
        return null;
    }

    public string? ArmClaude(HubStateDoc doc, string agentId, string prompt, bool allowed, DateTime now)
    {
        if (Now == Stage.Sending) return "a dispatch is already on its way — wait for the hub's answer";
        // The desk switch is checked before any hub state, so a disabled desk refuses even while
        // the hub is down.
        if (!allowed) return "CLAUDE TASK is switched off on this desk (studioControl.claudeTask: false)";
        if (doc is null || !doc.Ok) return "the hub is not answering";
        var row = doc.MachineByAgent(agentId);
        if (row is null) return "the hub lists no machine with agent '" + agentId + "'";
        if (row.Agent is null || !row.Agent.Online) return row.Name + "'s agent is not reporting";
        if (row.Agent.ClaudeVersion.Length == 0)
            return row.Name + " has no Claude Code installed (its agent says so)";

        // The trimmed prompt is what gets sent, and the length limit applies after trimming.
        var p = (prompt ?? "").Trim();
        if (p.Length == 0) return "describe the work first — an empty task is not sent";
        if (p.Length > HubDispatch.MaxPrompt)
            return $"the task is longer than the hub accepts ({HubDispatch.MaxPrompt:n0} characters)";

        GuardProc = "";
        GuardLive = false;
        MachineConfirm = true; // the typed confirm IS the approval step; there is nothing for the machine to re-ask
        Pending = new DispatchRequest(DispatchKind.Claude, agentId,
            "claude", "CLAUDE TASK", false, p, row.Name);
        ArmedAt = now;
        Now = Stage.Armed;
        Last = null;
        return null;
    }

    public (DispatchRequest? Request, string? RefusedWhy) Confirm(DateTime now)
    {
        // Confirm works only from Armed. After a guarded refusal the only path forward is
        // ConfirmForce.
        if (Now != Stage.Armed || Pending is null)
            return (null, "nothing is armed — press the command's own button first");
        if (Expired(now))
        {
            // An expired arm is cleared, so the button must be pressed again rather than the
            // confirm retried.
            Reset();
            return (null, $"the arm expired after {ArmLife.TotalSeconds:0} s — press the command's button again");
        }

        Now = Stage.Sending;
        return (Pending with { Force = false }, null);
    }

    /// <summary>Offer <c>force:true</c> - only after the hub refused THIS command as guarded.</summary>
    public (DispatchRequest? Request, string? RefusedWhy) ConfirmForce(DateTime now)
    {
        if (Now != Stage.Guarded || Pending is null || Last?.Verdict != HubVerdict.Guarded)
            return (null, "force is offered only after the hub refused this command as guarded");
        if (Expired(now))
        {
            Reset();
            return (null, $"the offer expired after {ArmLife.TotalSeconds:0} s — start again");
        }

        Now = Stage.Sending;
        Pending = Pending with { Force = true };
        return (Pending, null);
    }

    public void Answered(HubAnswer a, DateTime now)
    {
        Last = a;
        // A guarded answer to an already forced send goes to Answered, so force is offered at most
        // once per arm. Interpret never returns Guarded for a Claude task.
        if (a.Verdict == HubVerdict.Guarded && Pending is not null && !Pending.Force)
        {
            Now = Stage.Guarded; // the only stage in which ConfirmForce returns a request
            ArmedAt = now;       // the force offer lapses on the same 30 s clock as the arm
        }
        else
        {
            Now = Stage.Answered;
        }
    }

    public void Cancel() => Reset();

    void Reset()
    {
        Now = Stage.Idle;
        // Reset leaves Last and ArmedAt in place. Expired stays false anyway because the stage is
        // Idle.
        Pending = null;
        GuardProc = "";
        GuardLive = false;
        MachineConfirm = false;
    }
}

/// <summary>
/// What the desk did with one command, and where the machine's own account of it will be found:
/// a record under <see cref="ResultKey"/> in the agent's result ring that was not in
/// <see cref="Before"/>.
/// </summary>
public sealed class DispatchJournalEntry
{
    public DateTime At { get; init; }
    public required DispatchRequest Request { get; init; }
    public required HubAnswer Answer { get; set; }
    public string ResultKey { get; init; } = "";
    /// <summary>Results the agent already held when this was sent - only a NEW record of this command counts.</summary>
    public HashSet<string> Before { get; init; } = [];
    public HubResult? Result { get; set; }
    public DateTime? ResultAt { get; set; }

    /// <summary>
    /// Times use 24-hour HH:mm:ss. For example: "14:02:07  Studio A (a1)  ·  Restart [restart]  ·
    /// FORCED".
    /// </summary>
    public string Head =>
        $"{At:HH:mm:ss}  {Request.MachineName} ({Request.AgentId})  ·  {(Request.Kind == DispatchKind.Claude ? "CLAUDE TASK" : Request.Label + " [" + Request.Cmd + "]")}" +
        (Request.Force ? "  ·  FORCED" : "");

    /// <summary>
    /// Only a Queued answer gets a result line. Every other verdict, NoAnswer included, shows an
    /// empty string here.
    /// </summary>
    public string ResultLine => Answer.Verdict switch
    {
        HubVerdict.Queued => Result is null
            ? "agent result: waiting for the machine's next report …"
            : $"agent result: {Result.Cmd} {(Result.Ok ? "✓ ok" : "✗ failed")} at {Result.At}"
                + (Result.Err.Length > 0 ? " — " + Result.Err : ""),
        _ => ""
    };
}
