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

    private static TViewTV2Tokenizer Ask(string server, byte[] command)
    {
        var tok = new TViewTV2Tokenizer(Comm.SendRecieve(server, Comm.BuildHTTPRequest(command), 3000));
        Assert.False(tok.HasError, tok.ParseError);
        return tok;
    }

    /// <summary>
    /// Decodes a download block by the rule of TViewDownloadThread.ProcessDataDownload (not in the
    /// build yet): rows of Σbits/8 bytes, each channel big-endian and two's complement when signed,
    /// scaled from MinCode..MaxCode onto RangeMin..RangeMax, one store period apart from start; an
    /// alarm marker (-32766 .. -32744) in channel 0 takes no time slot; the block's last 3 + row
    /// bytes are never read as a row.
    /// </summary>
    private static (List<(DateTime Time, int Channel, double Value)> Samples, List<(DateTime Time, int Code)> Markers)
        Decode(byte[] block, TViewDBSensorInfo sensor, DateTime start)
    {
        var samples = new List<(DateTime, int, double)>();
        var markers = new List<(DateTime, int)>();
        int rowBytes = sensor.Channels.Sum(c => c.Bits) / 8;
        DateTime t = start;
        for (int j = 0; j < block.Length - (3 + rowBytes); j += rowBytes)
        {
            int i = j;
            var row = new List<(DateTime, int, double)>();
            for (int c = 0; c < sensor.Channels.Count; c++)
            {
                var ch = sensor.Channels[c];
                int v = 0;
                for (int k = 0; k < ch.Bits / 8; k++)
                    v = v * 256 + block[i++];
                if (ch.Signed && (v & (1 << (ch.Bits - 1))) != 0)
                    v -= 1 << ch.Bits;
                if (c == 0 && v > -32767 && v < -32743)
                {
                    markers.Add((t, v));
                    break;
                }
                row.Add((t, c, (v - ch.MinCode) / (double)(ch.MaxCode - ch.MinCode) * (ch.RangeMax - ch.RangeMin) + ch.RangeMin));
            }
            if (row.Count == 0) continue;
            samples.AddRange(row);
            t = t.AddSeconds(sensor.StorePeriod);
        }
        return (samples, markers);
    }

    [Fact]
    public async Task DeviceRepliesParseAndADownloadDecodesOnTheStoreGrid()
    {
        using var stub = new Tv2Stub("TV2T1");
        stub.Start("127.0.0.1", 0);
        string server = "127.0.0.1:" + stub.Port;

        var info = new TViewTV2Tokenizer(Comm.AsyncSendReceive(server, Comm.BuildHTTPRequest(Comm.BuildDeviceInfoRequest()), 3000));
        var header = new TViewTV2DeviceHeader(info.Lines);
        Assert.False(header.HasError, header.ParseError);
        Assert.Equal(("TV2T1", "Therma"), (header.SerialNumber, header.DeviceType[..6]));

        var raw = await Comm.SendReceiveAsync(server, Comm.BuildHTTPRequest(Comm.BuildSensorInfoRequest()), 3000, 3000, CancellationToken.None);
        var detail = new TViewTV2DeviceDetail(new TViewTV2Tokenizer(raw).Lines);
        Assert.False(detail.HasError, detail.ParseError);
        Assert.Equal([(1, 2), (2, 1)], detail.Sensors.Select(s => (s.PortNumber, s.Channels)));

        var alarms = new TViewTV2AlarmSettings(Ask(server, Comm.BuildAlarmInfoRequest()).Lines);
        Assert.False(alarms.HasError, alarms.ParseError);
        Assert.Equal([true, true, false, false], alarms.SensorAlarmEnabled);
        Assert.Equal((0.0, 40.0, 60, 10.0, 90.0), (alarms.MinLevel[0, 0], alarms.MaxLevel[0, 0], alarms.MaxLevelDuration[0, 0],
            alarms.MinLevel[0, 1], alarms.MaxLevel[0, 1]));

        foreach (var request in new[] { Comm.BuildCurrentInfoRequest(), Comm.BuildCurrentInfo2Request() })
        {
            var readings = new TViewTV2CurrentReadings(Ask(server, request).Stream);
            Assert.False(readings.HasError, readings.ParseError);
            Assert.Equal(("N", "N", "C", "C"), (readings.Alarm[0, 0], readings.Alarm[1, 0], readings.Conn[0], readings.AC));
            Assert.NotNull(readings.Min);
            // The probe reads a value by dropping exactly one unit character.
            Assert.InRange(double.Parse(readings.Readings[0, 1][..^1], CultureInfo.InvariantCulture), 0, 100);
        }

        Assert.Equal("OK", Ask(server, Comm.BuildRenameSensorRequest(2, "Cold room")).Lines[0]);

        var device = Comm.RequestDBDeviceInfo(server, 1000);
        Assert.NotNull(device);
        Assert.Equal(("TV2T1", "127.0.0.1", stub.Port), (device.SerialNumber, device.IPAddress, device.IPPort));
        Assert.Equal(["Lab bench", "Cold room"], device.Sensors.Select(s => s.SensorName));
        var sensor = device.Sensors[0];
        Assert.Equal([(TViewDeviceChannelType.TEMPERATURE, 16, true, -10000, 10000, -100.0, 100.0),
                      (TViewDeviceChannelType.HUMIDITY, 16, false, 0, 10000, 0.0, 100.0)],
            sensor.Channels.Select(c => (c.ChannelType, c.Bits, c.Signed, c.MinCode, c.MaxCode, c.RangeMin, c.RangeMax)));

        DateTime start = sensor.LastStored.AddSeconds(-10 * sensor.StorePeriod);
        var (samples, markers) = Decode(Ask(server, Comm.BuildDownloadRequest(sensor.PortNumber, start, 10)).Block, sensor, start);
        Assert.Empty(markers);
        Assert.Equal(Enumerable.Range(0, 10).SelectMany(k => new[] { (start.AddMinutes(k), 0), (start.AddMinutes(k), 1) }),
            samples.Select(s => (s.Time, s.Channel)));
        foreach (var s in samples)
            Assert.InRange(s.Value - stub.ValueAt(1, s.Channel, s.Time), -0.006, 0.006);
    }

    [Fact]
    public void AlarmsInStoredDataComeAsMarkerRowsThatTakeNoTimeSlot()
    {
        using var stub = new Tv2Stub(history: TimeSpan.FromHours(1));
        stub.Start("127.0.0.1", 0);
        string server = "127.0.0.1:" + stub.Port;
        DateTime end = stub.LastStored;
        // Port 1 limits: temperature above 40, humidity above 90, each for 60 s.
        stub.SetOffset(1, 0, 30, end.AddMinutes(-30));
        stub.SetOffset(1, 1, 60, end.AddMinutes(-25));
        stub.SetOffset(1, 1, 0, end.AddMinutes(-22));
        stub.SetOffset(1, 0, 0, end.AddMinutes(-20));

        var sensor = Comm.RequestDBDeviceInfo(server, 3000)!.Sensors[0];
        DateTime start = end.AddMinutes(-40);
        var (samples, markers) = Decode(Ask(server, Comm.BuildDownloadRequest(1, start, 40)).Block, sensor, start);

        Assert.Equal(Enumerable.Range(0, 40).Select(k => start.AddMinutes(k)), samples.Where(s => s.Channel == 0).Select(s => s.Time));
        Assert.Equal([(end.AddMinutes(-29), -32766), (end.AddMinutes(-24), -32765), (end.AddMinutes(-22), -32763), (end.AddMinutes(-20), -32764)],
            markers);
        Assert.True(samples.Single(s => s.Time == end.AddMinutes(-29) && s.Channel == 0).Value > 40);
    }

    [Fact]
    public void ASendToAClosedLoopbackPortFailsAtOnce()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        string server = "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var watch = Stopwatch.StartNew();
        Assert.Throws<SocketException>(() => Comm.SendRecieve(server, Comm.BuildHTTPRequest(Comm.BuildDeviceInfoRequest()), 3000));
        Assert.Null(Comm.RequestDBDeviceInfo(server, 3000));
        Assert.InRange(watch.ElapsedMilliseconds, 0, 1000);
    }

    [Fact]
    public async Task TheReplyEndsAtTheZeroChunkWhileTheDeviceKeepsTheConnectionOpen()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        byte[] reply = ParserTests.Reply("ThermaTV2 1.2.3\r\nSerial 7\r\n2 ports\r\n4 channels\r\n32768 bytes memory\r\n", chunk: 10);
        var device = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            _ = await stream.ReadAsync(new byte[1024]);
            await stream.WriteAsync(reply.AsMemory(0, 50));
            await Task.Delay(200);
            await stream.WriteAsync(reply.AsMemory(50));
            _ = await stream.ReadAsync(new byte[1]); // held open until the caller closes
        });

        var watch = Stopwatch.StartNew();
        Assert.Equal(reply, Comm.SendRecieve("127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port,
            Comm.BuildHTTPRequest(Comm.BuildDeviceInfoRequest()), 3000));
        Assert.InRange(watch.ElapsedMilliseconds, 0, 2000);
        await device;
        listener.Stop();
    }
}
