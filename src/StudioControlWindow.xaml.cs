/*
 * Polls the hub's state URL on a timer, parses each answer into a HubStateDoc and rebuilds the
 * whole card layout from StudioControlView's models on every read. Sending is two-step: a button
 * arms a command or Claude task in DispatchFlow, and Confirm, or Force after a guarded refusal,
 * sends it through HubDispatch with the token file's token. Each send goes at the top of an
 * in-memory journal, and later polls attach an agent's result to queued entries. A busy flag keeps
 * refreshes from overlapping, and prompt boxes are kept by agent id across repaints.
 * RunScriptLineAsync drives the same arm, confirm, force and cancel actions from text lines.
 */
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace VallaVo.Manager;

/// <summary>
/// Studio Control: the hub's fleet state (on air, stream, sync, engine, machines, Dante, alerts),
/// read every studioControl.pollSeconds, and the commands and Claude tasks a desk sends to the
/// machines' agents - each armed by its own button, then confirmed, as <see cref="DispatchFlow"/>
/// allows and nothing else.
/// </summary>
public partial class StudioControlWindow : Window
{
    /// <summary>
    /// Used when the config gives no poll interval or one that is 0 or below.
    /// </summary>
    public const int DefaultPollSeconds = 5;

    private readonly SuiteConfig _cfg;
    private readonly string _stateUrl;
    /// <summary>
    /// Read once at construction; it is passed both to the machine views and to ArmClaude.
    /// </summary>
    private readonly bool _claudeAllowed;
    /// <summary>
    /// State reads use this 5 s client, and sends use the separate client HubDispatch builds.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private readonly HttpClient _send = HubDispatch.NewClient();
    private readonly DispatcherTimer _poll;
    /// <summary>
    /// Holds the arm, confirm and guarded stage and the pending request; the confirm bar is shown
    /// and hidden to match it.
    /// </summary>
    private readonly DispatchFlow _flow = new();
    /// <summary>
    /// Newest first, since each send is inserted at index 0; RefreshAsync fills in results for
    /// queued entries.
    /// </summary>
    private readonly List<DispatchJournalEntry> _journal = new();
    /// <summary>The prompt boxes by agent, kept across repaints so typing survives a poll.</summary>
    private readonly Dictionary<string, TextBox> _prompts = new(StringComparer.Ordinal);
    /// <summary>
    /// Starts as a failed document so arming before the first read meets "not read yet".
    /// </summary>
    private HubStateDoc _doc = HubStateDoc.Failed("not read yet");
    /// <summary>
    /// The awaits inside RefreshAsync let a timer tick or a Refresh click start another run on the
    /// UI thread; this flag drops that second run.
    /// </summary>
    private bool _busy;

    /// <summary>Completes after the first read has been painted, whatever it found.</summary>
    private readonly TaskCompletionSource _firstLoad = new();
    public Task FirstLoadTask => _firstLoad.Task;

    public StudioControlWindow(SuiteConfig cfg)
    {
        _cfg = cfg;
        _stateUrl = HubDispatch.StateUrl(cfg);
        _claudeAllowed = cfg.StudioControl?.ClaudeTask == true;
        InitializeComponent();
        _poll = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(cfg.StudioControl?.PollSeconds is int s and > 0 ? s : DefaultPollSeconds),
        };
        _poll.Tick += async (_, _) => await RefreshAsync();
        // The timer starts only after the first refresh has painted, and FirstLoadTask completes
        // even when that read failed.
        Loaded += async (_, _) =>
        {
            await RefreshAsync();
            _firstLoad.TrySetResult();
            _poll.Start();
        };
        // Stops the ticks once the window is closed.
        Closed += (_, _) => _poll.Stop();
    }

    private async Task RefreshAsync()
    {
        if (_busy) return;
        _busy = true;
        try
        {
            // Any failure, a timeout included, becomes a failed document carrying the base
            // exception's message, which Paint then shows.
            try { _doc = HubStateDoc.Parse(await _http.GetStringAsync(_stateUrl)); }
            catch (Exception ex) { _doc = HubStateDoc.Failed("the hub is not answering (" + ex.GetBaseException().Message + ")"); }
            var now = DateTime.Now;
            // A lapsed arm is cancelled here on the poll, which hides the bar and says nothing was
            // sent.
            if (_flow.Expired(now))
            {
                _flow.Cancel();
                ShowBar(null);
                Say($"The arm lapsed after {DispatchFlow.ArmLife.TotalSeconds:0} s - nothing was sent.", "MutedBrush");
            }
            // A queued send's own result: a record of its key the agent did not hold when it left.
            if (_doc.Ok)
                foreach (var e in _journal.Where(e => e.Answer.Verdict == HubVerdict.Queued && e.Result == null))
                    if (HubDispatch.FindResult(_doc, e.Request.AgentId, e.ResultKey, e.Before) is { } found)
                    {
                        // Set only once per entry, since the filter skips entries that already
                        // hold a result; matching runs only on a good read.
                        e.Result = found;
                        e.ResultAt = now;
                    }
            // Runs after every read, failed or not.
            Paint();
        }
        finally { _busy = false; }
    }

    private void Paint()
    {
        var s = _doc;
        // The second line is the token file's status; the out value is discarded.
        HubText.Text = $"read from {_stateUrl} at {DateTime.Now:HH:mm:ss} · every {_poll.Interval.TotalSeconds:0} s"
            + "\n" + HubDispatch.TokenStatus(HubDispatch.TokenFile(_cfg), out _);
        // Host is rebuilt from nothing on each paint; only the prompt boxes in _prompts carry
        // over.
        Host.Children.Clear();
        // A failed read still shows the journal, so sends already made stay visible.
        if (!s.Ok)
        {
            SublineText.Text = "The hub's state could not be read: " + s.Error;
            SublineText.SetResourceReference(TextBlock.ForegroundProperty, "CritBrush");
            Host.Children.Add(JournalCard());
            return;
        }
        SublineText.Text = StudioControlView.Subline(s);
        SublineText.SetResourceReference(TextBlock.ForegroundProperty, "Ink2Brush");

        // Level "critical" maps to crit, "warn" to warn, and anything else to mut; the source
        // becomes the chip's tooltip only when it is non-empty.
        if (s.Alerts.Count > 0)
            Host.Children.Add(CardOf("ALERTS", Wrap(s.Alerts.Select(a => Chip(new ScChip(
                a.Text + (StudioControlView.AlertSince(a) is { Length: > 0 } since ? "  " + since : ""),
                a.Level == "critical" ? "crit" : a.Level == "warn" ? "warn" : "mut", a.Source.Length > 0 ? a.Source : null))))));

        // Two columns; the sync and engine cards appear only when their view returns a model, so
        // this grid holds two to four cards.
        var top = new UniformGrid { Columns = 2 };
        top.Children.Add(OnAirCard(StudioControlView.OnAir(s, DateTime.Now)));
        top.Children.Add(StreamCard(StudioControlView.Stream(s)));
        if (StudioControlView.Sync(s) is { } sync) top.Children.Add(SyncCard(sync));
        if (StudioControlView.Engine(s) is { } engine) top.Children.Add(EngineCard(engine));
        Host.Children.Add(top);

        // _claudeAllowed goes into each machine view, which sets whether a Claude task is offered.
        Host.Children.Add(CardOf("MACHINES", Wrap(s.Machines.Select(m => MachineCard(StudioControlView.Machine(s, m, _claudeAllowed))))));
        Host.Children.Add(CardOf("DANTE", Wrap(new[] { Chip(StudioControlView.DanteHeader(s)) }),
            Wrap(s.Dante.Select(d => DanteCard(StudioControlView.Dante(d))))));
        Host.Children.Add(JournalCard());
        Host.Children.Add(Text(string.Join("  ·  ", StudioControlView.Footer(s, _stateUrl)), 11, "MutedBrush", mono: true));
    }

    // ---- the panels, built from StudioControlView's models ----------------------------------

    private UIElement OnAirCard(ScOnAir o)
    {
        // Chips are ordered source first, then pills, then top chips.
        var chips = new List<ScChip>();
        if (o.Source != null) chips.Add(o.Source);
        chips.AddRange(o.Pills);
        chips.AddRange(o.TopChips);
        var parts = new List<UIElement> { Wrap(chips.Select(Chip)) };
        // An Empty text takes the place of title, artist, progress, next and facts; the process
        // chips are still added below.
        if (o.Empty != null) parts.Add(Text(o.Empty, 12.5, "MutedBrush"));
        else
        {
            parts.Add(Text(o.Title, 20, "InkBrush", FontWeights.SemiBold));
            parts.Add(Text(o.Artist, 13, "Ink2Brush"));
            if (o.Progress is { } p)
            {
                // The bar runs 0 to 100 from Pct, and the time line below turns to the warn brush
                // when Over is set.
                var bar = new ProgressBar { Minimum = 0, Maximum = 100, Value = p.Pct, Margin = new Thickness(0, 8, 0, 2) };
                bar.SetResourceReference(StyleProperty, "WarmProgress");
                parts.Add(bar);
                parts.Add(Text(p.Left + "   " + p.Right, 11, p.Over ? "WarnBrush" : "MutedBrush", mono: true));
            }
            if (o.NextTitle != null)
                parts.Add(Text("Next: " + o.NextArtist + " — " + o.NextTitle + o.NextDetail, 11.5, "Ink2Brush"));
            parts.AddRange(o.Facts.Select(Fact));
        }
        parts.Add(Wrap(o.ProcChips.Select(Chip)));
        return CardOf("ON AIR", parts.ToArray());
    }

    private UIElement StreamCard(ScStreamView v)
    {
        // The pill comes first, ahead of the error chips.
        var parts = new List<UIElement> { Wrap(v.ErrorChips.Prepend(v.Pill).Select(Chip)) };
        if (v.Error != null) parts.Add(Text(v.Error, 12, "WarnBrush"));
        foreach (var m in v.Mounts)
        {
            parts.Add(Text(m.Mount, 12.5, "InkBrush", FontWeights.SemiBold, top: 8));
            parts.Add(Wrap(m.Chips.Select(Chip)));
            parts.Add(Text($"{m.Listeners} listeners · peak {m.Peak} · {m.Kbps} kbps", 11.5, "Ink2Brush", mono: true));
            parts.Add(Text(m.Title, 11.5, "Ink2Brush"));
        }
        parts.Add(Wrap(v.Foot.Select(Chip)));
        return CardOf("STREAM", parts.ToArray());
    }

    private UIElement SyncCard(ScSyncView v)
    {
        var parts = new List<UIElement> { Wrap(v.Pills.Select(Chip)) };
        if (v.Error != null) parts.Add(Text(v.Error, 12, "CritBrush"));
        parts.Add(Wrap(v.Chips.Select(Chip)));
        if (v.OkLine != null) parts.Add(Text(v.OkLine, 12, "GoodBrush"));
        foreach (var r in v.Rows)
        {
            var line = Text($"{r.Name}  {r.Cart}  {r.When}  {r.Why}", 11.5, "Ink2Brush");
            // Joins only the non-empty tips, so a row with neither gets an empty tooltip.
            line.ToolTip = string.Join("\n", new[] { r.NameTip, r.WhyTip }.Where(t => t.Length > 0));
            parts.Add(Wrap(new UIElement[] { Chip(new ScChip(r.Kind, r.Tone)), line }));
        }
        parts.Add(Wrap(v.Foot.Select(Chip)));
        return CardOf("CART SYNC", parts.ToArray());
    }

    private UIElement EngineCard(ScEngineView v)
    {
        var parts = new List<UIElement> { Wrap(v.Pills.Select(Chip)), Wrap(v.Chips.Select(Chip)) };
        if (v.BeatTitle != null) parts.Add(Text("♪ " + v.BeatTitle, 12, "Ink2Brush"));
        parts.Add(Wrap(v.AlertChips.Select(Chip)));
        return CardOf("ENGINE", parts.ToArray());
    }

    private UIElement MachineCard(ScMachine m)
    {
        var head = new List<UIElement> { Text(m.Name, 14, "InkBrush", FontWeights.SemiBold), Chip(m.Pill) };
        if (m.Critical) head.Add(Chip(new ScChip("CRITICAL", "crit")));
        if (m.Self) head.Add(Chip(new ScChip("the hub's own machine", "acc")));
        var parts = new List<UIElement> { Wrap(head) };
        if (m.Role.Length > 0) parts.Add(Text(m.Role, 11.5, "MutedBrush"));
        parts.AddRange(m.Nets.Select(Net));
        parts.Add(Wrap(new[] { Chip(new ScChip(m.StateChip)) }));
        // An offline agent shows only the warning, with no command buttons and no prompt box.
        if (m.Agent is { Offline: true })
            parts.Add(Text("agent offline - nothing can be sent to it", 12, "WarnBrush"));
        else if (m.Agent is { } a)
        {
            parts.Add(Text($"cpu {a.CpuText} · mem {a.MemText}", 11.5, "Ink2Brush", mono: true));
            parts.Add(Wrap(a.Chips.Select(Chip)));
            parts.Add(Wrap(a.Watch.Select(Chip)));
            foreach (var j in a.Jobs)
            {
                parts.Add(Text(j.Header, 11.5, ToneKey(j.Tone)));
                if (j.Tail.Length > 0) parts.Add(Text(j.Tail, 10.5, "MutedBrush", mono: true));
            }
            parts.Add(Wrap(a.Results.Select(Chip)));
            parts.Add(Wrap(a.Commands.Select(c =>
            {
                // The button only arms; nothing goes out until Confirm.
                var b = Press(c.Label, () => ArmCommand(c.AgentId, c.Id));
                // For example "restart - guarded by encoder (not running there)", or just the
                // command id when there is no guard.
                b.ToolTip = c.GuardProc.Length > 0
                    ? $"{c.Id} - guarded by {c.GuardProc} ({(c.GuardLive ? "running there now" : "not running there")})"
                    : c.Id;
                return b;
            })));
            if (a.ClaudeTask)
            {
                // One TextBox per agent id, reused across repaints so a half-typed prompt survives
                // the poll.
                if (!_prompts.TryGetValue(m.AgentId, out var box))
                {
                    _prompts[m.AgentId] = box = new TextBox
                    {
                        AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 44, MaxHeight = 120,
                        Margin = new Thickness(0, 6, 0, 0), Padding = new Thickness(6, 4, 6, 4),
                    };
                    box.SetResourceReference(BackgroundProperty, "PaperWhiteBrush");
                    box.SetResourceReference(ForegroundProperty, "InkBrush");
                }
                (box.Parent as Panel)?.Children.Remove(box);
                parts.Add(box);
                // The prompt is read when the button is pressed, not when the card is built.
                parts.Add(Press("Claude task…", () => ArmClaudeTask(m.AgentId, box.Text)));
            }
        }
        var card = CardOf(m.Id, parts.ToArray());
        card.Width = 360;
        card.Margin = new Thickness(0, 0, 8, 8);
        return card;
    }

    private UIElement DanteCard(ScDante d)
    {
        var head = new List<UIElement> { Text(d.Label, 13, "InkBrush", FontWeights.SemiBold), Chip(d.Pill) };
        if (d.Critical) head.Add(Chip(new ScChip("CRITICAL", "crit")));
        var parts = new List<UIElement> { Wrap(head), Text(d.Role, 11.5, "MutedBrush") };
        parts.AddRange(d.Nets.Select(Net));
        parts.Add(Wrap(d.Chips.Select(Chip)));
        var card = CardOf("", parts.ToArray());
        card.Width = 270;
        card.Margin = new Thickness(0, 0, 8, 8);
        // A missing Dante device is dimmed, not hidden.
        if (d.Missing) card.Opacity = 0.6;
        return card;
    }

    private UIElement JournalCard()
    {
        var parts = new List<UIElement>();
        foreach (var e in _journal)
        {
            parts.Add(Text(e.Head, 12, "InkBrush", FontWeights.SemiBold, mono: true, top: 6));
            // Queued is shown in green, Guarded in warn, and every other verdict in crit.
            parts.Add(Text(e.Answer.Line, 11.5, e.Answer.Verdict switch
            {
                HubVerdict.Queued => "GoodBrush",
                HubVerdict.Guarded => "WarnBrush",
                _ => "CritBrush",
            }));
            if (e.ResultLine.Length > 0)
                parts.Add(Text(e.ResultLine, 11.5, e.Result is { Ok: false } ? "CritBrush" : "Ink2Brush", mono: true));
        }
        if (parts.Count == 0) parts.Add(Text("Nothing sent from this desk yet.", 11.5, "MutedBrush"));
        return CardOf("SENT FROM THIS DESK", parts.ToArray());
    }

    // ---- arming and sending: DispatchFlow decides, HubDispatch sends ------------------------

    /// <summary>A command's own button: arm it, and say what will run where.</summary>
    internal string? ArmCommand(string agentId, string cmdId)
    {
        // Arm returns a reason when it refuses; that reason is shown and also returned for script
        // callers, and null means armed.
        if (_flow.Arm(_doc, agentId, cmdId, DateTime.Now) is { } why) { Say(why, "CritBrush"); return why; }
        // The null-forgiving access relies on a successful Arm leaving Pending set.
        var r = _flow.Pending!;
        ShowBar($"Run {r.Label} [{r.Cmd}] on {r.MachineName} ({r.AgentId})?"
            + (_flow.GuardProc.Length > 0
                ? $"  Guarded by {_flow.GuardProc}, which is {(_flow.GuardLive ? "RUNNING there now" : "not running there")}."
                : "")
            + (_flow.MachineConfirm ? "  The machine marks this command as one to confirm." : "")
            + $"  Confirm within {DispatchFlow.ArmLife.TotalSeconds:0} s.");
        return null;
    }

    internal string? ArmClaudeTask(string agentId, string prompt)
    {
        if (_flow.ArmClaude(_doc, agentId, prompt, _claudeAllowed, DateTime.Now) is { } why) { Say(why, "CritBrush"); return why; }
        var r = _flow.Pending!;
        var p = r.Prompt ?? "";
        // A prompt longer than 120 characters is cut to its first 120 plus an ellipsis in the
        // question.
        ShowBar($"Send this Claude task to {r.MachineName} ({r.AgentId})?  \"{(p.Length > 120 ? p[..120] + "…" : p)}\"  "
            + $"Confirm within {DispatchFlow.ArmLife.TotalSeconds:0} s.");
        return null;
    }

    internal Task<string?> ConfirmAsync() => SendAsync(force: false);
    internal Task<string?> ForceAsync() => SendAsync(force: true);

    internal void CancelArm()
    {
        _flow.Cancel();
        ShowBar(null);
        Say("Cancelled - nothing was sent.", "MutedBrush");
    }

    private async Task<string?> SendAsync(bool force)
    {
        // Where, and with what: a missing piece is said, and nothing is sent.
        var origin = HubDispatch.HubOrigin(_stateUrl, out var missing);
        // The token is read only when an origin was found, so missing holds the reason for
        // whichever of the two failed first.
        var token = origin == null ? null : HubDispatch.ReadToken(HubDispatch.TokenFile(_cfg), out missing);
        if (origin == null || token == null)
        {
            Say("Not sent: " + missing, "CritBrush");
            return missing;
        }
        var at = DateTime.Now;
        // Force confirms the request the hub refused as guarded; the normal path confirms a fresh
        // arm.
        var (req, why) = force ? _flow.ConfirmForce(at) : _flow.Confirm(at);
        if (req == null)
        {
            // When the flow has dropped back to idle the bar is hidden; otherwise it stays so the
            // desk can try again.
            if (_flow.Now == DispatchFlow.Stage.Idle) ShowBar(null);
            Say(why!, "CritBrush");
            return why;
        }
        // A snapshot of the agent's results before sending, stored as Before so a later FindResult
        // can tell a new result from ones already there.
        var before = HubDispatch.ResultsBefore(_doc, req.AgentId);
        // Both buttons stay disabled during the send so a second press cannot send again.
        ConfirmBtn.IsEnabled = ForceBtn.IsEnabled = false;
        var answer = await HubDispatch.SendAsync(_send, origin, token, req, () => DateTime.Now);
        ConfirmBtn.IsEnabled = ForceBtn.IsEnabled = true;
        // Moves the flow on from the answer; a Guarded stage makes the bar offer Force.
        _flow.Answered(answer, DateTime.Now);
        _journal.Insert(0, new DispatchJournalEntry
        {
            At = at, Request = req, Answer = answer, ResultKey = HubDispatch.ResultKey(req, answer), Before = before,
        });
        // The guarded bar shows Force in place of Confirm.
        if (_flow.Now == DispatchFlow.Stage.Guarded)
            ShowBar($"The hub refused {req.Label} on {req.MachineName}: {answer.Message}"
                + (answer.Guard is { Length: > 0 } g ? $" (guard: {g})" : "")
                + $".  Force sends it anyway - within {DispatchFlow.ArmLife.TotalSeconds:0} s.", guarded: true);
        else ShowBar(null);
        Say(answer.Line, answer.Verdict == HubVerdict.Queued ? "GoodBrush" : "WarnBrush");
        // Repaints at once so the new journal entry shows without waiting for the next poll.
        Paint();
        return null;
    }

    /// <summary>One press of this window's own actions, from a --control-script line; the reason
    /// when the line cannot be followed.</summary>
    internal async Task<string?> RunScriptLineAsync(string line)
    {
        // Split into at most three parts so a prompt keeps its spaces: "claude a1 tidy the logs"
        // gives "claude", "a1" and "tidy the logs".
        var p = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        switch (p[0])
        {
            case "arm" when p.Length == 3: return ArmCommand(p[1], p[2]);
            case "claude" when p.Length == 3: return ArmClaudeTask(p[1], p[2]);
            case "confirm" when p.Length == 1: return await ConfirmAsync();
            case "force" when p.Length == 1: return await ForceAsync();
            case "cancel" when p.Length == 1: CancelArm(); return null;
            default: return "not an action of this window (arm, claude, confirm, force, cancel)";
        }
    }

    /// <summary>
    /// Null hides the bar; guarded swaps the Confirm button for Force.
    /// </summary>
    private void ShowBar(string? text, bool guarded = false)
    {
        ConfirmBar.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
        ConfirmText.Text = text ?? "";
        ConfirmBtn.Visibility = guarded ? Visibility.Collapsed : Visibility.Visible;
        ForceBtn.Visibility = guarded ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void OnConfirm(object sender, RoutedEventArgs e) => await ConfirmAsync();
    private async void OnForce(object sender, RoutedEventArgs e) => await ForceAsync();
    private void OnCancel(object sender, RoutedEventArgs e) => CancelArm();
    private async void OnRefresh(object sender, RoutedEventArgs e) => await RefreshAsync();
    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    // ---- small builders -------------------------------------------------------------------

    /// <summary>The chip tones of StudioControlView, as the theme's brushes.</summary>
    private static string ToneKey(string tone) => tone switch
    {
        "good" => "GoodBrush",
        "warn" => "WarnBrush",
        "crit" => "CritBrush",
        "mut" => "MutedBrush",
        "acc" => "AccentBrush",
        _ => "Ink2Brush",
    };

    /// <summary>
    /// Text and card construction are shared with the settings window's builders.
    /// </summary>
    private static TextBlock Text(string text, double size, string brush, FontWeight? weight = null, bool mono = false, double top = 2)
        => ManagerSettingsWindow.T(text, size, brush, weight, mono, top);

    private static Border CardOf(string title, params UIElement[] parts)
    {
        var card = ManagerSettingsWindow.Card(title);
        card.Margin = new Thickness(0, 0, 8, 8);
        card.SetResourceReference(BackgroundProperty, "CardBrush");
        // The cast relies on the settings window's Card using a StackPanel as its child.
        var sp = (StackPanel)card.Child;
        foreach (var p in parts) sp.Children.Add(p);
        return card;
    }

    /// <summary>
    /// The border and the text take the same tone brush, so a chip reads as one colour.
    /// </summary>
    private static UIElement Chip(ScChip c)
    {
        var key = ToneKey(c.Tone);
        var chip = new Border
        {
            CornerRadius = new CornerRadius(9), BorderThickness = new Thickness(1),
            Padding = new Thickness(7, 1, 7, 1), Margin = new Thickness(0, 4, 6, 0),
            Child = Text(c.Text, 11, key, top: 0),
            ToolTip = c.Tip,
        };
        chip.SetResourceReference(Border.BorderBrushProperty, key);
        return chip;
    }

    private static UIElement Fact(ScFact f)
    {
        // The label is left-aligned in 22 characters so values line up in the monospaced font.
        var t = Text($"{f.Label,-22} {f.Value}", 11.5, ToneKey(f.Tone), mono: true);
        t.ToolTip = f.Tip;
        return t;
    }

    /// <summary>
    /// The network label is padded to 5 characters; the latency text gets its own tone.
    /// </summary>
    private static UIElement Net(ScNet n) => Wrap(new UIElement[]
    {
        Text($"{n.Label,-5} {n.Ip}  ", 11.5, "Ink2Brush", mono: true),
        Text(n.Lat, 11.5, ToneKey(n.LatTone), mono: true),
    });

    private static WrapPanel Wrap(IEnumerable<UIElement> items)
    {
        var w = new WrapPanel();
        foreach (var i in items) w.Children.Add(i);
        return w;
    }

    /// <summary>
    /// Every action button here shares the FootButton style and runs its action on click.
    /// </summary>
    private static Button Press(string label, Action press)
    {
        var b = new Button { Content = label, Margin = new Thickness(0, 6, 6, 0) };
        b.SetResourceReference(StyleProperty, "FootButton");
        b.Click += (_, _) => press();
        return b;
    }

    /// <summary>
    /// The status line's brush is a resource reference, so it follows the theme too.
    /// </summary>
    private void Say(string text, string brush)
    {
        StatusText.Text = text;
        StatusText.SetResourceReference(TextBlock.ForegroundProperty, brush);
    }
}
