using System.Windows.Controls;

namespace NetLens.Infrastructure;

/// <summary>Refreshes a DataGrid's rows without losing what the user chose in it.</summary>
public static class GridState
{
    /// <summary>
    /// Shows <paramref name="rows"/> in the grid, keeping the user's column sort and selecting again
    /// the row whose <paramref name="key"/> equals the one selected before.
    /// </summary>
    public static void Replace<T>(DataGrid grid, List<T> rows, Func<T, object> key)
    {
        var sorts = grid.Items.SortDescriptions.ToList();
        var directions = grid.Columns.Select(c => c.SortDirection).ToList();
        object? selected = grid.SelectedItem is T old ? key(old) : null;

        // DataGrid clears its sort when it gets a new ItemsSource, so it is put back afterwards.
        grid.ItemsSource = rows;
        foreach (var sort in sorts) grid.Items.SortDescriptions.Add(sort);
        for (int i = 0; i < directions.Count; i++) grid.Columns[i].SortDirection = directions[i];

        if (selected is not null)
            grid.SelectedItem = rows.FirstOrDefault(r => Equals(key(r), selected));
    }
}
