namespace VallaVo.Manager;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

/// <summary>
/// The Manager's OWN settings surface.
///
/// - It edits the Manager's config file; every other part of that file is kept exactly as it is,
///   and a backup is kept before a save.
/// - The watched services are edited here and saved to the same file; the machine registry lives
///   in the library and is saved there through PUT /api/settings/library.
/// - Launcher tiles, plant machines and per-desk sections are shown read-only, and Studio Control's
///   own knobs are read from the library and shown read-only.
/// - A save takes effect when the Manager is relaunched.
/// </summary>
public partial class ManagerSettingsWindow : Window
{
    /// <summary>
    /// One client is shared by every window and call, so the 8-second timeout bounds each registry
    /// read, save and sibling read alike.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    readonly string _file;
    string _origin = "";
    Task _remote = Task.CompletedTask;

    ManagerSettingsDoc _doc = new();
    /// <summary>
    /// A null value means "remove this key from the file" and is how Reset to default is recorded.
    /// A path is never in both this map and _invalid at once.
    /// </summary>
    readonly Dictionary<string, string?> _pending = new(); // path -> edited text
    readonly Dictionary<string, string> _invalid = new();  // path -> problem

    readonly Dictionary<string, (TextBox? box, TextBlock error, Border row, Button? reset, TextBlock now)>
        _rows = new();

    /// <summary>
    /// True while the window itself sets box text. Edited ignores TextChanged during that time, so
    /// a repaint or a reset is never counted as a reviewer edit.
    /// </summary>
    bool _painting;

    /// <summary>The library reads started by the last paint.</summary>
    internal Task RemoteLoaded => _remote;

    /// <summary>The watched SERVICES and MACHINES editors, once painted.</summary>
    internal ListEditor? ServicesEditor => _svcEditor;
    internal ListEditor? RegistryEditor => _regEditor;
    /// <summary>The whole registry document as the library sent it (its revision goes with a save).</summary>
    internal MachineRegistryDoc? Registry => _reg;
    /// <summary>The watched services' own save message, once written.</summary>
    internal string ServicesMessage => _svcMsg?.Text ?? "";
    /// <summary>The registry's own save message, once written.</summary>
    internal string RegistryMessage => _regMsg?.Text ?? "";
    /// <summary>Which card is ARMED, awaiting its second press.</summary>
    internal string? Armed => _armed;

    ListEditor? _svcEditor, _regEditor;
    TextBlock? _svcMsg, _regSays, _regMsg, _hubText, _leftText, _copiesText;
    Button? _svcSave, _regSave, _regAdopt;
    /// <summary>
    /// At most one card is armed at a time. Arm and DisarmAndGate are the only places that change
    /// it.
    /// </summary>
    string? _armed; // "services" | "registry": the one card whose button is waiting for its second press
    DataGrid? _cmpGrid;
    MachineRegistryDoc? _reg;

    public ManagerSettingsWindow(string file)
    {
        _file = file;
        InitializeComponent();
        Reload(status: "");
    }

    /// <summary>The edited values that are waiting for Save (schema path -> serialized JSON).</summary>
    internal IReadOnlyDictionary<string, string?> Pending => _pending;

    /// <summary>What the save line says right now (tests read this).</summary>
    internal string Status => StatusText.Text;

    // --- the witness surface (tests drive the window through these) ------------------------
    /// <summary>Type into a field exactly as a reviewer would (raises TextChanged the same way).</summary>
    internal bool TypeInto(string path, string text)
    {
        if (!_rows.TryGetValue(path, out var r) || r.box == null) { return false; }
        r.box.Text = text;
        return true;
    }

    /// <summary>Press Save exactly as a reviewer would.</summary>
    internal void PressSave() => OnSave(this, new RoutedEventArgs());

    /// <summary>The row's own error text (null when the row shows none).</summary>
    internal string? RowError(string path)
        => _rows.TryGetValue(path, out var r) && r.error.Visibility == Visibility.Visible ? r.error.Text : null;

    /// <summary>
    /// Rereads the file and drops every pending and invalid edit. The cards are rebuilt, so the
    /// card fields point at new controls afterwards.
    /// </summary>
    void Reload(string status)
    {
        _doc = ManagerSettings.Load(_file);
        _pending.Clear();
        _invalid.Clear();
        Paint();
        // An empty status picks the default line: the usage hint when the file loaded, or the load
        // error in red.
        Say(status.Length > 0 ? status
            : _doc.Ok ? "Change a field, then Save. The Manager reads this file when it starts."
            : _doc.Error, _doc.Ok ? "MutedBrush" : "CritBrush");
    }

    void Paint()
    {
        _painting = true;
        try
        {
            RowsHost.Children.Clear();
            _rows.Clear();
            FileText.Text = _file + "  -  revision " + _doc.Revision;
            // A file that failed to load is parsed as "{}", so the scope line can still be
            // written.
            var machines = SuiteConfig.Parse(_doc.Ok ? _doc.Root.ToJsonString() : "{}",
                Environment.MachineName).Resolution;
            ScopeText.Text = "The Manager's own file on this desk. Only the settings below are edited here; "
                + "every other part of the file is kept exactly as it is. "
                + (machines.Matched
                    ? $"NOTE: this desk ({Environment.MachineName}) has its own section '{machines.Key}' - a section it names overrides the shared values edited here."
                    : machines.HasSections
                        ? $"This desk ({Environment.MachineName}) has no section of its own; the shared values below apply."
                        : "");
            // Returning here still runs the finally block. No cards are built and _remote keeps
            // its previous task, so no library read starts for a broken file.
            if (!_doc.Ok) { return; }
            foreach (var g in ManagerSettings.Defs.Select(d => d.Group).Distinct())
            {
                var card = Card(g.ToUpperInvariant());
                foreach (var def in ManagerSettings.Defs.Where(x => x.Group == g))
                {
                    ((StackPanel)card.Child).Children.Add(Row(def));
                }
                RowsHost.Children.Add(card);
            }
            // Services is added before Machines because the comparison grid borrows its header
            // style from _svcEditor.
            RowsHost.Children.Add(ServicesCard());
            RowsHost.Children.Add(MachinesCard());
            RowsHost.Children.Add(ListsCard());
            UpdateBar();
            // the library's APIs: the machine registry and Studio Control's settings (/api/settings/siblings)
            _remote = LoadRemoteAsync();
        }
        finally { _painting = false; }
    }

    /// <summary>
    /// Builds one three-column row: what the setting is, its editor, and its default with Reset. A
    /// row is editable only when it is neither Secret nor ReadOnly.
    /// </summary>
    Border Row(ManagerSettingDef d)
    {
        var card = new Border
        {
            Padding = new Thickness(8),
            Margin = new Thickness(0, 0, 0, 2),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
        };
        card.SetResourceReference(Border.BorderBrushProperty, "Card2Brush");
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26, GridUnitType.Star) });

        // what it is + where it lives
        var left = new StackPanel { Margin = new Thickness(0, 0, 14, 0) };
        left.Children.Add(T(d.Label, 13, "InkBrush", FontWeights.SemiBold));
        // Read-only and secret rows are not edited here, so they get no relaunch note.
        left.Children.Add(T(d.Description + (d.ReadOnly != null ? "" : "  Takes effect when the Manager is relaunched."),
            11.5, "MutedBrush"));
        left.Children.Add(T(d.Path, 10.5, "MutedBrush", mono: true));
        Grid.SetColumn(left, 0);
        grid.Children.Add(left);

        // the editor
        var edit = new StackPanel { Margin = new Thickness(0, 0, 14, 0) };
        TextBox? box = null;
        var val = ManagerSettings.Get(_doc.Root, d.Path);
        var present = ManagerSettings.Present(_doc.Root, d.Path);
        if (d.Secret)
        {
            // Only a JSON value whose shown text is non-blank counts as SET. A missing key, an
            // object or an array reads NOT SET, and the value itself is never put on screen.
            var set = val is JsonValue && ManagerSettings.Show(val).Trim().Length > 0;
            edit.Children.Add(T(set ? "SET (not shown)" : "NOT SET", 12.5, set ? "GoodBrush" : "WarnBrush", FontWeights.SemiBold));
            // no input rendering at all: there is nothing here a reviewer should type a real token into
            edit.Children.Add(T("Read-only here: " + d.ReadOnly, 11, "MutedBrush"));
        }
        else if (d.ReadOnly != null)
        {
            edit.Children.Add(T(ManagerSettings.Show(val), 12.5, "Ink2Brush", mono: true));
            edit.Children.Add(T("Read-only here: " + d.ReadOnly, 11, "MutedBrush"));
        }
        else
        {
            box = new TextBox
            {
                Text = present ? ManagerSettings.Show(val) : ManagerSettings.Show(d.Default),
                FontSize = 12.5,
                Padding = new Thickness(7, 5, 7, 5),
                BorderThickness = new Thickness(1),
                Name = "M_" + d.Path.Replace('.', '_'),
            };
            box.SetResourceReference(BackgroundProperty, "PaperWhiteBrush");
            box.SetResourceReference(ForegroundProperty, "InkBrush");
            box.SetResourceReference(BorderBrushProperty, "Line2Brush");
            box.SetResourceReference(TextBoxBase.CaretBrushProperty, "InkBrush");
            if (d.Type == "int")
            {
                box.MaxWidth = 160;
                box.HorizontalAlignment = HorizontalAlignment.Left;
                box.MinWidth = 100;
            }
            // Captured after Text is set, so "original" is exactly what the box first showed.
            var original = box.Text;
            box.TextChanged += (_, _) => Edited(d, box!.Text, original);
            edit.Children.Add(box);
            // Min and Max are printed without decimals, e.g. 5 and 120 give "5 - 120 seconds".
            var hint = d.Type == "int" ? $"{d.Min:0} - {d.Max:0} seconds"
                : d.Type == "url" ? "http://host:port/path" + (d.AllowEmpty ? " (or empty)" : "")
                : d.Type == "path" ? "a file path on this desk" + (d.AllowEmpty ? " (or empty)" : "")
                : "";
            if (hint.Length > 0) { edit.Children.Add(T(hint, 11, "MutedBrush")); }
        }
        var error = T("", 11.5, "CritBrush");
        error.Visibility = Visibility.Collapsed;
        edit.Children.Add(error);
        Grid.SetColumn(edit, 1);
        grid.Children.Add(edit);

        // default + reset
        var col = new StackPanel();
        // A null default shows "-". A default whose shown text is empty shows "(empty)".
        var now = T("Default: " + (d.Default != null ? ManagerSettings.Show(d.Default) is { Length: > 0 } s ? s : "(empty)" : "-"),
            11.5, "MutedBrush");
        col.Children.Add(now);
        Button? reset = null;
        if (d.ReadOnly == null && !d.Secret)
        {
            reset = new Button
            {
                Content = "Reset to default",
                Padding = new Thickness(12, 5, 12, 5),
                Margin = new Thickness(0, 6, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            reset.SetResourceReference(StyleProperty, "FootButton");
            reset.Margin = new Thickness(0, 6, 0, 0);
            // Reset is offered only when the key is actually in the file. An absent key already
            // means "use the default".
            reset.Visibility = present ? Visibility.Visible : Visibility.Collapsed;
            reset.Click += (_, _) =>
            {
                // The reset is recorded directly instead of through Edited, because the box text
                // it shows is the default and not a value to write.
                _pending[d.Path] = null; // null = remove the key from the file
                _invalid.Remove(d.Path);
                // The guard keeps the TextChanged from this assignment from replacing the null
                // with the default's text.
                _painting = true;
                try { if (box != null) { box.Text = ManagerSettings.Show(d.Default); } }
                finally { _painting = false; }
                Mark(d.Path);
                UpdateBar();
            };
            col.Children.Add(reset);
        }
        Grid.SetColumn(col, 2);
        grid.Children.Add(col);

        card.Child = grid;
        // Rows are keyed by schema path. Mark and TypeInto only work for paths painted here.
        _rows[d.Path] = (box, error, card, reset, now);
        return card;
    }

    /// <summary>
    /// A value that fails to parse is moved out of _pending into _invalid, so a bad value can never
    /// be saved by mistake.
    /// </summary>
    void Edited(ManagerSettingDef d, string text, string original)
    {
        if (_painting) { return; } // a programmatic repaint is not a reviewer edit
        var (ok, _, reason) = ManagerSettings.Parse(d, text);
        if (!ok)
        {
            _invalid[d.Path] = reason;
            _pending.Remove(d.Path);
        }
        else
        {
            _invalid.Remove(d.Path);
            if (text == original) { _pending.Remove(d.Path); } // typing the old value back is not a pending change
            else { _pending[d.Path] = text; }
        }
        Mark(d.Path);
        UpdateBar();
    }

    void Mark(string path)
    {
        var r = _rows[path];
        // The border shows invalid first, then pending, then plain.
        var bad = _invalid.TryGetValue(path, out var why);
        r.error.Text = bad ? why : "";
        r.error.Visibility = bad ? Visibility.Visible : Visibility.Collapsed;
        r.row.SetResourceReference(Border.BorderBrushProperty,
            bad ? "CritBrush" : _pending.ContainsKey(path) ? "AccentEdgeBrush" : "Card2Brush");
    }

    void UpdateBar()
    {
        // Save needs a loaded file, at least one change and nothing left to fix.
        SaveBtn.IsEnabled = _doc.Ok && _pending.Count > 0 && _invalid.Count == 0;
        DiscardBtn.IsEnabled = _pending.Count > 0 || _invalid.Count > 0;
        // For example, two pending and one invalid reads "2 unsaved changes, 1 to fix first".
        PendingText.Text = _pending.Count == 0 && _invalid.Count == 0
            ? "No unsaved changes."
            : $"{_pending.Count} unsaved change{(_pending.Count == 1 ? "" : "s")}"
              + (_invalid.Count > 0 ? $", {_invalid.Count} to fix first" : "")
              + "  -  after saving, relaunch the Manager (nothing relaunches by itself)";
    }

    void OnSave(object sender, RoutedEventArgs e)
    {
        // This repeats the button's enable rule because tests call OnSave through PressSave
        // without the button.
        if (_pending.Count == 0 || _invalid.Count > 0) { return; }
        var r = ManagerSettings.Save(_file, _doc.Revision, _pending);
        if (r.Ok)
        {
            Reload(r.Changed.Count == 0 ? "Nothing to save - the file already said that."
                : "Saved " + string.Join(", ", r.Changed)
                  + (r.Backup != null ? ". Previous file kept as " + r.Backup : "") + ". "
                  + "Relaunch the Manager (it reads its config once, at start) - nothing was relaunched.");
            // Reload writes the status in the default color, so it is recolored green here.
            Say(StatusText.Text, "GoodBrush");
            return;
        }
        // A conflict means the file changed since it was read. Reload shows the current file and
        // drops the pending edits.
        if (r.Conflict) { Reload("NOT SAVED. " + r.Error); Say(StatusText.Text, "CritBrush"); return; }
        foreach (var (path, reason) in r.Problems)
        {
            // Problems on paths without a row cannot be marked. They still reach the reviewer
            // through r.Error.
            if (_rows.ContainsKey(path)) { _invalid[path] = reason; Mark(path); }
        }
        UpdateBar();
        Say("NOT SAVED. " + r.Error, "CritBrush");
    }

    void OnDiscard(object sender, RoutedEventArgs e) => Reload("Changes discarded.");
    void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    // --- the SERVICES card: what the dashboard watches ------------
    UIElement ServicesCard()
    {
        var card = Card("SERVICES & MONITORING  -  WHAT THE DASHBOARD WATCHES (EDITED HERE; HOW EACH STARTS IS THE INSTALLER'S)");
        var sp = (StackPanel)card.Child;
        sp.Children.Add(T("A row's name, port, machine, remote host, kind and URLs are this desk's own settings. "
            + "The start command (vbs / jev-serve / exe) is a command line and stays as the installer wrote it; "
            + "a new row is watched only (no Start button). Relaunch the Manager to apply.",
            11.5, "MutedBrush"));
        // an edit disarms a waiting Confirm, so a save never writes
        // a later batch than the one a reviewer reviewed
        _svcEditor = new ListEditor("MgrServices", ManagerSettings.ServiceColumns, DisarmAndGate, true);
        _svcEditor.Load(_doc.Ok ? ManagerSettings.ServiceRows(_doc.Root) : new List<EditRow>());
        sp.Children.Add(_svcEditor);
        _svcSave = Btn("Save services", "MgrServicesSave");
        _svcSave.Click += (_, _) => PressSaveServices();
        sp.Children.Add(_svcSave);
        _svcMsg = T("", 12, "MutedBrush");
        _svcMsg.Name = "MgrServicesMessage";
        sp.Children.Add(_svcMsg);
        // STUDIO CONTROL'S OWN KNOBS, shown READ-ONLY: it is another app's file
        sp.Children.Add(T("STUDIO CONTROL'S OWN KNOBS  -  READ-ONLY (ANOTHER APP'S FILE)", 11, "MutedBrush", FontWeights.SemiBold, top: 12));
        _hubText = T("Reading from the library...", 11.5, "Ink2Brush", mono: true);
        _hubText.Name = "MgrHubKnobs";
        sp.Children.Add(_hubText);
        return card;
    }

    // --- the MACHINES card: the registry, every other copy compared field by field, and what is
    // left before the copies retire
    UIElement MachinesCard()
    {
        var card = Card("MACHINES  -  ONE REGISTRY FOR THE STATION (KEPT IN THE LIBRARY; EVERY OTHER COPY COMPARED)");
        var sp = (StackPanel)card.Child;
        _regSays = T("Reading the registry from the library...", 12.5, "InkBrush", FontWeights.SemiBold);
        _regSays.Name = "MgrRegSays";
        sp.Children.Add(_regSays);
        sp.Children.Add(T("Id is what the hub and the agents call a machine (studio-a); Windows host is what its agent must "
            + "declare (expectHost); critical and agent are true / false; state is active, planned or unconfigured "
            + "(planned / unconfigured are never probed and never red).",
            11.5, "MutedBrush"));
        // an edit disarms a waiting Confirm, so a save never writes
        // a later batch than the one a reviewer reviewed
        _regEditor = new ListEditor("MgrRegistry", MachineRegistry.Columns, DisarmAndGate, true);
        sp.Children.Add(_regEditor);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        _regSave = Btn("Save the registry", "MgrRegistrySave");
        _regSave.Click += async (_, _) => await PressSaveRegistryAsync();
        _regAdopt = Btn("Adopt from the copies", "MgrRegistryAdopt");
        _regAdopt.Click += (_, _) => PressAdopt();
        _regAdopt.Margin = new Thickness(8, 0, 0, 0);
        buttons.Children.Add(_regSave);
        buttons.Children.Add(_regAdopt);
        sp.Children.Add(buttons);
        _regMsg = T("", 12, "MutedBrush");
        _regMsg.Name = "MgrRegistryMessage";
        sp.Children.Add(_regMsg);
        sp.Children.Add(T("EVERY OTHER COPY, FIELD BY FIELD  -  READ-ONLY", 11, "MutedBrush", FontWeights.SemiBold, top: 12));
        _copiesText = T("", 11.5, "Ink2Brush");
        _copiesText.Name = "MgrRegCopies";
        sp.Children.Add(_copiesText);
        _cmpGrid = new DataGrid
        {
            Name = "MgrRegCompare",
            AutoGenerateColumns = false,
            IsReadOnly = true,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            FontSize = 12,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            BorderThickness = new Thickness(1),
            MaxHeight = 300,
            Margin = new Thickness(0, 6, 0, 0),
        };
        _cmpGrid.SetResourceReference(BackgroundProperty, "CardBrush");
        _cmpGrid.SetResourceReference(ForegroundProperty, "InkBrush");
        _cmpGrid.SetResourceReference(BorderBrushProperty, "LineBrush");
        _cmpGrid.SetResourceReference(DataGrid.RowBackgroundProperty, "CardBrush");
        _cmpGrid.SetResourceReference(DataGrid.HorizontalGridLinesBrushProperty, "LineBrush");
        // The borrowed header style keeps the comparison grid looking like the editors.
        _cmpGrid.ColumnHeaderStyle = _svcEditor?.Grid.ColumnHeaderStyle ?? _regEditor!.Grid.ColumnHeaderStyle;
        // A width of 0 marks the last column, which takes the remaining space.
        foreach (var (header, prop, width) in new[] { ("MACHINE", "Id", 130.0), ("COPY", "App", 180.0), ("FIELD", "Field", 80.0),
            ("REGISTRY", "Registry", 130.0), ("", "Says", 0.0) })
        {
            _cmpGrid.Columns.Add(new DataGridTextColumn
            {
                Header = header,
                Binding = new System.Windows.Data.Binding(prop) { Mode = System.Windows.Data.BindingMode.OneWay },
                Width = width > 0 ? new DataGridLength(width) : new DataGridLength(1, DataGridLengthUnitType.Star),
            });
        }
        sp.Children.Add(_cmpGrid);
        sp.Children.Add(T("WHAT IS LEFT BEFORE THE COPIES RETIRE", 11, "MutedBrush", FontWeights.SemiBold, top: 12));
        _leftText = T("", 11.5, "Ink2Brush");
        _leftText.Name = "MgrRegLeft";
        sp.Children.Add(_leftText);
        return card;
    }

    Button Btn(string text, string name)
    {
        var b = new Button
        {
            Content = text,
            Name = name,
            Padding = new Thickness(14, 5, 14, 5),
            Margin = new Thickness(0, 6, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        b.SetResourceReference(StyleProperty, "FootButton");
        return b;
    }

    /// <summary>Put an armed save button back to its plain state, and enable the registry's buttons
    /// only as far as what was read from the library allows.</summary>
    void DisarmAndGate()
    {
        if (_armed != null)
        {
            if (_svcSave != null) { _svcSave.Content = "Save services"; _svcSave.SetResourceReference(StyleProperty, "FootButton"); }
            if (_regSave != null) { _regSave.Content = "Save the registry"; _regSave.SetResourceReference(StyleProperty, "FootButton"); }
        }
        _armed = null;
        // The registry can be saved only after a successful read, since the save carries that
        // read's revision.
        if (_regSave != null) { _regSave.IsEnabled = _reg?.Ok == true; }
        // Adopt is offered only into an empty registry and an empty editor, and only when the
        // copies offer rows. It can never overwrite rows already there.
        if (_regAdopt != null) { _regAdopt.IsEnabled = _reg?.Ok == true && _reg.Registry.Count == 0 && _reg.Adopt.Count > 0 && (_regEditor?.Rows.Count ?? 0) == 0; }
    }


    /// <summary>Arm a save button's confirmed half: the first call on a button says what is about to
    /// happen and recolors the button; the statement becomes the message.
    /// Re-pressing the same button confirms; anything else disarms. Returns whether the caller goes on.</summary>
    bool Arm(Button b, string key, string confirm, TextBlock msg, string statement)
    {
        // The second press on the same card confirms. Disarming first puts the button back to its
        // plain look before the caller writes.
        if (_armed == key) { DisarmAndGate(); return true; }
        // Arming one card disarms the other, so only one confirmation is ever pending.
        DisarmAndGate();
        _armed = key;
        b.Content = confirm;
        b.SetResourceReference(StyleProperty, "AccentButton");
        msg.Text = statement;
        msg.SetResourceReference(TextBlock.ForegroundProperty, "AccentInkBrush");
        return false;
    }

    /// <summary>Save the watched SERVICES: Confirm then Write. The rows land in the Manager's OWN config file
    /// (a backup first; start commands are kept as they are; a stale file is REFUSED and the surface reloads).
    /// The Manager reads the file when it starts, so a relaunch is what makes a save take effect.</summary>
    internal void PressSaveServices()
    {
        if (_svcEditor == null || _svcSave == null || _svcMsg == null) { return; }
        var (arr, err) = ManagerSettings.ServicesFromRows(_svcEditor.Rows);
        // Rows are validated before arming, so a batch that cannot be saved never reaches Confirm.
        if (arr == null) { Say(_svcMsg, "Not saved - " + err, "CritBrush"); return; }
        if (!Arm(_svcSave, "services", "Confirm - save services", _svcMsg,
                $"This writes the {arr.Count} watched service(s) to {_file} (a backup is kept). Start commands are kept as they are. Press again to save; any edit cancels.")) { return; }
        // The rows are read again here. Any edit after arming would have disarmed, so they are the
        // rows the statement counted.
        var r = ManagerSettings.SaveServices(_file, _doc.Revision, _svcEditor.Rows);
        if (!r.Ok)
        {
            // A conflict reloads the file. That also drops the settings pending above and rebuilds
            // this card, so the message lands on the new card.
            if (r.Conflict) { Reload(""); }
            Say(_svcMsg, "NOT SAVED. " + r.Error, "CritBrush");
            return;
        }
        Reload(r.Changed.Count == 0 ? "Services: nothing to save - the file already said that."
            : "Services saved" + (r.Backup != null ? "; previous file kept as " + r.Backup : "") + ". " +
              ("Relaunch the Manager (it reads its config once, at start) - nothing was relaunched."));
        // Reload rebuilt the card, so the status line's text is copied into the new card's
        // message.
        if (_svcMsg != null) { Say(_svcMsg, StatusText.Text, "GoodBrush"); }
    }

    // --- the MACHINES card's actions
    void PressAdopt()
    {
        // The same conditions as the Adopt gate are checked again here.
        if (_reg == null || _regEditor == null || _regMsg == null || _reg.Registry.Count > 0 || _regEditor.Rows.Count > 0) { return; }
        _regEditor.Load(_reg.Adopt.Select(MachineRegistry.RowOf));
        var (msg, err) = MachineRegistry.AdoptMessage(_reg);
        Say(_regMsg, msg, err ? "WarnBrush" : "AccentInkBrush");
        // Gating again after the load turns Adopt off, because the editor now holds rows.
        DisarmAndGate();
    }

    /// <summary>Save the MACHINES registry: Confirm then Write. The whole record is PUT through the
    /// library's own settings surface (PUT /api/settings/library). A refusal is shown and the registry
    /// is re-read, so the card shows what is really there.</summary>
    internal async Task PressSaveRegistryAsync()
    {
        if (_reg == null || !_reg.Ok || _regEditor == null || _regSave == null || _regMsg == null) { return; }
        var (records, err) = MachineRegistry.Validate(_regEditor.Rows);
        if (records == null) { Say(_regMsg, "Not saved - " + err, "CritBrush"); return; }
        if (!Arm(_regSave, "registry", "Confirm - save the registry", _regMsg,
                $"This writes {records.Count} machine(s) to the library's registry (plant.machines in library/config.json, a backup kept, through PUT /api/settings/library). No copy is written. Press again to save; any edit cancels.")) { return; }
        // The body carries the revision from the last read along with the validated records.
        var (ok, says) = await MachineRegistry.SaveAsync(Http, _origin, MachineRegistry.Body(_reg.Revision, records));
        if (!ok)
        {
            Say(_regMsg, "NOT SAVED. " + says, "CritBrush");
            // Rereading reloads the editor from the library, so unsaved rows are replaced by what
            // is stored.
            await LoadRegistryAsync(); // show what is really there
            return;
        }
        await LoadRegistryAsync();
        Say(_regMsg, $"Saved {records.Count} machine(s) to the registry: {says}", "GoodBrush");
    }

    async Task LoadRemoteAsync()
    {
        var config = SuiteConfig.Parse(_doc.Ok ? _doc.Root.ToJsonString() : "{}", Environment.MachineName);
        // The library origin comes from this desk's config. The two reads run one after the other,
        // so the registry is shown before the hub is asked.
        _origin = MachineRegistry.LibraryOrigin(config);
        await LoadRegistryAsync();
        await LoadHubAsync();
    }

    async Task LoadRegistryAsync()
    {
        // This only returns early when the cards were never built, which happens only if the file
        // failed to load.
        if (_regEditor == null || _regSays == null) { return; }
        _reg = await MachineRegistry.ReadAsync(Http, _origin);
        if (!_reg.Ok)
        {
            Say(_regSays, "The registry could not be read from the library at " + _origin + ": " + _reg.Error, "CritBrush");
            _regEditor.Load(new List<EditRow>());
            DisarmAndGate();
            return;
        }
        // The line turns amber when any copy differs, a machine exists only in a copy, or the
        // registry is not set yet.
        Say(_regSays, (_reg.Set ? $"{_reg.Registry.Count} machine(s) in the registry" : "The registry is EMPTY - every app still reads its own copy")
            + $"  -  {_reg.Agrees} agree, {_reg.Differs} DIFFER, {_reg.Missing} missing from a copy, {_reg.CopyOnly} only in a copy  -  library {_origin}",
            _reg.Differs + _reg.CopyOnly > 0 || !_reg.Set ? "WarnBrush" : "InkBrush");
        _regEditor.Load(_reg.Registry.Select(MachineRegistry.RowOf));
        if (_copiesText != null)
        {
            _copiesText.Text = string.Join(Environment.NewLine, _reg.Copies.Select(c =>
                $"{c.App} ({c.Key}{(c.File.Length > 0 ? ", " + c.File : "")}): "
                + (c.Error.Length > 0 ? c.Error : $"{c.Rows} machine(s); read by {c.ReadBy}")));
        }
        if (_cmpGrid != null)
        {
            // Rows that disagree come first and agreeing rows follow, each keeping the library's
            // order.
            _cmpGrid.ItemsSource = _reg.Compare.Where(x => x.State != "agrees").Concat(_reg.Compare.Where(x => x.State == "agrees")).ToList();
        }
        if (_leftText != null)
        {
            _leftText.Text = string.Join(Environment.NewLine, _reg.Left.Select(l => "- " + l));
        }
        DisarmAndGate();
    }

    /// <summary>Studio Control's own knobs, read from the library's sibling view and shown READ-ONLY:
    /// the hub's file is the hub's, and the Manager never writes it.</summary>
    async System.Threading.Tasks.Task LoadHubAsync()
    {
        if (_hubText == null) { return; }
        try
        {
            // The HTTP status is not checked. A non-JSON body throws into the catch below, and any
            // other shape leaves hub null.
            using var res = await Http.GetAsync(_origin + "/api/settings/siblings");
            var body = JsonNode.Parse(await res.Content.ReadAsStringAsync()) as JsonObject;
            var hub = body?["siblings"]?["studioControl"] as JsonObject;
            if (hub == null)
            {
                _hubText.Text = "Not read: the library did not answer with Studio Control's file.";
                return;
            }
            var error = ManagerSettings.Show(hub["error"]);
            var knobs = hub["values"] as JsonObject ?? new JsonObject();
            // "cloud.enabled" is looked up as one literal property name, not as a path. Arrays are
            // joined, e.g. ["a","b"] gives "a, b". A blank value shows "(not set)".
            string J(string k) => knobs[k] is JsonArray a ? string.Join(", ", a.Select(ManagerSettings.Show)) : ManagerSettings.Show(knobs[k]) is { Length: > 0 } v ? v : "(not set)";
            _hubText.Text = error.Length > 0 ? error
                : $"file              {ManagerSettings.Show(hub["file"])}\n"
                  + $"ping timeout      {J("pingTimeoutMs")} ms\n"
                  + $"watches (here)    {J("watchProcesses")}\n"
                  + $"agent canary      {J("agentUpdateCanary")}\n"
                  + $"cloud heartbeat   {J("cloud.enabled")}\n"
                  + "Edited in Studio Control's own config.json (it reads it once at start). AirSuite reads it and does not write it.";
        }
        catch (Exception ex)
        {
            // The base exception carries the underlying cause, such as a timeout or a refused
            // connection, rather than the wrapper's message.
            _hubText.Text = "Not read: " + ex.GetBaseException().Message;
        }
    }

    // --- what the Manager's file holds but this window does not edit
    Border ListsCard()
    {
        var card = Card("SHOWN HERE, NOT EDITED HERE");
        var sp = (StackPanel)card.Child;

        void Section(string title, string owner, IEnumerable<string> lines)
        {
            sp.Children.Add(T(title + "  -  " + owner, 12.5, "InkBrush", FontWeights.SemiBold, top: 8));
            var any = false;
            foreach (var line in lines)
            {
                sp.Children.Add(T(line, 11.5, "Ink2Brush", mono: true));
                any = true;
            }
            if (!any) { sp.Children.Add(T("(none)", 11.5, "MutedBrush")); }
        }

        // _doc.Root is used without checking Ok, because Paint only builds this card after a
        // successful load.
        var config = SuiteConfig.Parse(_doc.Root.ToJsonString(), Environment.MachineName);
        Section("Launcher tiles", "shown; a browser tile retires when its native replacement ships (the native-only rule)",
            config.Groups.SelectMany(g => g.Apps.Select(a =>
                $"{g.Name,-18} {a.Name,-28} {(ManagerSettings.IsBrowserTile(a) ? "BROWSER TILE - to retire" : a.Window != null ? "native window" : a.Exe != null ? "native app" : "")}")));
        Section("Plant machines (this desk's copy)", "replaced by the MACHINE REGISTRY above - the PLANT board still reads this copy until it reads the registry",
            (config.Plant?.Machines ?? new List<PlantMachineDef>()).Select(m =>
                $"{m.Id,-20} {m.Name,-22} lan {m.Lan ?? "-",-16} aoip {m.Aoip ?? "-"}"));
        // The desk's own name is matched case-insensitively, the same way Windows compares machine
        // names.
        Section("Per-desk sections", "machines{COMPUTERNAME} - each replaces the shared sections it names",
            (config.Machines ?? new Dictionary<string, MachineProfile>()).Keys.Select(k =>
                k + (string.Equals(k, Environment.MachineName, StringComparison.OrdinalIgnoreCase) ? "   <- this desk" : "")));
        return card;
    }

    internal static Border Card(string title)
    {
        var card = new Border
        {
            Padding = new Thickness(16, 12, 16, 10),
            Margin = new Thickness(0, 0, 0, 12),
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
        };
        card.SetResourceReference(Border.BackgroundProperty, "Card2Brush");
        card.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        var sp = new StackPanel();
        sp.Children.Add(T(title, 11, "MutedBrush", FontWeights.SemiBold));
        card.Child = sp;
        return card;
    }

    internal static TextBlock T(string text, double size, string brush, FontWeight? weight = null, bool mono = false, double top = 2)
    {
        var t = new TextBlock
        {
            Text = text,
            FontSize = size,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, top, 0, 0),
        };
        if (weight.HasValue) { t.FontWeight = weight.Value; }
        if (mono) { t.FontFamily = new FontFamily("Consolas"); }
        t.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return t;
    }

    void Say(string text, string brush)
    {
        StatusText.Text = text;
        StatusText.SetResourceReference(TextBlock.ForegroundProperty, brush);
    }

    static void Say(TextBlock t, string text, string brush)
    {
        t.Text = text;
        t.SetResourceReference(TextBlock.ForegroundProperty, brush);
    }

    // --- "Go to SERVICES / MACHINES / the comparison" ----
    // Each card brings itself into view - BringIntoView walks every enclosing region, so nothing
    // here needs to know the scroller.
    internal void ScrollTo(string what)
    {
        FrameworkElement? target = what switch
        {
            "services" => _svcEditor,
            "machines" => _regEditor,
            "compare" => _cmpGrid,
            _ => null,
        };
        if (target == null) { return; }
        // The layout is brought up to date so a freshly painted target has a size before it is
        // scrolled to.
        UpdateLayout();
        // The requested area is 80% of the window's height, so the card's top lands near the top
        // with its content below.
        target.BringIntoView(new Rect(0, 0, 10, ActualHeight * 0.8));
    }

    // --- the witness surface: point the window at a test-owned throwaway library and run the SAME
    // load path a real session runs
    internal void SetOriginForTest(string origin) => _origin = origin;
    internal Task LoadRegistryForTestAsync() => LoadRegistryAsync();
}
