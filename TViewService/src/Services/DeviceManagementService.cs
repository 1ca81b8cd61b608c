using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace TViewService.Services;


/// <summary>
/// Device management operations: register, probe, subnet scan, peek data.
/// </summary>
public class DeviceManagementService
{

    private static readonly ILogger _log = global::TViewService.Logging.TViewLog.CreateLogger<DeviceManagementService>();

    /// <summary>
    /// Probe a device by IP and port. Runs the full data sequence:
    /// device info (cmd 0), sensor info (cmd 11), alarm settings (cmd 10),
    /// and current readings (cmd 12). Returns a fully populated TViewDBDeviceInfo
    /// with all sensor/channel data including alarm settings and current values.
    /// </summary>
    public ProbeResult ProbeDevice(string ipAddress, int port, string? editingSerial = null)
    {
        // Normalize octets — strip leading zeros ("192.168.007.115" -> "192.168.7.115") so
        // registrations/TV2Host lookups/label matching all see one canonical IP per device.
        var ipParts = ipAddress.Trim().Split('.');
        // Only dotted four-part input is normalized; anything else passes through unchanged. An
        // all-zero octet such as "000" becomes "0" rather than an empty string.
        if (ipParts.Length == 4)
        {
            for (int p = 0; p < ipParts.Length; p++)
            {
                var octet = ipParts[p].TrimStart('0');
                ipParts[p] = octet.Length == 0 ? "0" : octet;
            }
            ipAddress = string.Join(".", ipParts);
        }

        // Check if device is already registered at this IP/port.
        // Skip the check if we're editing this device and the probe returns the same serial.
        if (TViewDeviceDatabase.Instance.AlreadyRegistered(ipAddress, port))
        {
            var existing = TViewDeviceDatabase.Instance.RetreiveDeviceInfoByIP(ipAddress, port);
            // When the same address and port are already registered, the probe is refused unless
            // the caller is editing that exact serial (case-insensitive). This lets a device be
            // re-probed at its own address.
            if (editingSerial == null || !string.Equals(existing.SerialNumber, editingSerial, StringComparison.OrdinalIgnoreCase))
                return new ProbeResult { Success = false, Error = $"Device {existing.SerialNumber} is already registered at {ipAddress}:{port}" };
            // else: this is the same device being re-added — allow the probe to proceed
        }

        // Retry up to 3 times on transient parse/tokenizer errors
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            var result = ProbeDeviceOnce(ipAddress, port, attempt);
            // The third attempt's result is returned whatever it holds, so callers always get the
            // last real error rather than a generic one.
            if (result.Success || attempt == 3)
                return result;

            // Retry on tokenizer/parse errors (device may return partial data on first attempt)
            if (result.Error != null && !result.Error.Contains("Tokenizer error") && !result.Error.Contains("parse"))
                return result;

            _log.LogInformation("Probe {IP}:{Port} attempt {Attempt} failed, retrying...", ipAddress, port, attempt);
            // The backoff grows with each attempt: 500 ms after the first failure, then 1000 ms
            // after the second.
            Thread.Sleep(500 * attempt);
        }

        return new ProbeResult { Success = false, Error = "Probe failed after retries" };
    }

    private ProbeResult ProbeDeviceOnce(string ipAddress, int port, int attempt)
    {
        try
        {
            var tv2IP = $"{ipAddress}:{port}";
            var comm = TViewTV2CommHandler.Instance;

            // Step 1: Get device info (cmd 0)
            var reqBytes = comm.BuildDeviceInfoRequest();
            var httpReq = comm.BuildHTTPRequest(reqBytes);
            var rsp = comm.SendRecieve(tv2IP, httpReq, 3000);

            var tok = new TViewTV2Tokenizer(rsp);
            if (tok.HasError)
            {
                _log.LogWarning("Probe {IP}:{Port} attempt {Attempt} step 1 (device info) tokenizer failed: {Error}", ipAddress, port, attempt, tok.ParseError);
                return new ProbeResult { Success = false, Error = "Probe failed: " + tok.ParseError };
            }
            var header = new TViewTV2DeviceHeader(tok.Lines);
            if (header.HasError)
            {
                _log.LogWarning("Probe {IP}:{Port} attempt {Attempt} step 1 (device info) parse failed: {Error}", ipAddress, port, attempt, header.ParseError);
                return new ProbeResult { Success = false, Error = "Probe failed: " + header.ParseError };
            }

            var device = new TViewDBDeviceInfo
            {
                SerialNumber = header.SerialNumber,
                DeviceName = "",
                Location = "",
                DeviceType = header.DeviceType,
                Firmware = header.Firmware,
                IPAddress = ipAddress,
                IPPort = port,
                LastConnection = new DateTime(0),
                LastConfigUpdate = DateTime.Now,
                ActiveDownload = false,
                AC = ' ',
                Battery = ' ',
                AlertEmails = new List<string>(),
                RegisteredSensors = new List<string>(),
                Sensors = new List<TViewDBSensorInfo>()
            };

            // Brief pause to let the device recycle its TCP resources before next request
            Thread.Sleep(150);

            // Step 2: Get sensor info (cmd 11) — sensor names and channel details
            reqBytes = comm.BuildSensorInfoRequest();
            httpReq = comm.BuildHTTPRequest(reqBytes);
            // Steps 1 to 4 share a 3000 ms timeout.
            rsp = comm.SendRecieve(tv2IP, httpReq, 3000);

            tok = new TViewTV2Tokenizer(rsp);
            if (tok.HasError)
            {
                _log.LogWarning("Probe {IP}:{Port} attempt {Attempt} step 2 (sensor info) tokenizer failed: {Error}", ipAddress, port, attempt, tok.ParseError);
                return new ProbeResult { Success = false, Error = "Probe failed: " + tok.ParseError };
            }
            var info = new TViewTV2DeviceDetail(tok.Lines);
            if (info.HasError)
            {
                _log.LogWarning("Probe {IP}:{Port} attempt {Attempt} step 2 (sensor info) parse failed: {Error}", ipAddress, port, attempt, info.ParseError);
                _log.LogWarning("Probe {IP}:{Port} DEVICE DETAIL diagnostics: {Diagnostics}", ipAddress, port, info.ParseDiagnostics);
                // On a detail parse failure, the raw payload is logged, capped at 4000 characters,
                // so the bad response can be examined.
                _log.LogWarning("Probe {IP}:{Port} DEVICE DETAIL raw payload ({Count} tokens): {Payload}",
                    ipAddress, port, tok.Lines?.Count ?? 0, TViewTV2Tokenizer.TruncateForLog(tok.RawText, 4000));
                return new ProbeResult { Success = false, Error = "Probe failed: " + info.ParseError };
            }

            // Brief pause before next request
            Thread.Sleep(150);

            // Step 3: Get alarm settings (cmd 10) — min/max levels, durations, sensor alarm enabled
            reqBytes = comm.BuildAlarmInfoRequest();
            httpReq = comm.BuildHTTPRequest(reqBytes);
            rsp = comm.SendRecieve(tv2IP, httpReq, 3000);

            tok = new TViewTV2Tokenizer(rsp);
            if (tok.HasError)
            {
                _log.LogWarning("Probe {IP}:{Port} attempt {Attempt} step 3 (alarm settings) tokenizer failed: {Error}", ipAddress, port, attempt, tok.ParseError);
                return new ProbeResult { Success = false, Error = "Probe failed: " + tok.ParseError };
            }
            var alarm = new TViewTV2AlarmSettings(tok.Lines);
            if (alarm.HasError)
            {
                _log.LogWarning("Probe {IP}:{Port} attempt {Attempt} step 3 (alarm settings) parse failed: {Error}", ipAddress, port, attempt, alarm.ParseError);
                return new ProbeResult { Success = false, Error = "Probe failed: " + alarm.ParseError };
            }

            // Surface non-fatal decode problems (bad char enums, NaN levels, empty tokens, ...).
            // Probing no longer dies on one bad field, but silently "succeeding" with garbage
            // alarm settings is worse than knowing — each warning lands in the event log.
            foreach (var warning in alarm.ParseWarnings)
                _log.LogWarning("Alarm settings for {Device}: {Warning}", ipAddress, warning);

            // Brief pause before next request
            Thread.Sleep(150);

            // Step 4: Get current readings (cmd 12) — latest measured values per channel
            reqBytes = comm.BuildCurrentInfoRequest();
            httpReq = comm.BuildHTTPRequest(reqBytes);
            rsp = comm.SendRecieve(tv2IP, httpReq, 3000);

            tok = new TViewTV2Tokenizer(rsp);
            if (tok.HasError)
            {
                _log.LogWarning("Probe {IP}:{Port} attempt {Attempt} step 4 (current readings) tokenizer failed: {Error}", ipAddress, port, attempt, tok.ParseError);
                return new ProbeResult { Success = false, Error = "Probe failed: " + tok.ParseError };
            }
            var current = new TViewTV2CurrentReadings(tok.Stream);
            if (current.HasError)
            {
                _log.LogWarning("Probe {IP}:{Port} attempt {Attempt} step 4 (current readings) parse failed: {Error}", ipAddress, port, attempt, current.ParseError);
                return new ProbeResult { Success = false, Error = "Probe failed: " + current.ParseError };
            }

            // Populate device-level fields from current readings
            device.LastConnection = current.RecordTime;
            // AC and Battery keep only their first character. When the device sends nothing, they
            // get a space, the same default used when the record was created.
            device.AC = current.AC != null && current.AC.Length > 0 ? current.AC[0] : ' ';
            device.Battery = current.Battery != null && current.Battery.Length > 0 ? current.Battery[0] : ' ';

            // Build sensor and channel data from the permanent TV2 info.
            // Device returns "NODATA" for port numbers with no sensor configured.
            // We skip those.
            int sensorIndex = 0;
            foreach (var s in info.Sensors)
            {
                if (s.NoData)
                {
                    continue;
                }

                // Port numbers are 1-based and the alarm and reading arrays are 0-based, so port 1
                // maps to row 0. Skipped NODATA ports leave no gaps because the row comes from the
                // port, not from a running count.
                sensorIndex = s.PortNumber - 1;

                // Alarm enable and relay duration are read by port row, so the alarm arrays must
                // have at least as many rows as the highest port number.
                device.Sensors.Add(new TViewDBSensorInfo
                {
                    PortNumber = s.PortNumber,
                    SerialNumber = s.SerialNumber,
                    SensorName = s.SensorName,
                    FirstStored = s.FirstStored,
                    LastStored = s.LastStored,
                    LastDownload = s.FirstStored,
                    LastSensorConfigUpdate = DateTime.Now,
                    AlarmEnabled = alarm.SensorAlarmEnabled[sensorIndex],
                    RelayDuration = alarm.RelayDuration[sensorIndex],
                    StorePeriod = s.StorePeriod,
                    Channels = new List<TViewDBChannelInfo>()
                });

                var dbSensor = device.Sensors[device.Sensors.Count - 1];
                int analogChannelIdx = 0;
                foreach (var ch in s.ChannelInfo)
                {
                    var dbChannel = new TViewDBChannelInfo
                    {
                        ChannelType = ch.ChannelType,
                        Bits = ch.Bits,
                        Signed = ch.Signed,
                        AlarmCode = ' '
                    };

                    // Map current readings to this channel (from cmd 12)
                    // Current.Readings is indexed [sensor, analogChannel] — E/D channels have no readings entry
                    if (ch.ChannelType == TViewDeviceChannelType.UNKNOWN)
                    {
                        // E and D channels take no reading from cmd 12. Negative infinity marks
                        // "no value" in both fields, the same marker used for an empty analog
                        // reading.
                        dbChannel.LastReading = double.NegativeInfinity;
                        dbChannel.OldReading = double.NegativeInfinity;
                    }
                    else
                    {
                        if (current.Readings[sensorIndex, analogChannelIdx].Length > 0)
                        {
                            // Readings have a 1-char unit suffix that needs to be stripped
                            string ns = current.Readings[sensorIndex, analogChannelIdx];
                            // Readings carry a one-character unit suffix, so "23.5C" becomes 23.5;
                            // a one-character reading would leave an empty string for the
                            // conversion.
                            dbChannel.LastReading = Convert.ToDouble(ns.Substring(0, ns.Length - 1), System.Globalization.CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            dbChannel.LastReading = double.NegativeInfinity;
                        }
                        // Seed OldReading with the current reading so delta calc starts from a known baseline
                        dbChannel.OldReading = dbChannel.LastReading;
                    }

                    // Map alarm data from cmd 10 (alarm settings)
                    dbChannel.MinAlarm = alarm.MinLevel[sensorIndex, analogChannelIdx];
                    dbChannel.MaxAlarm = alarm.MaxLevel[sensorIndex, analogChannelIdx];
                    dbChannel.MinLevelDuration = alarm.MinLevelDuration[sensorIndex, analogChannelIdx];
                    dbChannel.MaxLevelDuration = alarm.MaxLevelDuration[sensorIndex, analogChannelIdx];

                    // Map current alarm state from cmd 12
                    if (current.Alarm[sensorIndex, analogChannelIdx].Length > 0)
                        dbChannel.AlarmCode = current.Alarm[sensorIndex, analogChannelIdx][0];

                    dbSensor.Channels.Add(dbChannel);
                    // This index advances for every channel in order, E and D included, so it is
                    // the channel's position within the sensor and is reused for the alarm and
                    // current-state arrays.
                    analogChannelIdx++;
                }

                // This runs after each sensor is added, so the registered-sensor list matches
                // every sensor on the device once the loop ends.
                device.UpdateRegisteredSensors();
            }

            return new ProbeResult { Success = true, Device = device };
        }
        catch (SocketException)
        {
            return new ProbeResult { Success = false, Error = $"Could not connect to {ipAddress}:{port} — device offline or unreachable." };
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Probe failed for {IP}:{Port}", ipAddress, port);
            return new ProbeResult { Success = false, Error = "Probe failed: " + ex.Message };
        }
    }

    /// <summary>
    /// Register a device. First renames sensors on the hardware, then persists to DB.
    /// </summary>
    public string? RegisterDevice(TViewDBDeviceInfo device)
    {
        // Step 1: Push sensor names to the physical device.
        // If this fails (e.g. TV2Host is busy), we still save to DB and add to device lists.
        try
        {
            var tv2IP = $"{device.IPAddress}:{device.IPPort}";
            var comm = TViewTV2CommHandler.Instance;

            foreach (var sensor in device.Sensors)
            {
                var reqBytes = comm.BuildRenameSensorRequest(sensor.PortNumber, sensor.SensorName);
                var httpReq = comm.BuildHTTPRequest(reqBytes);
                var rsp = comm.SendRecieve(tv2IP, httpReq, 3000);

                var tok = new TViewTV2Tokenizer(rsp);
                if (tok.HasError || tok.Lines == null || tok.Lines.Count == 0)
                {
                    _log.LogWarning("Could not parse rename response for sensor {Port} on {Serial}", sensor.PortNumber, device.SerialNumber);
                    continue;
                }

                // Only the first line of the rename reply is checked. "N1" triggers a second
                // attempt in the alternate request format.
                var response = tok.Lines[0];

                // Device responded N1 — rename not supported, try altered format
                if (response == "N1")
                {
                    reqBytes = comm.BuildRenameSenserRequestBF(sensor.PortNumber, sensor.SensorName);
                    httpReq = comm.BuildHTTPRequest(reqBytes);
                    rsp = comm.SendRecieve(tv2IP, httpReq, 3000);
                }
            }
        }
        catch (SocketException)
        {
            _log.LogWarning("Could not rename sensors on device {Serial} — device offline", device.SerialNumber);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Error renaming sensors on device {Serial}", device.SerialNumber);
        }

        // Step 2: Persist to database — runs regardless of whether rename succeeded.
        TViewDeviceDatabase.Instance.RegisterDevice(device);
        TViewDeviceNotificationDatabase.Instance.RegisterDevice(device);

        return null; // null = no error
    }

    /// <summary>
    /// Async register a device: sends the sensor renames with await, then persists to DB off-thread.
    /// </summary>
    public async Task<string?> RegisterDeviceAsync(TViewDBDeviceInfo device, CancellationToken ct = default)
    {
        try
        {
            var tv2IP = $"{device.IPAddress}:{device.IPPort}";
            var comm = TViewTV2CommHandler.Instance;

            foreach (var sensor in device.Sensors)
            {
                var reqBytes = comm.BuildRenameSensorRequest(sensor.PortNumber, sensor.SensorName);
                var httpReq = comm.BuildHTTPRequest(reqBytes);
                var rsp = await comm.SendReceiveAsync(tv2IP, httpReq, 3000, 3000, ct);

                var tok = new TViewTV2Tokenizer(rsp);
                if (tok.HasError || tok.Lines == null || tok.Lines.Count == 0)
                {
                    _log.LogWarning("Could not parse rename response for sensor {Port} on {Serial}", sensor.PortNumber, device.SerialNumber);
                    continue;
                }

                var response = tok.Lines[0];
                if (response == "N1")
                {
                    reqBytes = comm.BuildRenameSenserRequestBF(sensor.PortNumber, sensor.SensorName);
                    httpReq = comm.BuildHTTPRequest(reqBytes);
                    rsp = await comm.SendReceiveAsync(tv2IP, httpReq, 3000, 3000, ct);
                }
            }
        }
        catch (SocketException)
        {
            _log.LogWarning("Could not rename sensors on device {Serial} — device offline", device.SerialNumber);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogError(ex, "Error renaming sensors on device {Serial}", device.SerialNumber);
        }

        // Both registrations run on a pool thread, keeping the blocking database work off the
        // caller's context.
        await Task.Run(() =>
        {
            TViewDeviceDatabase.Instance.RegisterDevice(device);
            TViewDeviceNotificationDatabase.Instance.RegisterDevice(device);
        });
        return null;
    }


    /// <summary>
    /// Permanently delete data folders whose 30-day undelete window has expired.
    /// Every deletion is audit-logged.
    /// </summary>
    public static void PurgeExpiredRemovedDevices()
    {
        try
        {
            foreach (var purged in SampleDatabase.Instance.PurgeExpiredRemovedFolders())
            {
                // One audit entry is written per purged folder. Its size is shown in MB, so
                // 5,242,880 bytes reads "5.0 MB".
                AuditLog.Instance.Record("(system)", "device.purge_data",
                    "Device " + purged.DeviceSerial,
                    $"Stored data removed {purged.RemovedAt:yyyy-MM-dd} deleted permanently after " +
                    $"{SampleDatabase.RemovedDeviceRetentionDays} days " +
                    $"({purged.Bytes / 1048576.0:F1} MB, {Path.GetFileName(purged.Path)})",
                    "destructive");
            }
        }
        catch (Exception ex)
        {
            // Purge failures are only logged, so a failing purge never throws to its caller.
            _log.LogWarning(ex, "Purge of removed device folders failed");
        }
    }

    /// <summary>
    /// Delete a device from the database AND remove from all runtime managers
    /// so it immediately stops downloading, alarming, and alerting.
    /// When removeData is set, the device's stored sample data is MOVED aside
    /// (undeletable within 30 days), not removed; removeData=false keeps only the DB removal.
    /// </summary>
    public DeleteDeviceResult DeleteDevice(string serialNumber, bool removeData, string? removedBy)
    {
        // Alarm events are history (answers "did it cross?"), not configuration: archive them
        // so no error trail is destroyed with the device. If archiving fails the device
        // stays fully registered.
        int archived;
        // Alarms are archived before anything is removed. A failure here returns with the device
        // untouched and a count of 0.
        try
        {
            archived = TViewAlarmDatabase.Instance.ArchiveDevice(serialNumber, removedBy);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Could not archive alarms for device {Serial}; device not removed", serialNumber);
            return new DeleteDeviceResult(false, 0, null, "Its alarms could not be archived, so nothing was removed. (" + ex.Message + ")");
        }
        // Removal goes in order: database, then notifications, then sample data. A failure part
        // way through leaves the earlier steps done. The archived count is still reported, since
        // the archive already happened.
        try
        {
            // 1. Remove from DB
            TViewDeviceDatabase.Instance.RemoveDevice(serialNumber);

            // 2. Remove from notification runtime (stops email alarms)
            TViewDeviceNotificationDatabase.Instance.RemoveDeviceFromList(serialNumber);

            // 3. Stored sample data: moved aside and undeletable for 30 days.
            //    Failure is reported, never hidden.
            string? movedTo = removeData ? SampleDatabase.Instance.MoveDeviceAside(serialNumber) : null;

            _log.LogInformation("Device removed: {Serial}", serialNumber);
            return new DeleteDeviceResult(true, archived, movedTo, null);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to delete device {Serial}", serialNumber);
            return new DeleteDeviceResult(false, archived, null, ex.Message);
        }
    }

    /// <summary>
    /// Outcome of a device delete.
    /// </summary>
    public record DeleteDeviceResult(bool Ok, int AlarmsArchived, string? DataMovedTo, string? Error);

    /// <summary>
    /// Get all registered devices with full sensor/channel info.
    /// </summary>
    public List<TViewDBDeviceInfo> GetAllDevices()
    {
        return TViewDeviceDatabase.Instance.GetRegisteredTV2sFullInfo();
    }

    public List<TViewDBDeviceInfo> GetVisibleDevices(string userUniqueId, bool isAdmin)
    {
        var all = TViewDeviceDatabase.Instance.GetRegisteredTV2sFullInfo();
        var scope = GetVisibleDeviceScope(userUniqueId, isAdmin);
        if (scope == null) return all; // admin: everything
        // Non-admin visibility matches on serial number only.
        return all.Where(d => scope.Contains(d.SerialNumber)).ToList();
    }

    public bool CanUserSeeDevice(string userUniqueId, bool isAdmin, string deviceSerial)
    {
        var scope = GetVisibleDeviceScope(userUniqueId, isAdmin);
        // Null scope grants access to every serial.
        return scope == null || scope.Contains(deviceSerial);
    }

    public HashSet<string>? GetVisibleDeviceScope(string userUniqueId, bool isAdmin)
    {
        // Null means "no restriction": callers return every device, or true, for it. Admins always
        // get null, an empty id (an anonymous viewer) only while anonymous viewing is on.
        if (isAdmin || (string.IsNullOrEmpty(userUniqueId) && TViewServerConfigurationSys.Instance.AllowAnonymousViewing)) return null;
        if (string.IsNullOrEmpty(userUniqueId)) return new HashSet<string>();
        return TViewUserDatabase.Instance.GetVisibleDevices(userUniqueId);
    }

    /// <summary>
    /// Get a specific device by serial number with full sensor/channel info.
    /// </summary>
    public TViewDBDeviceInfo GetDevice(string serialNumber)
    {
        return TViewDeviceDatabase.Instance.RetrieveDeviceInfoBySerial(serialNumber);
    }

    /// <summary>
    /// Mark a device for immediate download on next CommLink poll.
    /// </summary>
    public void RequestImmediateDownload(string serialNumber)
    {
        var device = TViewDeviceDatabase.Instance.RetrieveDeviceInfoBySerial(serialNumber);
        // The lookup may return an empty record instead of null, so the serial is checked too.
        if (device != null && !string.IsNullOrEmpty(device.SerialNumber))
            device.ImmediateDownloadRequested = true;
    }

    /// <summary>
    /// Admin tool: ask the device to resend/rebuild its stored data over a specific time range.
    /// Local start/end; admin use.
    /// </summary>
    public bool RequestWindowRedownload(string serialNumber, DateTime startUtcOrLocal, DateTime endUtcOrLocal, string? requestedBy)
    {
        // An empty or reversed range is rejected before the device is looked up, and nothing is
        // queued.
        if (endUtcOrLocal <= startUtcOrLocal) return false;

        var device = TViewDeviceDatabase.Instance.RetrieveDeviceInfoBySerial(serialNumber);
        if (device == null || string.IsNullOrEmpty(device.SerialNumber)) return false;

        var req = new TViewDBRefreshItem { device = device, startTime = startUtcOrLocal, endTime = endUtcOrLocal };
        TViewDeviceDatabase.Instance.ActivateDataRefresh(req);

        // A start at or before this fixed cutoff is treated as a request for everything the device
        // retains, and the audit text says so instead of showing the range.
        bool isFullRetention = startUtcOrLocal <= new DateTime(2001, 1, 1);
        string rangeText = isFullRetention ? "full TV2 retention" : $"[{startUtcOrLocal:yyyy-MM-dd HH:mm} to {endUtcOrLocal:yyyy-MM-dd HH:mm}]";
        AdminEventLog.Instance.Record("migration", "info", $"Re-download queued for {device.DeviceName} ({device.SerialNumber}) — {rangeText} — by {requestedBy ?? "?"}.");
        return true;
    }

    /// <summary>
    /// Move a device up one position in the display order.
    /// </summary>
    public void MoveDeviceUp(string serialNumber)
    {
        TViewDeviceDatabase.Instance.MoveDeviceUp(serialNumber);
    }

    /// <summary>
    /// Move a device down one position in the display order.
    /// </summary>
    public void MoveDeviceDown(string serialNumber)
    {
        TViewDeviceDatabase.Instance.MoveDeviceDown(serialNumber);
    }

    // --- Subnet Scan ---

    /// <summary>
    /// Scan a subnet for TV2 devices by probing each IP and parsing the device info response.
    /// For each IP, sends cmd 0 (device info)
    /// and checks for Transfer-Encoding: chunked + device info in System-Description.
    /// </summary>
    public async Task<List<ScanResult>> ScanSubnet(IPAddress address, IPAddress mask, Action<int, int, int, string>? onProgress, CancellationToken ct = default)
    {
        var ips = GetSubnetAddresses(address, mask);
        var reachable = new List<string>();
        int scanned = 0;
        int totalIps = ips.Count;

        // Phase 1: Parallel TCP ping — check if port 80 is open on each host
        var semaphore = new SemaphoreSlim(50);
        var pingTasks = ips.Select(async ip =>
        {
            // The wait sits outside the try, so a cancelled wait never releases a slot it did not
            // take.
            await semaphore.WaitAsync(ct);
            try
            {
                if (await IsPortOpen(ip, 80))
                {
                    // The list is shared by concurrent tasks, hence the lock. Its order follows
                    // completion, not address.
                    lock (reachable) { reachable.Add(ip); }
                }
            }
            finally
            {
                // Progress is counted in finally, so every host is counted whether its connect
                // succeeded or not.
                int s = Interlocked.Increment(ref scanned);
                onProgress?.Invoke(1, s, totalIps, "");
                semaphore.Release();
            }
        });
        await Task.WhenAll(pingTasks);

        _log.LogDebug("Scan: {Count} hosts with port 80 out of {Total}", reachable.Count, totalIps);
        // With no open port 80 anywhere, phase 2 is skipped and the result is empty.
        if (reachable.Count == 0) return new List<ScanResult>();

        // Phase 2: Parallel TV2 device info query on reachable hosts
        var registered = new HashSet<string>(
            GetAllDevices().Select(d => d.IPAddress), StringComparer.OrdinalIgnoreCase);

        var comm = TViewTV2CommHandler.Instance;
        // One device-info request is built and shared by all probes.
        var reqBytes = comm.BuildDeviceInfoRequest();
        var httpReq = comm.BuildHTTPRequest(reqBytes);

        var results = new ConcurrentBag<ScanResult>();
        int probed = 0;
        // Phase 2 allows up to 10 concurrent device queries, fewer than the connect phase.
        var probeSemaphore = new SemaphoreSlim(10);

        var probeTasks = reachable.Select(async ip =>
        {
            await probeSemaphore.WaitAsync(ct);
            try
            {
                int p = Interlocked.Increment(ref probed);
                onProgress?.Invoke(2, p, reachable.Count, " (" + ip + ")");

                var epAddr = ip + ":80";
                var rsp = await comm.SendReceiveAsync(epAddr, httpReq, 3000, 3000, ct);
                if (rsp == null || rsp.Length == 0) return;

                // Only the first 256 bytes are checked for the chunked transfer header, which must
                // appear within them.
                var rspStr = System.Text.Encoding.ASCII.GetString(rsp, 0, Math.Min(rsp.Length, 256));
                if (!rspStr.Contains("Transfer-Encoding: chunked")) return;

                var tok = new TViewTV2Tokenizer(rsp);
                // At least five tokenized lines are required before the header parse is attempted.
                if (tok.HasError || tok.Lines == null || tok.Lines.Count < 5) return;

                // Check the System-Description's first word starts with "Therma"
                // Tokenizer already stripped "System-Description:" prefix
                var desc = tok.Lines[0].Split(' ');
                // The description needs at least two words, and its first must start with
                // "Therma"; other HTTP hosts on port 80 are dropped here.
                if (desc.Length < 2 || !desc[0].StartsWith("Therma")) return;

                var header = new TViewTV2DeviceHeader(tok.Lines);
                if (header.HasError || string.IsNullOrEmpty(header.SerialNumber)) return;

                results.Add(new ScanResult
                {
                    IPAddress = ip,
                    SerialNumber = header.SerialNumber,
                    DeviceType = header.DeviceType,
                    Firmware = header.Firmware,
                    AlreadyRegistered = registered.Contains(ip)
                });
            }
            catch (Exception ex)
            {
                _log.LogDebug("Scan: probe failed for {IP}: {Error}", ip, ex.Message);
            }
            finally
            {
                probeSemaphore.Release();
            }
        });
        await Task.WhenAll(probeTasks);

        return results.OrderBy(r => r.IPAddress).ToList();
    }

    /// <summary>
    /// Quick TCP connect check with 1.5s timeout.
    /// </summary>
    private static async Task<bool> IsPortOpen(string ip, int port)
    {
        try
        {
            // Any connect error, including this 1.5 s timeout, counts as closed.
            using var cts = new CancellationTokenSource(1500);
            using var client = new TcpClient();
            await client.ConnectAsync(ip, port, cts.Token);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// List all real network interfaces (up, not loopback/APIPA) for UI subnet selection.
    /// </summary>
    public static List<(string Name, IPAddress Address, IPAddress Mask)> GetAllSubnets()
    {
        var list = new List<(string, IPAddress, IPAddress)>();
        foreach (var intf in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (intf.OperationalStatus != OperationalStatus.Up) continue;
            if (intf.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

            var props = intf.GetIPProperties();
            // Interfaces without a default gateway are left out, along with down and loopback
            // ones.
            if (props.GatewayAddresses.Count == 0) continue;

            foreach (var a in props.UnicastAddresses)
            {
                if (a.Address.AddressFamily != AddressFamily.InterNetwork) continue;

                var octets = a.Address.GetAddressBytes();
                // 169.254.x.x link-local addresses are skipped.
                if (octets[0] == 169 && octets[1] == 254) continue;

                list.Add((intf.Name, a.Address, a.IPv4Mask));
            }
        }
        return list;
    }

    /// <summary>
    /// Generate the list of host IPs for a given subnet, skipping network and broadcast.
    /// </summary>
    private static List<string> GetSubnetAddresses(IPAddress address, IPAddress mask)
    {
        var addrBytes = address.GetAddressBytes();
        var maskBytes = mask.GetAddressBytes();

        // The bytes are reversed to turn network order into a number on a little-endian host, so
        // address arithmetic works; the loop below undoes it.
        var addr = BitConverter.ToUInt32(addrBytes.Reverse().ToArray(), 0);
        var m = BitConverter.ToUInt32(maskBytes.Reverse().ToArray(), 0);

        uint network = addr & m;
        uint broadcast = network | ~m;

        var hosts = new List<string>();
        // For a /31 or /32 mask there is no address strictly between network and broadcast, so the
        // list is empty.
        for (uint i = network + 1; i < broadcast; i++)
        {
            var bytes = BitConverter.GetBytes(i).Reverse().ToArray();
            hosts.Add(new IPAddress(bytes).ToString());
        }
        return hosts;
    }

}
