using System.Text.Json;

namespace VallaVo.Manager;

/// <summary>
/// One rendered line: its text, its colour (a key into the application's existing
/// SolidColorBrush resources), and whether it wraps.
/// </summary>
public sealed record SyncLine(string Text, string BrushKey, bool Wrap = false);

/// <summary>
/// One row of the Sync Engine page: a short state, its colour, the card's lines,
/// and the hover text.
/// </summary>
public sealed class SyncRowView
{
    public string StateText { get; init; } = "";
    /// <summary>
    /// MutedBrush stays in use until a state sets another key; each key must exist among the
    /// application's brush resources.
    /// </summary>
    public string BrushKey { get; init; } = "MutedBrush";
    public List<SyncLine> Lines { get; init; } = new();
    public string Tooltip { get; init; } = "";
}
