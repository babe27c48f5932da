/*
 * Turns a Wireshark-style filter string into a predicate over PacketRecord that only reads
 * already-decoded properties. The Lexer splits the text into tokens that carry their character
 * offset, and the Parser descends from or, through and and not, to single comparisons, nesting
 * closures as it goes. Each comparison looks its field up in the case-insensitive ByName index
 * built from Fields. ValueTest then parses the literal once for the field's Kind, so a compiled
 * filter only calls getters and prebuilt tests per packet. Any problem raises FilterException with
 * a position, and Validate reports it instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using NetLens.Decoding;

namespace NetLens.Filtering;

/// <summary>
/// Visningsfiltret: ett literalt filter i Wireshark-anda som gömmer rader
/// i listan.
/// </summary>
/// <remarks>
/// Språket:
/// <code>
///   fält            (finns fältet)                    tcp, dns, http
///   !protokoll      (ska protokollet vara dolt)       !dns, !mdns, !udp
///   fält rel värde  (rel: == != &gt;= &gt; &lt;= &lt; innehaller matches)
///   fält i {a b c}  (något av flera värden)
///   a och b · a eller b · inte a · (...)
/// </code>
/// Fälten kan också anges med Wiresharks och svenska namn. Värden: "text inom
/// citattecken", tal, adresser med prefix som /24, ja/nej, MAC-adresser.
/// <para>
/// Filtret tolkas av en liten kompilator till en predikat-funktion som bara
/// läser paketets egenskaper (<see cref="PacketRecord.Protocol"/> m.m.),
/// utan omavkodning, så det går att köra mot hela listan per tangenttryckning.
/// </para>
/// </remarks>
public static class DisplayFilter
{
    /// <summary>
    /// The kind decides how ValueTest parses a literal and which relations it accepts, and how a
    /// field written alone is tested (true flag versus any non-empty value).
    /// </summary>
    public enum Kind { Protocol, Bool, Ip, Number, Text, Mac }

    /// <param name="Get">Fältets värde för paketet; fält med flera värden (portar, adresser) returnerar flera.</param>
    /// <param name="Aliases">Alternativa namn (WireShark och svenska).</param>
    public sealed record FieldDef(
        string Name, Kind Kind, string Help, Func<PacketRecord, IEnumerable<object>> Get, string[] Aliases);

    /// <summary>
    /// Getters return sequences so one field can carry several values; every relation succeeds if
    /// any of them passes.
    /// </summary>
    private static IEnumerable<object> One(object v) { yield return v; }
    /// <summary>
    /// Used for source/destination pairs, so ip.addr == x matches when either end equals x.
    /// </summary>
    private static IEnumerable<object> Two(object a, object b) { yield return a; yield return b; }

    /// <summary>
    /// A protocol field yields a single boxed bool from p.Has(f), which ValueTest and the
    /// bare-field test compare with true.
    /// </summary>
    private static FieldDef Proto(string name, ProtoFlags f, string help, params string[] aliases) =>
        new(name, Kind.Protocol, help, p => One(p.Has(f)), aliases);

    /// <summary>Käll- och målport; tomt om paketet saknar protokollet <paramref name="only"/>.</summary>
    private static IEnumerable<object> Ports(PacketRecord p, ProtoFlags only)
    {
        // With a required protocol absent the sequence is empty, so tcp.port == 80 is false for a
        // UDP packet while tcp.port != 80 is true, because != negates an Any over no values.
        if (only != ProtoFlags.None && !p.Has(only)) return [];
        // Ports are boxed as double because numeric tests match only `v is double`; a negative
        // port means none and becomes null, which every comparison skips.
        return [p.SrcPort >= 0 ? (object)(double)p.SrcPort : null, p.DstPort >= 0 ? (object)(double)p.DstPort : null];
    }

    /// <summary>
    /// Single-port variant of Ports: src picks SrcPort, otherwise DstPort, with the same protocol
    /// gate and null for a negative port.
    /// </summary>
    private static IEnumerable<object> Port(PacketRecord p, ProtoFlags only, bool src)
    {
        if (only != ProtoFlags.None && !p.Has(only)) return [];
        var port = src ? p.SrcPort : p.DstPort;
        return One(port >= 0 ? (object)(double)port : null);
    }

    // Varje fält kan anges med flera namn: eget, Wiresharks och svenska.
    public static IReadOnlyList<FieldDef> Fields { get; } = new FieldDef[]
    {
        Proto("eth",       ProtoFlags.Eth,       "Ethernet-ram",                                   "ethernet"),
        Proto("arp",       ProtoFlags.Arp,       "ARP – vem har IP-adressen?"),
        new("ip",          Kind.Protocol,        "IPv4 eller IPv6",
            p => One(p.Has(ProtoFlags.IPv4 | ProtoFlags.IPv6)), []),
        Proto("ipv4",      ProtoFlags.IPv4,      "IPv4"),
        Proto("ipv6",      ProtoFlags.IPv6,      "IPv6"),
        Proto("icmp",      ProtoFlags.Icmp | ProtoFlags.Icmp6, "ICMP och ICMPv6 (ping m.m.)", "ping"),
        Proto("icmpv6",    ProtoFlags.Icmp6,     "ICMPv6"),
        Proto("tcp",       ProtoFlags.Tcp,       "TCP"),
        Proto("udp",       ProtoFlags.Udp,       "UDP"),
        Proto("dns",       ProtoFlags.Dns,       "DNS, mDNS och LLMNR"),
        Proto("mdns",      ProtoFlags.Mdns,      "Multicast DNS (Bonjour)"),
        Proto("llmnr",     ProtoFlags.Llmnr,     "LLMNR (Windows namnuppslag)"),
        Proto("dhcp",      ProtoFlags.Dhcp,      "DHCP – adresstilldelning",            "bootp"),
        Proto("dhcpv6",    ProtoFlags.Dhcp6,     "DHCPv6"),
        Proto("http",      ProtoFlags.Http,      "Okrypterad webbtrafik"),
        Proto("tls",       ProtoFlags.Tls,       "Krypterad trafik (HTTPS m.m.)",       "ssl", "https"),
        Proto("quic",      ProtoFlags.Quic,      "QUIC / HTTP/3"),
        Proto("ntp",       ProtoFlags.Ntp,       "Tidssynkronisering"),
        Proto("ssdp",      ProtoFlags.Ssdp,      "UPnP-enheter",                        "upnp"),
        Proto("netbios",   ProtoFlags.NetBios,   "NetBIOS"),
        Proto("igmp",      ProtoFlags.Igmp,      "Multicastgrupper"),
        Proto("stun",      ProtoFlags.Stun,      "Videosamtal och spel"),
        Proto("wireguard", ProtoFlags.WireGuard, "WireGuard-VPN"),
        Proto("vlan",      ProtoFlags.Vlan,      "VLAN-taggade ramar"),
        Proto("eapol",     ProtoFlags.Eapol,     "Wi-Fi-inloggning (WPA)"),
        Proto("lldp",      ProtoFlags.Lldp,      "Switchar och routrar som annonserar sig"),

        Proto("broadcast", ProtoFlags.Broadcast, "Skickat till alla i nätet"),
        Proto("multicast", ProtoFlags.Multicast, "Skickat till en grupp"),

        new("ip.addr", Kind.Ip, "Källa eller mål (IP)",
            p => Two(p.SrcIp, p.DstIp), ["ip.adress", "host", "värd", "vard"]),
        new("ip.src", Kind.Ip, "Käll-IP", p => One(p.SrcIp), ["ip.kalla", "ip.källa"]),
        new("ip.dst", Kind.Ip, "Mål-IP",  p => One(p.DstIp), ["ip.mal", "ip.mål"]),

        new("eth.addr", Kind.Mac, "Källa eller mål (MAC)",
            p => Two(p.SrcMac, p.DstMac), ["mac", "eth.adress"]),
        new("eth.src", Kind.Mac, "Käll-MAC", p => One(p.SrcMac), ["eth.kalla", "eth.källa"]),
        new("eth.dst", Kind.Mac, "Mål-MAC",  p => One(p.DstMac), ["eth.mal", "eth.mål"]),

        new("port", Kind.Number, "Källport eller målport (TCP/UDP)",
            p => Ports(p, ProtoFlags.None), []),
        new("tcp.port", Kind.Number, "TCP-port (källa eller mål)", p => Ports(p, ProtoFlags.Tcp), []),
        new("udp.port", Kind.Number, "UDP-port (källa eller mål)", p => Ports(p, ProtoFlags.Udp), []),
        new("tcp.srcport", Kind.Number, "TCP-källport", p => Port(p, ProtoFlags.Tcp, true),  ["tcp.kallport"]),
        new("tcp.dstport", Kind.Number, "TCP-målport",  p => Port(p, ProtoFlags.Tcp, false), ["tcp.malport"]),
        new("udp.srcport", Kind.Number, "UDP-källport", p => Port(p, ProtoFlags.Udp, true),  ["udp.kallport"]),
        new("udp.dstport", Kind.Number, "UDP-målport",  p => Port(p, ProtoFlags.Udp, false), ["udp.malport"]),

        TcpFlag("tcp.flaggor.syn", 0x02, "Ny anslutning (SYN)", "tcp.flags.syn"),
        TcpFlag("tcp.flaggor.ack", 0x10, "Kvittens (ACK)", "tcp.flags.ack"),
        TcpFlag("tcp.flaggor.fin", 0x01, "Avslutar (FIN)", "tcp.flags.fin"),
        TcpFlag("tcp.flaggor.rst", 0x04, "Avbruten anslutning (RST)", "tcp.flags.rst", "tcp.flags.reset"),
        TcpFlag("tcp.flaggor.psh", 0x08, "Skicka direkt (PSH)", "tcp.flags.push", "tcp.flags.psh"),

        new("dns.namn", Kind.Text, "Namnet i DNS-frågan",
            p => One(p.DnsName), ["dns.name", "dns.qry.name"]),
        new("tls.sni", Kind.Text, "Webbplatsen i TLS (servernamn)",
            p => One(p.TlsSni), ["tls.servernamn", "tls.handshake.extensions_server_name"]),
        new("http.vard", Kind.Text, "Host-raden i HTTP",
            p => One(p.HttpHost), ["http.host", "http.värd"]),

        new("program", Kind.Text, "Programmet på den här datorn (t.ex. chrome)",
            p => Two(p.ProcessName, p.ProcessTitle), ["process", "app"]),
        new("pid", Kind.Number, "Programmets process-id",
            p => One(p.ProcessName == null ? null : (object)(double)p.ProcessId), ["process.pid"]),

        new("enhet", Kind.Text, "Namnet på källa eller mål (enhet eller webbplats)",
            p => Two(p.SourceDisplay, p.DestinationDisplay), ["device", "namn"]),
        new("enhet.kalla", Kind.Text, "Namnet på källan", p => One(p.SourceDisplay), ["enhet.källa", "device.src"]),
        new("enhet.mal", Kind.Text, "Namnet på målet", p => One(p.DestinationDisplay), ["enhet.mål", "device.dst"]),

        new("fran_datorn", Kind.Bool, "Skickat från den här datorn",
            p => One(p.FromThisPc), ["från_datorn", "utgaende", "utgående"]),
        new("langd", Kind.Number, "Paketets längd i byte",
            p => One((double)p.OriginalLength), ["längd", "len", "frame.len", "length"]),
        new("nr", Kind.Number, "Paketets nummer",
            p => One((double)p.Number), ["frame.number", "nummer"]),
        new("tid", Kind.Number, "Sekunder sedan första paketet",
            p => One(p.RelativeTime), ["time", "frame.time_relative"]),
        new("ttl", Kind.Number, "TTL / hopgräns",
            p => One(p.Has(ProtoFlags.IPv4 | ProtoFlags.IPv6) ? (object)(double)p.Ttl : null), ["ip.ttl"]),

        new("protokoll", Kind.Text, "Kolumnen Protokoll", p => One(p.Protocol), ["protocol", "proto"]),
        new("info", Kind.Text, "Kolumnen Info", p => One(p.Info), []),
        new("kalla", Kind.Text, "Kolumnen Källa", p => One(p.Source), ["källa", "source"]),
        new("mal", Kind.Text, "Kolumnen Mål", p => One(p.Destination), ["mål", "destination"]),
    };

    /// <summary>En TCP-flagga som ja/nej-fält.</summary>
    private static FieldDef TcpFlag(string name, byte bit, string help, params string[] aliases) =>
        new(name, Kind.Bool, help,
            p => One(p.Has(ProtoFlags.Tcp) && (p.TcpFlags & bit) != 0), aliases);

    /// <summary>
    /// Static initializers run in textual order, so Fields is already filled when this index is
    /// built.
    /// </summary>
    private static readonly Dictionary<string, FieldDef> ByName = BuildIndex();

    /// <summary>
    /// Case-insensitive, so TCP, Tcp and tcp all resolve to the same field.
    /// </summary>
    private static Dictionary<string, FieldDef> BuildIndex()
    {
        var d = new Dictionary<string, FieldDef>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var f in Fields)
        {
            // Indexer assignment: a primary name replaces whatever an earlier field put under the
            // same key.
            d[f.Name] = f;
            // TryAdd: an alias only fills a free key and never displaces an existing name or
            // alias.
            foreach (var a in f.Aliases) d.TryAdd(a, f);
        }
        return d;
    }

    /// <summary>
    /// Fältnamnet som en text i Protokoll-kolumnen motsvarar, eller <c>null</c> om texten inte är ett protokoll.
    /// </summary>
    public static string ProtocolKeyword(string protocolColumn) =>
        ByName.TryGetValue(protocolColumn.Trim(), out var f) && f.Kind == Kind.Protocol ? f.Name : null;

    /// <summary>Förslag till fältnamn eller nyckelord som börjar med <paramref name="prefix"/> (för urvalsrutan).</summary>
    public static IEnumerable<(string field, string help)> Suggestions(string prefix)
    {
        // Only primary names are offered, not aliases; an empty prefix matches every field and
        // then every keyword.
        foreach (var f in Fields)
            if (f.Name.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
                yield return (f.Name, f.Help);
        // Keywords follow the fields, so field names come first in the suggestion list.
        foreach (var k in Keywords)
            if (k.Word.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
                yield return (k.Word, k.Help);
    }

    /// <summary>
    /// Only the Swedish spellings are suggested, though the parser also accepts and, or, not,
    /// contains, in and the symbol forms.
    /// </summary>
    private static readonly (string Word, string Help)[] Keywords =
    {
        ("och", "båda villkoren"), ("eller", "något av villkoren"), ("inte", "motsatsen"),
        ("innehaller", "texten finns i fältet"),
        ("i", "något av värdena i { }"),
    };

    // ----- kompilerare -------------------------------------------------

    /// <summary>Tolkar filtret till ett predikat. Tomt filter → <c>null</c> (inget filter).</summary>
    /// <exception cref="FilterException">Filtret är inte begripligt.</exception>
    public static System.Func<PacketRecord, bool> Compile(string text)
    {
        // Null here means "show everything", not an error.
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Tokenizing finishes before parsing starts, so an unterminated quote or stray character
        // is reported even if the rest would parse.
        var parser = new Parser(Lexer.Tokenize(text));
        var expr = parser.ParseExpression();
        // ParseExpression stops at the first token it cannot continue with; for "tcp udp" it
        // returns after tcp, and only this check rejects the leftover udp.
        parser.ExpectEnd();
        return expr;
    }

    /// <summary>Felet i filtret, eller <c>null</c> om det duger.</summary>
    public static FilterException Validate(string text)
    {
        // The predicate is built and discarded; only FilterException is caught, any other
        // exception propagates.
        try { Compile(text); return null; }
        catch (FilterException e) { return e; }
    }

    /// <summary>
    /// Braces and commas exist only for the value list after i/in.
    /// </summary>
    private enum TokenKind { Word, String, Op, LParen, RParen, LBrace, RBrace, Comma, End }

    /// <summary>
    /// Pos is the character offset in the filter text that error messages point at.
    /// </summary>
    private readonly record struct Token(TokenKind Type, string Text, int Pos);

    /// <summary>
    /// Single pass over the string; operators, words and quoted strings become tokens, whitespace
    /// separates them and is dropped.
    /// </summary>
    private static class Lexer
    {
        public static List<Token> Tokenize(string s)
        {
            var tokens = new List<Token>();
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                // Whitespace only separates tokens, so "port==80" and "port == 80" give the same
                // tokens.
                if (char.IsWhiteSpace(c)) { i++; continue; }

                // Start of the current token, used as the position of words and strings.
                int start = i;
                switch (c)
                {
                    // i++ stores the character's own index as Pos and then moves past it.
                    case '(': tokens.Add(new Token(TokenKind.LParen, "(", i++)); break;
                    case ')': tokens.Add(new Token(TokenKind.RParen, ")", i++)); break;
                    case '{': tokens.Add(new Token(TokenKind.LBrace, "{", i++)); break;
                    case '}': tokens.Add(new Token(TokenKind.RBrace, "}", i++)); break;
                    case ',': tokens.Add(new Token(TokenKind.Comma, ",", i++)); break;

                    // Either quote character opens a string, and only the same character closes
                    // it.
                    case '"':
                    case '\'':
                    {
                        // The opening quote is remembered so the other quote kind may appear
                        // inside, as in "it's".
                        char q = c;
                        i++;
                        var sb = new StringBuilder();
                        while (i < s.Length && s[i] != q)
                        {
                            // Backslash drops itself and takes the next character literally, so \"
                            // puts a quote into the text.
                            if (s[i] == '\\' && i + 1 < s.Length) i++;
                            sb.Append(s[i++]);
                        }
                        // Reported at the opening quote, since the end of the text tells the user
                        // nothing.
                        if (i >= s.Length) throw new FilterException("Citattecknet avslutas aldrig.", start);
                        // Skips the closing quote so it is not read as the start of a new string.
                        i++;
                        // String tokens hold the unescaped content without quotes, so ValueTest
                        // treats "80" and 80 the same.
                        tokens.Add(new Token(TokenKind.String, sb.ToString(), start));
                        break;
                    }

                    default:
                    {
                        // Two-character operators are tried first so "!=" is not read as "!"
                        // followed by "=".
                        if (i + 1 < s.Length)
                        {
                            string two = s.Substring(i, 2);
                            // && and || become Op tokens; Parser.Is matches Op tokens as well, so
                            // they work like and/or.
                            if (two is "==" or "!=" or "<=" or ">=" or "&&" or "||")
                            {
                                tokens.Add(new Token(TokenKind.Op, two, i));
                                i += 2;
                                continue;
                            }
                        }
                        // A single '=' is stored as "==", so "port = 80" means the same as "port
                        // == 80".
                        if (c is '!' or '<' or '>' or '=' or '~')
                        {
                            tokens.Add(new Token(TokenKind.Op, c == '=' ? "==" : c.ToString(), i++));
                            continue;
                        }
                        // One word token covers field names, numbers, IP addresses with a /prefix,
                        // IPv6 and MAC addresses, because '.', ':', '/' and '-' are word
                        // characters.
                        if (IsWordChar(c))
                        {
                            while (i < s.Length && IsWordChar(s[i])) i++;
                            tokens.Add(new Token(TokenKind.Word, s.Substring(start, i - start), start));
                            continue;
                        }
                        // Any other character, for example '&' or '|' on its own, stops tokenizing
                        // with its position.
                        throw new FilterException($"Tecknet '{c}' förstås inte.", i);
                    }
                }
            }
            // The End sentinel lets Peek look one token ahead without range checks; its Pos is the
            // text length.
            tokens.Add(new Token(TokenKind.End, "", s.Length));
            return tokens;
        }

        /// <summary>
        /// char.IsLetterOrDigit accepts å, ä and ö, so Swedish field names and aliases form single
        /// words.
        /// </summary>
        private static bool IsWordChar(char c) =>
            char.IsLetterOrDigit(c) || c is '.' or '_' or '-' or '/' or ':' or '*';
    }

    /// <summary>
    /// Recursive descent with precedence or &lt; and &lt; not &lt; primary; each level returns a
    /// closure, and a mismatch throws at the current token.
    /// </summary>
    private sealed class Parser
    {
        private readonly List<Token> toks;
        /// <summary>
        /// Cursor into toks; it only moves forward, one token per Next.
        /// </summary>
        private int _i;

        public Parser(List<Token> tokens) => toks = tokens;

        /// <summary>
        /// Paths that call Next first check the token type, so the End token is inspected but not
        /// consumed.
        /// </summary>
        private Token Peek => toks[_i];
        private Token Next() => toks[_i++];

        /// <summary>
        /// Only Word and Op tokens can be keywords, so a quoted "and" stays a string value;
        /// comparison ignores case.
        /// </summary>
        private static bool Is(Token t, params string[] words) =>
            t.Type is TokenKind.Word or TokenKind.Op &&
            words.Any(w => string.Equals(t.Text, w, System.StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Called after the top-level expression so trailing tokens are reported as a missing
        /// och/eller.
        /// </summary>
        public void ExpectEnd()
        {
            if (Peek.Type != TokenKind.End)
                throw new FilterException($"Oväntat '{Peek.Text}'. Saknas och/eller mellan villkoren?", Peek.Pos);
        }

        /// <summary>
        /// Left-associative fold: "a eller b eller c" becomes ((a || b) || c), evaluated with
        /// short-circuit.
        /// </summary>
        public Func<PacketRecord, bool> ParseExpression()
        {
            var left = ParseAnd();
            while (Is(Peek, "eller", "or", "||"))
            {
                Next();
                var right = ParseAnd();
                // Copying left into a is required: a lambda capturing left itself would see the
                // reassigned variable and call itself forever.
                var a = left;
                left = p => a(p) || right(p);
            }
            return left;
        }

        /// <summary>
        /// Called from ParseExpression, so "a eller b och c" groups as a || (b &amp;&amp; c).
        /// </summary>
        private Func<PacketRecord, bool> ParseAnd()
        {
            var left = ParseNot();
            while (Is(Peek, "och", "and", "&&"))
            {
                Next();
                var right = ParseNot();
                // Same copy as in ParseExpression, to keep the previous closure and not the
                // variable.
                var a = left;
                left = p => a(p) && right(p);
            }
            return left;
        }

        /// <summary>
        /// Recursion allows stacked negation such as "inte !tcp"; not binds tighter than and, so
        /// "!dns och udp" is (!dns) &amp;&amp; udp.
        /// </summary>
        private Func<PacketRecord, bool> ParseNot()
        {
            // "!" here is the single-character Op; "!=" is lexed as one token and never reaches
            // this.
            if (Is(Peek, "inte", "not", "!"))
            {
                Next();
                var inner = ParseNot();
                return p => !inner(p);
            }
            return ParsePrimary();
        }

        private Func<PacketRecord, bool> ParsePrimary()
        {
            var t = Peek;
            // Parentheses restart at the lowest precedence and must be closed by a matching ).
            if (t.Type == TokenKind.LParen)
            {
                Next();
                var inner = ParseExpression();
                if (Peek.Type != TokenKind.RParen)
                    throw new FilterException("Saknar avslutande parentes ).", Peek.Pos);
                Next();
                return inner;
            }
            // Hit by inputs like "tcp och", where an operand is missing at the end.
            if (t.Type == TokenKind.End)
                throw new FilterException("Filtret tar slut för tidigt.", t.Pos);
            // Strings, operators and braces cannot start a condition; a field or protocol name
            // must come first.
            if (t.Type != TokenKind.Word)
                throw new FilterException($"Väntade ett fält eller protokoll, inte '{t.Text}'.", t.Pos);
            return ParseComparison();
        }

        /// <summary>
        /// Reads a field and then either nothing (presence test), an operator plus one value, or
        /// i/in plus a braced list.
        /// </summary>
        private Func<PacketRecord, bool> ParseComparison()
        {
            var fieldTok = Next();
            // Lookup goes through ByName, so aliases and any letter case resolve to the same
            // field.
            if (!ByName.TryGetValue(fieldTok.Text, out var field))
            {
                // Hints are primary names starting with the first one or two characters, at most
                // three in table order; "tcpp" gives tcp, tcp.port, tcp.srcport.
                var hints = Fields
                    .Where(f => f.Name.StartsWith(fieldTok.Text.Substring(0, System.Math.Min(2, fieldTok.Text.Length)),
                        System.StringComparison.OrdinalIgnoreCase))
                    .Take(3).Select(f => f.Name);
                string hint = string.Join(", ", hints);
                throw new FilterException(
                    $"Okänt fält '{fieldTok.Text}'." +
                    (hint.Length > 0 ? $" Menade du {hint}?" : " Exempel: ip.src, tcp.port, dns."),
                    fieldTok.Pos);
            }

            // Only peeked: when no relation follows, the token belongs to the caller (och, eller,
            // ), end).
            var op = Peek;
            // Symbol operators are taken as written; word operators are mapped onto them, with
            // matches/matchar becoming "~" and contains/in getting their own names. Anything else
            // yields null.
            string relation = op.Type == TokenKind.Op && op.Text is "==" or "!=" or ">" or "<" or ">=" or "<=" or "~"
                ? op.Text
                : op.Type switch
                {
                    _ when Is(op, "innehaller", "innehåller", "contains") => "contains",
                    _ when Is(op, "matches", "matchar") => "~",
                    _ when Is(op, "i", "in") => "in",
                    _ when Is(op, "eq") => "==",
                    _ when Is(op, "ne") => "!=",
                    _ when Is(op, "gt") => ">",
                    _ when Is(op, "lt") => "<",
                    _ when Is(op, "ge") => ">=",
                    _ when Is(op, "le") => "<=",
                    _ => null,
                };

            // No relation means the field stands alone as a condition, as in "tcp" or "dns.namn".
            if (relation == null)
            {
                // Ett fält ensamt: finns det. Flaggor gäller som ja/nej.
                var get = field.Get;
                // Protocol and Bool fields count only when a value is exactly true, not merely
                // present.
                if (field.Kind is Kind.Protocol or Kind.Bool)
                    return p => get(p).Any(v => v is true);
                // Other kinds count when any value is non-null and not an empty string; "port" is
                // true when either port is known.
                return p => get(p).Any(v => v != null && !(v is string s && s.Length == 0));
            }

            // Consumes the operator now that it is known to be one.
            Next();

            // Every list element is compiled as an == test, so each must be a valid == literal for
            // the field's kind.
            if (relation == "in")
            {
                if (Peek.Type != TokenKind.LBrace)
                    throw new FilterException("Efter 'i' ska värdena stå inom { }, t.ex. tcp.port i {80 443}.", Peek.Pos);
                Next();
                var tests = new List<Func<object, bool>>();
                while (Peek.Type != TokenKind.RBrace)
                {
                    // Commas are optional separators: {80 443} and {80, 443} compile the same.
                    if (Peek.Type == TokenKind.Comma) { Next(); continue; }
                    // Without this an unclosed list would stop at End and never see a }.
                    if (Peek.Type == TokenKind.End) throw new FilterException("Saknar avslutande }.", Peek.Pos);
                    tests.Add(ValueTest(field, "==", Next()));
                }
                Next();
                // Reported at the i/in token, since the braces themselves are fine.
                if (tests.Count == 0)
                    throw new FilterException("Inga värden inom { }.", op.Pos);

                var get = field.Get;
                // True when any field value equals any listed value; tcp.port i {80 443} matches
                // traffic on either port at either end.
                return p => get(p).Any(v => v != null && tests.Any(t => t(v)));
            }

            // The value must be a word or quoted string; an operator, brace or parenthesis here is
            // an error.
            if (Peek.Type is not (TokenKind.Word or TokenKind.String))
                throw new FilterException($"Väntade ett värde efter '{op.Text}'.", Peek.Pos);
            var value = Next();

            if (relation == "!=")
            {
                // Routing through == makes != available for every kind that accepts ==, including
                // IP prefixes and MAC addresses.
                var eq = ValueTest(field, "==", value);
                var get = field.Get;
                return p => !get(p).Any(v => v != null && eq(v));
            }

            // All other relations hold if any non-null value passes the test.
            var test = ValueTest(field, relation, value);
            var getter = field.Get;
            return p => getter(p).Any(v => v != null && test(v));
        }

        /// <summary>
        /// Runs at compile time, so a malformed literal or a forbidden operator fails Compile
        /// instead of failing on every packet.
        /// </summary>
        private static Func<object, bool> ValueTest(FieldDef field, string op, Token value)
        {
            switch (field.Kind)
            {
                case Kind.Protocol:
                case Kind.Bool:
                {
                    // The literal is checked before the operator, so "tcp > x" reports the yes/no
                    // error first.
                    bool want = value.Text.ToLowerInvariant() switch
                    {
                        "ja" or "true" or "sant" or "1" => true,
                        "nej" or "false" or "falskt" or "0" => false,
                        _ => throw new FilterException($"'{field.Name}' är ja eller nej (1 eller 0).", value.Pos),
                    };
                    // Ordering makes no sense for flags; != never gets here because it is already
                    // rewritten to ==.
                    if (op != "==")
                        throw new FilterException($"'{field.Name}' kan bara jämföras med ==.", value.Pos);
                    // Matches only a boxed bool, as produced by the Proto and TcpFlag getters.
                    return v => v is bool b && b == want;
                }
                case Kind.Number:
                {
                    // A decimal comma is turned into a point, so "1,5" reads as 1.5 regardless of
                    // the system culture.
                    if (!double.TryParse(value.Text.Replace(',', '.'), NumberStyles.Float,
                            CultureInfo.InvariantCulture, out double n))
                        throw new FilterException($"'{value.Text}' är inte ett tal.", value.Pos);
                    // Comparison is exact on doubles; "contains" and "~" are rejected for numbers.
                    return op switch
                    {
                        "==" => v => v is double d && d == n,
                        "<"  => v => v is double d && d < n,
                        ">"  => v => v is double d && d > n,
                        "<=" => v => v is double d && d <= n,
                        ">=" => v => v is double d && d >= n,
                        _ => throw new FilterException($"Operatorn '{op}' fungerar inte med tal.", value.Pos),
                    };
                }
                // Only == reaches this; != is handled by the caller as the negated == test.
                case Kind.Ip:
                {
                    if (op != "==")
                        throw new FilterException("IP-adresser jämförs med == eller != (och prefix som 192.168.1.0/24).", value.Pos);
                    // The prefix length is parsed once here and captured by the test.
                    var (net, bits) = ParseNetwork(value);
                    return v => v is IPAddress a && InNetwork(a, net, bits);
                }
                // Both sides are normalized, so aa-bb-cc and AA:BB:CC compare equal.
                case Kind.Mac:
                {
                    // Normalizing the literal once keeps only the field value to normalize per
                    // packet.
                    string want = NormalizeMac(value.Text);
                    return op switch
                    {
                        "==" => v => v is string m && NormalizeMac(m) == want,
                        "contains" => v => v is string m && NormalizeMac(m).Contains(want, System.StringComparison.Ordinal),
                        _ => throw new FilterException("MAC-adresser jämförs med ==, != eller innehaller.", value.Pos),
                    };
                }
                // Text fields: the literal is kept as written and every comparison ignores case.
                default: // Text
                {
                    string want = value.Text;
                    switch (op)
                    {
                        case "==":
                            // Exact match ignoring case: protokoll == dns matches "DNS".
                            return v => v is string s && string.Equals(s, want, System.StringComparison.OrdinalIgnoreCase);
                        case "contains":
                            // Substring search ignoring case; an empty literal ("") matches every
                            // non-null string.
                            return v => v is string s && s.Contains(want, System.StringComparison.OrdinalIgnoreCase);
                        // The regex is built once at compile time, not per packet.
                        case "~":
                        {
                            // matches: ett reguljärt uttryck utan skiftlägeskänsla;
                            // ogiltigt uttryck → felmeddelande direkt.
                            Regex rx;
                            try
                            {
                                // The 50 ms limit applies to each match call and is enforced by
                                // SafeMatch.
                                rx = new Regex(want,
                                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                                    System.TimeSpan.FromMilliseconds(50));
                            }
                            catch (System.ArgumentException)
                            {
                                // Regex reports a bad pattern with ArgumentException; it is turned
                                // into a positioned filter error.
                                throw new FilterException($"Det reguljära uttrycket '{want}' är ogiltigt.", value.Pos);
                            }
                            // Matching goes through SafeMatch so a timeout counts as no match
                            // instead of throwing.
                            return v => v is string s && SafeMatch(rx, s);
                        }
                        default:
                            // Ordering operators such as > and < have no meaning for text.
                            throw new FilterException($"Text jämförs med ==, != eller innehaller – inte '{op}'.", value.Pos);
                    }
                }
            }
        }

        /// <summary>IP eller nät: "192.168.1.0/24", "fd00::/8".</summary>
        private static (IPAddress, int) ParseNetwork(Token t)
        {
            string s = t.Text;
            // -1 marks "no prefix given" until the address family is known.
            int bits = -1;
            int slash = s.IndexOf('/');
            if (slash >= 0)
            {
                if (!int.TryParse(s.Substring(slash + 1), out bits))
                    throw new FilterException($"Prefixet i '{s}' är inte ett tal.", t.Pos);
                // The address is parsed without its prefix.
                s = s.Substring(0, slash);
            }
            if (!IPAddress.TryParse(s, out var ip))
                throw new FilterException($"'{t.Text}' är inte en IP-adress.", t.Pos);
            // Maximum prefix length by family: 32 for IPv4, 128 otherwise.
            int max = ip.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
            // Without a prefix the full length is used, so a plain address must match exactly.
            if (bits < 0) bits = max;
            // "/33" on an IPv4 address is rejected here.
            if (bits > max)
                throw new FilterException($"Prefixet /{bits} är för stort (högst /{max}).", t.Pos);
            return (ip, bits);
        }

        /// <summary>
        /// Compares the first bits bits of a and net, whole bytes first and then the remaining high
        /// bits of the next byte.
        /// </summary>
        private static bool InNetwork(IPAddress a, IPAddress net, int bits)
        {
            // Families differ, as with an IPv6 value against an IPv4 filter.
            if (a.AddressFamily != net.AddressFamily)
            {
                // En IPv4-adress som syns som IPv6 (dual stack) jämförs som IPv4.
                if (a.IsIPv4MappedToIPv6) a = a.MapToIPv4();
                else return false;
                // Still different after mapping, as when the filter is IPv6 and the address was
                // IPv4-mapped.
                if (a.AddressFamily != net.AddressFamily) return false;
            }
            var x = a.GetAddressBytes();
            var y = net.GetAddressBytes();
            // For /20: full = 2 whole bytes and rest = 4 bits left over.
            int full = bits / 8, rest = bits % 8;
            // Any differing byte within the prefix excludes the address.
            for (int i = 0; i < full; i++)
                if (x[i] != y[i]) return false;
            // A prefix of whole bytes (/8, /24, /32) is done here; /0 accepts every address of the
            // family.
            if (rest == 0) return true;
            // For rest = 4: (0xFF << 4) & 0xFF = 0xF0, keeping the top 4 bits; the & 0xFF drops
            // bits shifted past one byte.
            int mask = (0xFF << (8 - rest)) & 0xFF;
            // rest > 0 means bits < the maximum, so index full is inside both byte arrays.
            return (x[full] & mask) == (y[full] & mask);
        }

        /// <summary>Mönsterprovning med tidsgräns, så att ett krånglande uttryck
        /// mot en lång textrad inte fryser tangenttrycket.</summary>
        private static bool SafeMatch(Regex rx, string s)
        {
            // A timeout means no match, so the row is hidden and the filter keeps running.
            try { return rx.IsMatch(s); }
            catch (RegexMatchTimeoutException) { return false; }
        }

        /// <summary>
        /// Hyphens become colons and dots are removed before lowercasing, so aa-bb-cc-dd-ee-ff and
        /// AA:BB:CC:DD:EE:FF give the same text.
        /// </summary>
        private static string NormalizeMac(string m) =>
            m.Replace("-", ":").Replace(".", "").ToLowerInvariant();
    }
}
