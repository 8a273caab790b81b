using VallaVo.Shared;

namespace VallaVo.Manager;

/// <summary>
/// One row of the build-status list: badge and line come from its verdict.
/// </summary>
public sealed class BuildRow
{
    /// <summary>
    /// Badge, line and badge brush always follow Verdict, so they change only by setting a new
    /// verdict.
    /// </summary>
    public string Badge => Verdict.Badge;
    public string Line => Verdict.Line;
    public string BadgeBrush => Verdict.BrushKey;

    public string Name { get; init; } = "";
    public string Where { get; init; } = "";
    public string State { get; init; } = "";
    /// <summary>
    /// Rows with no state colour given use the muted brush.
    /// </summary>
    public string StateBrush { get; init; } = "MutedBrush";
    public string Version { get; init; } = "";
    public string Commit { get; init; } = "";
    public string When { get; init; } = "";
    public BuildVerdict Verdict { get; init; } = new BuildVerdict();
    public string Tip { get; init; } = "";
}
