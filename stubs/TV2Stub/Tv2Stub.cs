// Stand-in for the TV2 hardware device: a simulated TV2 that answers the commands TViewService
// sends (GET /tv2?cmd=...) with the replies its parsers expect, one request per connection.

using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TV2Stub;

/// <summary>
/// A simulated TV2: port 1 holds a temperature (16 bits signed) and humidity (16 bits unsigned)
/// sensor, port 2 a temperature sensor, ports 3 and 4 are empty. Samples are taken every 10 s and
/// stored every 60 s, from <see cref="FirstStored"/> (the start minus the history span) up to the
/// latest whole minute. Times are the device clock, which is this machine's local time.
/// </summary>
public sealed class Tv2Stub : IDisposable
{
    public const int SamplePeriod = 10;
    public const int StorePeriod = 60;
    public const string DeviceType = "ThermaTV2";
    public const string Firmware = "1.2.3";

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly object _lock = new();
    private readonly SimSensor[] _sensors;
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;

    public string Serial { get; }
    public DateTime FirstStored { get; }

    /// <summary>The port listened on; with 0 given to <see cref="Start"/>, the one the system chose.</summary>
    public int Port { get; private set; }

    /// <summary>The latest store time at or before now.</summary>
    public DateTime LastStored => LastStoredAt(DateTime.Now);

    /// <param name="history">How far back stored data reaches at the start (default 6 hours).</param>
    public Tv2Stub(string serial = "TV2STUB1", TimeSpan? history = null)
    {
        Serial = serial;
        DateTime first = DateTime.Now - (history ?? TimeSpan.FromHours(6));
        FirstStored = new DateTime(first.Ticks - first.Ticks % (StorePeriod * TimeSpan.TicksPerSecond));
        SimChannel Temp(double b, double a, int period, double low, double high) => new()
        {
            Type = 'T', Units = "C", Suffix = "C", Signed = true, MinCode = -10000, MaxCode = 10000,
            RangeMin = -100, RangeMax = 100, Base = b, Amplitude = a, PeriodSeconds = period, Low = low, High = high,
        };
        _sensors =
        [
            new SimSensor(1, serial + "S1", "Lab bench", "TV2-HT", Temp(22, 3, 3600, 0, 40), new SimChannel
            {
                Type = 'H', Units = "%RH", Suffix = "%", Signed = false, MinCode = 0, MaxCode = 10000,
                RangeMin = 0, RangeMax = 100, Base = 45, Amplitude = 10, PeriodSeconds = 5400, Low = 10, High = 90,
            }),
            new SimSensor(2, serial + "S2", "Fridge", "TV2-T", Temp(4, 1.5, 2700, 0, 8)),
        ];
    }

    public void Start(string address, int port)
    {
        _listener = new TcpListener(IPAddress.Parse(address), port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _cts = new CancellationTokenSource();
        _ = AcceptLoopAsync(_listener, _cts.Token);
    }

    public void Stop()
    {
        _cts?.Cancel();
        _listener?.Stop();
        _listener = null;
    }

    public void Dispose() => Stop();

    /// <summary>
    /// Adds offset to a channel's value from the given time on (default now), so live readings
    /// and the samples stored from then on carry it.
    /// </summary>
    public void SetOffset(int port, int channel, double offset, DateTime? from = null)
    {
        lock (_lock)
            Channel(port, channel).SetOffset(from ?? DateTime.Now, offset);
    }

    /// <summary>A channel's value at a time (device clock).</summary>
    public double ValueAt(int port, int channel, DateTime time)
    {
        lock (_lock)
            return Channel(port, channel).ValueAt(time);
    }

    private SimChannel Channel(int port, int channel) =>
        SensorAt(port) is { } s && channel >= 0 && channel < s.Channels.Length
            ? s.Channels[channel]
            : throw new ArgumentException($"no channel {channel} on port {port}");

    private SimSensor? SensorAt(int port) => _sensors.FirstOrDefault(s => s.Port == port);

    private DateTime LastStoredAt(DateTime now) =>
        FirstStored.AddSeconds((long)(now - FirstStored).TotalSeconds / StorePeriod * StorePeriod);

    private static DateTime SampleTime(DateTime t) =>
        new(t.Ticks - t.Ticks % (SamplePeriod * TimeSpan.TicksPerSecond));

    // ---- HTTP ----

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var client = await listener.AcceptTcpClientAsync(ct);
                _ = ServeAsync(client);
            }
            catch (Exception ex)
            {
                if (ct.IsCancellationRequested) return;
                Console.WriteLine($"accept failed: {ex.Message}");
            }
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                using var cts = new CancellationTokenSource(5000);
                var stream = client.GetStream();
                string? target = await ReadTargetAsync(stream, cts.Token);
                if (target == null) return;
                (int status, string type, byte[] body) reply;
                lock (_lock)
                    reply = Respond(target);
                Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {client.Client.RemoteEndPoint} GET {target} -> {reply.status} ({reply.body.Length} bytes)");
                await stream.WriteAsync(Frame(reply.status, reply.type, reply.body), cts.Token);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {client.Client.RemoteEndPoint} failed: {ex.Message}");
            }
        }
    }

    /// <summary>The target of a GET request line, read up to the end of the request's headers.</summary>
    private static async Task<string?> ReadTargetAsync(NetworkStream stream, CancellationToken ct)
    {
        var buf = new byte[8192];
        int len = 0;
        while (len < buf.Length)
        {
            int n = await stream.ReadAsync(buf.AsMemory(len), ct);
            if (n == 0) return null;
            len += n;
            if (buf.AsSpan(0, len).IndexOf("\r\n\r\n"u8) >= 0) break;
        }
        string[] line = Encoding.ASCII.GetString(buf, 0, len).Split("\r\n")[0].Split(' ');
        return line.Length == 3 && line[0] == "GET" ? line[1] : null;
    }

    /// <summary>An HTTP/1.1 reply with a chunked body: lower-case hex sizes, then the zero chunk.</summary>
    private static byte[] Frame(int status, string contentType, byte[] body)
    {
        string reason = status switch { 200 => "OK", 400 => "Bad Request", _ => "Not Found" };
        var reply = new MemoryStream();
        void Ascii(string s) => reply.Write(Encoding.ASCII.GetBytes(s));
        Ascii($"HTTP/1.1 {status} {reason}\r\nContent-Type: {contentType}\r\nTransfer-Encoding: chunked\r\nConnection: close\r\n\r\n");
        for (int i = 0; i < body.Length; i += 512)
        {
            int n = Math.Min(512, body.Length - i);
            Ascii($"{n:x}\r\n");
            reply.Write(body, i, n);
            Ascii("\r\n");
        }
        Ascii("0\r\n\r\n");
        return reply.ToArray();
    }

    private (int, string, byte[]) Respond(string target)
    {
        int q = target.IndexOf('?');
        string path = q < 0 ? target : target[..q];
        var args = new Dictionary<string, string>();
        foreach (string pair in (q < 0 ? "" : target[(q + 1)..]).Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = pair.IndexOf('=');
            if (eq > 0) args[pair[..eq]] = Uri.UnescapeDataString(pair[(eq + 1)..]);
        }
        try
        {
            return (path, args.GetValueOrDefault("cmd")) switch
            {
                ("/tv2", "0") => Text(DeviceInfo()),
                ("/tv2", "11") => Text(SensorInfo()),
                ("/tv2", "10") => Text(AlarmSettings()),
                ("/tv2", "12" or "t") => Text(Readings()),
                ("/tv2", "dl") => (200, "application/octet-stream",
                    Download(Int(args, "port"), DateTime.ParseExact(args["start"], "yyMMddHHmmss", Inv), Int(args, "count"))),
                ("/tv2", "rn" or "rnbf") => Rename(Int(args, "port"), args["name"]),
                ("/control", _) => Control(Int(args, "port"), Int(args, "ch"), double.Parse(args["offset"], Inv)),
                _ => (404, "text/plain", Encoding.ASCII.GetBytes("Unknown request\r\n")),
            };
        }
        catch (Exception ex) when (ex is KeyNotFoundException or FormatException or ArgumentException or OverflowException)
        {
            return (400, "text/plain", Encoding.ASCII.GetBytes($"ERR {ex.Message}\r\n"));
        }
    }

    private static int Int(Dictionary<string, string> args, string key) => int.Parse(args[key], Inv);

    private static (int, string, byte[]) Text(IEnumerable<string> lines) =>
        (200, "text/plain", Encoding.ASCII.GetBytes(string.Concat(lines.Select(l => l + "\r\n"))));

    // ---- Commands ----

    /// <summary>cmd 0: type and firmware, serial, ports, channels, memory.</summary>
    private IEnumerable<string> DeviceInfo() =>
        [$"{DeviceType} {Firmware}", $"Serial {Serial}", "4 ports", "8 channels", "32768 bytes memory"];

    /// <summary>cmd 11: per port either "No data" or the sensor's periods, store times, channels and name.</summary>
    private IEnumerable<string> SensorInfo()
    {
        DateTime last = LastStored;
        for (int port = 1; port <= 4; port++)
        {
            yield return port.ToString(Inv);
            if (SensorAt(port) is not { } s)
            {
                yield return "No data";
                continue;
            }
            yield return $"Serial {s.Serial}";
            yield return $"{s.Channels.Length} channels";
            yield return $"Sampled every {SamplePeriod} seconds";
            yield return $"Stored every {StorePeriod} seconds";
            foreach (DateTime t in new[] { last, FirstStored })
            {
                yield return t.ToString("MM/dd/yy", Inv);
                yield return t.ToString("HH:mm:ss", Inv);
            }
            foreach (var ch in s.Channels)
            {
                yield return ch.Type.ToString();
                yield return $"Model {s.Model}";
                yield return ch.Signed ? "16 bits signed" : "16 bits unsigned";
                yield return string.Format(Inv, "{0:x} {1}", ch.MaxCode & 0xffff, ch.RangeMax);
                yield return string.Format(Inv, "{0:x} {1}", ch.MinCode & 0xffff, ch.RangeMin);
                yield return ch.Units;
            }
            yield return s.Name.Length == 0 ? "Default name" : s.Name.Replace(" ", "&sp");
        }
    }

    /// <summary>cmd 10: the AC line, then per port its relay time and each channel's low and high limits.</summary>
    private IEnumerable<string> AlarmSettings()
    {
        yield return "AC alarm enabled";
        for (int port = 1; port <= 4; port++)
        {
            if (SensorAt(port) is not { } s)
            {
                yield return "No data";
                continue;
            }
            yield return $"Port {port} ( 30 s)";
            for (int c = 0; c < s.Channels.Length; c++)
            {
                var ch = s.Channels[c];
                yield return string.Format(Inv, "Channel {0} Low {1:0.0} {2} s", c, ch.Low, ch.LowDuration);
                yield return string.Format(Inv, "High {0:0.0} {1} s", ch.High, ch.HighDuration);
            }
        }
    }

    /// <summary>
    /// cmd 12 and 't': one line of 39 comma-separated tokens: the time, then per port and channel
    /// the readings, alarm codes, maxima and minima (over the last 10 minutes), then each port's
    /// connection, AC and battery.
    /// </summary>
    private IEnumerable<string> Readings()
    {
        DateTime now = DateTime.Now, sample = SampleTime(now);
        string[] reading = new string[8], alarm = new string[8], max = new string[8], min = new string[8];
        string[] conn = new string[4];
        for (int p = 0; p < 4; p++)
        {
            var s = SensorAt(p + 1);
            conn[p] = s == null ? "D" : "C";
            for (int c = 0; c < 2; c++)
            {
                int i = 2 * p + c;
                if (s == null || c >= s.Channels.Length)
                {
                    reading[i] = alarm[i] = max[i] = min[i] = "";
                    continue;
                }
                var ch = s.Channels[c];
                var recent = Enumerable.Range(0, 60).Select(k => ch.ValueAt(sample.AddSeconds(-k * SamplePeriod))).ToList();
                reading[i] = Format(recent[0], ch);
                alarm[i] = ch.AlarmCode(sample, SamplePeriod).ToString();
                max[i] = Format(recent.Max(), ch);
                min[i] = Format(recent.Min(), ch);
            }
        }
        yield return string.Join(",", [ "T" + now.ToString("yyMMddHHmmss", Inv), .. reading, .. alarm, .. max, .. min, .. conn, "C", "1" ]);
    }

    private static string Format(double v, SimChannel ch) => v.ToString("0.0", Inv) + ch.Suffix;

    /// <summary>
    /// cmd=dl: up to count rows one store period apart, the first at start (on the store grid when
    /// start is), none past LastStored and none at all when start is before FirstStored; each
    /// channel big-endian in 16 bits. An alarm start or end between two
    /// rows comes as a marker row ahead of the later one: -32766 / -32764 for channel 0, -32765 /
    /// -32763 for channel 1, in channel 0's slot. Four trailing bytes close the block.
    /// </summary>
    private byte[] Download(int port, DateTime start, int count)
    {
        var s = SensorAt(port) ?? throw new ArgumentException($"no sensor on port {port}");
        DateTime last = LastStored;
        var block = new MemoryStream();
        void Code(int code)
        {
            block.WriteByte((byte)(code >> 8));
            block.WriteByte((byte)code);
        }
        void Marker(int code)
        {
            Code(code);
            block.Write(new byte[s.RowBytes - 2]);
        }

        char[] state = s.Channels.Select(ch => ch.AlarmCode(start.AddSeconds(-StorePeriod), SamplePeriod)).ToArray();
        for (int k = 0; k < count && start >= FirstStored; k++)
        {
            DateTime t = start.AddSeconds((double)k * StorePeriod);
            if (t > last) break;
            for (DateTime at = t.AddSeconds(SamplePeriod - StorePeriod); at <= t; at = at.AddSeconds(SamplePeriod))
            {
                for (int c = 0; c < s.Channels.Length; c++)
                {
                    char code = s.Channels[c].AlarmCode(at, SamplePeriod);
                    if (code == state[c]) continue;
                    if (state[c] != 'N') Marker(c == 0 ? -32764 : -32763);
                    if (code != 'N') Marker(c == 0 ? -32766 : -32765);
                    state[c] = code;
                }
            }
            foreach (var ch in s.Channels)
                Code(ch.Encode(ch.ValueAt(t)));
        }
        if (block.Length > 0)
            block.Write(new byte[4]);
        return block.ToArray();
    }

    /// <summary>cmd=rn / cmd=rnbf: keeps the new name, shown by cmd 11 from then on.</summary>
    private (int, string, byte[]) Rename(int port, string name)
    {
        var s = SensorAt(port) ?? throw new ArgumentException($"no sensor on port {port}");
        s.Name = name.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return Text(["OK"]);
    }

    /// <summary>GET /control?port=&amp;ch=&amp;offset=: the <see cref="SetOffset"/> of the stand-in, from now.</summary>
    private (int, string, byte[]) Control(int port, int channel, double offset)
    {
        Channel(port, channel).SetOffset(DateTime.Now, offset);
        return Text([string.Format(Inv, "OK port {0} ch {1} offset {2}", port, channel, offset)]);
    }
}
