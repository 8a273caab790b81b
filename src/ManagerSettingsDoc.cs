using System.Text.Json.Nodes;

namespace VallaVo.Manager;

/// <summary>One read of manager-config.json, with its revision.</summary>
public sealed class ManagerSettingsDoc
{
    /// <summary>
    /// The path this document was read from.
    /// </summary>
    public string File = "";
    public JsonObject Root = new();
    public string Revision = "";
    public string? Error;
    /// <summary>
    /// Root stays a non-null empty object when Error is set.
    /// </summary>
    public bool Ok => Error == null;
}
