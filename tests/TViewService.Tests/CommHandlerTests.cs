/*
 * Drives TViewTV2CommHandler against the TV2Stub device on a loopback port and against bare
 * TcpListener sockets. Requests are built by the Build methods and wrapped by BuildHTTPRequest.
 * They are sent with SendRecieve or SendReceiveAsync, tokenized by TViewTV2Tokenizer and handed to
 * typed parsers, each of which reports HasError and ParseError. The tests also check that a
 * refused connection fails quickly, and that a chunked reply ends at its last chunk while the peer
 * keeps the socket open.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using TV2Stub;

namespace TViewService.Tests;

/// <summary>The device requests of TViewTV2CommHandler, against the TV2 stand-in on a free loopback port.</summary>
public class CommHandlerTests
{
    private static readonly TViewTV2CommHandler Comm = TViewTV2CommHandler.Instance;

    /// <summary>
    /// A synchronous send with a 3000 ms limit; a tokenizer error fails the test and shows
    /// ParseError.
    /// </summary>
    private static TViewTV2Tokenizer Ask(string server, byte[] command)
    {
        var tok = new TViewTV2Tokenizer(Comm.SendRecieve(server, Comm.BuildHTTPRequest(command), 3000));
        Assert.False(tok.HasError, tok.ParseError);
        return tok;
    }

    [Fact]
    public async Task DeviceRepliesParseAndTheDeviceCheckGivesScaledChannels()
    {
        using var stub = new Tv2Stub("TV2T1");
        // Port 0 lets the OS choose a free port, which Port then gives.
        stub.Start("127.0.0.1", 0);
        string server = "127.0.0.1:" + stub.Port;

        var info = new TViewTV2Tokenizer(Comm.SendRecieve(server, Comm.BuildHTTPRequest(Comm.BuildDeviceInfoRequest()), 3000));
        var header = new TViewTV2DeviceHeader(info.Lines);
        Assert.False(header.HasError, header.ParseError);
        Assert.Equal(("TV2T1", "Therma"), (header.SerialNumber, header.DeviceType[..6]));

        var raw = await Comm.SendReceiveAsync(server, Comm.BuildHTTPRequest(Comm.BuildSensorInfoRequest()), 3000, 3000, CancellationToken.None);
        var detail = new TViewTV2DeviceDetail(new TViewTV2Tokenizer(raw).Lines);
        Assert.False(detail.HasError, detail.ParseError);
        // Port 1 reports two channels and port 2 reports one.
        Assert.Equal([(1, 2), (2, 1)], detail.Sensors.Select(s => (s.PortNumber, s.Channels)));

        var alarms = new TViewTV2AlarmSettings(Ask(server, Comm.BuildAlarmInfoRequest()).Lines);
        Assert.False(alarms.HasError, alarms.ParseError);
        Assert.Equal([true, true, false, false], alarms.SensorAlarmEnabled);
        Assert.Equal((0.0, 40.0, 60, 10.0, 90.0), (alarms.MinLevel[0, 0], alarms.MaxLevel[0, 0], alarms.MaxLevelDuration[0, 0],
            alarms.MinLevel[0, 1], alarms.MaxLevel[0, 1]));

        // Both current-info requests must parse to the same readings.
        foreach (var request in new[] { Comm.BuildCurrentInfoRequest(), Comm.BuildCurrentInfo2Request() })
        {
            var readings = new TViewTV2CurrentReadings(Ask(server, request).Stream);
            Assert.False(readings.HasError, readings.ParseError);
            Assert.Equal(("N", "N", "C", "C"), (readings.Alarm[0, 0], readings.Alarm[1, 0], readings.Conn[0], readings.AC));
            Assert.NotNull(readings.Min);
            // The probe reads a value by dropping exactly one unit character.
            Assert.InRange(double.Parse(readings.Readings[0, 1][..^1], CultureInfo.InvariantCulture), 0, 100);
        }

        // The rename takes effect: the device info below lists "Cold room" for the second sensor.
        Assert.Equal("OK", Ask(server, Comm.BuildRenameSensorRequest(2, "Cold room")).Lines[0]);

        // Builds the device record from several requests and fills in the address and port it was
        // reached at.
        var device = Comm.RequestDBDeviceInfo(server, 1000);
        Assert.NotNull(device);
        Assert.Equal(("TV2T1", "127.0.0.1", stub.Port), (device.SerialNumber, device.IPAddress, device.IPPort));
        Assert.Equal(["Lab bench", "Cold room"], device.Sensors.Select(s => s.SensorName));
        var sensor = device.Sensors[0];
        Assert.Equal([(TViewDeviceChannelType.TEMPERATURE, 16, true, -10000, 10000, -100.0, 100.0),
                      (TViewDeviceChannelType.HUMIDITY, 16, false, 0, 10000, 0.0, 100.0)],
            sensor.Channels.Select(c => (c.ChannelType, c.Bits, c.Signed, c.MinCode, c.MaxCode, c.RangeMin, c.RangeMax)));

    }

    [Fact]
    public void ASendToAClosedLoopbackPortFailsAtOnce()
    {
        // Binding port 0 and stopping at once leaves a port number that is known to be closed.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        string server = "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var watch = Stopwatch.StartNew();
        // Both calls must return within 1 s, well under the 3000 ms limit. The raw send throws,
        // while RequestDBDeviceInfo returns null.
        Assert.Throws<SocketException>(() => Comm.SendRecieve(server, Comm.BuildHTTPRequest(Comm.BuildDeviceInfoRequest()), 3000));
        Assert.Null(Comm.RequestDBDeviceInfo(server, 3000));
        Assert.InRange(watch.ElapsedMilliseconds, 0, 1000);
    }

    [Fact]
    public async Task TheReplyEndsAtTheZeroChunkWhileTheDeviceKeepsTheConnectionOpen()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // A chunked reply in 10-byte chunks, built by ParserTests.Reply.
        byte[] reply = ParserTests.Reply("ThermaTV2 1.2.3\r\nSerial 7\r\n2 ports\r\n4 channels\r\n32768 bytes memory\r\n", chunk: 10);
        var device = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            _ = await stream.ReadAsync(new byte[1024]);
            // Sends the first 50 bytes and pauses 200 ms before the rest, so the reply arrives
            // split mid-chunk.
            await stream.WriteAsync(reply.AsMemory(0, 50));
            await Task.Delay(200);
            await stream.WriteAsync(reply.AsMemory(50));
            _ = await stream.ReadAsync(new byte[1]); // held open until the caller closes
        });

        var watch = Stopwatch.StartNew();
        // The exact bytes within 2 s: the read stops at the terminating chunk and does not wait
        // for the socket to close or for the 3000 ms limit.
        Assert.Equal(reply, Comm.SendRecieve("127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port,
            Comm.BuildHTTPRequest(Comm.BuildDeviceInfoRequest()), 3000));
        Assert.InRange(watch.ElapsedMilliseconds, 0, 2000);
        // Waiting for the device task shows it finished after the caller closed the connection.
        await device;
        listener.Stop();
    }
}
