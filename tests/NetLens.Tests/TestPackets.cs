using NetLens.Capture;
using NetLens.Decoding;
using NetLens.Learning;

namespace NetLens.Tests;

/// <summary>Turns raw packets into decoded rows the way CaptureController.OnPacket does.</summary>
internal static class TestPackets
{
    public static List<PacketRecord> Decode(IEnumerable<RawPacket> raws)
    {
        var list = new List<PacketRecord>();
        DateTime first = default;
        foreach (var raw in raws)
        {
            if (list.Count == 0) first = raw.TimestampUtc;
            var record = new PacketRecord
            {
                Number = list.Count + 1,
                TimestampUtc = raw.TimestampUtc,
                RelativeTime = Math.Max(0, (raw.TimestampUtc - first).TotalSeconds),
                LinkType = raw.LinkType,
                Data = raw.Data,
                OriginalLength = raw.OriginalLength
            };
            QuickDecoder.Decode(record);
            list.Add(record);
        }
        return list;
    }

    public static List<PacketRecord> Example(string id) => Decode(ExamplePackets.Build(id));
}
