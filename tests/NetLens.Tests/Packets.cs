using System.Runtime.CompilerServices;
using NetLens.Capture;
using NetLens.Decoding;

namespace NetLens.Tests;

/// <summary>What the tests share: packets decoded as the program does, and a profile of their own.</summary>
static class Packets
{
    /// <summary>Numbers, times and decodes raw packets as CaptureController.OnPacket does.</summary>
    public static List<PacketRecord> Decode(List<RawPacket> raw) => raw.Select((r, i) =>
    {
        var p = new PacketRecord
        {
            Number = i + 1, TimestampUtc = r.TimestampUtc, RelativeTime = Math.Max(0, (r.TimestampUtc - raw[0].TimestampUtc).TotalSeconds),
            LinkType = r.LinkType, Data = r.Data, OriginalLength = r.OriginalLength
        };
        QuickDecoder.Decode(p);
        return p;
    }).ToList();

    /// <summary>
    /// Points the per-user folder (ApplicationData: settings, known devices, the shared names) at a
    /// temporary one before any test runs, so the tests never touch the real profile (Linux/XDG).
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryProfile()
    {
        var profile = Directory.CreateTempSubdirectory("netlens-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", profile);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(profile, true); } catch { } };
    }
}
