using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace VallaVo.Manager;

// ============================================================================
// Hub.cs — the contract with the hub's fleet /state.json.
//
// Every key the manager reads out of the hub's document is defined here.
//
// Everything is tolerant. A key renamed, removed, or never written parses to
// null / empty — NEVER a crash: an unreadable field is "unknown".
//
// One deliberate asymmetry: engine.mode is hub INTENT, not observed reality.
// ============================================================================

/// <summary>
/// One cart-metadata block — a DJB nowPlaying.current / nowPlaying.next.
/// </summary>
public sealed class HubCut
{
    public string Artist { get; set; } = "";
    public string Title { get; set; } = "";

    /// <summary>Cart length as text.</summary>
    public string Duration { get; set; } = "";
    public string Cut { get; set; } = "";

    /// <summary>On-air start as text.</summary>
    public string Start { get; set; } = "";
    public string Category { get; set; } = "";

    /// <summary>
    /// Duration, Start and Category are ignored here. A cut with only a start time or category is
    /// still Blank.
    /// </summary>
    public bool Blank => Artist.Length == 0 && Title.Length == 0 && Cut.Length == 0;
}

/// <summary>
/// djb — the radio head as the hub reports it.
/// </summary>
public sealed class HubDjb
{
    /// <summary>null = never polled.</summary>
    public bool? Reachable { get; set; }

    /// <summary>DJB's raw error text.</summary>
    public string Error { get; set; } = "";

    /// <summary>null = no now-playing block this poll.</summary>
    public HubCut? Current { get; set; }
    public HubCut? Next { get; set; }
    public bool HasTracker { get; set; }

    /// <summary>The tracker's countdown text, or "".</summary>
    public string TrackerCountdown { get; set; } = "";
    public string TrackerCart { get; set; } = "";

    /// <summary>The tracker's mode label.</summary>
    public string TrackerMode { get; set; } = "";
    public string Version { get; set; } = "";
    public double? LastActivityAt { get; set; }
    public string ScheduleDate { get; set; } = "";

    /// <summary>
    /// The automation record DJB reports.
    /// </summary>
    public bool HasAutomation { get; set; }
    public string AutomationState { get; set; } = "";
    public string AutomationText { get; set; } = "";

    /// <summary>Where the automation words come from.</summary>
    public string AutomationSource { get; set; } = "";

    /// <summary>True once the automation record stopped updating:
    /// the words and the state are its LAST ones, not the truth.</summary>
    public bool AutomationStale { get; set; }
    public string AutomationStaleSince { get; set; } = "";

    /// <summary>DJB's schedule-generator state — whether today's and tomorrow's schedules
    /// are built, when it last ran, and its last error. false = DJB has not published
    /// generator state.
    /// </summary>
    public bool HasSchedule { get; set; }

    /// <summary>A schedule is BUILT for the local date.</summary>
    public bool? SchedToday { get; set; }

    /// <summary>A schedule is BUILT for tomorrow.</summary>
    public bool? SchedTomorrow { get; set; }

    /// <summary>Date the generator last ran through; "" = never.</summary>
    public string SchedThrough { get; set; } = "";

    /// <summary>The generator's last error; "" = healthy.</summary>
    public string SchedError { get; set; } = "";

    /// <summary>The schedules directory DJB reported.</summary>
    public string SchedDir { get; set; } = "";

    /// <summary>Entries for dates built this session.</summary>
    public List<string> SchedBuilt { get; } = new();
    public bool HasTraffic { get; set; }
    public string TrafficFile { get; set; } = "";

    public double? TrafficAgeDays { get; set; }
    public double? LibraryCount { get; set; }

    /// <summary>The processes the hub's own process scan names, and whether each is running.</summary>
    public List<KeyValuePair<string, bool>> Processes { get; } = new();
}

/// <summary>
/// One stream mount as the poll reported it. Each count is null when it was missing or not a
/// number.
/// </summary>
public sealed class HubMount
{
    public string Mount { get; set; } = "";
    public string Name { get; set; } = "";
    public string Title { get; set; } = "";
    public double? Listeners { get; set; }
    public double? Peak { get; set; }
    public double? Bitrate { get; set; }
}

/// <summary>
/// stream — the Icecast poll and its mounts.
/// </summary>
public sealed class HubStream
{
    public bool? Ok { get; set; }
    public double? LastOkAt { get; set; }
    public string Error { get; set; } = "";
    public string ServerId { get; set; } = "";
    public string Label { get; set; } = "";
    public List<HubMount> Sources { get; } = new();
}

/// <summary>
/// airsuite — the air engine as the hub reports it.
/// </summary>
public sealed class HubEngine
{
    /// <summary>The hub's INTENT recorded by its last play action — not live truth (see file header).</summary>
    public string Mode { get; set; } = "";

    /// <summary>Renderer process alive; false when the hub did not say so.</summary>
    public bool RendererAlive { get; set; }
    public bool Muted { get; set; }

    /// <summary>
    /// The renderer's own session beat: cart, title and playback position.
    /// HasBeat = the renderer has reported at least once; positions are null when
    /// unknown — never invented.
    /// </summary>
    public bool HasBeat { get; set; }
    public string BeatCart { get; set; } = "";
    public string BeatTitle { get; set; } = "";
    public double? BeatPos { get; set; }
    public double? BeatDur { get; set; }
    public double? BeatLevel { get; set; }

    /// <summary>Today's play-log counters.</summary>
    public bool HasLog { get; set; }
    public string LogDate { get; set; } = "";
    public double? LogCount { get; set; }

    /// <summary>The engine's own alert rows.</summary>
    public List<HubAlertRow> Alerts { get; } = new();
    public bool HasCache { get; set; }
    public double? CacheCount { get; set; }
    public double? CacheBytes { get; set; }
}

/// <summary>Now-playing push result.</summary>
public sealed class HubPush
{
    public bool? Ok { get; set; }
    public double? At { get; set; }
    public string Error { get; set; } = "";
}

/// <summary>One expected sync/placement job's lag timing.</summary>
public sealed class HubSyncRow
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Cart { get; set; } = "";
    public bool Deadline { get; set; }
    public string CheckpointAt { get; set; } = "";
    public string DueAt { get; set; } = "";
    public string LastSuccessAt { get; set; } = "";
    public string CartMtimeAt { get; set; } = "";
    public string LastError { get; set; } = "";

    /// <summary>Placement identity (empty when absent).</summary>
    public string PlacedAt { get; set; } = "";
    public string FreshAfterAt { get; set; } = "";
    public string CartFile { get; set; } = "";

    /// <summary>Non-ok row kind.</summary>
    public string Kind { get; set; } = "";
    public string Reason { get; set; } = "";
    public string At { get; set; } = "";
    public string Error { get; set; } = "";
}

/// <summary>The hub's sync panel: job lag and placements.</summary>
public sealed class HubSync
{
    public string Url { get; set; } = "";

    /// <summary>The mode the MANAGER expects of its own hub —
    /// "active" or "inactive", or "" when none is configured.</summary>
    public string ExpectMode { get; set; } = "";
    /// <summary>
    /// Null means the hub did not say whether the sync process answered.
    /// </summary>
    public bool? Reachable { get; set; }

    /// <summary>The read itself stamped not-ok (unreadable ledger,
    /// unreadable carts dir) — counts are a lower bound, absent checks unknown.</summary>
    public bool? LedgerOk { get; set; }
    public string Error { get; set; } = "";
    public string Version { get; set; } = "";

    /// <summary>The mode the sync process reports: "active"
    /// | "inactive" | "".</summary>
    public string Mode { get; set; } = "";
    public string StartedAt { get; set; } = "";

    /// <summary>Counts by kind — key present = reported (even 0).</summary>
    public Dictionary<string, double?> Counts { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// True once a counts object was present, even if it was empty.
    /// </summary>
    public bool HasCounts { get; set; }

    /// <summary>The count reported for <paramref name="key"/>, or null when not reported.</summary>
    public double? Count(string key) => Counts.TryGetValue(key, out var v) ? v : null;

    public List<HubSyncRow> Late { get; } = new();
    public List<HubSyncRow> Elsewhere { get; } = new();
    public List<HubSyncRow> Failed { get; } = new();
    public List<string> Problems { get; } = new();

    /// <summary>The Radio Spider watch flag.</summary>
    public bool RadioSpiderWatch { get; set; }

    /// <summary>Next scheduled wake ("" when none).</summary>
    public string NextAt { get; set; } = "";
    public double? NextCount { get; set; }
    public List<string> NextJobs { get; } = new();
    public bool HasNext { get; set; }

    /// <summary>Last reported placement.</summary>
    public string LastPlacementAt { get; set; } = "";
    public string LastPlacementName { get; set; } = "";
    public string LastPlacementDest { get; set; } = "";
    public bool HasLastPlacement { get; set; }

    /// <summary>The lag grace in minutes as the hub reported it. Null when the
    /// hub answered without one.</summary>
    public double? GraceMin { get; set; }
}

/// <summary>The fleet's reported self-state, parsed from the hub's /state.json. Never null — an unreadable
/// document is <see cref="Failed"/>, which names the reason instead of raising it.</summary>
public sealed class HubStateDoc
{
    public bool Ok { get; private set; }
    public string? Error { get; private set; }

    public HubMeta Meta { get; } = new();

    /// <summary>The raw producer-judged alert array, verbatim, in document order.</summary>
    public List<HubAlertRow> Alerts { get; } = new();
    public List<HubMachineRow> Machines { get; } = new();
    public List<HubDanteRow> Dante { get; } = new();
    public HubDjb Djb { get; private set; } = new();
    public HubStream Stream { get; private set; } = new();

    /// <summary>
    /// Null when the document has no airsuite object.
    /// </summary>
    public HubEngine? Airsuite { get; private set; }

    public HubSync? Sync { get; private set; }
    public HubPush? NowPlayingPush { get; private set; }

    /// <summary>
    /// A failed result leaves every collection empty and Djb and Stream at their defaults. Check Ok
    /// before reading them.
    /// </summary>
    public static HubStateDoc Failed(string error) => new() { Ok = false, Error = error };

    /// <summary>
    /// The fleet-list machine whose agentId matches <paramref name="agentId"/>, or null.
    /// </summary>
    public HubMachineRow? MachineByAgent(string agentId) =>
        Machines.FirstOrDefault(m => string.Equals(m.AgentId, agentId, StringComparison.Ordinal));

    public static HubStateDoc Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Only three things make the document unreadable: a non-object root, a missing or
            // non-array "machines", or a missing or non-object "meta". Every other section may be
            // absent, and an absent section leaves its defaults in place.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("machines", out var machines) || machines.ValueKind != JsonValueKind.Array
                || !root.TryGetProperty("meta", out var m) || m.ValueKind != JsonValueKind.Object)
                return Failed("the hub answered, but not with a fleet state document (no meta / machines)");

            // Ok is set only here, once the document shape has been checked.
            var h = new HubStateDoc { Ok = true };
            ReadMeta(m, h.Meta);
            // Alerts are kept in document order, with no filtering or de-duplication.
            foreach (var a in J.Arr(root, "alerts")) h.Alerts.Add(ReadAlert(a));
            foreach (var x in machines.EnumerateArray())
                if (x.ValueKind == JsonValueKind.Object) h.Machines.Add(ReadMachine(x));
            foreach (var x in J.Arr(root, "dante"))
                if (x.ValueKind == JsonValueKind.Object) h.Dante.Add(ReadDante(x));
            // Djb and Stream are never null: without their sections they stay as empty records.
            // Airsuite, Sync and NowPlayingPush stay null instead, so null there means the hub
            // published no such section.
            if (J.Obj(root, "djb") is { } d) h.Djb = ReadDjb(d);
            if (J.Obj(root, "stream") is { } s) h.Stream = ReadStream(s);
            if (J.Obj(root, "airsuite") is { } en) h.Airsuite = ReadEngine(en);
            if (J.Obj(root, "sync") is { } y) h.Sync = ReadSync(y);
            if (J.Obj(root, "nowPlayingPush") is { } v)
                h.NowPlayingPush = new HubPush
                {
                    Ok = J.Bool(v, "ok"),
                    At = J.Num(v, "at"),
                    Error = J.Str(v, "error"),
                };
            return h;
        }
        catch (Exception e)
        {
            return Failed("unreadable fleet state: " + e.Message);
        }
    }

    private static void ReadMeta(JsonElement m, HubMeta meta)
    {
        meta.Station = J.Str(m, "station");
        // A missing or non-numeric value reads as 0, so 0 here means "not reported", not a real
        // time.
        meta.Now = J.Num(m, "now") ?? 0;
        meta.StartedAt = J.Num(m, "startedAt") ?? 0;
        meta.Host = J.Str(m, "host");
        // The number is truncated toward zero by the cast, so 8080.9 becomes 8080. A missing port
        // becomes 0.
        meta.Port = (int)(J.Num(m, "port") ?? 0);
        foreach (var i in J.Arr(m, "interfaces"))
            if (i.ValueKind == JsonValueKind.String) meta.Interfaces.Add(i.GetString() ?? "");
        meta.DjbPath = J.Str(m, "djbPath");
        meta.DjbSource = J.Str(m, "djbSource");
        meta.DjbHost = J.Str(m, "djbHost");
        if (J.Obj(m, "guardedCommands") is { } g)
            foreach (var p in g.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.String) meta.Guarded[p.Name] = p.Value.GetString() ?? "";
    }

    private static HubAlertRow ReadAlert(JsonElement a) => new()
    {
        Level = J.Str(a, "level"),
        Text = J.Str(a, "text"),
        Since = J.Str(a, "since"),
        Key = J.Str(a, "key"),
        Source = J.Str(a, "source"),
    };

    private static HubPing? ReadPing(JsonElement parent, string key)
    {
        // Null means the ping block was absent, not that the ping failed.
        if (J.Obj(parent, key) is not { } p) return null;
        return new HubPing
        {
            Ok = J.Bool(p, "ok") == true,
            Ms = J.Num(p, "ms"),
            Via = J.Str(p, "via"),
            Ip = J.Str(p, "ip"),
        };
    }

    private static HubMachineRow ReadMachine(JsonElement m)
    {
        var r = new HubMachineRow
        {
            Id = J.Str(m, "id"),
            Name = J.Str(m, "name"),
            Role = J.Str(m, "role"),
            Critical = J.Bool(m, "critical") == true,
            Self = J.Bool(m, "self") == true,
            Office = J.Str(m, "office"),
            Aoip = J.Str(m, "aoip"),
            OfficePing = ReadPing(m, "officePing"),
            AoipPing = ReadPing(m, "aoipPing"),
            Status = J.Str(m, "status"),
            LastChange = J.Num(m, "lastChange"),
            AgentId = J.Str(m, "agentId"),
        };

        if (J.Obj(m, "agent") is { } ag)
        {
            var a = new HubAgent
            {
                Online = J.Bool(ag, "online") == true,
                Host = J.Str(ag, "host"),
                CpuPct = J.Num(ag, "cpuPct"),
                MemPct = J.Num(ag, "memPct"),
                UptimeSec = J.Num(ag, "uptimeSec"),
                ClaudeVersion = J.Str(ag, "claudeVersion"),
                AgentVersion = J.Str(ag, "agentVersion"),
            };
            foreach (var d in J.Arr(ag, "disks"))
                a.Disks.Add(new HubDisk
                {
                    Drive = J.Str(d, "drive"),
                    FreeGB = J.Num(d, "freeGB"),
                    TotalGB = J.Num(d, "totalGB"),
                    FreeRaw = J.Raw(d, "freeGB"),
                });
            if (J.Obj(ag, "watch") is { } w)
                foreach (var p in w.EnumerateObject()) a.Watch.Add(new(p.Name, p.Value.ValueKind == JsonValueKind.True));
            foreach (var j in J.Arr(ag, "jobs"))
                a.Jobs.Add(new HubJob
                {
                    Id = J.Str(j, "id"),
                    State = J.Str(j, "state"),
                    Exit = J.Has(j, "exit") ? J.Raw(j, "exit") : null,
                    Tail = J.Str(j, "tail"),
                    StartedAt = J.Str(j, "startedAt"),
                });
            foreach (var c in J.Arr(ag, "commands"))
                a.Commands.Add(new HubCommand { Id = J.Str(c, "id"), Label = J.Str(c, "label"), Confirm = J.Bool(c, "confirm") == true });
            foreach (var c in J.Arr(ag, "results"))
                a.Results.Add(new HubResult { Cmd = J.Str(c, "cmd"), Ok = J.Bool(c, "ok") == true, At = J.Str(c, "at"), Err = J.Str(c, "err") });
            r.Agent = a;
        }
        return r;
    }

    private static HubDanteRow ReadDante(JsonElement d)
    {
        var r = new HubDanteRow
        {
            Name = J.Str(d, "name"),
            Label = J.Str(d, "label"),
            Studio = J.Str(d, "studio"),
            Critical = J.Bool(d, "critical") == true,
            Model = J.Str(d, "model"),
            Channels = (int)(J.Num(d, "channels") ?? 0),
            LastSeenAgoMs = J.Num(d, "lastSeenAgoMs"),
            PingAoip = ReadPing(d, "pingAoip"),
            PingOffice = ReadPing(d, "pingOffice"),
            Status = J.Str(d, "status"),
        };
        foreach (var x in J.Arr(d, "ipsAoip")) if (x.ValueKind == JsonValueKind.String) r.IpsAoip.Add(x.GetString() ?? "");
        foreach (var x in J.Arr(d, "ipsOffice")) if (x.ValueKind == JsonValueKind.String) r.IpsOffice.Add(x.GetString() ?? "");
        foreach (var x in J.Arr(d, "services")) if (x.ValueKind == JsonValueKind.String) r.Services.Add(x.GetString() ?? "");
        return r;
    }

    private static HubCut? ReadCut(JsonElement np, string key)
    {
        // An absent block gives null. A present block with every field empty still gives a HubCut,
        // whose Blank is true.
        if (J.Obj(np, key) is not { } c) return null;
        return new HubCut
        {
            Artist = J.Str(c, "artist"),
            Title = J.Str(c, "title"),
            Duration = J.Str(c, "duration"),
            Cut = J.Str(c, "cut"),
            Start = J.Str(c, "start"),
            Category = J.Str(c, "category"),
        };
    }

    private static HubDjb ReadDjb(JsonElement d)
    {
        var r = new HubDjb
        {
            Reachable = J.Bool(d, "reachable"),
            Error = J.Str(d, "error"),
            Version = J.Str(d, "version"),
            LastActivityAt = J.Num(d, "lastActivityAt"),
            ScheduleDate = J.Str(d, "scheduleDate"),
            LibraryCount = J.Num(d, "libraryCount"),
        };
        if (J.Obj(d, "nowPlaying") is { } np)
        {
            // Current and Next are set only when nowPlaying is an object. Without it, both stay
            // null, as does a missing current or next inside it.
            r.Current = ReadCut(np, "current");
            r.Next = ReadCut(np, "next");
        }
        // Presence flags, not just data: a tracker block that is present but
        // all blank still counts as present.
        if (J.Obj(d, "tracker") is { } t)
        {
            // Presence is recorded apart from content, so an empty tracker object still sets
            // HasTracker.
            r.HasTracker = true;
            r.TrackerCountdown = J.Str(t, "countdown");
            r.TrackerCart = J.Str(t, "cart");
            r.TrackerMode = J.Str(t, "mode");
        }
        if (J.Obj(d, "automation") is { } au)
        {
            r.HasAutomation = true;
            r.AutomationState = J.Str(au, "state");
            r.AutomationText = J.Str(au, "text");
            r.AutomationSource = J.Str(au, "source");
            // Stale is true only for a literal true. A missing flag reads as fresh.
            r.AutomationStale = J.Bool(au, "stale") == true;
            r.AutomationStaleSince = J.Str(au, "staleSince");
        }
        // Schedule-generator operational state.
        if (J.Obj(d, "schedule") is { } sc)
        {
            r.HasSchedule = true;
            // These stay nullable: null means the generator did not say, while false means it said
            // no schedule is built.
            r.SchedToday = J.Bool(sc, "today");
            r.SchedTomorrow = J.Bool(sc, "tomorrow");
            r.SchedThrough = J.Str(sc, "through");
            r.SchedError = J.Str(sc, "error");
            r.SchedDir = J.Str(sc, "dir");
            foreach (var x in J.Arr(sc, "scheduled"))
                if (x.ValueKind == JsonValueKind.String) r.SchedBuilt.Add(x.GetString() ?? "");
        }
        if (J.Obj(d, "traffic") is { } tr)
        {
            r.HasTraffic = true;
            r.TrafficFile = J.Str(tr, "file");
            // A missing or non-numeric ageDays stays null: the age is not known.
            r.TrafficAgeDays = J.Num(tr, "ageDays");
        }
        if (J.Obj(d, "processes") is { } p)
            foreach (var kv in p.EnumerateObject()) r.Processes.Add(new(kv.Name, kv.Value.ValueKind == JsonValueKind.True));
        return r;
    }

    private static HubStream ReadStream(JsonElement s)
    {
        var r = new HubStream
        {
            Ok = J.Bool(s, "ok"),
            Error = J.Str(s, "error"),
            LastOkAt = J.Num(s, "lastOkAt"),
            ServerId = J.Str(s, "serverId"),
            Label = J.Str(s, "label"),
        };
        foreach (var src in J.Arr(s, "sources"))
            r.Sources.Add(new HubMount
            {
                Mount = J.Str(src, "mount"),
                Name = J.Str(src, "name"),
                Title = J.Str(src, "title"),
                Listeners = J.Num(src, "listeners"),
                Peak = J.Num(src, "peak"),
                Bitrate = J.Num(src, "bitrate"),
            });
        return r;
    }

    private static HubEngine ReadEngine(JsonElement a)
    {
        // Mode is stored as given and is the hub's recorded intent, not what the engine is doing.
        // Muted and RendererAlive read false unless the document holds a literal true.
        var r = new HubEngine { Mode = J.Str(a, "mode"), Muted = J.Bool(a, "muted") == true, RendererAlive = J.Bool(a, "rendererAlive") == true };
        if (J.Obj(a, "beat") is { } b)
        {
            r.HasBeat = true;
            r.BeatCart = J.Raw(b, "cart"); r.BeatTitle = J.Str(b, "title");
            r.BeatPos = J.Num(b, "posSec"); r.BeatDur = J.Num(b, "durSec"); r.BeatLevel = J.Num(b, "level");
        }
        // HasLog and HasCache mean only that the block was sent. Their counts may still be null.
        if (J.Obj(a, "log") is { } l) { r.HasLog = true; r.LogDate = J.Str(l, "date"); r.LogCount = J.Num(l, "count"); }
        if (J.Obj(a, "cache") is { } c) { r.HasCache = true; r.CacheCount = J.Num(c, "count"); r.CacheBytes = J.Num(c, "bytes"); }
        foreach (var al in J.Arr(a, "alerts")) r.Alerts.Add(ReadAlert(al));
        return r;
    }

    private static HubSyncRow ReadSyncRow(JsonElement x) => new()
    {
        Id = J.Str(x, "id"),
        Name = J.Str(x, "name"),
        Cart = J.Raw(x, "cart"),
        Deadline = J.Bool(x, "deadline") == true,
        CheckpointAt = J.Str(x, "checkpointAt"),
        DueAt = J.Str(x, "dueAt"),
        LastSuccessAt = J.Str(x, "lastSuccessAt"),
        CartMtimeAt = J.Str(x, "cartMtimeAt"),
        LastError = J.Str(x, "lastError"),
        // Placement identity (may be absent).
        PlacedAt = J.Str(x, "placedAt"),
        FreshAfterAt = J.Str(x, "freshAfterAt"),
        CartFile = J.Str(x, "cartFile"),
        Kind = J.Str(x, "kind"),
        Reason = J.Str(x, "reason"),
        At = J.Str(x, "at"),
        Error = J.Str(x, "error"),
    };

    private static HubSync ReadSync(JsonElement y)
    {
        var r = new HubSync
        {
            Url = J.Str(y, "url"),
            ExpectMode = J.Str(y, "expectMode"),
            Reachable = J.Bool(y, "reachable"),
            Error = J.Str(y, "error"),
            Version = J.Str(y, "version"),
            Mode = J.Str(y, "mode"),
            StartedAt = J.Str(y, "startedAt"),
            LedgerOk = J.Bool(y, "ledgerOk"),
            GraceMin = J.Num(y, "graceMin"),
            RadioSpiderWatch = J.Bool(y, "radioSpiderWatch") == true,
        };
        if (J.Obj(y, "counts") is { } c)
        {
            // HasCounts is set even when the counts object is empty, so it means "the block was
            // sent", not "some count is non-zero".
            r.HasCounts = true;
            foreach (var p in c.EnumerateObject())
                r.Counts[p.Name] = p.Value.ValueKind == JsonValueKind.Number ? p.Value.GetDouble() : null;
        }
        foreach (var x in J.Arr(y, "late")) r.Late.Add(ReadSyncRow(x));
        foreach (var x in J.Arr(y, "elsewhere")) r.Elsewhere.Add(ReadSyncRow(x));
        foreach (var x in J.Arr(y, "failed")) r.Failed.Add(ReadSyncRow(x));
        // Non-string entries in problems are dropped.
        foreach (var x in J.Arr(y, "problems"))
            if (x.ValueKind == JsonValueKind.String) r.Problems.Add(x.GetString() ?? "");
        if (J.Obj(y, "next") is { } n)
        {
            // HasNext is set even when the next block carries no time or jobs. NextAt is then
            // empty.
            r.HasNext = true;
            r.NextAt = J.Str(n, "at");
            r.NextCount = J.Num(n, "count");
            foreach (var j in J.Arr(n, "jobs"))
                if (j.ValueKind == JsonValueKind.String) r.NextJobs.Add(j.GetString() ?? "");
        }
        if (J.Obj(y, "lastPlacement") is { } lp)
        {
            // HasLastPlacement marks that the block exists. Its fields may still be empty.
            r.HasLastPlacement = true;
            r.LastPlacementAt = J.Str(lp, "at");
            r.LastPlacementName = J.Str(lp, "name");
            r.LastPlacementDest = J.Str(lp, "dest");
        }
        return r;
    }
}
