/*
 * Turns the captured chunks of one connection into readable HTTP content. Join concatenates each
 * direction's chunks into one byte array and records when each chunk began. For HTTP/1,
 * ParseDirection walks that array one message at a time, and ParseHttp1 then pairs requests with
 * responses by position. For cleartext HTTP/2, DescribeHttp2 lists the frames and gathers the DATA
 * payloads of each stream. Both paths pass every body through Describe, which decompresses it by
 * content-encoding and decides from content-type whether to show it as text.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using NetLens.Infrastructure;

namespace NetLens.Analysis;

/// <summary>
/// Tolkar ström-innehåll till läsbara HTTP-meddelanden. HPACK (HTTP/2-rubrikerna) avkodas inte.
/// Kroppar som är komprimerade med content-encoding packas upp, och content-type avgör om de visas som text.
/// </summary>
public static class HttpMessages
{
    /// <summary>
    /// Caps how much decoded body becomes text; anything past 256 KiB is reported only as a size.
    /// </summary>
    private const int MaxBody = 256 * 1024;
    /// <summary>
    /// The 24-byte client connection preface of HTTP/2, compared against the start of the client's
    /// data.
    /// </summary>
    private static readonly byte[] Http2Preface = Encoding.ASCII.GetBytes("PRI * HTTP/2.0\r\n\r\nSM\r\n\r\n");

    public static bool IsHttp2(IReadOnlyList<StreamChunk> chunks)
    {
        // Only the first client chunk at least as long as the preface is examined, so a shorter
        // leading chunk is skipped rather than compared.
        var first = chunks.FirstOrDefault(c => c.FromClient && c.Data.Length >= Http2Preface.Length);
        return first is not null && first.Data.AsSpan(0, Http2Preface.Length).SequenceEqual(Http2Preface);
    }

    public static bool LooksLikeHttp1(IReadOnlyList<StreamChunk> chunks)
    {
        var first = chunks.FirstOrDefault(c => c.FromClient && c.Data.Length >= 4);
        if (first is null) return false;
        // Eight bytes are enough for the longest prefix tested ("DELETE " or "OPTIONS"), and the
        // line above ensures at least four bytes exist.
        var head = Encoding.ASCII.GetString(first.Data, 0, Math.Min(8, first.Data.Length));
        return head.StartsWith("GET ") || head.StartsWith("POST ") || head.StartsWith("PUT ") || head.StartsWith("HEAD ")
            || head.StartsWith("DELETE ") || head.StartsWith("OPTIONS") || head.StartsWith("PATCH ");
    }

    public static List<HttpMessage> ParseHttp1(IReadOnlyList<StreamChunk> chunks)
    {
        var (client, clientTimes) = Join(chunks, fromClient: true);
        var (server, serverTimes) = Join(chunks, fromClient: false);

        // Client messages are parsed first so the server side can tell, by position, which
        // response answers a HEAD request.
        var fromClient = ParseDirection(client, clientTimes, true, []);
        var fromServer = ParseDirection(server, serverTimes, false, fromClient);

        // Varva förfrågningar och svar, så att varje svar hamnar direkt efter förfrågan med samma ordningsnummer.
        var interleaved = new List<HttpMessage>();
        // With 3 requests and 2 responses the result is request 0, response 0, request 1, response
        // 1, request 2.
        var count = Math.Max(fromClient.Count, fromServer.Count);
        for (var k = 0; k < count; k++)
        {
            if (k < fromClient.Count) interleaved.Add(fromClient[k]);
            if (k < fromServer.Count) interleaved.Add(fromServer[k]);
        }
        return interleaved;
    }

    /// <summary>
    /// Chunks with MissingBytes above zero are left out, so the bytes after a gap follow on
    /// directly. Each time entry holds the offset where a chunk's data starts in the joined array,
    /// which TimeAt uses later.
    /// </summary>
    private static (byte[] Bytes, List<(int Offset, DateTime Time)> Times) Join(IReadOnlyList<StreamChunk> chunks, bool fromClient)
    {
        var ms = new MemoryStream();
        var times = new List<(int, DateTime)>();
        foreach (var c in chunks.Where(c => c.FromClient == fromClient && c.MissingBytes == 0))
        {
            times.Add(((int)ms.Length, c.Time));
            ms.Write(c.Data);
        }
        return (ms.ToArray(), times);
    }

    /// <summary>requests are the client's messages when d is the server's side: the answer to a HEAD
    /// request (paired by position, as in ParseHttp1) has no body whatever its headers say.</summary>
    private static List<HttpMessage> ParseDirection(byte[] d, List<(int, DateTime)> times, bool fromClient, List<HttpMessage> requests)
    {
        var messages = new List<HttpMessage>();
        var pos = 0;
        // Parsing ends after 500 messages or when no complete header block (ending in a blank
        // line) remains.
        while (pos < d.Length && messages.Count < 500)
        {
            var headerEnd = IndexOf(d, "\r\n\r\n"u8, pos);
            if (headerEnd < 0) break;
            var headerText = Encoding.UTF8.GetString(d, pos, headerEnd - pos);
            var lines = headerText.Split("\r\n");
            var start = lines[0];
            // A first line that is neither a status line nor a request line containing " HTTP/"
            // ends parsing, so trailing non-HTTP bytes are not treated as messages.
            if (!start.StartsWith("HTTP/") && !start.Contains(" HTTP/")) break;

            var headers = new List<(string, string)>();
            foreach (var line in lines.Skip(1))
            {
                var i = line.IndexOf(':');
                // Lines with no colon, or with a colon at the very start, are dropped.
                if (i <= 0) continue;
                headers.Add((line[..i].Trim(), line[(i + 1)..].Trim()));
            }
            // Returns the first matching header, ignoring case, or null when none matches, because
            // the default tuple's value is null.
            string? Header(string name) => headers.FirstOrDefault(h => h.Item1.Equals(name, StringComparison.OrdinalIgnoreCase)).Item2;

            var body = headerEnd + 4;
            byte[] payload;
            int next;
            // Först det som alltid regnas som klart – svarskoder som aldrig får ha någon kropp, och en förfrågan med metoden HEAD och svaret på den.
            var answersHead = messages.Count < requests.Count && requests[messages.Count].StartLine.StartsWith("HEAD ");
            // The status tests match only the literal prefix "HTTP/1.1 " followed by 204, 304 or a
            // 1xx code.
            if (start.StartsWith("HEAD ") || answersHead || start.StartsWith("HTTP/1.1 204") || start.StartsWith("HTTP/1.1 304") || start.StartsWith("HTTP/1.1 1"))
            {
                payload = Array.Empty<byte>();
                next = body;
            }
            else if (Header("Transfer-Encoding")?.Contains("chunked", StringComparison.OrdinalIgnoreCase) == true)
            {
                (payload, next) = Dechunk(d, body);
            }
            else if (int.TryParse(Header("Content-Length"), out var len))
            {
                // The length is clamped to the bytes present. A Content-Length of 1000 with only
                // 300 bytes left takes 300, and a negative length takes none.
                var avail = Math.Max(0, Math.Min(len, d.Length - body));
                payload = d.AsSpan(body, avail).ToArray();
                next = body + avail;
            }
            else
            {
                // Ingen längd anges. Från klienten regnas kroppen som tom; från servern är resten av strömmen kroppen,
                // som i HTTP/1 när anslutningen stängs efter svaret.
                var rest = fromClient ? 0 : d.Length - body;
                payload = d.AsSpan(body, rest).ToArray();
                next = body + rest;
            }

            var (text, note) = Describe(payload, Header("Content-Encoding"), Header("Content-Type"));
            // The message is stamped with the time of the chunk in which its header starts.
            messages.Add(new HttpMessage(fromClient, TimeAt(times, pos), start, headers, text, note));

            // Stops if the position did not advance, so the loop cannot spin in place.
            if (next <= pos) break;
            pos = next;
        }
        return messages;
    }

    /// <summary>
    /// Decodes chunked transfer coding from pos. It returns the joined data and the offset just
    /// past the message. For example, "5\r\nhello\r\n0\r\n\r\n" yields "hello", and next points
    /// just past the final CRLF.
    /// </summary>
    private static (byte[] Body, int Next) Dechunk(byte[] d, int pos)
    {
        var ms = new MemoryStream();
        while (pos < d.Length)
        {
            var eol = IndexOf(d, "\r\n"u8, pos);
            if (eol < 0) break;
            var sizeField = Encoding.ASCII.GetString(d, pos, eol - pos).Split(';')[0].Trim();
            // Any chunk-size extensions after ';' are dropped before parsing the size as hex. A
            // size that cannot be parsed stops decoding, and next becomes the end of the data.
            if (!int.TryParse(sizeField, System.Globalization.NumberStyles.HexNumber, null, out var size)) break;
            pos = eol + 2;
            if (size == 0)
            {
                // Efterföljande rubriker och en tom rad – de hoppas helt enkelt över.
                var end = IndexOf(d, "\r\n"u8, pos);
                return (ms.ToArray(), end < 0 ? d.Length : end + 2);
            }
            // In a cut-off stream only the bytes actually present are copied.
            var avail = Math.Min(size, d.Length - pos);
            ms.Write(d, pos, avail);
            // Radslutet efter biten hoppas över, även om det saknas i en avbruten ström.
            pos += avail + 2;
        }
        return (ms.ToArray(), d.Length);
    }

    /// <summary>Packar upp kroppen om den är komprimerad och avgör om den kan visas som text.</summary>
    public static (string Text, string Note) Describe(byte[] body, string? encoding, string? contentType)
    {
        // An empty body gives an empty text and an empty note, whatever its headers say.
        if (body.Length == 0) return ("", "");
        var note = "";
        var data = body;
        var enc = (encoding ?? "").ToLowerInvariant();
        try
        {
            // Gzip is also recognised by its magic bytes 1f 8b when no encoding header is given.
            // Gzip is tested before "br" and "deflate", because the tests are substring matches.
            if (enc.Contains("gzip") || (enc.Length == 0 && body.Length > 2 && body[0] == 0x1f && body[1] == 0x8b))
            {
                data = Inflate(new GZipStream(new MemoryStream(body), CompressionMode.Decompress));
                note = $"packades upp från gzip ({FormatSize(body.Length)} → {FormatSize(data.Length)})";
            }
            else if (enc.Contains("br"))
            {
                data = Inflate(new BrotliStream(new MemoryStream(body), CompressionMode.Decompress));
                note = $"packades upp från brotli ({FormatSize(body.Length)} → {FormatSize(data.Length)})";
            }
            else if (enc.Contains("deflate"))
            {
                data = Inflate(new ZLibStream(new MemoryStream(body), CompressionMode.Decompress));
                note = $"packades upp från deflate ({FormatSize(body.Length)} → {FormatSize(data.Length)})";
            }
            else if (enc.Contains("zstd"))
            {
                // Zstd bodies are reported by size only and are not decompressed.
                return ("", FormatSize(body.Length) + " komprimerat med zstd – kan inte packas upp ännu");
            }
        }
        catch
        {
            // Any exception while decompressing, for example from corrupt or truncated data,
            // yields no text and only a size note.
            return ("", FormatSize(body.Length) + " – kunde inte packas upp (kanske ofullständigt)");
        }

        var ct = (contentType ?? "").ToLowerInvariant();
        // Text is decided by content-type substrings. When there is no content-type, the decoded
        // bytes are sniffed with LooksLikeText instead.
        var texty = ct.StartsWith("text/") || ct.Contains("json") || ct.Contains("xml") || ct.Contains("javascript")
            || ct.Contains("x-www-form-urlencoded") || ct.Contains("html") || ct.Contains("css") || (ct.Length == 0 && LooksLikeText(data));
        if (!texty)
        {
            // Shows the media type without its parameters, such as charset.
            var kind = ct.Length > 0 ? ct.Split(';')[0] : "binärt innehåll";
            return ("", $"{kind}, {FormatSize(data.Length)}" + (note.Length > 0 ? " (" + note + ")" : ""));
        }
        var text = Encoding.UTF8.GetString(data, 0, Math.Min(data.Length, MaxBody));
        // A 300 KiB body shows its first 256 KiB and notes the remaining 44 KiB.
        if (data.Length > MaxBody) text += $"\n\n[ … {FormatSize(data.Length - MaxBody)} till visas inte ]";
        return (text, note);
    }

    /// <summary>
    /// Reads in 80 KiB blocks and stops once the output passes 8 MB, so the result can exceed that
    /// limit by up to one block. The input stream is disposed afterwards.
    /// </summary>
    private static byte[] Inflate(Stream s)
    {
        using (s)
        {
            using var outMs = new MemoryStream();
            var buf = new byte[81920];
            int n;
            while ((n = s.Read(buf, 0, buf.Length)) > 0)
            {
                outMs.Write(buf, 0, n);
                if (outMs.Length > 8 * 1024 * 1024) break; // Uppackningen stannar vid 8 MB.
            }
            return outMs.ToArray();
        }
    }

    private static bool LooksLikeText(byte[] d)
    {
        var n = Math.Min(d.Length, 512);
        var weird = 0;
        // Counts control bytes outside tab through CR (9 to 13) in the first 512 bytes. With 512
        // bytes, 25 such bytes still count as text (500 < 512), but 26 do not.
        for (var i = 0; i < n; i++) if (d[i] < 9 || (d[i] > 13 && d[i] < 32)) weird++;
        return n > 0 && weird * 20 < n;
    }

    /// <summary>Okrypterat HTTP/2: listar ramarna och visar innehållet i DATA-ramarna per ström. Rubrikerna är HPACK och avkodas inte.</summary>
    public static string DescribeHttp2(IReadOnlyList<StreamChunk> chunks)
    {
        var sb = new StringBuilder();
        foreach (var fromClient in new[] { true, false })
        {
            var (d, _) = Join(chunks, fromClient);
            // The preface is skipped only in client data, because the server never sends it.
            var i = fromClient && d.AsSpan().StartsWith(Http2Preface) ? Http2Preface.Length : 0;
            sb.AppendLine(fromClient ? "=== Från klienten (webbläsaren) ===" : "\n=== Från servern ===");
            var streamData = new Dictionary<int, MemoryStream>();
            var frames = 0;
            // Each frame has a 9-byte header, and at most 2000 frames are read per direction.
            while (i + 9 <= d.Length && frames < 2000)
            {
                // Reads the 24-bit big-endian length, then the type, the flags and a 31-bit stream
                // id with its reserved top bit masked off.
                var len = (d[i] << 16) | (d[i + 1] << 8) | d[i + 2];
                var type = d[i + 3];
                var flags = d[i + 4];
                var stream = (int)(BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(i + 5)) & 0x7FFFFFFF);
                // A frame that runs past the end of the data ends the listing.
                if (i + 9 + len > d.Length) break;
                var payload = d.AsSpan(i + 9, len);

                var name = type switch { 0 => "DATA", 1 => "HEADERS", 2 => "PRIORITY", 3 => "RST_STREAM", 4 => "SETTINGS",
                    5 => "PUSH_PROMISE", 6 => "PING", 7 => "GOAWAY", 8 => "WINDOW_UPDATE", 9 => "CONTINUATION", _ => $"typ {type}" };
                if (type == 0) // DATA
                {
                    if (!streamData.TryGetValue(stream, out var ms)) streamData[stream] = ms = new MemoryStream();
                    // With the PADDED flag (0x8), the first payload byte gives the pad length. For
                    // len 10 and pad 3, one byte is skipped and 6 data bytes are kept.
                    var padLength = (flags & 0x8) != 0 && len > 0 ? payload[0] : 0;
                    var skip = (flags & 0x8) != 0 ? 1 : 0;
                    if (len - skip - padLength > 0) ms.Write(payload.Slice(skip, len - padLength - skip));
                }
                // Only DATA, HEADERS, RST_STREAM and GOAWAY frames are listed, but every frame is
                // counted and stepped over. Flag 0x1 on DATA or HEADERS marks the end of the
                // stream.
                if (type <= 1 || type == 3 || type == 7)
                    sb.AppendLine($"{name,-14} ström {stream,-4} {len,7} byte" + ((flags & 0x1) != 0 && (type == 0 || type == 1) ? "  (slut på strömmen)" : ""));
                frames++;
                i += 9 + len;
            }
            // Shows at most 30 streams that carried data.
            foreach (var (stream, ms) in streamData.Where(x => x.Value.Length > 0).Take(30))
            {
                // Without encoding or type headers, only gzip magic-byte detection and text
                // sniffing apply.
                var (txt, note) = Describe(ms.ToArray(), null, null);
                sb.AppendLine($"\n--- Innehåll i ström {stream} ({FormatSize((int)ms.Length)}" + (note.Length > 0 && txt.Length > 0 ? ", " + note : "") + ") ---");
                sb.AppendLine(txt.Length > 0 ? (txt.Length > 4000 ? txt[..4000] + "\n[ … ]" : txt)
                    : "[ " + note + " – troligen komprimerat; rubrikerna med Content-Encoding är HPACK-kodade och avkodas inte ännu ]");
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns an absolute index into d, or -1 when the needle is not found or start is past the
    /// end.
    /// </summary>
    private static int IndexOf(byte[] d, ReadOnlySpan<byte> needle, int start)
    {
        if (start >= d.Length) return -1;
        var i = d.AsSpan(start).IndexOf(needle);
        return i < 0 ? -1 : start + i;
    }

    private static DateTime TimeAt(List<(int Offset, DateTime Time)> times, int offset)
    {
        // Picks the time of the last mark at or before the offset. With marks at 0 and 500, offset
        // 700 gets the second mark's time. An offset before the first mark gets the first mark's
        // time, and an empty list gives MinValue.
        var t = times.Count > 0 ? times[0].Time : DateTime.MinValue;
        foreach (var (o, time) in times)
        {
            if (o > offset) break;
            t = time;
        }
        return t;
    }

    private static string FormatSize(int bytes) => Format.Bytes(bytes);
}

/// <summary>An HTTP request or response that one packet carried.</summary>
public sealed record HttpMessage(bool FromClient, DateTime Time, string StartLine,
                                 List<(string Name, string Value)> Headers, string? Body, string? BodyNote);
