/*
 * Shows the suite's state as a coloured disc in the Windows notification area and turns menu
 * clicks, double-clicks and balloon clicks into events for the host to handle. SetState sets the
 * icon and tooltip from the reading's worst level. Balloon and BalloonStillRunning record what a
 * click on their balloon should open, and the BalloonTipClicked handler reads that later. Icons
 * are drawn on first use per level, from the WPF application's brushes, and kept in a static cache
 * shared by all instances.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace VallaVo.Manager;

/// <summary>
/// The Manager's icon in the notification area: its colour follows the worst finding, its menu
/// opens the dashboard and Updates, checks for updates now, or quits, and it shows the balloons
/// the notification policy lets through.
/// </summary>
public sealed class TrayHost : IDisposable
{
    public event Action? OpenDashboard;
    public event Action? OpenUpdates;
    public event Action? CheckNow;
    public event Action? Quit;

    static readonly Dictionary<NotifyLevel, Icon> Icons = new();
    readonly NotifyIcon _icon;
    /// <summary>
    /// The click event does not say which balloon was clicked, so each balloon stores its action
    /// here and the last one shown wins.
    /// </summary>
    NotifyAction _balloonAction = NotifyAction.OpenDashboard;

    public TrayHost()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open dashboard", null, (_, _) => OpenDashboard?.Invoke());
        menu.Items.Add("Updates", null, (_, _) => OpenUpdates?.Invoke());
        menu.Items.Add("Check for updates now", null, (_, _) => CheckNow?.Invoke());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Quit", null, (_, _) => Quit?.Invoke());
        _icon = new NotifyIcon
        {
            Icon = IconFor(NotifyLevel.Ok),
            Text = "Suite Manager",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icon.DoubleClick += (_, _) => OpenDashboard?.Invoke();
        _icon.BalloonTipClicked += (_, _) =>
        {
            if (_balloonAction == NotifyAction.OpenUpdates) OpenUpdates?.Invoke();
            else OpenDashboard?.Invoke();
        };
    }

    public void SetState(SuiteReading r)
    {
        var worst = r.Worst();
        _icon.Icon = IconFor(worst);
        var text = "Suite Manager - " + worst switch
        {
            NotifyLevel.Critical => "needs attention now",
            NotifyLevel.Warn => "something to look at",
            NotifyLevel.Info => "updates available",
            _ => "all well",
        };
        // NotifyIcon refuses tooltip text over 127 characters, so longer text is cut to fit.
        _icon.Text = text.Length > 127 ? text[..127] : text;
    }

    public void Balloon(Notification n)
    {
        _balloonAction = n.Action;
        _icon.ShowBalloonTip(10_000, n.Title, n.Body, n.Level switch
        {
            NotifyLevel.Critical => ToolTipIcon.Error,
            NotifyLevel.Warn => ToolTipIcon.Warning,
            _ => ToolTipIcon.Info,
        });
    }

    public void BalloonStillRunning()
    {
        // Reset so that a click on this balloon opens the dashboard even if the previous balloon
        // pointed at Updates.
        _balloonAction = NotifyAction.OpenDashboard;
        _icon.ShowBalloonTip(8_000, "The Suite Manager is still running",
            "It keeps watching the services from here. Double-click this icon to open the dashboard; right-click it to quit.",
            ToolTipIcon.Info);
    }

    public void Dispose()
    {
        // Hiding first takes the icon out of the notification area at once; otherwise it can
        // linger until the pointer passes over it.
        _icon.Visible = false;
        _icon.Dispose();
    }

    /// <summary>The four state icons side by side, each labelled with its level, as one PNG.</summary>
    public static void WriteIconSheet(string path)
    {
        const int size = 64, cell = 120;
        var levels = Enum.GetValues<NotifyLevel>();
        using var sheet = new Bitmap(cell * levels.Length, cell);
        using var g = Graphics.FromImage(sheet);
        g.Clear(Color.White);
        using var font = new Font("Segoe UI", 11f);
        for (int i = 0; i < levels.Length; i++)
        {
            using var icon = Draw(levels[i], size);
            // Each cell is 120 px wide with the 64 px icon centred, so the icon in cell 1 starts
            // at x = 120 + 28 = 148, 12 px down. Its label sits at y 86, centred by its measured
            // width.
            g.DrawImage(icon, i * cell + (cell - size) / 2, 12);
            var label = levels[i].ToString();
            var w = g.MeasureString(label, font).Width;
            g.DrawString(label, font, Brushes.Black, i * cell + (cell - w) / 2, size + 22);
        }
        sheet.Save(path, System.Drawing.Imaging.ImageFormat.Png);
    }

    static Icon IconFor(NotifyLevel level)
    {
        if (!Icons.TryGetValue(level, out var icon))
        {
            using var bmp = Draw(level, 32);
            Icons[level] = icon = Icon.FromHandle(bmp.GetHicon());
        }
        return icon;
    }

    /// <summary>One state's icon: a disc in the theme's colour for the level, with a pale ring.</summary>
    static Bitmap Draw(NotifyLevel level, int px)
    {
        var key = level switch
        {
            NotifyLevel.Critical => "CritBrush",
            NotifyLevel.Warn => "WarnBrush",
            NotifyLevel.Info => "AccentBrush",
            _ => "GoodBrush",
        };
        // Without a running WPF application, or without a SolidColorBrush under the key, the disc
        // is gray. Because IconFor caches, the colour read first stays for that level.
        var c = (System.Windows.Application.Current?.TryFindResource(key) as System.Windows.Media.SolidColorBrush)?.Color
                ?? System.Windows.Media.Colors.Gray;
        var bmp = new Bitmap(px, px);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.Transparent);
        using var fill = new SolidBrush(Color.FromArgb(c.A, c.R, c.G, c.B));
        // At 32 px the disc starts at 1.92 with diameter 28.16. The ring starts at 8.96 with
        // diameter 14.08, drawn with a max(1, 2.67) = 2.67 px near-opaque white pen.
        g.FillEllipse(fill, px * 0.06f, px * 0.06f, px * 0.88f, px * 0.88f);
        using var ring = new Pen(Color.FromArgb(230, 255, 255, 255), Math.Max(1f, px / 12f));
        g.DrawEllipse(ring, px * 0.28f, px * 0.28f, px * 0.44f, px * 0.44f);
        return bmp;
    }
}
