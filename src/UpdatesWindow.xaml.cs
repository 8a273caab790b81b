/*
 * Shows the update catalog as one row per release, each with its current install state and at most
 * one Install or Update button. ReloadAsync fetches the catalog and rebuilds every row through
 * BuildRow. PaintState decides each row's text and button from what Detect reports on disk. A
 * button click goes through RunInstallAsync, which may first install missing requirements. Each
 * install runs through InstallOneAsync, which reports progress into the row and repaints it
 * afterwards. The rows share _rows and _catalog, and both are replaced only after a successful,
 * non-empty fetch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VallaVo.Manager;

/// <summary>
/// The Manager's Updates tab.
///
/// It lists every component the registry publishes, says exactly what is
/// installed, and offers one button per row. Installing routes through
/// <see cref="UpdatesCore.InstallAsync"/>.
/// </summary>
public partial class UpdatesWindow : Window
{
    private readonly SuiteConfig _cfg;
    // Completes once the first catalog load has finished.
    private readonly TaskCompletionSource _firstLoad = new();
    /// <summary>
    /// Callers can await this to know the window has finished its first catalog load, whether the
    /// load found releases, an error or no source.
    /// </summary>
    public Task FirstLoadTask => _firstLoad.Task;
    /// <summary>
    /// The last non-empty catalog fetched, used to resolve missing requirements when an install
    /// starts.
    /// </summary>
    private List<Release> _catalog = new();
    /// <summary>
    /// Keyed by package name with ordinal comparison. If two releases share a package, the later
    /// one's controls win here, although both rows are shown.
    /// </summary>
    private readonly Dictionary<string, RowUi> _rows =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Holds the live controls of one row so PaintState and InstallOneAsync can update them in
    /// place without rebuilding the row.
    /// </summary>
    private sealed class RowUi
    {
        public required Release R;
        public required TextBlock State;
        public required TextBlock Meta;
        public required Button Action;
        public required ProgressBar Bar;
    }

    public UpdatesWindow(SuiteConfig cfg)
    {
        _cfg = cfg;
        InitializeComponent();
        // Loaded can fire more than once, so each firing reloads the catalog, and TrySetResult
        // keeps a second completion from throwing.
        Loaded += async (_, _) =>
        {
            await ReloadAsync();
            _firstLoad.TrySetResult();
        };
    }

    private async Task ReloadAsync()
    {
        // The list is cleared before any check, so every early return below leaves it empty with
        // only a status message.
        RowsHost.Children.Clear();
        StatusText.Text = "";

        var up = _cfg.Updates;
        if (up is null || string.IsNullOrEmpty(up.SupabaseUrl))
        {
            StatusText.Text =
                "No updates source configured — add an \"updates\" block to manager-config.json.";
            return;
        }

        List<Release> catalog;
        try
        {
            // The button is disabled during the fetch and re-enabled in finally, even if the fetch
            // throws. The checked time is updated only on success.
            RefreshBtn.IsEnabled = false;
            catalog = await UpdatesCore.FetchCatalogAsync(up);
            CheckedText.Text = $"checked {DateTime.Now:HH:mm:ss}";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Could not reach the release registry: {ex.Message}";
            return;
        }
        finally { RefreshBtn.IsEnabled = true; }

        if (catalog.Count == 0)
        {
            StatusText.Text = "The registry has no published releases.";
            return;
        }

        // The old catalog and row map are kept until a non-empty catalog arrives, and only then
        // replaced.
        _catalog = catalog;
        _rows.Clear();
        foreach (var r in catalog)
            RowsHost.Children.Add(BuildRow(r));
    }

    /// <summary>
    /// Builds one row: name, notes, install location and requirement note on the left, and state,
    /// meta, button and progress bar on the right. It registers the row in _rows and paints its
    /// initial state.
    /// </summary>
    private UIElement BuildRow(Release r)
    {
        var grid = new Grid { Margin = new Thickness(2, 10, 2, 12) };
        grid.ColumnDefinitions.Add(
            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(
            new ColumnDefinition { Width = GridLength.Auto });

        var left = new StackPanel();
        left.Children.Add(new TextBlock
        {
            Text = UpdatesCore.DisplayName(r),
            FontSize = 14, FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("InkBrush"),
        });
        if (!string.IsNullOrEmpty(r.Notes))
            left.Children.Add(new TextBlock
            {
                Text = r.Notes, FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)FindResource("MutedBrush"),
                Margin = new Thickness(0, 3, 24, 0), MaxWidth = 460,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            });

        // Explain where the package installs rather than leaving it as a
        // surprise.
        var rule = UpdatesCore.RuleFor(_cfg.Updates, r.Package);
        if (!string.IsNullOrEmpty(rule?.InstallsTo))
            left.Children.Add(new TextBlock
            {
                Text = "Installs to " + rule.InstallsTo,
                FontSize = 11, TextWrapping = TextWrapping.Wrap,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                Foreground = (Brush)FindResource("MutedBrush"),
                Margin = new Thickness(0, 4, 24, 0), MaxWidth = 460,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            });

        var right = new StackPanel
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            MinWidth = 240,
        };
        var state = new TextBlock
        {
            FontSize = 12.5, FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Right,
        };
        var meta = new TextBlock
        {
            FontSize = 11, FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            Foreground = (Brush)FindResource("MutedBrush"),
            TextAlignment = TextAlignment.Right, Margin = new Thickness(0, 2, 0, 6),
        };
        var act = new Button
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Visibility = Visibility.Collapsed,
        };
        var bar = new ProgressBar
        {
            Style = (Style)FindResource("WarmProgress"),
            Width = 240, Minimum = 0, Maximum = 1,
            Margin = new Thickness(0, 8, 0, 0),
            Visibility = Visibility.Collapsed,
        };
        right.Children.Add(state);
        right.Children.Add(meta);
        right.Children.Add(act);
        right.Children.Add(bar);

        Grid.SetColumn(left, 0);
        Grid.SetColumn(right, 1);
        grid.Children.Add(left);
        grid.Children.Add(right);

        // What is structurally required, shown before anything is clicked —
        // the suite says what it is about to do rather than informing after.
        var note = UpdatesCore.RequirementLine(_cfg.Updates, r.Package, null);
        if (note is not null)
            left.Children.Add(new TextBlock
            {
                Text = note,
                FontSize = 11, TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)FindResource("Ink2Brush"),
                Margin = new Thickness(0, 4, 24, 0), MaxWidth = 460,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            });

        var ui = new RowUi
        {
            R = r, State = state, Meta = meta, Action = act, Bar = bar,
        };
        // The row must be registered before any click, because a chained install finds requirement
        // rows through this map.
        _rows[r.Package] = ui;
        PaintState(ui);

        // The handler captures this row's RowUi, so it keeps acting on these controls until the
        // next reload replaces them.
        act.Click += async (_, _) => await RunInstallAsync(ui);

        var border = new Border
        {
            BorderBrush = (Brush)FindResource("LineBrush"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = grid,
        };
        return border;
    }

    /// <summary>
    /// Rebuilds the row's state text, colour, meta line and button from the release and a fresh
    /// on-disk Detect. It runs at build time and again after every install attempt.
    /// </summary>
    private void PaintState(RowUi ui)
    {
        var r = ui.R;
        var st = UpdatesCore.Detect(_cfg.Updates, r.Package);
        // Bytes are converted to MiB with one decimal, so 5,242,880 becomes " · 5.0 MB". A missing
        // size adds nothing, which gives a meta line like "v1.2.0 · stable".
        string size = r.SizeBytes is long b
            ? $" · {b / 1_048_576.0:F1} MB" : "";
        ui.Meta.Text = $"v{r.Version} · {r.Channel ?? "stable"}{size}";

        // The button is hidden first, and only the Install and Update branches show it again.
        // Unknown, current and ahead states therefore offer no action.
        ui.Action.Visibility = Visibility.Collapsed;

        if (!st.Present)
        {
            // A release with no Url has nothing to download, so it gets a label but no Install
            // button.
            if (r.Url is not null)
            {
                ui.State.Text = "not installed";
                ui.State.Foreground = (Brush)FindResource("MutedBrush");
                ShowAction(ui, "Install", accent: false);
            }
            else
            {
                ui.State.Text = "registered — no artifact published yet";
                ui.State.Foreground = (Brush)FindResource("MutedBrush");
            }
            return;
        }

        if (UpdatesCore.UpdateAvailable(r, st))
        {
            ui.State.Text = $"update available — {st.Version} → {r.Version}";
            ui.State.Foreground = (Brush)FindResource("AccentInkBrush");
            ShowAction(ui, "Update", accent: true);
            return;
        }

        if (st.Version is null)
        {
            ui.State.Text = "installed (version unknown)";
            ui.State.Foreground = (Brush)FindResource("Ink2Brush");
            return;
        }

        // Ahead only if both versions parse and the installed one is higher. For example,
        // installed 2.1 against registry 2.0 shows "ahead" in Ink2Brush. If either version fails
        // to parse, it falls back to a plain "installed" line in GoodBrush.
        bool ahead = Version.TryParse(st.Version, out var sv) &&
                     Version.TryParse(r.Version, out var rv) && sv > rv;
        ui.State.Text = ahead
            ? $"installed {st.Version} (ahead of the registry)"
            : $"installed {st.Version}";
        ui.State.Foreground = ahead
            ? (Brush)FindResource("Ink2Brush")
            : (Brush)FindResource("GoodBrush");
    }

    private void ShowAction(RowUi ui, string label, bool accent)
    {
        ui.Action.Content = label;
        ui.Action.Style = (Style)FindResource(accent ? "AccentButton" : "FootButton");
        ui.Action.Margin = new Thickness(0);
        ui.Action.Visibility = Visibility.Visible;
        // The button is re-enabled here because InstallOneAsync disables it during an install, and
        // the repaint in its finally comes through this method.
        ui.Action.IsEnabled = true;
    }

    /// <summary>
    /// Runs when a row's button is clicked. Missing requirements are checked against the current
    /// catalog before anything is installed.
    /// </summary>
    private async Task RunInstallAsync(RowUi ui)
    {
        var missing = UpdatesCore.MissingRequirements(_cfg.Updates, ui.R.Package, _catalog);

        // Ask once to resolve what is structurally required, before the
        // install runs — the suite asks, never assumes.
        if (missing.Count > 0)
        {
            string names = string.Join(" and ",
                missing.Select(UpdatesCore.DisplayName));
            var choice = MessageBox.Show(this,
                $"{UpdatesCore.DisplayName(ui.R)} needs {names}, which is not " +
                "installed on this PC.\n\n" +
                $"Yes - install {names} first, then " +
                $"{UpdatesCore.DisplayName(ui.R)} (each download is verified on its own).\n" +
                $"No - install only {UpdatesCore.DisplayName(ui.R)}: {names} " +
                "runs on another PC, and you will point it there.\n" +
                "Cancel - install nothing.",
                "VallaVo — Updates",
                MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            // Cancel installs nothing. No skips the requirements and installs only this row.
            if (choice == MessageBoxResult.Cancel) return;
            // Yes installs the requirements one by one in the order returned, and stops at the
            // first one that fails or has no row in this window.
            if (choice == MessageBoxResult.Yes)
                foreach (var req in missing)
                {
                    var reqUi = _rows.GetValueOrDefault(req.Package);
                    if (reqUi is null || await InstallOneAsync(reqUi) is false)
                    {
                        MessageBox.Show(this,
                            $"{UpdatesCore.DisplayName(req)} did not install, so " +
                            $"{UpdatesCore.DisplayName(ui.R)} was not installed either.",
                            "VallaVo — Updates", MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }
                }
        }

        // After a successful install that had missing requirements, all rows are rebuilt so their
        // requirement notes reflect the new disk state. A plain install only repaints its own row.
        if (await InstallOneAsync(ui) == true && missing.Count > 0)
            await ReloadAsync();   // the banner clears now its need is met
    }

    /// <returns>
    /// True when the package now holds on disk. False on any failure — a
    /// false return is what stops a chained install, so a failure here must
    /// be impossible to confuse with success.
    /// </returns>
    private async Task<bool> InstallOneAsync(RowUi ui)
    {
        // The button stays disabled for the whole install, so repeated clicks cannot start a
        // second run on the same row.
        ui.Action.IsEnabled = false;
        ui.Bar.Visibility = Visibility.Visible;
        ui.Bar.IsIndeterminate = true;

        // Maps step names reported by InstallAsync to the row's label text. Any unlisted step is
        // shown as given.
        var pretty = new Dictionary<string, string>
        {
            ["downloading"] = "downloading",
            ["verifying"] = "verifying sha256",
            ["extracting"] = "extracting",
            ["installing"] = "running installer",
            ["done"] = "done",
        };
        // Progress<T> captures the UI thread's synchronization context here, so this callback can
        // touch controls even if InstallAsync reports from another thread.
        var progress = new Progress<(string Step, double Fraction)>(p =>
        {
            // A negative fraction means the step has no measurable progress, so the bar switches
            // to indeterminate. A value of 0.42 sets the bar to 42 percent.
            if (p.Fraction >= 0) { ui.Bar.IsIndeterminate = false; ui.Bar.Value = p.Fraction; }
            else ui.Bar.IsIndeterminate = true;
            ui.State.Text = pretty.GetValueOrDefault(p.Step, p.Step);
            ui.State.Foreground = (Brush)FindResource("Ink2Brush");
            // The step line stays visible under the bar — a percentage
            // alone reads as "installing" even while bytes are moving.
            if (p.Step == "downloading" && p.Fraction >= 0)
                StatusText.Text =
                    $"{UpdatesCore.DisplayName(ui.R)}: {p.Fraction:P0} of " +
                    $"{(ui.R.SizeBytes ?? 0) / 1_048_576.0:F1} MB";
            else StatusText.Text = $"{UpdatesCore.DisplayName(ui.R)}: {ui.State.Text}";
        });

        try
        {
            var rule = UpdatesCore.RuleFor(_cfg.Updates, ui.R.Package);
            await UpdatesCore.InstallAsync(ui.R, progress, args: rule?.InstallArgs,
                workDir: _cfg.Updates?.WorkDir);
            StatusText.Text = UpdatesCore.DisplayName(ui.R) + " installed.";
            return true;
        }
        catch (Exception ex)
        {
            ui.State.Text = "failed";
            ui.State.Foreground = (Brush)FindResource("CritBrush");
            StatusText.Text = "";
            // The dialog is modal, so "failed" stays visible in the row while it is open. The
            // finally then repaints the row from disk.
            MessageBox.Show(this,
                UpdatesCore.DisplayName(ui.R) + " could not be installed:\n\n" + ex.Message,
                "VallaVo — Updates", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        finally
        {
            // This runs on success and failure alike: it hides the bar and re-detects, so the row
            // always ends up showing what is actually installed.
            ui.Bar.Visibility = Visibility.Collapsed;
            PaintState(ui);
        }
    }

    /// <summary>
    /// An async void handler, because WPF click events cannot await. Any exception not caught
    /// inside ReloadAsync surfaces here.
    /// </summary>
    private async void OnRefresh(object sender, RoutedEventArgs e) => await ReloadAsync();
    private void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
