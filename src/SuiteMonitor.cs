using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace VallaVo.Manager;

/// <summary>
/// On a 5-second UI-thread timer it probes each service's health port and,
/// for the service that exposes one, the engine status feed. Readings are
/// published on the dispatcher thread.
/// </summary>
public sealed partial class SuiteMonitor
{
    private readonly SuiteConfig _cfg;
    /// <summary>
    /// The "timed out after 3s" text in PollPlantAsync mirrors the 3 s timeout on _hub, so change
    /// both together.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(3) };
    private readonly HttpClient _hub = new() { Timeout = TimeSpan.FromSeconds(3) };
    private readonly DispatcherTimer _health;
    private readonly DispatcherTimer _updates;
    private readonly NotificationPolicy _policy = new();

    /// <summary>
    /// Reentry guards. Ticks and the awaits after them run on the dispatcher thread, so a tick that
    /// arrives while a pass is still running is dropped rather than overlapped.
    /// </summary>
    private bool _busy;
    private bool _updatesBusy;

    public SuiteReading Latest { get; private set; } = new();

    /// <summary>Raised with every published reading.</summary>
    public event System.Action<SuiteReading>? Read;

    /// <summary>Raised for each notification the policy lets through.</summary>
    public event System.Action<Notification>? Notify;

    /// <summary>Holds notifications for the given grace period.</summary>
    public void HoldNotificationsFor(System.TimeSpan grace)
    {
        // A zero or negative grace is ignored and leaves any current hold as it is. A positive
        // grace replaces the hold, even if that shortens it. Example: at 10:00, a 5-minute grace
        // holds until 10:05.
        if (grace > System.TimeSpan.Zero)
            _policy.HoldUntil = System.DateTime.Now + grace;
    }

    /// <summary>When the current hold ends, or null when none is active.</summary>
    public System.DateTime? NotificationsHeldUntil =>
        _policy.HoldUntil is { } until && System.DateTime.Now < until ? until : null;

    /// <summary>Timer sampling the plant hub only - started only when a
    /// hub URL is configured.</summary>
    private readonly DispatcherTimer _plant;
    private bool _plantBusy;

    /// <summary>When the hub was last reachable.</summary>
    private System.DateTime? _plantLastContact;
    private PlantReading? _plantReading;
    private TomorrowLogReading? _tomorrow;
    private TrafficReadinessReading? _traffic;
    private LogDiffReading? _logDiff;
    private LogIntegrityReading? _integrity;

    // The station identity reading: every 60 s, no backoff.
    private StationIdentityReading? _station;
    private System.DateTime? _stationAt;
    private System.DateTime _tomorrowAt = System.DateTime.MinValue;
    private System.DateTime _trafficAt = System.DateTime.MinValue;
    private System.DateTime _logDiffAt = System.DateTime.MinValue;
    private System.DateTime _integrityAt = System.DateTime.MinValue;

    /// <summary>The plant registry brief: every 60 s, only when a plant is
    /// configured.</summary>
    private PlantRegistryReading? _registry;
    private System.DateTime? _registryAt;

    /// <summary>The per-machine drift reading - volatile, written by a
    /// background continuation.</summary>
    private volatile MachineDriftReading? _drift;
    private System.DateTime? _driftAt;

    /// <summary>
    /// Used only for the full registry drift read, which gets a longer timeout than the 3 s probes.
    /// </summary>
    private readonly HttpClient _slow = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>Last reading per sync service, passed back to its next read.</summary>
    private readonly Dictionary<string, SyncReading> _syncPrev =
        new(System.StringComparer.Ordinal);

    /// <summary>Last parsed version per service and when it was read:
    /// reused while younger than VersionTtl, and kept when a later probe
    /// gets no parsed answer.</summary>
    private readonly Dictionary<string, (ServiceVersionReading Version, System.DateTime ReadAt)>
        _versions = new(System.StringComparer.Ordinal);

    /// <summary>How long an answered version is reused before re-reading.
    /// A version changes on install, not on a reading cadence.</summary>
    private static readonly System.TimeSpan VersionTtl = System.TimeSpan.FromMinutes(2);

    public SuiteMonitor(SuiteConfig cfg)
    {
        _cfg = cfg;
        _health = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(5) };
        // The task is discarded. A pass longer than 5 s makes later ticks return at once through
        // _busy.
        _health.Tick += (_, _) => _ = PollHealthAsync();

        _updates = new DispatcherTimer { Interval = System.TimeSpan.FromHours(6) };
        _updates.Tick += (_, _) => _ = CheckUpdatesAsync();

        _plant = new DispatcherTimer
        {
            Interval = System.TimeSpan.FromSeconds(PlantIntervalSeconds(cfg))
        };
        _plant.Tick += (_, _) => _ = PollPlantAsync();
    }

    /// <summary>
    /// A missing, zero or negative PollSeconds gives 20 s. Example: 0 → 20, 45 → 45.
    /// </summary>
    private static int PlantIntervalSeconds(SuiteConfig cfg) =>
        (cfg.Plant?.PollSeconds ?? 0) > 0 ? cfg.Plant!.PollSeconds!.Value : 20;

    public void Start()
    {
        _health.Start();
        _updates.Start();
        if (_cfg.Plant != null && !string.IsNullOrWhiteSpace(_cfg.Plant.HubUrl))
        {
            // The plant timer runs only when a hub URL is set. The immediate poll avoids waiting
            // one whole interval for the first reading.
            _plant.Start();
            _ = PollPlantAsync();
        }
        // DispatcherTimer first fires after its interval, so the first health pass is started
        // here.
        _ = PollHealthAsync();

        // A one-shot 25 s deferred first update check, then the 6 h ticker alone.
        var deferred = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(25) };
        deferred.Tick += (_, _) =>
        {
            // Stopping inside the tick makes this timer fire only once.
            deferred.Stop();
            _ = CheckUpdatesAsync();
        };
        deferred.Start();
    }

    public void Stop()
    {
        _health.Stop();
        _updates.Stop();
        _plant.Stop();
    }

    /// <summary>One plant reading from the hub. A hub that answers but
    /// reports itself unhealthy still publishes; a failed read becomes a
    /// failed reading carrying the last contact time.</summary>
    public async Task PollPlantAsync()
    {
        if (_plantBusy) return;
        var url = _cfg.Plant?.HubUrl;
        if (string.IsNullOrWhiteSpace(url)) return;

        _plantBusy = true;
        try
        {
            // Taken before the request, so a successful read records when it was started.
            var now = System.DateTime.Now;
            PlantReading reading;
            try
            {
                var body = await _hub.GetStringAsync(url);
                reading = PlantReading.Parse(body, now, _plantLastContact);
            }
            catch (TaskCanceledException)
            {
                reading = PlantReading.Failed("timed out after 3s", now, _plantLastContact);
            }
            catch (System.Exception ex)
            {
                reading = PlantReading.Failed(ex.Message, now, _plantLastContact);
            }

            // Only an Ok reading moves the last-contact time forward.
            if (reading.Ok)
            {
                _plantLastContact = now;
            }
            else
            {
                // A non-Ok reading, parsed or failed, carries the last good contact, which this
                // pass did not advance.
                reading.LastContact = _plantLastContact;
                // The failure reason is traced to bcm-trace.log.
                try
                {
                    // A failure to write the trace is swallowed so the reading is still published.
                    var trace = Path.Combine(Path.GetTempPath(), "bcm-trace.log");
                    File.AppendAllText(trace, $"{now:HH:mm:ss.fff} plant poll FAILED url={url} :: {reading.Error}{System.Environment.NewLine}");
                }
                catch
                {
                }
            }

            _plantReading = reading;
            // Written into the current Latest so a plant change shows between health passes. The
            // next health pass copies _plantReading into its new reading.
            Latest.Plant = reading;
            Read?.Invoke(Latest);
        }
        finally
        {
            _plantBusy = false;
        }
    }

    /// <summary>One health pass: ports, versions (reused until 2 minutes
    /// old), the engine status feed and the sync services, plus the
    /// readings that run on their own slower cadences.</summary>
    public async Task PollHealthAsync()
    {
        if (_busy) return;
        _busy = true;
        try
        {
            var r = new SuiteReading();

            // Started before the sequential port loop so the sync reads overlap it.
            var syncReads = StartSyncReads(_cfg.Services, _http, _syncPrev);

            // Tomorrow's log: its own 30 s cadence.
            System.Threading.Tasks.Task<TomorrowLogReading>? tomorrowRead = null;
            // The stamp starts at MinValue, so the first pass is always due. It is set when the
            // read starts, so a slow or failed read waits a full 30 s before it is tried again.
            if (System.DateTime.Now - _tomorrowAt >= System.TimeSpan.FromSeconds(30))
            {
                _tomorrowAt = System.DateTime.Now;
                var tomorrowUrl = TomorrowLogProbe.UrlFor(_cfg);
                // --demo CASE: the emulator's fixtures stand in for this read and the two below.
                tomorrowRead = App.DemoCase is { } demo
                    ? Task.FromResult(TomorrowLogProbe.Demo(demo, System.DateTime.Now))
                    : Task.Run(() => TomorrowLogProbe.ReadAsync(_http, tomorrowUrl));
            }

            // Traffic readiness: its own 60 s cadence.
            System.Threading.Tasks.Task<TrafficReadinessReading>? trafficRead = null;
            if (System.DateTime.Now - _trafficAt >= System.TimeSpan.FromSeconds(60))
            {
                _trafficAt = System.DateTime.Now;
                var trafficUrl = TrafficReadinessProbe.UrlFor(_cfg);
                trafficRead = Task.Run(() => TrafficReadinessProbe.ReadAsync(_http, trafficUrl));
            }

            // Log difference: its own 60 s cadence.
            System.Threading.Tasks.Task<LogDiffReading>? logDiffRead = null;
            if (System.DateTime.Now - _logDiffAt >= System.TimeSpan.FromSeconds(60))
            {
                _logDiffAt = System.DateTime.Now;
                // Set before the read starts so the reading uses the current setting. A null
                // setting counts as false.
                LogDiffReading.AirIsCritical = _cfg.LogDiffAirCritical ?? false;
                var logDiffUrl = LogDiffProbe.UrlFor(_cfg);
                logDiffRead = App.DemoCase is { } demo
                    ? Task.FromResult(LogDiffProbe.Demo(demo, System.DateTime.Now))
                    : Task.Run(() => LogDiffProbe.ReadAsync(_http, logDiffUrl));
            }

            // Log integrity: its own 60 s cadence.
            System.Threading.Tasks.Task<LogIntegrityReading>? integrityRead = null;
            if (System.DateTime.Now - _integrityAt >= System.TimeSpan.FromSeconds(60))
            {
                _integrityAt = System.DateTime.Now;
                var integrityUrl = LogIntegrityProbe.UrlFor(_cfg);
                integrityRead = App.DemoCase is { } demo
                    ? Task.FromResult(LogIntegrityProbe.Demo(demo, System.DateTime.Now))
                    : Task.Run(() => LogIntegrityProbe.ReadAsync(_http, integrityUrl));
            }

            var now = System.DateTime.Now;

            // Station identity: its own 60 s cadence, no backoff.
            System.Threading.Tasks.Task<StationIdentityReading>? stationRead = null;
            // A missing station reading counts as unreachable.
            if (PlantRegistryProbe.Due(_stationAt, _station?.Reachable == true, now,
                  basic: System.TimeSpan.FromSeconds(60), backoff: System.TimeSpan.Zero))
            {
                _stationAt = now;
                var stationUrl = StationIdentityProbe.UrlFor(_cfg);
                stationRead = Task.Run(() => StationIdentityProbe.ReadAsync(_http, stationUrl));
            }

            // Plant registry brief every 60 s and per-machine drift every
            // 5 minutes (1-minute backoff) - only when a plant is configured.
            System.Threading.Tasks.Task<PlantRegistryReading>? registryRead = null;
            System.Threading.Tasks.Task<MachineDriftReading>? driftRead = null;
            if (_cfg.Plant is not null)
            {
                if (PlantRegistryProbe.Due(_registryAt, _registry?.Reachable == true, now,
                      basic: System.TimeSpan.FromSeconds(60),
                      backoff: System.TimeSpan.Zero))
                {
                    _registryAt = now;
                    var registryUrl = PlantRegistryProbe.BriefUrl(_cfg);
                    registryRead = Task.Run(() => PlantRegistryProbe.ReadAsync(_http, registryUrl));
                }

                // The drift read runs on the 10 s _slow client.
                if (PlantRegistryProbe.Due(_driftAt, _drift?.Reachable == true, now,
                      basic: System.TimeSpan.FromMinutes(5), backoff: System.TimeSpan.FromMinutes(1)))
                {
                    _driftAt = now;
                    var driftUrl = PlantRegistryProbe.FullUrl(_cfg);
                    driftRead = Task.Run(() => PlantRegistryProbe.ReadDriftAsync(_slow, driftUrl));
                }
            }

            foreach (var svc in _cfg.Services)
            {
                // Sync services are read by their own tasks, started above.
                if (svc.IsSync) continue;

                // Ports are probed one after another, each for up to 800 ms or 2.5 s, so several
                // down services can stretch a pass past 5 s.
                var up = await PortUpAsync(svc.Port, svc.Host);
                r.Services[svc.Name] = up;
                if (up) r.Versions[svc.Name] = await VersionAsync(svc);
                else _versions.Remove(svc.Name);
            }

            // Engine status, only when a service has a status URL: an
            // unreadable feed marks the engine unreachable rather than idle.
            var engineSvc = _cfg.Services.FirstOrDefault(s => !string.IsNullOrEmpty(s.StatusUrl));
            // Only the first service with a status URL is read.
            if (engineSvc != null)
            {
                try
                {
                    var body = await _http.GetStringAsync(engineSvc.StatusUrl!);
                    r.Engine = EngineReading.Parse(body);
                    // A body that does not parse counts as unreachable, not idle.
                    r.EngineUnreachable = r.Engine is null;
                }
                catch
                {
                    r.EngineUnreachable = true;
                }
            }

            foreach (var (name, read) in syncReads)
            {
                // These tasks never fault, because StartSyncReads turns any exception into an
                // unreachable reading.
                var state = await read;
                // The reading is kept so the next pass can hand it to SyncProbe as the previous
                // one.
                _syncPrev[name] = state;
                r.Services[name] = state.Reachable;
                r.Sync[name] = state;
            }

            // When a read was not due this pass, the last result is published again.
            if (tomorrowRead is not null) _tomorrow = await tomorrowRead;
            r.Tomorrow = _tomorrow;

            if (trafficRead is not null) _traffic = await trafficRead;
            r.Traffic = _traffic;

            if (logDiffRead is not null) _logDiff = await logDiffRead;
            r.LogDiff = _logDiff;

            if (integrityRead is not null) _integrity = await integrityRead;
            r.Integrity = _integrity;

            if (stationRead is not null) _station = await stationRead;
            r.Station = _station;

            if (registryRead is not null) _registry = await registryRead;
            r.Registry = _registry;

            // Not awaited: the drift reading lands whenever its read
            // completes and is published on a later pass.
            if (driftRead is not null) driftRead.ContinueWith(t => { if (t.Status == System.Threading.Tasks.TaskStatus.RanToCompletion) _drift = t.Result; }, System.Threading.Tasks.TaskScheduler.Default);
            r.Drift = _drift;

            r.Plant = _plantReading;

            // Update verdicts come from the 6-hour check. Each new reading copies them forward just
            // before it is published, so a check that ended during this pass is kept.
            r.UpdatesChecked = Latest.UpdatesChecked;
            r.Updates.AddRange(Latest.Updates);

            // Latest is replaced, not mutated, so a handler holding the previous reading keeps a
            // consistent snapshot.
            Latest = r;
            Read?.Invoke(r);
            Dispatch(r);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>One service's version: a cached answer younger than the
    /// TTL, else a fresh read; when that read is not parsed, the last
    /// known answer if any.</summary>
    private async Task<ServiceVersionReading> VersionAsync(ServiceDef svc)
    {
        // Example: a version read at 10:00:00 is reused until just before 10:02:00.
        if (_versions.TryGetValue(svc.Name, out var cached)
            && System.DateTime.Now - cached.ReadAt < VersionTtl)
        {
            return cached.Version;
        }

        var fresh = await FetchVersionAsync(svc, _http);
        // Only a parsed answer is cached. A kept answer does not get a fresh timestamp, so every
        // pass retries until one parses.
        if (fresh.State == ServiceVersionReading.Outcome.Reported)
        {
            _versions[svc.Name] = (fresh, System.DateTime.Now);
        }
        else if (_versions.TryGetValue(svc.Name, out var kept))
        {
            // No answer this time: keep the old figure.
            return kept.Version;
        }
        // With nothing cached, a NoEndpoint, Unreadable or NoAnswer outcome is returned and not
        // stored.
        return fresh;
    }

    /// <summary>One pass of the update probe, on its own 6-hour ticker:
    /// pull the catalog, read each present package's installed version,
    /// publish the packages that answer older.</summary>
    public async Task CheckUpdatesAsync()
    {
        // With no update settings, updates are never checked.
        if (_updatesBusy || _cfg.Updates is null) return;
        _updatesBusy = true;
        try
        {
            var releases = await UpdatesCore.FetchCatalogAsync(_cfg.Updates);
            var behind = new List<(string, string, string)>();
            foreach (var release in releases)
            {
                var installed = UpdatesCore.Detect(_cfg.Updates, release.Package);
                // Packages that are not installed are skipped, never reported.
                if (!installed.Present) continue;
                var verdict = UpdateProbe.Compare(release, installed.Version);
                if (verdict.Behind) behind.Add((release.Package, verdict.Local, verdict.Latest));
            }

            // Latest is changed in place, and only after the catalogue fetch succeeds. A failure
            // leaves the earlier verdicts and the flag untouched.
            Latest.Updates.Clear();
            Latest.Updates.AddRange(behind);
            Latest.UpdatesChecked = true;
            Read?.Invoke(Latest);
            Dispatch(Latest);
        }
        catch
        {
            // Offline is normal, not an error: the pane keeps its last verdicts.
        }
        finally
        {
            _updatesBusy = false;
        }
    }

    /// <summary>The known suite subjects, each run through its own policy gate.</summary>
    private void Dispatch(SuiteReading r)
    {
        var now = System.DateTime.Now;
        foreach (var subject in SuiteSubjects.From(r))
        {
            // The policy decides, per subject and time, whether a note passes or is held.
            var note = _policy.Consider(subject, now);
            if (note is not null) Notify?.Invoke(note);
        }
    }
}
