/*
 * Defines the one-byte message tags used on the capture pipe and the encoding of the filter for
 * the helper's command line.
 */
using System.Text;

namespace NetLens.Capture;

internal static class PipeProtocol
{
    public const byte Packet = 1;
    public const byte Error = 2;
    public const byte Stats = 3;
    public const byte Started = 4;

    /// <summary>
    /// Stop is the tag CaptureSession.Stop writes to the helper; the others are read in ReadLoop.
    /// </summary>
    public const byte Stop = 255;

    public static string EncodeFilter(string filter)
    {
        // An empty or whitespace filter becomes "-"; otherwise the trimmed filter is
        // Base64-encoded, which contains no spaces.
        return string.IsNullOrWhiteSpace(filter)
            ? "-"
            : Convert.ToBase64String(Encoding.UTF8.GetBytes(filter.Trim()));
    }

    public static string DecodeFilter(string arg)
    {
        return arg == "-" ? "" : Encoding.UTF8.GetString(Convert.FromBase64String(arg));
    }
}
