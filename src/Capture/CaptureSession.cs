/*
 * Runs a live capture by starting this same executable as a helper process and reading tagged
 * binary messages from it over a uniquely named pipe. StartAsync creates the pipe server and
 * starts the helper, elevating it through runas if needed. It waits up to 30 seconds for the
 * helper to connect and only then starts ReadLoop on a background task. ReadLoop raises the
 * packet, stats, error and Started events on that task's thread. Ended fires at most once, either
 * when ReadLoop exits or from Dispose when no reader was ever started.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;

namespace NetLens.Capture;

/// <summary>Ett paket som levererats av fångsthjälpen.</summary>
/// <param name="TimestampUtc">Tidsstämpel med mikrosekundsprecision.</param>
/// <param name="LinkType">WinPcaps länktyp för <see cref="Data"/> (1 = Ethernet).</param>
/// <param name="Data">Rå paketdata.</param>
/// <param name="OriginalLength">Längden på kabeln. Kan vara större än <see cref="Data"/> om snaplen skurade av data.</param>
public sealed record RawPacket(DateTime TimestampUtc, int LinkType, byte[] Data, int OriginalLength,
    string? Comment = null);

/// <summary>Fångstens statistik.</summary>
public sealed record CaptureStats(long Received, long Dropped, long InterfaceDropped);

/// <summary>
/// En live-fångstsession. Själva fångsten körs i en separat process med administratörsrättigheter
/// (<c>NetLens.exe --capture</c>) och paket kommer hit över en namngiven pipe.
/// </summary>
public sealed class CaptureSession : IDisposable
{
    private NamedPipeServerStream? _pipe;
    private Task? _reader;
    /// <summary>
    /// Set to 1 through Interlocked so that Ended is raised only once.
    /// </summary>
    private int _ended;

    /// <summary>
    /// Any failure while checking the role is treated as not elevated.
    /// </summary>
    public static bool IsElevated
    {
        get
        {
            try
            {
                using var id = WindowsIdentity.GetCurrent();
                return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }
    }

    public event Action<RawPacket>? PacketReceived;
    public event Action<CaptureStats>? StatsUpdated;
    public event Action<string>? ErrorReceived;
    public event Action<int>? Started;
    public event Action? Ended;

    public async Task StartAsync(string deviceName, string filter, bool promiscuous)
    {
        // A fresh GUID in the "N" format gives each session its own pipe name.
        var pipeName = "NetLens-" + Guid.NewGuid().ToString("N");

        _pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

        var exe = Environment.ProcessPath ?? throw new InvalidOperationException("Programfilen hittades inte.");
        var psi = new ProcessStartInfo(exe)
        {
            Arguments = $"{CaptureHelper.Argument} {pipeName} \"{deviceName}\" {(promiscuous ? 1 : 0)} {PipeProtocol.EncodeFilter(filter)}"
        };

        if (IsElevated)
        {
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
        }
        else
        {
            // Verb only takes effect with UseShellExecute; "runas" makes Windows prompt for
            // administrator rights.
            psi.UseShellExecute = true;
            psi.Verb = "runas";
            psi.WindowStyle = ProcessWindowStyle.Hidden;
        }

        try
        {
            // The process handle is released at once; the session tracks the helper only through
            // the pipe.
            Process.Start(psi)?.Dispose();
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            Dispose();
            // The catch treats this error code as the user declining elevation; the pipe is
            // disposed before rethrowing.
            throw new OperationCanceledException("Fångsten startades inte eftersom administratörsrättigheter nekades.");
        }

        try
        {
            // A helper that never connects, for example because Npcap is missing, ends here as a
            // TimeoutException once the pipe is disposed.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            await _pipe.WaitForConnectionAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            Dispose();
            throw new TimeoutException("Fångsthjälpen svarade inte. Kontrollera att Npcap är installerat och försök igen.");
        }

        _reader = Task.Run(ReadLoop);
    }

    private void ReadLoop()
    {
        try
        {
            // Uses a 64 KiB buffer; leaveOpen keeps the pipe open when the reader is disposed, so
            // Dispose remains the one place that closes it.
            using var r = new BinaryReader(new BufferedStream(_pipe!, 1 << 16), Encoding.UTF8, leaveOpen: true);
            while (true)
            {
                byte tag = r.ReadByte();
                switch (tag)
                {
                    case PipeProtocol.Packet:
                    {
                        // Packet payload, little-endian: Int64 UTC ticks, Int32 original length,
                        // UInt16 link type, Int32 captured length, then that many bytes.
                        var ticks = r.ReadInt64();
                        var origLen = r.ReadInt32();
                        var link = r.ReadUInt16();
                        var capLen = r.ReadInt32();
                        // Captured lengths outside 0 to 1,048,576 (1 << 20) are treated as a
                        // corrupt stream; they stop the loop and are reported through
                        // ErrorReceived.
                        if (capLen < 0 || capLen > 1 << 20) throw new InvalidDataException();
                        var data = r.ReadBytes(capLen);
                        PacketReceived?.Invoke(new RawPacket(new DateTime(ticks, DateTimeKind.Utc), link, data, origLen));
                        break;
                    }
                    case PipeProtocol.Stats:
                        // The three counters are read in the order received, dropped,
                        // interface-dropped.
                        StatsUpdated?.Invoke(new CaptureStats(r.ReadInt64(), r.ReadInt64(), r.ReadInt64()));
                        break;
                    case PipeProtocol.Error:
                        // Length-prefixed UTF-8 string, as BinaryReader.ReadString expects.
                        ErrorReceived?.Invoke(r.ReadString());
                        break;
                    case PipeProtocol.Started:
                        Started?.Invoke(r.ReadInt32());
                        break;
                    default:
                        // An unknown tag ends reading, because the stream position can no longer
                        // be trusted.
                        throw new InvalidDataException("Okänt meddelande från fångsthjälpen.");
                }
            }
        }
        catch (EndOfStreamException)
        {
        }
        catch (IOException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        catch (InvalidDataException ex)
        {
            ErrorReceived?.Invoke(ex.Message);
        }
        finally
        {
            // Runs on every exit path, including the normal ones where the pipe closes or is
            // disposed.
            RaiseEnded();
        }
    }

    /// <summary>
    /// Ber fångsthjälpen att stoppa och stänger pipen efter tre sekunder.
    /// </summary>
    public void Stop()
    {
        var pipe = _pipe;
        if (pipe is null) return;
        try
        {
            // The one-byte stop request is best effort; a broken pipe is ignored and disposal is
            // still scheduled.
            pipe.WriteByte(PipeProtocol.Stop);
            pipe.Flush();
        }
        catch
        {
        }
        // The three-second delay lets the helper finish before Dispose closes the pipe and forces
        // ReadLoop to exit; Stop itself returns immediately.
        Task.Delay(3000).ContinueWith(_ => Dispose());
    }

    private void RaiseEnded()
    {
        // Exchange returns the old value, so only the first caller sees 0 and raises Ended.
        if (Interlocked.Exchange(ref _ended, 1) == 0) Ended?.Invoke();
    }

    public void Dispose()
    {
        // Swapping in null means that repeated or concurrent calls dispose the pipe only once.
        var pipe = Interlocked.Exchange(ref _pipe, null);
        try
        {
            pipe?.Dispose();
        }
        catch
        {
        }

        // Finns ingen leverantörstråd igång kan eventet signaleras direkt.
        if (_reader is null) RaiseEnded();
    }
}
