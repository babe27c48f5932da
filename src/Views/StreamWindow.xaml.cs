/*
 * Shows one reassembled TCP or UDP conversation as coloured text, hex rows or parsed HTTP
 * messages. ShowFor builds the stream from the captured packet list and opens the window. The
 * constructor fills the header texts. If the first data looks like a TLS record it tries
 * decryption with the browser key log; otherwise it preselects HTTP mode when the data looks like
 * HTTP/1.1. Render runs once on Loaded and again on every option change. It reads the Source
 * property (raw chunks or decrypted plaintext) and the direction box, then replaces the viewer's
 * document. Saving writes the same selected chunks, and filtering hands the stream's filter back
 * to the packet list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using NetLens.Analysis;
using NetLens.Analysis.Tls;
using NetLens.Capture;
using NetLens.Decoding;
using NetLens.Infrastructure;
using NetLens.Services;

namespace NetLens.Views;

/// <summary>
/// Följer en TCP- eller UDP-ström i rak ordning. Visar klientens och serverns
/// text i olika färger, bara en sida, rå text eller hex-siffror, eller som
/// rubriker och innehåll (HTTP/1.1). Strömmar kan sparas som de var.
/// </summary>
public partial class StreamWindow : Window
{
    /// <summary>Så mycket visas högst i rutan (så skrivbordet inte fryser).</summary>
    private const int MaxShownBytes = 1024 * 1024;

    /// <summary>
    /// Used for "N0" formatting, so counts get Swedish digit grouping.
    /// </summary>
    private static readonly CultureInfo Sv = CultureInfo.GetCultureInfo("sv-SE");
    /// <summary>
    /// Brushes are frozen once and shared by every window; a frozen brush is read-only and usable
    /// from any thread.
    /// </summary>
    private static readonly Brush ClientBrush = Frozen(Color.FromRgb(0x92, 0x40, 0x0E));
    private static readonly Brush ServerBrush = Frozen(Color.FromRgb(0x0F, 0x76, 0x6E));
    /// <summary>
    /// Colours both the gap markers and the one-megabyte truncation notice.
    /// </summary>
    private static readonly Brush GapBrush = Frozen(Color.FromRgb(0xDC, 0x26, 0x26));

    /// <summary>
    /// Fixed for the window's lifetime; Source, saving and filtering all read it.
    /// </summary>
    private readonly AssembledStream _stream;
    /// <summary>
    /// Stays null unless TryDecrypt ran, which only happens for streams that look like TLS; Source
    /// and RenderHttp check its status before using plaintext.
    /// </summary>
    private TlsResult? _tls;

    /// <summary>Öppnar strömmen som <paramref name="packet"/> hör till.</summary>
    public static void ShowFor(PacketRecord packet, Window owner)
    {
        // The clicked packet is matched against the whole capture; null means no TCP or UDP
        // stream, and then no window opens.
        AssembledStream? stream = StreamAssembler.Assemble(packet, CaptureController.Instance.Packets);
        if (stream is null)
        {
            MessageBox.Show("Paketet hör inte till någon TCP- eller UDP-ström.",
                AppInfo.Name, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Owner is set so Filter_Click can bring the main window back to the front later.
        var window = new StreamWindow(stream) { Owner = owner };
        window.Show();
    }

    private StreamWindow(AssembledStream stream)
    {
        // Must run first, because every following line writes to named controls from the XAML.
        InitializeComponent();
        _stream = stream;

        string protocol = stream.Tcp ? "TCP" : "UDP";
        Title = $"Följ {protocol}-ström – {stream.Client} ↔ {stream.Server}";
        TitleText.Text = $"{protocol}-ström mellan {stream.Client} och {stream.Server}";
        ClientText.Text = "Klient " + stream.Client + ": " + Format.Bytes(stream.ClientBytes);
        ServerText.Text = "Server " + stream.Server + ": " + Format.Bytes(stream.ServerBytes);
        // The retransmission part appears only when the count is nonzero; with 0 the text is just
        // the grouped packet count and "paket".
        InfoText.Text = stream.Packets.ToString("N0", Sv) + " paket"
            + (stream.Retransmissions > 0
                ? $"  ·  {stream.Retransmissions} omsändningar hoppades över"
                : "");

        var notes = new List<string>();

        // Krypterad ström: visa direkt vad som går att göra.
        if (LooksLikeTls())
        {
            // TryDecrypt may itself switch ModeBox to HTTP; such SelectedIndex changes fire
            // Option_Changed, which does nothing until the window is loaded.
            TryDecrypt();
        }
        else if (HttpMessages.LooksLikeHttp1(stream.Chunks))
        {
            // Visa som HTTP direkt – kan ändå bytas till text eller hex.
            ModeBox.SelectedIndex = 2;
        }

        // Truncated comes from the assembler; all notes are gathered first and shown together in
        // one text block.
        if (stream.Truncated)
        {
            notes.Add("Strömmen är mycket stor – bara de första 4 MB har satts ihop.");
        }
        // A chunk with MissingBytes above zero stands for a gap rather than data, and one such
        // chunk is enough for the note.
        if (stream.Chunks.Any(c => c.MissingBytes > 0))
        {
            notes.Add("Det saknas data på några ställen (markerat i rött) – paketen fångades inte eller kom i fel ordning.");
        }
        if (notes.Count > 0)
        {
            NoteText.Text = string.Join("\n", notes);
            NoteText.Visibility = Visibility.Visible;
        }

        ClientOnly.Content = $"Bara från klienten ({stream.Client})";
        ServerOnly.Content = $"Bara från servern ({stream.Server})";

        // Rendering waits for Loaded so the viewer's font and the boxes' selections are in place;
        // this is the first Render call.
        Loaded += (_, _) => Render();
    }

    /// <summary>Försöker dekryptera strömmen med nycklar från webbläsaren.</summary>
    private void TryDecrypt()
    {
        // The returned Status decides which message, icon and button appear below.
        _tls = TlsDecryptor.Decrypt(_stream, KeyLog.Load());
        TlsBox.Visibility = Visibility.Visible;

        // Counts as success only when decryption worked and produced at least one plaintext chunk;
        // a decrypted but empty result is shown like a failure.
        bool good = _tls.Status == TlsStatus.Decrypted && _tls.Plain.Count > 0;
        TlsBox.Background = (Brush)FindResource(good ? "AccentTintBrush" : "Surface2Brush");
        TlsIcon.Text = good ? "\uE785" : "\uE72E";
        TlsIcon.Foreground = (Brush)FindResource(good ? "GoodBrush" : "MutedBrush");

        // The server name is added only when the handshake gave one; otherwise the sentence simply
        // omits it.
        string site = string.IsNullOrEmpty(_tls.ServerName) ? "" : " till " + _tls.ServerName;
        TlsText.Text = good
            ? $"HTTPS{site} är dekrypterad med nycklarna från webbläsaren. {_tls.Message}"
              + (_tls.Alpn is null ? "" : " Protokoll: " + _tls.Alpn + ".")
            : _tls.Status == TlsStatus.NoKeys
                ? "Strömmen är krypterad (HTTPS" + site + "). Innehållet kan läsas om trafiken kommer från en webbläsare som NetLens startat: tryck på knappen, starta en fångst och öppna sidan i det nya webbläsarfönstret."
                : "Strömmen är krypterad (HTTPS" + site + "). " + _tls.Message;

        // Launching a key-logging browser only helps when keys were missing, so every other status
        // hides the button.
        LaunchButton.Visibility = _tls.Status == TlsStatus.NoKeys ? Visibility.Visible : Visibility.Collapsed;

        if (good)
        {
            // The source picker appears only when plaintext exists; Source treats its index 0 as
            // the decrypted side.
            SourceBox.Visibility = Visibility.Visible;
            // HTTP view is preselected for plaintext that is either HTTP/2 or HTTP/1.1.
            if (HttpMessages.IsHttp2(_tls.Plain) || HttpMessages.LooksLikeHttp1(_tls.Plain))
            {
                ModeBox.SelectedIndex = 2; // Som HTTP
            }
        }
    }

    /// <summary>Sida att visa: de krypterade byten eller den dekrypterade.</summary>
    private IReadOnlyList<StreamChunk> Source =>
        _tls is { Status: TlsStatus.Decrypted, Plain.Count: > 0 } && SourceBox.SelectedIndex == 0
            ? _tls.Plain
            : _stream.Chunks;

    /// <summary>Ser det ut som TLS? (innehållstyp 22–23 och version 3.x)</summary>
    private bool LooksLikeTls()
    {
        // UDP streams are never treated as TLS.
        if (!_stream.Tcp)
        {
            return false;
        }
        // Takes the first chunk with at least three bytes. Byte 0 must be record type 22 or 23 and
        // byte 1 must be major version 3, so data starting 16 03 01 passes.
        StreamChunk? first = _stream.Chunks.FirstOrDefault(c => c.Data.Length >= 3);
        return first is not null
               && first.Data[0] is 22 or 23
               && first.Data[1] == 3;
    }

    /// <summary>
    /// The IsLoaded check stops renders from selections changed in the constructor, before the
    /// window is shown.
    /// </summary>
    private void Option_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (IsLoaded)
        {
            Render();
        }
    }

    /// <summary>Ritar strömmen i den valda sidan och som den valda visningen.</summary>
    private void Render()
    {
        // Mode index 2 is HTTP, 1 is hex, and any other index gives plain text.
        if (ModeBox.SelectedIndex == 2)
        {
            RenderHttp();
            return;
        }

        bool hex = ModeBox.SelectedIndex == 1;
        // Direction index 1 keeps only client chunks, 2 only server chunks, and 0 both; RenderHttp
        // and Save_Click use the same mapping.
        int direction = DirectionBox.SelectedIndex;

        var document = new FlowDocument
        {
            // Bred sida, så hex-raderna inte brister vid lång text.
            PageWidth = hex ? 900 : 4000,
            FontFamily = Viewer.FontFamily,
            FontSize = Viewer.FontSize
        };
        var paragraph = new Paragraph { Margin = new Thickness(0) };
        document.Blocks.Add(paragraph);

        // Running byte total across chunks: it enforces the MaxShownBytes cap and also serves as
        // the hex address offset.
        int shown = 0;
        bool truncated = false;
        foreach (StreamChunk chunk in Source)
        {
            if (direction == 1 && !chunk.FromClient)
            {
                continue;
            }
            if (direction == 2 && chunk.FromClient)
            {
                continue;
            }

            // A gap is drawn as a red marker with its byte count and does not count toward the
            // cap.
            if (chunk.MissingBytes > 0)
            {
                paragraph.Inlines.Add(new Run(
                    "\n[ " + chunk.MissingBytes.ToString("N0", Sv) + " byte saknas ]\n")
                {
                    Foreground = GapBrush,
                    FontWeight = FontWeights.SemiBold
                });
                continue;
            }

            // Remaining budget: with 1,048,000 bytes already shown, a 1,000-byte chunk gets count
            // 576, is cut short and ends the loop.
            int count = Math.Min(chunk.Data.Length, MaxShownBytes - shown);
            // Zero or less means earlier chunks used up the budget exactly.
            if (count <= 0)
            {
                truncated = true;
                break;
            }

            Span<byte> bytes = chunk.Data.AsSpan(0, count);

            // Hex addresses continue from shown, so numbering runs on across chunks. Text is
            // decoded per chunk, so a UTF-8 character split between chunks turns into middle dots.
            string text = hex ? HexBlock(bytes, shown) : Printable(bytes);
            paragraph.Inlines.Add(new Run(text)
            {
                Foreground = chunk.FromClient ? ClientBrush : ServerBrush
            });

            // Hex-blocket ska sluta med radbrytning.
            if (hex && !text.EndsWith('\n'))
            {
                paragraph.Inlines.Add(new LineBreak());
            }

            shown += count;

            // A chunk shown only in part means the cap was reached inside it.
            if (count < chunk.Data.Length)
            {
                truncated = true;
                break;
            }
        }

        if (truncated)
        {
            paragraph.Inlines.Add(new Run(
                "\n\n[ Visar den första megabyten. Spara strömmen för att se allt. ]")
            {
                Foreground = GapBrush
            });
        }

        // The empty message appears only when nothing was drawn and no cap was hit. Examples are a
        // stream of only handshakes and acknowledgements, or a direction filter that removed every
        // chunk.
        if (shown == 0 && !truncated)
        {
            paragraph.Inlines.Add(new Run("Strömmen innehåller ingen data – bara uppkoppling och kvittenser.")
            {
                Foreground = Brushes.Gray
            });
        }

        // Each render builds a new document and replaces the old one whole.
        Viewer.Document = document;
    }

    /// <summary>Visar strömmen som HTTP: rubriker först, sedan innehållet.</summary>
    private void RenderHttp()
    {
        int direction = DirectionBox.SelectedIndex;
        // Source is read once, so detection and parsing see the same chunk list even if the picker
        // changes.
        IReadOnlyList<StreamChunk> chunks = Source;

        var document = new FlowDocument { PageWidth = 4000, FontFamily = Viewer.FontFamily, FontSize = Viewer.FontSize };
        var paragraph = new Paragraph { Margin = new Thickness(0) };
        document.Blocks.Add(paragraph);

        var muted = (Brush)FindResource("MutedBrush");

        // HTTP/2 is checked before HTTP/1.1; its description ignores the direction box.
        if (HttpMessages.IsHttp2(chunks))
        {
            paragraph.Inlines.Add(new Run("HTTP/2 – binärt protokoll. Rubrikerna är komprimerade (HPACK) "
                + "och visas inte ännu, men innehållet visas när det går. Webbläsare som NetLens startar "
                + "använder vanlig HTTP/1.1, så där syns allt.\n\n")
            {
                Foreground = muted
            });
            paragraph.Inlines.Add(new Run(HttpMessages.DescribeHttp2(chunks)));
        }
        else if (HttpMessages.LooksLikeHttp1(chunks))
        {
            // Each parsed message carries its start line, header pairs, an optional body note and
            // the body text.
            List<HttpMessage> messages = HttpMessages.ParseHttp1(chunks);
            foreach (HttpMessage message in messages)
            {
                if (direction == 1 && !message.FromClient)
                {
                    continue;
                }
                if (direction == 2 && message.FromClient)
                {
                    continue;
                }
                Brush color = message.FromClient ? ClientBrush : ServerBrush;

                paragraph.Inlines.Add(new Run((message.FromClient ? "▶ " : "◀ ") + message.StartLine + "\n")
                {
                    Foreground = color,
                    FontWeight = FontWeights.Bold
                });
                foreach ((string name, string value) in message.Headers)
                {
                    paragraph.Inlines.Add(new Run(name + ": ") { Foreground = color, FontWeight = FontWeights.SemiBold });
                    paragraph.Inlines.Add(new Run(value + "\n") { Foreground = color });
                }
                if (message.BodyNote.Length > 0)
                {
                    paragraph.Inlines.Add(new Run("\n[ " + message.BodyNote + " ]\n")
                    {
                        Foreground = muted,
                        FontStyle = FontStyles.Italic
                    });
                }
                if (message.Body.Length > 0)
                {
                    // The body goes back through UTF-8 and Printable, so control characters become
                    // middle dots as in text mode.
                    paragraph.Inlines.Add(new Run("\n" + Printable(Encoding.UTF8.GetBytes(message.Body)) + "\n")
                    {
                        Foreground = color
                    });
                }
                paragraph.Inlines.Add(new Run("\n────────────────────────────────────────\n\n") { Foreground = muted });
            }

            // Tests all parsed messages, not those left after the direction filter, so a filter
            // that hides every message leaves the page empty.
            if (messages.Count == 0)
            {
                paragraph.Inlines.Add(new Run("Inga hela HTTP-meddelanden hittades.") { Foreground = muted });
            }
        }
        else
        {
            // The encryption hint appears only when TLS was attempted without decrypting and the
            // data still looks like TLS; otherwise the generic hint appears.
            paragraph.Inlines.Add(new Run(_tls is { Status: not TlsStatus.Decrypted } && LooksLikeTls()
                ? "Strömmen är krypterad, så HTTP kan inte visas. Se rutan överst."
                : "Det här ser inte ut som HTTP. Välj Text eller Hex i stället.")
            {
                Foreground = muted
            });
        }

        Viewer.Document = document;
    }

    /// <summary>Startar Chrome eller Edge i ett eget fönster som sparar nycklarna.</summary>
    private void Launch_Click(object sender, RoutedEventArgs e)
    {
        // The first browser Find returns is the one started.
        List<BrowserLauncher.Browser> browsers = BrowserLauncher.Find();
        if (browsers.Count == 0)
        {
            MessageBox.Show(this, "Varken Chrome eller Edge hittades på datorn.",
                AppInfo.Name, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            // Opens the host name from the TLS handshake when known, otherwise a fixed start page.
            string url = _tls?.ServerName is { Length: > 0 } host ? "https://" + host + "/" : "https://www.startsida.example/";
            BrowserLauncher.Start(browsers[0], url);
            MessageBox.Show(this,
                browsers[0].Name + " startades i ett eget fönster som sparar nycklarna.\n\n"
                + "1. Starta en fångst i NetLens (om den inte redan går).\n"
                + "2. Öppna eller ladda om sidan i det nya fönstret.\n"
                + "3. Följ strömmen igen – nu syns innehållet.",
                AppInfo.Name, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception exception)
        {
            // Any exception from starting the browser is reported as a warning instead of
            // propagating.
            MessageBox.Show(this, "Webbläsaren kunde inte startas.\n\n" + exception.Message,
                AppInfo.Name, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Text med tabb, radbrytning och vanliga tecken; resten ersätts med ·.</summary>
    private static string Printable(System.ReadOnlySpan<byte> data)
    {
        // The whole span is decoded as UTF-8 first, so multibyte characters survive; invalid
        // sequences become U+FFFD, which the loop then replaces.
        string text = Encoding.UTF8.GetString(data);
        var sb = new StringBuilder(text.Length);
        foreach (char c in text)
        {
            // && binds tighter than ||, so tab, newline and carriage return are always kept, and
            // any other character only if it is neither a control character nor U+FFFD.
            sb.Append(c == '\t' || c == '\n' || c == '\r' || !char.IsControl(c) && c != '\uFFFD'
                ? c
                : '·');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Hex-rader med 16 byte per rad: adressen räknad från <paramref name="offset"/>, byten i hex och
    /// samma byte som tecken (punkt för det som inte går att skriva ut). Slutar med radbrytning.
    /// </summary>
    private static string HexBlock(ReadOnlySpan<byte> data, int offset)
    {
        var sb = new StringBuilder();
        // Example: 20 bytes at offset 32 give two rows, addressed 00000020 and 00000030; the
        // second row holds 4 bytes and 12 padded slots.
        for (int line = 0; line < data.Length; line += 16)
        {
            ReadOnlySpan<byte> row = data.Slice(line, Math.Min(16, data.Length - line));
            // Eight uppercase hex digits, counted from the offset passed in, not from the chunk
            // start.
            sb.Append((offset + line).ToString("X8")).Append("  ");
            for (int i = 0; i < 16; i++)
            {
                // An extra space after the eighth byte; a short last line is padded so the text lines up.
                sb.Append(i < row.Length ? row[i].ToString("X2") + " " : "   ");
                if (i == 7) sb.Append(' ');
            }
            sb.Append(' ');
            // The character column shows only bytes 0x20 to 0x7E and is not UTF-8 decoded, unlike
            // Printable.
            foreach (byte b in row) sb.Append(b is >= 0x20 and < 0x7F ? (char)b : '.');
            sb.Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Switches the main window to its packet page, asks the controller to apply this stream's
    /// filter, and brings the owner window forward.
    /// </summary>
    private void Filter_Click(object sender, RoutedEventArgs e)
    {
        MainWindow.GoTo("Packets");
        CaptureController.Instance.RequestFilter(_stream.Filter);
        Owner?.Activate();
    }

    /// <summary>
    /// Writes raw bytes whatever extension is picked. It follows Source and the direction box but
    /// not the MaxShownBytes cap.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        int direction = DirectionBox.SelectedIndex;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Spara strömmens data",
            Filter = "Rådata (*.bin)|*.bin|Text (*.txt)|*.txt|Alla filer (*.*)|*.*",
            FileName = "ström " + DateTime.Now.ToString("yyyy-MM-dd HHmm")
        };
        // ShowDialog returns a nullable bool; anything but true counts as cancelled.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // Spara det som stod i strömmen – med hål där data saknades.
        try
        {
            using FileStream file = File.Create(dialog.FileName);
            // With decrypted plaintext selected in the picker, the plaintext is what gets saved.
            foreach (StreamChunk chunk in Source)
            {
                if (chunk.MissingBytes > 0)
                {
                    // Gap chunks write nothing, so the data on both sides of a gap is joined
                    // directly in the file.
                    continue;
                }
                if (direction == 1 && !chunk.FromClient)
                {
                    continue;
                }
                if (direction == 2 && chunk.FromClient)
                {
                    continue;
                }
                // Chunks are written in stream order, so with both directions selected client and
                // server bytes are interleaved as they occurred.
                file.Write(chunk.Data);
            }
        }
        catch (Exception ex)
        {
            // Errors from creating or writing the file are reported as a warning instead of
            // propagating.
            MessageBox.Show(this, "Filen kunde inte sparas.\n\n" + ex.Message,
                AppInfo.Name, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Builds the shared read-only brushes used for the static colour fields.
    /// </summary>
    private static Brush Frozen(Color c)
    {
        var brush = new SolidColorBrush(c);
        brush.Freeze();
        return brush;
    }
}
