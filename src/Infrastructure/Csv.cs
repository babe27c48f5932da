using System.Globalization;
using System.Text;
using System.Windows;
using Microsoft.Win32;

namespace NetLens.Infrastructure;

/// <summary>Exports rows to a CSV file that Excel in a Swedish locale opens into columns.</summary>
public static class Csv
{
    private static readonly CultureInfo Sv = CultureInfo.GetCultureInfo("sv-SE");

    /// <summary>
    /// Asks where to save (suggesting <paramref name="fileName"/>), then writes a header row and the rows:
    /// ";" between fields, sv-SE numbers and dates, null as an empty field, UTF-8 with BOM.
    /// </summary>
    public static void Save(Window? owner, string fileName, string[] headers, IEnumerable<object?[]> rows)
    {
        var dialog = new SaveFileDialog
        {
            Filter = "CSV-fil (*.csv)|*.csv|Alla filer (*.*)|*.*",
            Title = "Exportera",
            FileName = fileName,
            DefaultExt = ".csv",
            AddExtension = true,
        };
        bool? ok = owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
        if (ok != true) return;

        try
        {
            using var writer = new StreamWriter(dialog.FileName, false, new UTF8Encoding(true));
            writer.WriteLine(string.Join(";", headers.Select(Field)));
            foreach (var row in rows)
                writer.WriteLine(string.Join(";", row.Select(Field)));
        }
        catch (Exception ex)
        {
            string message = "Filen kunde inte sparas.\n\n" + ex.Message;
            if (owner is null) MessageBox.Show(message, AppInfo.Name, MessageBoxButton.OK, MessageBoxImage.Warning);
            else MessageBox.Show(owner, message, AppInfo.Name, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// One field: numbers and dates in sv-SE ("7,5", "2026-01-31 13:05:09"), quoted with doubled quotes
    /// when it holds ";", a quote or a line break.
    /// </summary>
    private static string Field(object? value)
    {
        string text = value switch
        {
            null => "",
            IFormattable formattable => formattable.ToString(null, Sv),
            _ => value.ToString() ?? "",
        };
        return text.IndexOfAny([';', '"', '\n', '\r']) >= 0 ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
    }
}
