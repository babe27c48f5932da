/*
 * Captures packets on one device in a separate process and streams them over a named pipe to the
 * parent. Run decodes the arguments, connects to the pipe, opens the device and applies the
 * filter, then sends a Started record with the link type before the read loop begins. A background
 * task reading the pipe cancels the loop when the parent sends the stop byte or closes its end.
 * Each message starts with a PipeProtocol tag, and the exit code tells which step failed.
 */
using System.IO;
using System.IO.Pipes;
using System.Text;
using SharpPcap;
using SharpPcap.LibPcap;

namespace NetLens.Capture;

/// <summary>
/// Child process: <c>NetLens.exe --capture &lt;pipe&gt; &lt;device&gt; &lt;promisc(0/1)&gt; &lt;filter(base64)&gt;</c>.
/// Opens the network card's capture device, forwards packets and statistics to the pipe as they
/// appear, and exits when the pipe's other end stops. Npcap and SharpPcap are used.
/// </summary>
public static class CaptureHelper
{
    public const string Argument = "--capture";

    /// <summary>
    /// Exit codes: 0 normal end or closed pipe, 1 unexpected failure, 2 bad arguments, 3 no
    /// connection, 4 device not found, 5 invalid filter, 6 Npcap library missing.
    /// </summary>
    public static int Run(string[] args)
    {
        // args = --capture pipe device promisc(0/1) base64(filter)
        if (args.Length < 5) return 2;
        var pipeName = args[1];
        var deviceName = args[2];
        var promiscuous = args[3] == "1";
        string filter;
        try { filter = PipeProtocol.DecodeFilter(args[4]); }
        catch { return 2; }

        using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try { pipe.Connect(15_000); }
        catch { return 3; } // parent went away before we had a chance

        // Buffering batches packet records, and the loop flushes at most every 50 ms so the parent
        // still sees packets promptly.
        using var buffered = new BufferedStream(pipe, 65_536);
        // leaveOpen stops the writer's disposal from closing the buffered stream, which has its
        // own using.
        using var writer = new BinaryWriter(buffered, Encoding.UTF8, leaveOpen: true);

        using var stop = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            // The other end of the pipe going away is the signal to stop.
            try { var b = new byte[1]; while (true) { if (await pipe.ReadAsync(b).ConfigureAwait(false) == 0 || b[0] == PipeProtocol.Stop) break; } }
            catch { }
            stop.Cancel();
        });

        LibPcapLiveDevice? device = null;
        try
        {
            device = CaptureDeviceList.Instance.OfType<LibPcapLiveDevice>()
                .FirstOrDefault(d => string.Equals(d.Name, deviceName, StringComparison.OrdinalIgnoreCase));
            if (device is null)
            {
                SendError(writer, "Nätverkskortet hittades inte i Npcap. Det kan vara frånkopplat, eller så har Npcap installerats utan stöd för kortet.");
                return 4;
            }

            // The 250 ms read timeout bounds how long GetNextPacket waits, so the loop can check
            // for cancellation and flush when there is no traffic. If promiscuous mode fails,
            // opening is retried without it.
            try { device.Open(promiscuous ? DeviceModes.Promiscuous : DeviceModes.None, 250); }
            catch when (promiscuous) { device.Open(DeviceModes.None, 250); }

            if (!string.IsNullOrWhiteSpace(filter))
            {
                try { device.Filter = filter; }
                catch (Exception ex) { SendError(writer, $"Fångstfiltret är inte giltigt: {filter}\n\n{ex.Message}"); return 5; }
            }

            writer.Write(PipeProtocol.Started);
            writer.Write((int)device.LinkType);
            writer.Flush();

            var sw = System.Diagnostics.Stopwatch.StartNew();
            long lastFlushMs = 0, lastStatsMs = 0;
            var pendingRecords = false;
            var status = GetPacketStatus.PacketRead;

            while (!stop.IsCancellationRequested)
            {
                status = device.GetNextPacket(out var capture);
                if (status == GetPacketStatus.PacketRead)
                {
                    var raw = capture.GetPacket();
                    writer.Write(PipeProtocol.Packet);
                    var t = raw.Timeval;
                    // Converts pcap seconds and microseconds since 1970 into DateTime ticks; 1 s
                    // and 500 µs gives UnixEpoch.Ticks + 10 000 000 + 5 000.
                    writer.Write(DateTime.UnixEpoch.Ticks + (long)t.Seconds * TimeSpan.TicksPerSecond + (long)t.MicroSeconds * TimeSpan.TicksPerMicrosecond);
                    // The length on the wire, which can exceed the captured data length written
                    // next.
                    writer.Write(raw.PacketLength);
                    writer.Write((ushort)raw.LinkLayerType);
                    writer.Write(raw.Data.Length);
                    writer.Write(raw.Data);
                    pendingRecords = true;
                }
                else if (status == GetPacketStatus.Error)
                {
                    SendError(writer, "Fångsten avbröts av drivrutinen. Kortet kan ha kopplats från.");
                    break;
                }

                var now = sw.ElapsedMilliseconds;
                if (pendingRecords && now - lastFlushMs >= 50) { writer.Flush(); lastFlushMs = now; pendingRecords = false; }
                // Statistics go out about once a second; failing to read them is ignored so the
                // capture continues.
                if (now - lastStatsMs >= 1000)
                {
                    lastStatsMs = now;
                    try
                    {
                        var stats = device.Statistics;
                        if (stats is not null)
                        {
                            writer.Write(PipeProtocol.Stats);
                            writer.Write((long)stats.ReceivedPackets);
                            writer.Write((long)stats.DroppedPackets);
                            writer.Write((long)stats.InterfaceDroppedPackets);
                            writer.Flush();
                        }
                    }
                    catch { }
                }
            }

            writer.Flush();
            return 0;
        }
        catch (IOException) { return 0; } // parent pipe went away
        catch (DllNotFoundException)
        {
            SendError(writer, "Npcap hittades inte. Installera Npcap från npcap.com och försök igen.");
            return 6;
        }
        catch (Exception ex)
        {
            SendError(writer, "Fångsten kunde inte startas:\n\n" + ex.Message);
            return 1;
        }
        finally
        {
            try { if (device is not null) device.Close(); } catch { }
        }
    }

    private static void SendError(BinaryWriter w, string message)
    {
        try { w.Write(PipeProtocol.Error); w.Write(message); w.Flush(); }
        catch { }
    }
}
