using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace NetLens.Devices;

/// <summary>
/// Offline vendor lookup from the embedded, gzip-compressed OUI list.
/// </summary>
public static class OuiDatabase
{
    public static bool IsAvailable => Table.Value.Count > 0;

    /// <summary>
    /// Lazy builds the table once, on first use. Load never throws, so a failed load stays an empty
    /// table for the life of the process.
    /// </summary>
    private static readonly System.Lazy<System.Collections.Generic.Dictionary<int, string>> Table = new(Load);

    /// <summary>
    /// Vendor for a MAC by its first three bytes (the OUI), or null when absent or
    /// the database isn't loaded. Accepts ':' / '-' separated forms.
    /// </summary>
    public static string? Lookup(string mac)
    {
        var hex = mac.Replace(":", "").Replace("-", "");
        // At least six hex digits must remain after separators are stripped. For example,
        // "00:1A:2B:..." yields 0x001A2B (6699).
        if (hex.Length < 6 ||
            !int.TryParse(hex.AsSpan(0, 6), NumberStyles.HexNumber, null, out var oui))
            return null;
        return Table.Value.TryGetValue(oui, out var vendor) ? vendor : null;
    }

    private static Dictionary<int, string> Load()
    {
        var map = new Dictionary<int, string>();
        try
        {
            using var stream = typeof(OuiDatabase).Assembly.GetManifestResourceStream("oui.txt.gz");
            if (stream == null) return map;
            using var gz = new GZipStream(stream, CompressionMode.Decompress);
            using var reader = new StreamReader(gz, Encoding.UTF8);
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                // OUI, tab, vendor — the OUI is always six hex digits then a tab.
                if (line.Length >= 8 && line[6] == '\t' &&
                    int.TryParse(line.AsSpan(0, 6), NumberStyles.HexNumber, null, out var oui))
                {
                    // If an OUI appears on more than one line, the vendor from the last line is
                    // kept.
                    map[oui] = line[7..];
                }
            }
        }
        catch
        {
            // A missing or unreadable resource degrades to "no vendor".
        }
        return map;
    }
}
