/*
 * Checks the monitor's readings and how they turn into notifications. Parse methods turn library
 * JSON into readings, and probes read live Listener endpoints through an HttpClient with a short
 * timeout. SuiteSubjects.From maps a SuiteReading to keyed subjects, which
 * NotificationPolicy.Consider filters into notifications. The policy keeps per-key state between
 * calls, so the notification test feeds it readings at increasing times and expects output only
 * when a subject changes.
 */
namespace VallaVo.Manager.Tests;

/// <summary>The background monitor's readings and what reaches the tray's balloons.</summary>
public class MonitorTests
{
    /// <summary>
    /// A fixed base time, so the later times are exact minute offsets from it.
    /// </summary>
    static readonly DateTime T0 = new(2026, 12, 13, 10, 0, 0);

    [Fact]
    public void Registry_brief_parses_its_machines_and_names_a_body_that_is_no_registry()
    {
        var r = PlantRegistryReading.Parse("""
            {"set":true,"machines":[{"id":"studio-a","name":"Studio A","role":"on air","lan":"10.0.0.21","state":"active","host":"STUDIO-A"},
                                    {"id":"prod-1","name":"Prod 1"}]}
            """, T0);
        Assert.True(r.Reachable && r.Set);
        // Fields absent from a machine's JSON read as empty strings: the fifth field for studio-a
        // and Host for prod-1.
        Assert.Equal(new PlantRegistryReading.Machine("studio-a", "Studio A", "on air", "10.0.0.21", "", "active", "STUDIO-A"), r.Machines[0]);
        Assert.Equal("", r.Machines[1].Host);
        // Resolve with no override keeps the registry's machines in their listed order.
        Assert.Equal(["studio-a", "prod-1"], PlantSource.Resolve(r, null).Machines.Select(m => m.Id));

        // A JSON body without the registry's fields is no registry reading: Reachable is false and
        // the error says the library answered, which sets it apart from no answer at all.
        var notRegistry = PlantRegistryReading.Parse("""{"state":"ok"}""", T0);
        Assert.False(notRegistry.Reachable);
        Assert.StartsWith("the library answered", notRegistry.Error);
        // An error field in the body becomes the reading's Error word for word.
        Assert.Equal("registry locked", PlantRegistryReading.Parse("""{"error":"registry locked"}""", T0).Error);
    }

    [Fact]
    public async Task Traffic_readiness_reads_an_answer_and_says_why_when_there_is_none()
    {
        // Only the readiness path answers 200; every other path gets 404, which the second read
        // relies on.
        using var library = new Listener((req, _) => req.Url!.AbsolutePath == "/api/traffic/readiness"
            ? Listener.Text(200, """{"state":"markers","level":"warning","alert":true,"today":{"state":"markers","markers":3,"alert":true,"text":"3 markers"}}""")
            : Listener.Text(404, "{}"));
        var cfg = new SuiteConfig { StationIdentityUrl = library.Origin + "/api/station/identity?brief=1" };
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };

        // UrlFor keeps the origin of StationIdentityUrl and replaces its path and query with the
        // readiness path.
        var url = TrafficReadinessProbe.UrlFor(cfg);
        Assert.Equal(library.Origin + "/api/traffic/readiness", url);
        var read = await TrafficReadinessProbe.ReadAsync(http, url);
        Assert.True(read.Reachable);
        // level "warning" maps to NotifyLevel.Warn, and today's marker count comes through as 3.
        Assert.Equal(NotifyLevel.Warn, read.NotifyLevel);
        Assert.Equal(3, read.Today!.Markers);

        var missing = await TrafficReadinessProbe.ReadAsync(http, library.Origin + "/api/nothing");
        Assert.Equal("HTTP 404 from the library", missing.Error);
        // A port from FreePort with nothing listening gives a connection failure; the reading is
        // unreachable yet sits at NotifyLevel.Ok.
        var closed = await TrafficReadinessProbe.ReadAsync(http, $"http://127.0.0.1:{Listener.FreePort()}/api/traffic/readiness");
        Assert.False(closed.Reachable);
        Assert.StartsWith("the library is not answering", closed.Error);
        Assert.Equal(NotifyLevel.Ok, closed.NotifyLevel);
    }

    [Fact]
    public async Task Sync_service_read_counts_its_failures_and_a_closed_port_reads_down()
    {
        var now = DateTime.UtcNow;
        // /api/status answers with a status sample; any other path, the ledger query included,
        // gets a ledger of failures spread over five minutes.
        using var sync = new Listener((req, _) => req.Url!.AbsolutePath == "/api/status"
            ? Listener.Text(200, SyncSamples.Status(now))
            : Listener.Text(200, SyncSamples.FailedLedger(now, TimeSpan.FromMinutes(5))));
        var svc = new ServiceDef { Name = "Sync", Kind = "sync", ApiBase = sync.Origin };
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };

        // With no earlier reading the probe also fetches the ledger with n=1000; its three
        // failures of one job give Attention.
        var read = await SyncProbe.ReadAsync(http, svc, null, now);
        Assert.True(read.Answered);
        Assert.Equal(3, read.Failures.Count);
        Assert.All(read.Failures, f => Assert.Equal(("accuweather-wxb-3", "no-source-file", false), (f.Job, f.Reason, f.Refused)));
        Assert.Equal(PlantBoard.PlantSeverity.Attention, read.Severity);
        Assert.Contains(sync.Seen, s => s == "GET /api/ledger?n=1000");

        // The earlier reading passed in carries LastContactUtc forward when the service does not
        // answer.
        var down = await SyncProbe.ReadAsync(http, new ServiceDef { Name = "Sync", Kind = "sync", ApiBase = $"http://127.0.0.1:{Listener.FreePort()}" }, read, now);
        Assert.False(down.Reachable);
        Assert.StartsWith("nothing is listening", down.Error);
        Assert.Equal(read.LastContactUtc, down.LastContactUtc);
    }

    /// <summary>
    /// Runs every subject of one reading through the policy and keeps only those that produced a
    /// notification.
    /// </summary>
    static List<Notification> Consider(NotificationPolicy policy, SuiteReading r, DateTime now)
        => SuiteSubjects.From(r).Select(s => policy.Consider(s, now)).OfType<Notification>().ToList();

    static SuiteReading Services(bool engineUp)
    {
        var r = new SuiteReading();
        r.Services["Engine"] = engineUp;
        r.Services["Library"] = true;
        return r;
    }

    [Fact]
    public void A_service_going_down_notifies_once_and_its_recovery_notifies_again()
    {
        var policy = new NotificationPolicy();
        // The first reading, all up, sets the baseline and notifies nothing.
        Assert.Empty(Consider(policy, Services(true), T0));

        var down = Assert.Single(Consider(policy, Services(false), T0.AddMinutes(1)));
        Assert.Equal(("service:Engine", NotifyLevel.Critical), (down.Key, down.Level));
        // The same down state a minute later is not repeated.
        Assert.Empty(Consider(policy, Services(false), T0.AddMinutes(2)));

        // Recovery ten minutes after the drop notifies once, at Ok, under the same key.
        var back = Assert.Single(Consider(policy, Services(true), T0.AddMinutes(12)));
        Assert.Equal(("service:Engine", NotifyLevel.Ok), (back.Key, back.Level));
    }

    [Fact]
    public void Engine_state_and_updates_behind_are_subjects_of_their_own()
    {
        // renderer alive false makes the engine subject renderer-down at Critical; lastBeat is
        // 1000 behind now.
        var r = new SuiteReading { Engine = EngineReading.Parse("""{"now":100000,"renderer":{"alive":false,"lastBeat":99000}}""") };
        r.Updates.Add(("desk-tools", "2.0.0", "2.1.0"));
        var subjects = SuiteSubjects.From(r).ToDictionary(s => s.Key);
        Assert.Equal(("renderer-down", NotifyLevel.Critical), (subjects["engine"].State, subjects["engine"].Level));
        Assert.Equal((NotifyLevel.Info, NotifyAction.OpenUpdates), (subjects["updates"].Level, subjects["updates"].Action));
        // Worst is the highest level across the subjects, here the engine's Critical over the
        // updates' Info.
        Assert.Equal(NotifyLevel.Critical, r.Worst());

        // EngineUnreachable alone still gives an engine subject, in state unreachable.
        var unreachable = new SuiteReading { EngineUnreachable = true };
        Assert.Equal("unreachable", SuiteSubjects.From(unreachable).Single(s => s.Key == "engine").State);
    }

    [Fact]
    public void Demo_cases_reach_the_notifier_as_their_readings_would()
    {
        var now = DateTime.Now;
        // Demo readings chosen by case name: logdiff-air reads Warn and integrity-onair Critical,
        // while an unknown name such as "anything" below gives subjects that are all Ok.
        var air = new SuiteReading { LogDiff = LogDiffProbe.Demo("logdiff-air", now), Integrity = LogIntegrityProbe.Demo("integrity-onair", now) };
        var subjects = SuiteSubjects.From(air).ToDictionary(s => s.Key);
        Assert.Equal(NotifyLevel.Warn, subjects[LogDiffView.SubjectKey].Level);
        Assert.Equal(NotifyLevel.Critical, subjects["log:integrity"].Level);
        // One warning today with tomorrow ok gives a title naming today.
        var todayToReview = LogIntegrityReading.Parse("""{"state":"findings","level":"warning","today":{"state":"findings","warn":1,"text":"1 to review"},"tomorrow":{"state":"ok"}}""", now);
        Assert.Equal("A log change to review (today)", LogIntegrityView.Subject(todayToReview)!.Title);
        Assert.Equal("failed", TomorrowLogView.View(TomorrowLogProbe.Demo("tomorrow-failed", now)).title);

        var healthy = new SuiteReading { LogDiff = LogDiffProbe.Demo("anything", now), Integrity = LogIntegrityProbe.Demo("anything", now) };
        Assert.All(SuiteSubjects.From(healthy), s => Assert.Equal(NotifyLevel.Ok, s.Level));
    }
}
