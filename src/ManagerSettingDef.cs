using System.Text.Json.Nodes;

namespace VallaVo.Manager;

/// <summary>
/// One row of the manager's own settings panel.
///
/// <see cref="Path"/> is a dotted path into the manager's own JSON object — "commandPort",
/// "plant.hubUrl" — and nothing else.
/// </summary>
public sealed record ManagerSettingDef(
    string Path,
    string Label,
    string Group,
    string Type,                 // string | int | bool | path
    string Description,
    JsonNode? Default = null,
    double? Min = null,
    double? Max = null,
    string? ReadOnly = null,     // non-null = shown, not editable; the string is why.
    bool AllowEmpty = false,     // string rows only: the value "" can mean something specific.
    bool Secret = false);        // the control is masked
