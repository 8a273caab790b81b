using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VallaVo.Manager;

/// <summary>
/// Release Registry — every release from the registry, one row each, with
/// the local install state, and an Install / Update action that puts
/// one component at one version.
/// </summary>
public partial class UpdatesWindow : Window
{
    private readonly SuiteConfig _cfg;
    private readonly TaskCompletionSource _firstLoad = new();

    /// <summary>Completes once the catalog has loaded, so the host can
    /// know when the first check resolved.</summary>
    public Task FirstLoadTask => _firstLoad.Task;

    public UpdatesWindow(SuiteConfig cfg)
    {
        _cfg = cfg;
        InitializeComponent();
        // Loaded can fire again if the window is re-parented, so TrySetResult keeps the second
        // load from throwing; the task completes only after the first reload finishes, whatever
        // its outcome.
        Loaded += async (_, _) => { await ReloadAsync(); _firstLoad.TrySetResult(); };
    }

    private async Task ReloadAsync()
    {
        // Old rows are cleared before any early return, so a failed or unconfigured refresh never
        // leaves stale rows on screen.
        RowsHost.Children.Clear();
        StatusText.Text = "";
        var sources = _cfg.Updates;
        if (sources is null || string.IsNullOrEmpty(sources.SupabaseUrl))
        {
            StatusText.Text = "No updates source configured — add an \"updates\" block to manager-config.json.";
            return;
        }

        List<Release> releases;
        try
        {
            // Refresh is disabled while the fetch runs so reloads cannot overlap and add rows
            // twice; the finally re-enables it on success and on failure alike.
            RefreshBtn.IsEnabled = false;
            releases = await UpdatesCore.FetchCatalogAsync(sources);
            CheckedText.Text = $"checked {DateTime.Now:HH:mm:ss}";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not reach the release registry: " + ex.Message;
            return;
        }
        finally { RefreshBtn.IsEnabled = true; }

        // An empty catalog is reported as a message rather than shown as an empty list.
        if (releases.Count == 0)
        {
            StatusText.Text = "The registry has no published releases.";
            return;
        }

        foreach (var r in releases)
            RowsHost.Children.Add(BuildRow(r));
    }

    /// <summary>One row: name + version at the left, state + action at the
    /// right. The action button and progress bar are kept on a closure so
    /// <see cref="RunInstallAsync"/> can drive them without re-finding anything.</summary>
    private sealed class RowUi
    {
        /// <summary>
        /// Holds one row's controls together with its release, so install progress and the later
        /// repaint touch only that row.
        /// </summary>
        public required Release R;
        public required TextBlock State;
        public required TextBlock Meta;
        public required Button Action;
        public required ProgressBar Bar;
    }

    private UIElement BuildRow(Release r)
    {
        var row = new Grid { Margin = new Thickness(2, 10, 2, 12) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var left = new StackPanel();
        left.Children.Add(new TextBlock
        {
            Text = UpdatesCore.DisplayName(r),
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("InkBrush"),
        });
        if (!string.IsNullOrEmpty(r.Notes))
        {
            left.Children.Add(new TextBlock
            {
                Text = r.Notes,
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)FindResource("MutedBrush"),
                Margin = new Thickness(0, 3, 24, 0),
                MaxWidth = 460,
                HorizontalAlignment = HorizontalAlignment.Left,
            });
        }

        var right = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, MinWidth = 240 };
        var stateText = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Right,
        };
        var metaText = new TextBlock
        {
            FontSize = 11,
            FontFamily = new FontFamily("Consolas"),
            Foreground = (Brush)FindResource("MutedBrush"),
            TextAlignment = TextAlignment.Right,
            Margin = new Thickness(0, 2, 0, 6),
        };
        var action = new Button { HorizontalAlignment = HorizontalAlignment.Right, Visibility = Visibility.Collapsed };
        // Maximum is 1 because progress arrives as a fraction, e.g. 0.42 fills 42% of the bar.
        var bar = new ProgressBar
        {
            Style = (Style)FindResource("WarmProgress"),
            Width = 240,
            Margin = new Thickness(0, 8, 0, 0),
            Minimum = 0, Maximum = 1,
            Visibility = Visibility.Collapsed,
        };

        right.Children.Add(stateText);
        right.Children.Add(metaText);
        right.Children.Add(action);
        right.Children.Add(bar);

        Grid.SetColumn(left, 0);
        Grid.SetColumn(right, 1);
        row.Children.Add(left);
        row.Children.Add(right);

        var ui = new RowUi { R = r, State = stateText, Meta = metaText, Action = action, Bar = bar };
        PaintState(ui);

        // Each row's handler captures its own RowUi, so clicks on different rows drive different
        // controls.
        action.Click += async (_, _) => await RunInstallAsync(ui);

        // Hairline rule between rows.
        var wrapped = new Border
        {
            BorderBrush = (Brush)FindResource("LineBrush"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = row,
        };
        return wrapped;
    }

    /// <summary>Paint a row's installed state + action from its release and
    /// the detected local install.</summary>
    private void PaintState(RowUi ui)
    {
        var r = ui.R;
        // The null-forgiving operator relies on rows being built only after ReloadAsync has
        // confirmed the updates block is present.
        var inst = UpdatesCore.Detect(_cfg.Updates!, r.Package);

        // Converts bytes to MiB with one decimal, e.g. 5_242_880 bytes gives " · 5.0 MB"; without
        // a size the suffix is omitted.
        var sizeSuffix = r.SizeBytes is long size ? $" · {size / 1_048_576.0:F1} MB" : "";
        // A release with no channel is shown as "stable".
        ui.Meta.Text = $"v{r.Version} · {r.Channel ?? "stable"}{sizeSuffix}";
        // The action is hidden first so every branch below starts clean; after an install the
        // repaint removes an Install or Update button that no longer applies.
        ui.Action.Visibility = Visibility.Collapsed;

        if (!inst.Present)
        {
            // A release without a URL has nothing to download, so no Install button is offered.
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

        // The update check runs before the unknown-version branch, so UpdateAvailable decides on
        // its own whether an unknown installed version counts as outdated.
        if (UpdatesCore.UpdateAvailable(r, inst))
        {
            ui.State.Text = $"update available — {inst.Version} → {r.Version}";
            ui.State.Foreground = (Brush)FindResource("AccentInkBrush");
            ShowAction(ui, "Update", accent: true);
        }
        else if (inst.Version is null)
        {
            ui.State.Text = "installed (version unknown)";
            ui.State.Foreground = (Brush)FindResource("Ink2Brush");
        }
        else if (Version.TryParse(inst.Version, out var installed)
                 && Version.TryParse(r.Version, out var target)
                 && installed > target)
        {
            ui.State.Text = $"installed {inst.Version} (ahead of the registry)";
            ui.State.Foreground = (Brush)FindResource("Ink2Brush");
        }
        else
        {
            ui.State.Text = "installed " + inst.Version;
            ui.State.Foreground = (Brush)FindResource("GoodBrush");
        }
    }

    private void ShowAction(RowUi ui, string label, bool accent)
    {
        ui.Action.Content = label;
        ui.Action.Style = (Style)FindResource(accent ? "AccentButton" : "FootButton");
        ui.Action.Margin = new Thickness(0);
        ui.Action.Visibility = Visibility.Visible;
        ui.Action.IsEnabled = true;
    }

    private async Task RunInstallAsync(RowUi ui)
    {
        // The button stays disabled for the whole run so a second click cannot start a concurrent
        // install of the same component.
        ui.Action.IsEnabled = false;
        ui.Bar.Visibility = Visibility.Visible;
        ui.Bar.IsIndeterminate = true;

        var phasePretty = new Dictionary<string, string>
        {
            ["downloading"] = "downloading",
            ["verifying"] = "verifying sha256",
            ["extracting"] = "extracting",
            ["installing"] = "running installer",
            ["done"] = "done",
        };

        // Progress<T> posts each report to the context it was created on, here the UI thread, so
        // the handler may touch controls directly.
        var progress = new Progress<(string phase, double percent)>(p =>
        {
            // A negative percent means the phase has no measurable progress, so the bar switches
            // back to indeterminate.
            if (p.percent >= 0)
            {
                ui.Bar.IsIndeterminate = false;
                ui.Bar.Value = p.percent;
            }
            else
            {
                ui.Bar.IsIndeterminate = true;
            }
            // A phase missing from the table is shown under its raw name.
            ui.State.Text = phasePretty.GetValueOrDefault(p.phase, p.phase);
            ui.State.Foreground = (Brush)FindResource("Ink2Brush");
            if (p.phase == "downloading" && p.percent >= 0)
                StatusText.Text = $"{UpdatesCore.DisplayName(ui.R)}: {p.percent:P0} of {ui.R.SizeBytes.GetValueOrDefault() / 1_048_576.0:F1} MB";
            else
                StatusText.Text = UpdatesCore.DisplayName(ui.R) + ": " + ui.State.Text;
        });

        try
        {
            await UpdatesCore.InstallAsync(ui.R, progress);
            StatusText.Text = UpdatesCore.DisplayName(ui.R) + " installed.";
        }
        catch (Exception ex)
        {
            ui.State.Text = "failed";
            ui.State.Foreground = (Brush)FindResource("CritBrush");
            // The progress line is cleared on failure so it cannot read like a download still in
            // progress.
            StatusText.Text = "";
            MessageBox.Show(this,
                UpdatesCore.DisplayName(ui.R) + " could not be installed:\n\n" + ex.Message,
                "VallaVo — Updates",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            ui.Bar.Visibility = Visibility.Collapsed;
            // The row is repainted even after a failure; it re-detects the local install and
            // restores whichever action now applies.
            PaintState(ui);
        }
    }

    private async void OnRefresh(object sender, RoutedEventArgs e) => await ReloadAsync();
    private void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
