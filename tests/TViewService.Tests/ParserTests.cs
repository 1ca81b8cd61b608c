/*
 * Feeds the TV2 parsers text shaped like device replies. Reply wraps a body in a chunked HTTP/1.1
 * response, and TViewTV2Tokenizer removes the header and chunk framing. The header, sensor-detail,
 * alarm-settings and current-readings parsers then take the tokenizer's Lines or Stream. Each
 * parser reports failure through HasError and ParseError rather than throwing, so the tests check
 * those first. Further cases cover framing errors, a comma-decimal culture, a partly bad sensor
 * list and the notification change flag.
 */
using System.Globalization;
using System.Text;

namespace TViewService.Tests;

/// <summary>The TV2 reply parsers, on replies shaped as a device sends them.</summary>
public class ParserTests
{
    /// <summary>
    /// Splits the body into chunks of at most chunk characters, each preceded by its UTF-8 byte
    /// count in lower-case hex. A 40-character ASCII body with chunk 16 gives sizes 10, 10 and 8.
    /// </summary>
    internal static byte[] Reply(string body, int chunk = 16)
    {
        var sb = new StringBuilder("HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nTransfer-Encoding: chunked\r\nConnection: close\r\n\r\n");
        for (int i = 0; i < body.Length; i += chunk)
        {
            string part = body.Substring(i, Math.Min(chunk, body.Length - i));
            sb.Append($"{Encoding.UTF8.GetByteCount(part):x}\r\n{part}\r\n");
        }
        // The zero-size chunk and its blank line end the chunked body.
        return Encoding.UTF8.GetBytes(sb.Append("0\r\n\r\n").ToString());
    }

    private static List<string> Lines(string body)
    {
        // If the framing is rejected, the test fails with the tokenizer's message.
        var tok = new TViewTV2Tokenizer(Reply(body));
        Assert.False(tok.HasError, tok.ParseError);
        return tok.Lines;
    }

    [Fact]
    public void DeviceInfoSensorInfoAlarmSettingsAndReadingsParse()
    {
        // The five lines give type and firmware, serial, port count, channel count and memory
        // size.
        var header = new TViewTV2DeviceHeader(Lines("ThermaTV2 1.2.3\r\nSerial 12345\r\n2 ports\r\n4 channels\r\n32768 bytes memory\r\n"));
        Assert.False(header.HasError, header.ParseError);
        Assert.Equal(("ThermaTV2", "1.2.3", "12345", 2, 4, 32768),
            (header.DeviceType, header.Firmware, header.SerialNumber, header.Ports, header.Channels, header.Memory));

        // One sensor block lists its port, serial, channel count, sample and store periods, last
        // and first stored date and time. Each channel then gives a type letter, model, code
        // width, two code-to-value pairs and a unit, and the block ends with the name. Ports 2 to
        // 4 say No data, so only one sensor results.
        var detail = new TViewTV2DeviceDetail(Lines(string.Join("\r\n",
            "1", "Serial S1001", "2 channels", "Sampled every 10 seconds", "Stored every 60 seconds",
            "03/14/25", "10:15:00", "03/01/25", "00:00:00",
            "T", "Model HT-1", "16 bits signed", "7fff 85.0", "8000 -40.0", "C",
            "H", "Model HT-1", "16 bits unsigned", "ffff 100.0", "0 0.0", "%RH",
            "Freezer&spA", "2", "No data", "3", "No data", "4", "No data")));
        Assert.False(detail.HasError, detail.ParseError);
        var sensor = Assert.Single(detail.Sensors);
        // The &sp sequence in the name becomes a space.
        Assert.Equal(("S1001", 1, 60, "Freezer A"), (sensor.SerialNumber, sensor.PortNumber, sensor.StorePeriod, sensor.SensorName));
        Assert.Equal(new DateTime(2025, 3, 14, 10, 15, 0), sensor.LastStored);
        Assert.Equal(new DateTime(2025, 3, 1), sensor.FirstStored);
        Assert.Equal(TViewDeviceChannelType.TEMPERATURE, sensor.ChannelInfo[0].ChannelType);
        // Codes 7fff and 8000 read as signed 16-bit give 32767 and -32768, so MinCode pairs with
        // -40.0 and MaxCode with 85.0.
        Assert.Equal((-32768, 32767, -40.0, 85.0), (sensor.ChannelInfo[0].MinCode, sensor.ChannelInfo[0].MaxCode,
            sensor.ChannelInfo[0].MinRange, sensor.ChannelInfo[0].MaxRange));
        Assert.Equal(TViewDeviceChannelType.HUMIDITY, sensor.ChannelInfo[1].ChannelType);

        // Port 1 carries a relay duration in parentheses, then low and high limits with durations
        // for each channel; the other three ports are Disabled or No data, so only index 0 is
        // enabled.
        var alarms = new TViewTV2AlarmSettings(Lines(string.Join("\r\n",
            "AC alarm enabled", "Port 1 ( 30 s)", "Channel 0 Low 10.0 60 s", "High 30.0 90 s",
            "Channel 1 Low 20.0 60 s", "High 80.0 60 s", "Disabled", "No data", "Disabled")));
        Assert.False(alarms.HasError, alarms.ParseError);
        Assert.True(alarms.AC_Enabled);
        Assert.Equal([true, false, false, false], alarms.SensorAlarmEnabled);
        Assert.Equal((30, 10.0, 60, 30.0, 90, 20.0, 80.0), (alarms.RelayDuration[0], alarms.MinLevel[0, 0], alarms.MinLevelDuration[0, 0],
            alarms.MaxLevel[0, 0], alarms.MaxLevelDuration[0, 0], alarms.MinLevel[0, 1], alarms.MaxLevel[0, 1]));

        // Readings are taken from the tokenizer's Stream rather than its Lines.
        var readings = new TViewTV2CurrentReadings(new TViewTV2Tokenizer(Reply(
            "T250314101500,21.5C,45.0%,,,,,,,N,N,,,,,,,22.0C,50.0%,,,,,,,20.0C,40.0%,,,,,,,C,D,D,D,C,1")).Stream);
        Assert.False(readings.HasError, readings.ParseError);
        Assert.Equal(new DateTime(2025, 3, 14, 10, 15, 0), readings.RecordTime);
        // The full form has 39 fields: the stamp; then eight readings, eight alarm flags, eight
        // maxima and eight minima, indexed [port, channel]; then four connection flags, the AC
        // flag and the battery.
        Assert.Equal(("21.5C", "45.0%", "N", "22.0C", "20.0C", "C", "D", "C", "1"),
            (readings.Readings[0, 0], readings.Readings[0, 1], readings.Alarm[0, 0], readings.Max[0, 0], readings.Min[0, 0],
             readings.Conn[0], readings.Conn[1], readings.AC, readings.Battery));
    }

    [Fact]
    public void ShortReadingsFormatCarriesNoMinMaxConnOrAc()
    {
        // The short form has 18 fields: the stamp, eight readings, eight alarm flags and the
        // battery, so Max and AC stay null.
        var legacy = new TViewTV2CurrentReadings("T250314101500,21.5C,45.0%,,,,,,,N,N,,,,,,,1");
        Assert.False(legacy.HasError, legacy.ParseError);
        Assert.Null(legacy.Max);
        Assert.Null(legacy.AC);
        Assert.Equal("1", legacy.Battery);

        // Neither the short nor the full form: the min/max block is incomplete.
        var broken = new TViewTV2CurrentReadings("T250314101500,21.5C,45.0%,,,,,,,N,N,,,,,,,1,2,3,4,5");
        // With 22 fields the line matches neither the 18-field nor the 39-field form.
        Assert.True(broken.HasError);
    }

    [Fact]
    public void TokenizerRejectsMissingHeaderEndAndBadChunkSizes()
    {
        // Without the blank line that ends the header, the body cannot be found; null input is
        // refused as too short.
        Assert.Contains("no HTTP header terminator", new TViewTV2Tokenizer(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\n5\r\nhello")).ParseError);
        Assert.Contains("too short", new TViewTV2Tokenizer(null).ParseError);
        // Chunk sizes may be upper-case hex; anything else is refused.
        byte[] upper = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\n\r\n1A\r\n" + new string('x', 26) + "\r\n0\r\n\r\n");
        // Hex 1A is 26, matching the 26 characters, so RawText is exactly the chunk data.
        Assert.Equal(new string('x', 26), new TViewTV2Tokenizer(upper).RawText);
        byte[] bad = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\n\r\n1G\r\n" + new string('x', 26) + "\r\n0\r\n\r\n");
        // G is not a hex digit, so the size line is refused.
        Assert.Contains("expected token length", new TViewTV2Tokenizer(bad).ParseError);
        byte[] overrun = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\n\r\nff\r\nshort\r\n0\r\n\r\n");
        // Hex ff declares 255 bytes, but only five follow.
        Assert.Contains("exceeds remaining data", new TViewTV2Tokenizer(overrun).ParseError);
    }

    [Fact]
    public void DeviceNumbersAndStoredSamplesReadTheSameUnderACommaDecimalCulture()
    {
        var saved = CultureInfo.CurrentCulture;
        // Under de-DE the comma is the decimal separator; the saved culture is restored in finally
        // so later tests keep theirs.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var detail = new TViewTV2DeviceDetail(new List<string>
            {
                "1", "Serial S1", "1 channels", "Sampled every 10 seconds", "Stored every 60 seconds",
                "03/14/25", "10:15:00", "03/01/25", "00:00:00", "T", "Model X", "16 bits signed", "7fff 85.5", "8000 -40.5", "C", "Probe",
            });
            Assert.False(detail.HasError, detail.ParseError);
            var channel = Assert.Single(detail.Sensors).ChannelInfo[0];
            // The ranges must still read as -40.5 and 85.5 under the comma-decimal culture.
            Assert.Equal((-40.5, 85.5), (channel.MinRange, channel.MaxRange));

            var alarms = new TViewTV2AlarmSettings(new List<string> { "AC alarm enabled", "Port 1 ( 30 s)", "Channel 0 Low 10.5 60 s", "High 30.5 90 s", "No data", "No data", "No data" });
            Assert.Equal((10.5, 30.5), (alarms.MinLevel[0, 0], alarms.MaxLevel[0, 0]));

            var sample = new TViewTempSample { TViewTimeStamp = new DateTime(2025, 3, 14, 10, 15, 0), Channel = 1, Sample = 21.25 };
            // ToString followed by FromString must keep the timestamp, the channel and the
            // fractional value.
            var back = TViewSample.FromString(sample.ToString());
            Assert.Equal((sample.TViewTimeStamp, 1, 21.25), (back.TViewTimeStamp, back.Channel, back.Sample));
        }
        finally { CultureInfo.CurrentCulture = saved; }
    }

    [Fact]
    public void AChannelEditMarksTheContactChangedUntilAccepted()
    {
        // The tree has one contact, one sensor and one channel; a change to the leaf must show at
        // device level until ChangeAccepted clears it.
        var sensor = new SensorNotificationSettings();
        sensor.channelNofificationList.Add(new ChannelNotificationSettings());
        var device = new TViewTV2DeviceNotification();
        device.contactList.Add(new TV2ContactNotificationSettings("C1"));
        device.contactList[0].sensorNofificationList.Add(sensor);

        sensor.channelNofificationList[0].AlertHigh = true;
        Assert.True(device.HasChanged());
        device.ChangeAccepted();
        Assert.False(device.HasChanged());
    }

    [Fact]
    public void SensorInfoStopsAtTheFirstBadLineButKeepsEarlierSensors()
    {
        var detail = new TViewTV2DeviceDetail(new List<string>
        {
            "1", "Serial S1", "1 channels", "Sampled every 10 seconds", "Stored every 60 seconds",
            "03/14/25", "10:15:00", "03/01/25", "00:00:00",
            "T", "Model X", "16 bits signed", "7fff 85.0", "8000 -40.0", "C", "Probe",
            "2", "Serial S2", "two channels",
        });
        // The second sensor's channel count is text, not a number, so parsing stops there with an
        // error while the first sensor stays in Sensors.
        Assert.True(detail.HasError);
        Assert.Equal("S1", Assert.Single(detail.Sensors).SerialNumber);
    }
}
