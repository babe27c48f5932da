using System.Runtime.CompilerServices;
using NetLens.Capture;
using NetLens.Decoding;
using NetLens.Learning;

namespace NetLens.Tests;

/// <summary>What the tests share: packets decoded as CaptureController.OnPacket does, and a profile of their own.</summary>
internal static class TestPackets
{
    public static List<PacketRecord> Decode(IEnumerable<RawPacket> raws)
    {
        var list = new List<PacketRecord>();
        DateTime first = default;
        foreach (var raw in raws)
        {
            if (list.Count == 0) first = raw.TimestampUtc;
            list.Add(PacketRecord.Decode(raw, list.Count + 1, first));
        }
        return list;
    }

    public static List<PacketRecord> Example(string id) => Decode(ExamplePackets.Build(id));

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
