/*
 * A StackPanel that edits a list of EditRow items in a themed DataGrid, with Add and "Remove
 * selected" buttons below it. Each column binds through the row's indexer by its key, and cell
 * edits reach the row on every keystroke. Every row placed in the grid through Load or Add is
 * handed the editor's change callback. Add and Remove also call that callback directly, while Load
 * does not, so filling the editor is not reported as an edit.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace VallaVo.Manager;

/// <summary>
/// A list of EditRow over a DataGrid.
/// </summary>
public sealed class ListEditor : StackPanel
{
    public DataGrid Grid { get; }
    /// <summary>
    /// The grid's ItemsSource, so adding or removing here shows at once; it is get-only and its
    /// instance is never replaced.
    /// </summary>
    public ObservableCollection<EditRow> Rows { get; } = new();
    /// <summary>
    /// Invoked on every add and remove, and handed to each row as its Changed callback so edits
    /// inside a row report through the same path.
    /// </summary>
    private readonly Action _changed;

    public ListEditor(string name, IEnumerable<ListColumn> cols, Action changed, bool canAdd = true)
    {
        _changed = changed;
        Grid = new DataGrid
        {
            Name = name, AutoGenerateColumns = false, CanUserAddRows = false,
            CanUserDeleteRows = false, HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            // Explicit, not the theme's implicit style: same ground on both sides.
            BorderThickness = new Thickness(1), FontSize = 12,
            MinHeight = 60, MaxHeight = 340, SelectionMode = DataGridSelectionMode.Single,
            ItemsSource = Rows, Margin = new Thickness(0, 6, 0, 0),
        };
        // Resource references rather than fixed brushes, so the grid follows the theme if these
        // keys are swapped while it is shown.
        Grid.SetResourceReference(Control.BackgroundProperty, "CardBrush");
        Grid.SetResourceReference(Control.ForegroundProperty, "InkBrush");
        Grid.SetResourceReference(Control.BorderBrushProperty, "LineBrush");
        Grid.SetResourceReference(DataGrid.RowBackgroundProperty, "CardBrush");
        Grid.SetResourceReference(DataGrid.AlternatingRowBackgroundProperty, "Card2Brush");
        Grid.SetResourceReference(DataGrid.HorizontalGridLinesBrushProperty, "LineBrush");
        // The header style is built in code with DynamicResourceExtension setters so the column
        // headers also track theme changes.
        var headerStyle = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
        headerStyle.Setters.Add(new Setter(Control.BackgroundProperty,
            new DynamicResourceExtension("Card2Brush")));
        headerStyle.Setters.Add(new Setter(Control.ForegroundProperty,
            new DynamicResourceExtension("MutedBrush")));
        headerStyle.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        headerStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 4, 6, 4)));
        Grid.ColumnHeaderStyle = headerStyle;
        // Each column binds "[key]" on the row. Read-only columns get a " (read-only)" header
        // suffix and a one-way binding. A width above 0 is fixed, so 120 gives 120 units, and 0 or
        // less gives one star share of the leftover space.
        foreach (var (key, header, width, ro) in cols)
            Grid.Columns.Add(new DataGridTextColumn
            {
                Header = header + (ro ? " (read-only)" : ""),
                IsReadOnly = ro,
                Binding = new Binding("[" + key + "]")
                {
                    Mode = ro ? BindingMode.OneWay : BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                },
                Width = width > 0 ? new DataGridLength(width) : new DataGridLength(1, DataGridLengthUnitType.Star),
            });
        Children.Add(Grid);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        // With canAdd false only the Remove button is built.
        if (canAdd)
        {
            var add = new Button
            {
                Content = "Add", Name = name + "_Add", Padding = new Thickness(12, 4, 12, 4),
                Margin = new Thickness(0, 0, 8, 0),
            };
            add.SetResourceReference(FrameworkElement.StyleProperty, "FootButton");
            // Goes through Add so the new empty row gets the callback and the change is reported.
            add.Click += (_, _) => Add(new EditRow());
            buttons.Children.Add(add);
        }
        var remove = new Button
        {
            Content = "Remove selected", Name = name + "_Remove",
            Padding = new Thickness(12, 4, 12, 4),
        };
        remove.SetResourceReference(FrameworkElement.StyleProperty, "FootButton");
        remove.Click += (_, _) =>
        {
            // Does nothing and reports nothing when no row is selected.
            if (Grid.SelectedItem is EditRow r) { Rows.Remove(r); _changed(); }
        };
        buttons.Children.Add(remove);
        Children.Add(buttons);
    }

    /// <summary>
    /// Replaces every row and wires each one's Changed; no change is reported for the load itself.
    /// </summary>
    public void Load(IEnumerable<EditRow> rows)
    {
        Rows.Clear();
        foreach (var r in rows) { r.Changed = _changed; Rows.Add(r); }
    }
    /// <summary>
    /// The callback is set before the row joins the list, then the addition itself is reported.
    /// </summary>
    public void Add(EditRow r) { r.Changed = _changed; Rows.Add(r); _changed(); }
}
