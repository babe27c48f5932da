/*
 * Decrypts TLS captures from the test Data folder. Each capture is read, decoded with
 * TestPackets.Decode and assembled into one stream, and TlsDecryptor.Decrypt turns that stream
 * into a status and plaintext. The theory checks the version, cipher, server name and the HTTP/1.1
 * exchange parsed from the plaintext. The facts cover an empty key log, a Server Hello split
 * across two records, and a key file at KeyLog.DefaultPath that BrowserLauncher.DeleteKeys
 * removes.
 */
using System.Buffers.Binary;
using NetLens.Analysis;
using NetLens.Analysis.Tls;
using NetLens.Files;
using NetLens.Services;

namespace NetLens.Tests;

/// <summary>The TLS sessions captured on the loopback interface (Data/README.md).</summary>
public class TlsTests
{
    private static AssembledStream Captured(string file)
    {
        var packets = TestPackets.Decode(CaptureFile.Read(Path.Combine(AppContext.BaseDirectory, "Data", file)));
        // The stream comes from the capture's last packet; the ! assumes Assemble finds one.
        return StreamAssembler.Assemble(packets.Last(), packets)!;
    }

    [Theory]
    [InlineData("tls13.pcap", "TLS 1.3", "TLS_AES_256_GCM_SHA384")]
    [InlineData("tls12.pcap", "TLS 1.2", "ECDHE-ECDSA-AES128-GCM-SHA256")]
    [InlineData("tls13-chacha20.pcap", "TLS 1.3", "TLS_CHACHA20_POLY1305_SHA256")]
    public void ACapturedSessionDecryptsWithItsKeyLogToTheHttpText(string file, string version, string cipher)
    {
        // The path is set before KeyLog.Load runs.
        Environment.SetEnvironmentVariable("SSLKEYLOGFILE", Path.Combine(AppContext.BaseDirectory, "Data", "keylog.txt"));
        var result = TlsDecryptor.Decrypt(Captured(file), KeyLog.Load());

        Assert.Equal(TlsStatus.Decrypted, result.Status);
        Assert.Equal(version, result.Version);
        Assert.Equal(cipher, result.Cipher);
        Assert.Equal("localhost", result.ServerName);
        Assert.Equal(0, result.FailedRecords);
        var messages = HttpMessages.ParseHttp1(result.Plain);
        Assert.Equal(["GET /hej.txt HTTP/1.1", "HTTP/1.1 200 OK"], messages.Select(m => m.StartLine));
        Assert.True(messages[0].FromClient);
        Assert.Equal("Hej från NetLens!\n", messages[1].Body);
    }

    [Fact]
    public void WithoutTheKeysTheStatusIsNoKeys()
    {
        Assert.Equal(TlsStatus.NoKeys, TlsDecryptor.Decrypt(Captured("tls13.pcap"), new KeyLog()).Status);
    }

    [Fact]
    public void AServerHelloSplitOverTwoRecordsGivesNoHandshake()
    {
        var stream = Captured("tls13.pcap");
        // Picks the first server chunk, which holds the Server Hello record.
        int i = stream.Chunks.FindIndex(c => !c.FromClient);
        byte[] d = stream.Chunks[i].Data;
        // A TLS record header is type, two version bytes and a big-endian length at offset 3; for
        // example, a length of 100 leaves 55 bytes for the second record.
        int rest = BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(3)) - 45;
        // The first 45 bytes of the Server Hello in one record, the rest in the next.
        stream.Chunks[i] = stream.Chunks[i] with { Data = [22, 3, 3, 0, 45, .. d[5..50], 22, 3, 3, (byte)(rest >> 8), (byte)rest, .. d[50..]] };

        // Even with an empty key log the result is NoHandshake, not NoKeys as with the unsplit
        // record.
        Assert.Equal(TlsStatus.NoHandshake, TlsDecryptor.Decrypt(stream, new KeyLog()).Status);
    }

    [Fact]
    public void KeysThatTheLaunchedBrowserLogsAreReadUntilSettingsDeletesThem()
    {
        // Counts against a baseline because environment variables are process-wide, so keys from
        // the theory's SSLKEYLOGFILE may already load.
        int before = KeyLog.Load().Count;
        // The file BrowserLauncher hands the browser (--ssl-key-log-file and SSLKEYLOGFILE).
        File.WriteAllText(KeyLog.DefaultPath, $"CLIENT_RANDOM {new string('a', 64)} {new string('b', 96)}\n");
        Assert.Equal(before + 1, KeyLog.Load().Count);

        BrowserLauncher.DeleteKeys();

        Assert.Equal(before, KeyLog.Load().Count);
    }
}
