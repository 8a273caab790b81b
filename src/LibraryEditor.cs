using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json.Nodes;

namespace VallaVo.Manager;

/// <summary>
/// One row of a list editor, its shown members held as text; a value that is
/// not a string is shown as its JSON. Members that are not shown are kept in
/// Extra.
/// </summary>
public sealed class EditRow : INotifyPropertyChanged
{
    /// <summary>
    /// Ordinal, so keys match JSON member names exactly, case included.
    /// </summary>
    private readonly Dictionary<string, string> _v = new(StringComparer.Ordinal);
    /// <summary>Members the editor has no control for; written back unchanged.</summary>
    public JsonObject Extra { get; } = new();

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Set by ListEditor when the row is loaded or added.
    /// </summary>
    internal Action? Changed;

    public string this[string key]
    {
        // A key the row never had reads as "", so a new row binds as blank cells.
        get => _v.TryGetValue(key, out var x) ? x : "";
        set
        {
            _v[key] = value ?? "";
            // "Item[]" refreshes every indexer binding on the row, whichever key changed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            Changed?.Invoke();
        }
    }

    public IReadOnlyDictionary<string, string> Values => _v;

    public static EditRow From(JsonObject o, IEnumerable<string> shown)
    {
        var r = new EditRow();
        // Duplicate shown keys collapse to one.
        var keep = shown.ToHashSet(StringComparer.Ordinal);
        foreach (var (k, v) in o)
            if (keep.Contains(k)) r._v[k] = v is JsonValue jv && jv.TryGetValue<string>(out var s)
                ? s : v?.ToJsonString() ?? "";
            else r.Extra[k] = v?.DeepClone();
        return r;
    }
}

/// <summary>One column of a list editor: the row key, its header and width (0 fills).</summary>
public sealed record ListColumn(string Key, string Header, double Width, bool ReadOnly = false);
