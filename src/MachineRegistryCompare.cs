using System.Text.Json.Nodes;

namespace VallaVo.Manager;

/// <summary>
/// One copy's answer to "what machine names and addresses do you use?".
/// </summary>
public sealed class MachineCopy
{
    public string App = "";              // the library's human name
    public string Key = "";              // the comparison handle
    public string File = "";             // the file the library read it from
    public int Rows;
    public string ReadBy = "";
    public string Retire = "";           // non-empty = do not carry forward (the reason says why)
    public string Error = "";            // why no registry-readable answer
}

/// <summary>
/// One registry row vs what one copy says about that machine (or a field of it).
/// </summary>
public sealed class MachineCompare
{
    public string Id { get; set; } = "";
    public string App { get; set; } = "";
    public string Field { get; set; } = "";      // "" = the name; otherwise another column
    public string State { get; set; } = "";      // agrees | differs | unset-here | missing | copy-only
    public string Registry { get; set; } = "";   // what the registry says
    public string Value { get; set; } = "";      // what the copy says about it

    /// <summary>
    /// Value is quoted as the copy gave it. An unknown state is shown as its raw text.
    /// </summary>
    public string Says => State switch
    {
        "agrees"     => "agrees",
        "differs"    => "DIFFERS - says \"" + Value + "\"",
        "unset-here" => "not in the registry - this copy says \"" + Value + "\"",
        "missing"    => "this copy has no such machine",
        "copy-only"  => "only in this copy (\"" + Value + "\") - not in the registry",
        _            => State,
    };
}

/// <summary>
/// The registry's answer plus the per-copy comparison.
/// </summary>
public sealed class MachineRegistryDoc
{
    public bool Ok;
    public bool Set;
    public string Error = "";

    public string Revision = "";
    public string Says = "", EditedOn = "";

    /// <summary>
    /// Rows are kept as raw JSON objects, so columns beyond the name need no fixed shape here.
    /// </summary>
    public List<JsonObject> Registry = new();
    public List<JsonObject> Adopt = new();        // rows this copy proposes
    public List<string> AdoptWarnings = new();

    public List<MachineCopy> Copies = new();
    public List<MachineCompare> Compare = new();

    public int Agrees, Differs, Missing, CopyOnly;
    public List<string> Left = new();
}
