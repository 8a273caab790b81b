/*
 * Tests the Studio Control window against a fake hub. State builds the hub's JSON with two
 * machines and a track on air, and Hub serves that state and answers agent commands. The tests
 * walk DispatchFlow through arm, confirm, send and answer. The results array is shared between the
 * hub's command route and its state route under a lock, so a queued command shows up as a result
 * on the next state read.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace VallaVo.Manager.Tests;

/// <summary>The Studio Control window's state view and its two-step dispatch through the hub.</summary>
public class StudioControlTests
{
    /// <summary>
    /// Start time of the on-air track; the progress asserts count seconds from it.
    /// </summary>
    static readonly DateTime Start = new(2026, 12, 13, 10, 0, 0);

    /// <summary>Two machines: Studio A's agent offers two commands, one guarded by engine.exe.</summary>
    static string State(JsonArray results) => $$$"""
        {"meta":{"station":"WVVA","now":{{{DateTimeOffset.Now.ToUnixTimeMilliseconds()}}},"host":"hub","port":8104,
                 "guardedCommands":{"restart-engine":"engine.exe"}},
         "machines":[
           {"id":"studio-a","name":"Studio A","critical":true,"agentId":"a1","status":"online","office":"10.0.0.21","officePing":{"ok":true,"ms":2},
            "agent":{"online":true,"claudeVersion":"1.0.3","watch":{"engine.exe":true},
                     "commands":[{"id":"restart-engine","label":"Restart engine","confirm":true},{"id":"flush-dns","label":"Flush DNS"}],
                     "results":{{{results.ToJsonString()}}}}},
           {"id":"prod-1","name":"Prod 1","agentId":"a2","status":"offline","agent":{"online":false}}],
         "djb":{"reachable":true,"nowPlaying":{"current":{"artist":"Band","title":"Song","duration":"3:30","cut":"101",
                "start":"{{{Start.ToString("M/d/yyyy h:mm:ss tt", CultureInfo.GetCultureInfo("en-US"))}}}","category":"MUS"} } } }
        """;

    [Fact]
    public void State_document_gives_on_air_and_each_machines_commands_with_their_guard()
    {
        // An empty results array: no agent results yet.
        var s = HubStateDoc.Parse(State([]));
        Assert.True(s.Ok);
        Assert.Equal("WVVA — production room ops dashboard", StudioControlView.Subline(s));

        // 126 s into a 3:30 track, 210 s, is 60 %; Left reads "2:06", which is those 126 s as
        // minutes and seconds.
        var onAir = StudioControlView.OnAir(s, Start.AddSeconds(126));
        Assert.Equal(("Song", "Band"), (onAir.Title, onAir.Artist));
        Assert.Equal(60, onAir.Progress!.Pct, 3);
        Assert.Equal("2:06", onAir.Progress.Left);

        var a = StudioControlView.Machine(s, s.Machines[0], claudeTaskAllowed: true);
        var restart = a.Agent!.Commands.Single(c => c.Id == "restart-engine");
        // restart-engine takes its guard from meta.guardedCommands, is live because the agent's
        // watch has engine.exe true, and asks for confirmation through its own confirm flag.
        Assert.Equal(("engine.exe", true, true), (restart.GuardProc, restart.GuardLive, restart.MachineConfirm));
        // A command with no guard gets an empty guard process, not null.
        Assert.Equal("", a.Agent.Commands.Single(c => c.Id == "flush-dns").GuardProc);
        Assert.True(a.Agent.ClaudeTask);
        Assert.False(StudioControlView.Machine(s, s.Machines[0], claudeTaskAllowed: false).Agent!.ClaudeTask);
        // prod-1's agent has online false, so it reads Offline.
        Assert.True(StudioControlView.Machine(s, s.Machines[1], true).Agent!.Offline);
    }

    /// <summary>The hub's agent routes: token, guard, force, and the result on the next state.</summary>
    static Listener Hub(JsonArray results) => new((req, body) =>
    {
        // Checks run in order: the state GET needs no token, while other requests need x-hub-token
        // "tok" (else 401) and agent a1's command path (else 404), and restart-engine without
        // force gets a 409 guarded answer.
        var path = req.Url!.AbsolutePath;
        if (req.HttpMethod == "GET" && path == "/api/state") lock (results) return Listener.Text(200, State(results));
        if (req.Headers["x-hub-token"] != "tok") return Listener.Text(401, """{"error":"unauthorized"}""");
        if (path != "/api/agent/a1/command") return Listener.Text(404, """{"error":"agent not connected"}""");
        var cmd = JsonNode.Parse(body)!;
        if ((string?)cmd["cmd"] == "restart-engine" && cmd["force"] is null)
            return Listener.Text(409, """{"error":"guarded","guard":"engine.exe","message":"engine.exe is running on Studio A"}""");
        // Only a command that passes every check gets a result with a fixed time, which the next
        // state GET returns.
        lock (results) results.Add(new JsonObject { ["cmd"] = (string?)cmd["cmd"], ["ok"] = true, ["at"] = "10:00:05" });
        return Listener.Text(200, """{"ok":true}""");
    });

    [Fact]
    public async Task A_dispatch_is_armed_confirmed_queued_and_its_result_found_on_the_next_state()
    {
        using var hub = Hub([]);
        var cfg = new SuiteConfig { StudioControl = new() { HubUrl = hub.Origin + "/api/state" } };
        // HubOrigin cuts the configured state URL down to the hub's origin, where commands are
        // posted.
        var origin = HubDispatch.HubOrigin(HubDispatch.StateUrl(cfg), out _)!;
        using var client = HubDispatch.NewClient();
        var read = async () => HubStateDoc.Parse(await client.GetStringAsync(HubDispatch.StateUrl(cfg)));
        var now = DateTime.Now;
        var flow = new DispatchFlow();

        var doc = await read();
        // Arm returns null when the command is armed; a non-null return is the reason it is not,
        // as with a2 at the end of the next test.
        Assert.Null(flow.Arm(doc, "a1", "flush-dns", now));
        var (req, _) = flow.Confirm(now);
        // ResultsBefore takes the agent's results before the send; FindResult later gets this
        // snapshot together with the result key.
        var before = HubDispatch.ResultsBefore(doc, "a1");
        // The clock is passed as a function, so the answer is stamped with the test's now.
        var answer = await HubDispatch.SendAsync(client, origin, "tok", req!, () => now);
        flow.Answered(answer, now);
        Assert.Equal(HubVerdict.Queued, answer.Verdict);
        var entry = new DispatchJournalEntry { At = now, Request = req!, Answer = answer, ResultKey = HubDispatch.ResultKey(req!, answer), Before = before };
        // Until the next state read the entry has no result and says it is waiting.
        Assert.Equal("agent result: waiting for the machine's next report …", entry.ResultLine);
        entry.Result = HubDispatch.FindResult(await read(), "a1", entry.ResultKey, entry.Before);
        Assert.Equal("agent result: flush-dns ✓ ok at 10:00:05", entry.ResultLine);

        // A guarded command is refused first, then offered force:true, and only then queued.
        Assert.Null(flow.Arm(await read(), "a1", "restart-engine", now));
        // Arming a guarded command copies its guard process and whether that process is live into
        // the flow.
        Assert.Equal(("engine.exe", true), (flow.GuardProc, flow.GuardLive));
        var guarded = await HubDispatch.SendAsync(client, origin, "tok", flow.Confirm(now).Request!, () => now);
        flow.Answered(guarded, now);
        // The hub's 409 guarded answer moves the flow to Guarded, from which ConfirmForce builds a
        // request with force set.
        Assert.Equal((HubVerdict.Guarded, DispatchFlow.Stage.Guarded), (guarded.Verdict, flow.Now));
        var forced = flow.ConfirmForce(now).Request!;
        Assert.True(forced.Force);
        Assert.Equal(HubVerdict.Queued, (await HubDispatch.SendAsync(client, origin, "tok", forced, () => now)).Verdict);
        Assert.Contains(hub.Seen, s => s.Contains("\"force\":true"));
        // Were the forced send refused as guarded too, force is not offered again.
        flow.Answered(guarded, now);
        // Answering after the forced confirm ends at Answered, even for a guarded reply.
        Assert.Equal(DispatchFlow.Stage.Answered, flow.Now);
    }

    [Fact]
    public async Task A_refused_token_is_said_and_a_lapsed_arm_sends_nothing()
    {
        using var hub = Hub([]);
        var origin = new Uri(hub.Origin + "/");
        using var client = HubDispatch.NewClient();
        var doc = HubStateDoc.Parse(await client.GetStringAsync(hub.Origin + "/api/state"));
        var now = DateTime.Now;
        var flow = new DispatchFlow();

        Assert.Null(flow.Arm(doc, "a1", "flush-dns", now));
        // A wrong token gets the hub's 401, and the answer line gives the HTTP code and a
        // command-denied audit note.
        var denied = await HubDispatch.SendAsync(client, origin, "not-the-token", flow.Confirm(now).Request!, () => now);
        flow.Answered(denied, now);
        Assert.Equal(HubVerdict.Denied, denied.Verdict);
        Assert.StartsWith("HTTP 401 · hub audit: command-denied", denied.Line);

        // POSTs are counted here to show that the lapsed confirm below posts nothing.
        var posts = hub.Seen.Count(s => s.StartsWith("POST"));
        Assert.Null(flow.Arm(doc, "a1", "flush-dns", now));
        // Confirming one second past ArmLife gives no request and an expired reason, and the flow
        // falls back to Idle.
        var (late, why) = flow.Confirm(now + DispatchFlow.ArmLife + TimeSpan.FromSeconds(1));
        Assert.Null(late);
        Assert.Contains("expired", why);
        Assert.Equal(DispatchFlow.Stage.Idle, flow.Now);
        Assert.Equal(posts, hub.Seen.Count(s => s.StartsWith("POST")));
        // a2's agent is offline in the state, so Arm returns a reason instead of null.
        Assert.NotNull(flow.Arm(doc, "a2", "flush-dns", now));
    }
}
