using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using NetLens.Capture;
using NetLens.Decoding;

namespace NetLens.Tests;

/// <summary>
/// The capture helper on libpcap's loopback device (root), read through CaptureSession's own
/// ReadLoop on the server end of the pipe, as the program joins the two processes.
/// </summary>
public class CaptureHelperTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Does what CaptureSession.StartAsync does, with CaptureHelper.Run on a thread in place of
    /// the child process; the test's handlers must be attached first.
    /// </summary>
    private static async Task<Task<int>> Start(CaptureSession session, string device, string filter)
    {
        // ReadLoop reads a statistics message's fields only when StatsUpdated has a handler, as
        // CaptureController always gives it.
        session.StatsUpdated += _ => { };
        var pipeName = "NetLens-" + Guid.NewGuid().ToString("N");
        var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var helper = Task.Run(() => CaptureHelper.Run([CaptureHelper.Argument, pipeName, device, "0", PipeProtocol.EncodeFilter(filter)]));
        await pipe.WaitForConnectionAsync().WaitAsync(Wait);
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        typeof(CaptureSession).GetField("_pipe", Private)!.SetValue(session, pipe);
        var readLoop = typeof(CaptureSession).GetMethod("ReadLoop", Private)!;
        _ = Task.Run(() => readLoop.Invoke(session, null));
        return helper;
    }

    [Fact]
    public async Task CapturesUdpOnLoopbackUntilStopped()
    {
        using var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var sender = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var to = (IPEndPoint)receiver.Client.LocalEndPoint!;
        var from = (IPEndPoint)sender.Client.LocalEndPoint!;
        // Asynchronous continuations keep the test's own waits off the ReadLoop thread.
        var started = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        var packets = new BlockingCollection<RawPacket>();
        var errors = new ConcurrentQueue<string>();
        using var session = new CaptureSession();
        session.Started += link => started.TrySetResult(link);
        session.PacketReceived += packets.Add;
        session.ErrorReceived += errors.Enqueue;

        var helper = await Start(session, "lo", $"udp port {to.Port}");
        // A helper that ends early (no libpcap: exit 6) has sent its reason as an Error message.
        await Task.WhenAny(started.Task, helper).WaitAsync(Wait);
        Assert.True(started.Task.IsCompleted, "no Started message: " + string.Join(" | ", errors));
        var before = DateTime.UtcNow.AddSeconds(-1);
        string[] payloads = ["första", "andra"];
        foreach (var text in payloads) sender.Send(Encoding.UTF8.GetBytes(text), to);

        foreach (var text in payloads)
        {
            Assert.True(packets.TryTake(out var raw, Wait), "packet missing: " + string.Join(" | ", errors));
            // As CaptureController.OnPacket builds and decodes its record.
            var record = PacketRecord.Decode(raw, 1, raw.TimestampUtc);
            Assert.Equal(("UDP", from.Port, to.Port), (record.Protocol, record.SrcPort, record.DstPort));
            var payload = PayloadLocator.Locate(record)!.Value;
            Assert.Equal(text, Encoding.UTF8.GetString(record.Data, payload.Offset, payload.Length));
            Assert.InRange(record.TimestampUtc, before, DateTime.UtcNow.AddSeconds(1));
        }

        session.Stop();
        Assert.Equal(0, await helper.WaitAsync(Wait));
    }

    [Theory]
    [InlineData("lo", "udp port", "Fångstfiltret är inte giltigt", 5)]
    [InlineData("netlens-no-such-card", "", "Nätverkskortet hittades inte", 4)]
    public async Task ReportsInvalidFilterAndUnknownCard(string device, string filter, string error, int exitCode)
    {
        var errors = new BlockingCollection<string>();
        using var session = new CaptureSession();
        session.ErrorReceived += errors.Add;

        var helper = await Start(session, device, filter);
        Assert.Equal(exitCode, await helper.WaitAsync(Wait));
        Assert.True(errors.TryTake(out var message, Wait), "no Error message");
        Assert.StartsWith(error, message);
    }
}
