using System.Net;
using NetLens.Decoding;

namespace NetLens.Analysis;

/// <summary>
/// A non-zero MissingBytes marks a chunk after a gap. HttpMessages.Join leaves such chunks out.
/// </summary>
public sealed record StreamChunk(bool FromClient, byte[] Data, int MissingBytes, DateTime Time);

/// <summary>En sammanhängande anslutning: klientens bytes och serverns bytes var för sig.</summary>
public sealed class AssembledStream
{
    public required string Client { get; init; }
    public required string Server { get; init; }
    /// <summary>TCP eller UDP.</summary>
    public required bool Tcp { get; init; }
    public long ClientBytes { get; set; }
    public long ServerBytes { get; set; }
    /// <summary>Paket med samma sekvensnummer – en sändning som inte gick fram och därför skickades om.</summary>
    public int Retransmissions { get; set; }
    public int Packets { get; set; }
    public bool Truncated { get; set; }
    public required string Filter { get; init; }

    public List<StreamChunk> Chunks { get; } = new();
}

/// <summary>
/// Sätter ihop paketen i en anslutning till klientens och serverns bytes i ordning.
/// </summary>
public static class StreamAssembler
{
    private const int MaxBytes = 4 * 1024 * 1024;

    private static void Add(AssembledStream s, bool fromClient, byte[] data, DateTime time, ref long total)
    {
        // Empty data changes neither the counters nor the chunk list.
        if (data.Length == 0) return;
        total += data.Length;
        if (fromClient) s.ClientBytes += data.Length; else s.ServerBytes += data.Length;

        // Slå ihop det som kommer direkt efter varandra från samma håll – annars blir det tusentals småbitar.
        if (s.Chunks.Count > 0)
        {
            var last = s.Chunks[^1];
            // Only a gap-free chunk from the same direction is extended. The merged chunk keeps
            // the first chunk's time. Each merge copies both arrays.
            if (last is not null && last.MissingBytes == 0 && last.FromClient == fromClient)
            {
                var combined = new byte[last.Data.Length + data.Length];
                last.Data.CopyTo(combined, 0);
                data.CopyTo(combined, last.Data.Length);
                s.Chunks[^1] = last with { Data = combined };
                return;
            }
        }
        s.Chunks.Add(new StreamChunk(fromClient, data, 0, time));
    }

    private static string Endpoint(IPAddress ip, int port) => ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? $"[{ip}]:{port}" : $"{ip}:{port}";
}
