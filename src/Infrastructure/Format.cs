using System.Globalization;

namespace NetLens.Infrastructure;

/// <summary>Numbers as a person reads them, in Swedish.</summary>
public static class Format
{
    private static readonly CultureInfo Sv = CultureInfo.GetCultureInfo("sv-SE");
    private static readonly string[] Units = ["byte", "kB", "MB", "GB", "TB"];

    /// <summary>A size such as "512 byte", "1,5 MB".</summary>
    public static string Bytes(long bytes)
    {
        double v = bytes;
        int unit = 0;
        while (System.Math.Abs(v) >= 1024 && unit < Units.Length - 1) { v /= 1024; unit++; }
        return unit == 0 ? bytes.ToString("N0", Sv) + " byte" : v.ToString(v < 10 ? "0.#" : "N0", Sv) + " " + Units[unit];
    }
}
