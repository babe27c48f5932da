/*
 * Holds the outcome of handling one TLS connection: a status and message, negotiated version,
 * cipher, server name and ALPN, decrypted chunks, and record counts.
 */
namespace NetLens.Analysis.Tls;

public sealed class TlsResult
{
    public TlsStatus Status { get; set; }
    /// <summary>Dekrypterad klartext, bit för bit och riktning för riktning.</summary>
    public List<StreamChunk> Plain { get; } = new();
    public string? Version { get; set; }
    public string? Cipher { get; set; }
    public string? ServerName { get; set; }
    public string? Alpn { get; set; }
    public string Message { get; set; } = "";
    public int Records { get; set; }
    public int FailedRecords { get; set; }
}
