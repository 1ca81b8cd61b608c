using System.Globalization;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging;
using TViewService.Logging;

namespace TViewService
{
    /// <summary>
    /// Talks to TV2 devices: builds the command requests and sends each over its own TCP
    /// connection. It keeps no state between requests, so every device thread, the probe and the
    /// parallel scan share the one instance.
    /// </summary>
    /// <remarks>
    /// A request is an HTTP GET of <c>/tv2?{command}</c>. The commands are <c>cmd=0</c> (device
    /// info), <c>cmd=11</c> (sensor info), <c>cmd=10</c> (alarm settings), <c>cmd=12</c> (readings),
    /// <c>cmd=t</c> (readings with min/max), <c>cmd=dl&amp;port=&amp;start=yyMMddHHmmss&amp;count=</c>
    /// (stored samples, start in device-clock time), and <c>cmd=rn</c> / <c>cmd=rnbf</c>
    /// <c>&amp;port=&amp;name=</c> (sensor rename, name URI-escaped). The device answers with a
    /// chunked HTTP reply that <see cref="TViewTV2Tokenizer"/> takes apart.
    /// </remarks>
    public class TViewTV2CommHandler
    {
        private static readonly ILogger _log = TViewLog.CreateLogger<TViewTV2CommHandler>();

        /// <summary>Pause between two requests to one device, so it can recycle its TCP resources.</summary>
        private const int RequestPauseMs = 150;

        public static TViewTV2CommHandler Instance { get; } = new TViewTV2CommHandler();

        public byte[] BuildDeviceInfoRequest() => Command("cmd=0");
        public byte[] BuildSensorInfoRequest() => Command("cmd=11");
        public byte[] BuildAlarmInfoRequest() => Command("cmd=10");
        public byte[] BuildCurrentInfoRequest() => Command("cmd=12");
        public byte[] BuildCurrentInfo2Request() => Command("cmd=t");

        /// <summary>Asks for sampleCount stored rows of a port, the first at start (device-clock time).</summary>
        public byte[] BuildDownloadRequest(int port, DateTime start, int sampleCount) =>
            Command(string.Format(CultureInfo.InvariantCulture, "cmd=dl&port={0}&start={1:yyMMddHHmmss}&count={2}", port, start, sampleCount));

        public byte[] BuildRenameSensorRequest(int port, string name) =>
            Command(string.Format(CultureInfo.InvariantCulture, "cmd=rn&port={0}&name={1}", port, Uri.EscapeDataString(name ?? "")));

        /// <summary>The rename in the form a device takes after it has answered "N1" to the first one.</summary>
        public byte[] BuildRenameSenserRequestBF(int port, string name) =>
            Command(string.Format(CultureInfo.InvariantCulture, "cmd=rnbf&port={0}&name={1}", port, Uri.EscapeDataString(name ?? "")));

        /// <summary>Wraps a command into the HTTP request a device answers; one request per connection.</summary>
        public byte[] BuildHTTPRequest(byte[] command) =>
            Encoding.ASCII.GetBytes("GET /tv2?" + Encoding.ASCII.GetString(command) + " HTTP/1.1\r\nHost: tv2\r\nConnection: close\r\n\r\n");

        private static byte[] Command(string text) => Encoding.ASCII.GetBytes(text);

        /// <summary>
        /// Sends a request and returns the whole raw reply, headers included, or null when the
        /// device does not answer within timeoutMs (each for the connect and for the reply). A
        /// refused connection throws a SocketException.
        /// </summary>
        public byte[]? SendRecieve(string serverName, byte[] request, int timeoutMs) =>
            SendReceiveAsync(serverName, request, timeoutMs, timeoutMs, CancellationToken.None).GetAwaiter().GetResult();

        /// <summary>
        /// Connects to serverName ("ip:port"), writes the request and reads until the device closes
        /// the connection or the chunked body has ended. Returns the raw reply, or null on a
        /// timeout, a broken connection or an empty reply. A refused connection throws a
        /// SocketException, as does cancelling ct an OperationCanceledException.
        /// </summary>
        public async Task<byte[]?> SendReceiveAsync(string serverName, byte[] request, int connectTimeoutMs, int receiveTimeoutMs, CancellationToken ct)
        {
            var (host, port) = SplitServerName(serverName);
            using var client = new TcpClient { NoDelay = true };
            try
            {
                using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    connectCts.CancelAfter(connectTimeoutMs);
                    await client.ConnectAsync(host, port, connectCts.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                _log.LogDebug("TV2 {Server}: no connection within the timeout", serverName);
                return null;
            }

            try
            {
                using var receiveCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                receiveCts.CancelAfter(receiveTimeoutMs);
                var stream = client.GetStream();
                await stream.WriteAsync(request, receiveCts.Token).ConfigureAwait(false);

                var reply = new MemoryStream();
                var buffer = new byte[8192];
                int n;
                while ((n = await stream.ReadAsync(buffer, receiveCts.Token).ConfigureAwait(false)) > 0)
                {
                    reply.Write(buffer, 0, n);
                    if (IsChunkedReplyComplete(reply.GetBuffer().AsSpan(0, (int)reply.Length)))
                        break;
                }
                return reply.Length > 0 ? reply.ToArray() : null;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                _log.LogDebug("TV2 {Server}: no reply within the timeout", serverName);
                return null;
            }
            catch (Exception ex) when (ex is SocketException or IOException)
            {
                _log.LogDebug("TV2 {Server}: {Error}", serverName, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// True once the body of a chunked reply has reached its zero-size chunk. A reply without
        /// chunked framing ends only when the device closes the connection.
        /// </summary>
        private static bool IsChunkedReplyComplete(ReadOnlySpan<byte> data)
        {
            int pos = data.IndexOf("\r\n\r\n"u8);
            if (pos < 0 || !Encoding.ASCII.GetString(data[..pos]).Contains("chunked", StringComparison.OrdinalIgnoreCase))
                return false;
            pos += 4;
            while (pos < data.Length)
            {
                int eol = data[pos..].IndexOf("\r\n"u8);
                if (eol < 0)
                    return false;
                if (eol == 0)
                {
                    pos += 2;
                    continue;
                }
                if (!int.TryParse(Encoding.ASCII.GetString(data.Slice(pos, eol)), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int size))
                    return false;
                pos += eol + 2;
                if (size == 0)
                    return data.Length >= pos + 2;
                pos += size + 2;
            }
            return false;
        }

        /// <summary>"ip:port" to its parts; without a port a device's port 80 is meant.</summary>
        private static (string Host, int Port) SplitServerName(string serverName)
        {
            int colon = serverName.LastIndexOf(':');
            if (colon > 0 && int.TryParse(serverName.AsSpan(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out int port))
                return (serverName[..colon], port);
            return (serverName, 80);
        }

        /// <summary>
        /// The device check: asks for the device info (cmd 0) and the sensor info (cmd 11). For a
        /// registered device it returns the registered record, refreshed in place with the sensors
        /// and their channel scaling, so the download progress, readings and states kept on it
        /// carry on; otherwise a new record. Null when the device does not answer, a reply does not
        /// parse, or another device answers at the registered address.
        /// </summary>
        public TViewDBDeviceInfo? RequestDBDeviceInfo(string serverName, int timeoutMs)
        {
            try
            {
                var header = new TViewTV2DeviceHeader(RequestLines(serverName, BuildDeviceInfoRequest(), timeoutMs));
                if (header.HasError)
                {
                    _log.LogDebug("TV2 {Server}: device info not understood: {Error}", serverName, header.ParseError);
                    return null;
                }
                Thread.Sleep(RequestPauseMs);
                var detail = new TViewTV2DeviceDetail(RequestLines(serverName, BuildSensorInfoRequest(), timeoutMs));
                if (detail.HasError)
                {
                    _log.LogDebug("TV2 {Server}: sensor info not understood: {Error} ({Diagnostics})", serverName, detail.ParseError, detail.ParseDiagnostics);
                    return null;
                }
                var reported = BuildDeviceInfo(serverName, header, detail);
                var registered = TViewDeviceDatabase.Instance.RetreiveDeviceInfoByIP(reported.IPAddress, reported.IPPort);
                if (registered == null)
                    return reported;
                if (registered.SerialNumber != reported.SerialNumber)
                {
                    _log.LogWarning("TV2 {Server}: device {Found} answers where {Registered} is registered", serverName, reported.SerialNumber, registered.SerialNumber);
                    return null;
                }
                TViewDeviceDatabase.MergeFromDevice(registered, reported, keepNames: true);
                return registered;
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "TV2 {Server}: device check failed", serverName);
                return null;
            }
        }

        /// <summary>The reply's lines, or null when there is no reply or it does not tokenize.</summary>
        private List<string>? RequestLines(string serverName, byte[] command, int timeoutMs)
        {
            var tok = new TViewTV2Tokenizer(SendRecieve(serverName, BuildHTTPRequest(command), timeoutMs));
            return tok.HasError ? null : tok.Lines;
        }

        /// <summary>
        /// A device record from the parsed device and sensor info. Empty ports are not listed; a
        /// sensor's download starts at its first stored sample, as for a newly registered one.
        /// </summary>
        private static TViewDBDeviceInfo BuildDeviceInfo(string serverName, TViewTV2DeviceHeader header, TViewTV2DeviceDetail detail)
        {
            var (host, port) = SplitServerName(serverName);
            var device = new TViewDBDeviceInfo
            {
                SerialNumber = header.SerialNumber,
                DeviceType = header.DeviceType,
                Firmware = header.Firmware,
                IPAddress = host,
                IPPort = port,
                LastConfigUpdate = DateTime.Now,
                AC = ' ',
                Battery = ' ',
                AlertEmails = new List<string>(),
            };
            foreach (var s in detail.Sensors.Where(s => !s.NoData))
            {
                device.Sensors.Add(new TViewDBSensorInfo
                {
                    PortNumber = s.PortNumber,
                    SerialNumber = s.SerialNumber,
                    SensorName = s.SensorName,
                    FirstStored = s.FirstStored,
                    LastStored = s.LastStored,
                    LastDownload = s.FirstStored,
                    StorePeriod = s.StorePeriod,
                    LastSensorConfigUpdate = DateTime.Now,
                    Channels = s.ChannelInfo.Select(ch => new TViewDBChannelInfo
                    {
                        ChannelType = ch.ChannelType,
                        Bits = ch.Bits,
                        Signed = ch.Signed,
                        MinCode = ch.MinCode,
                        MaxCode = ch.MaxCode,
                        RangeMin = ch.MinRange,
                        RangeMax = ch.MaxRange,
                        AlarmCode = ' ',
                    }).ToList(),
                });
            }
            return device;
        }
    }
}
