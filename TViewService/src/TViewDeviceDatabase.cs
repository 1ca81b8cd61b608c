using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using TViewService.Logging;

namespace TViewService
{
    /// <summary>
    /// The registered TV2 devices, kept in TViewDevices.json in the configuration root, and the
    /// threads that serve them: one download thread per device, and a refresh thread while a
    /// time window is re-downloaded. The records handed out are the live ones the download
    /// threads update, so the UI sees readings, states and download progress as they change.
    /// </summary>
    public class TViewDeviceDatabase
    {
        private static readonly ILogger _log = TViewLog.CreateLogger<TViewDeviceDatabase>();
        private static readonly object _instanceLock = new();
        private static TViewDeviceDatabase _instance;

        public static TViewDeviceDatabase Instance
        {
            get { lock (_instanceLock) return _instance ??= new TViewDeviceDatabase(); }
        }

        private const string FileName = "TViewDevices.json";

        /// <summary>UpdateDatabase runs after every poll of every device, so it writes at most this often.</summary>
        private static readonly TimeSpan SaveInterval = TimeSpan.FromSeconds(10);

        private static readonly JsonSerializerOptions _json = new()
        {
            WriteIndented = true,
            // A disconnected channel's LastReading is negative infinity.
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
            Converters = { new JsonStringEnumConverter() },
        };

        private readonly object _lock = new();
        private readonly List<TViewDBDeviceInfo> _devices;
        private readonly Dictionary<string, (Thread Thread, CancellationTokenSource Cts)> _downloadThreads = new();
        private readonly Dictionary<string, (Thread Thread, CancellationTokenSource Cts)> _refreshThreads = new();
        private DateTime _lastSave = DateTime.MinValue;

        private TViewDeviceDatabase()
        {
            string path = FilePath;
            _devices = File.Exists(path)
                ? JsonSerializer.Deserialize<List<TViewDBDeviceInfo>>(File.ReadAllText(path), _json) ?? new()
                : new();
        }

        private static string FilePath => Path.Combine(TViewServerConfigurationSys.GetConfigRoot(), FileName);

        /// <summary>
        /// Writes the records when the last write is old enough; the threads call it after every
        /// poll, and stopping them writes the last changes.
        /// </summary>
        public void UpdateDatabase()
        {
            lock (_lock)
            {
                if (DateTime.Now - _lastSave >= SaveInterval)
                    Save();
            }
        }

        /// <summary>Caller holds _lock. A record changed by a thread mid-write is written next time.</summary>
        private void Save()
        {
            try
            {
                string json = JsonSerializer.Serialize(_devices, _json);
                File.WriteAllText(FilePath + ".tmp", json);
                File.Move(FilePath + ".tmp", FilePath, true);
                _lastSave = DateTime.Now;
            }
            catch (InvalidOperationException ex)
            {
                _log.LogDebug(ex, "Device records changed while being written; retrying on the next update");
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Could not write {File}", FilePath);
            }
        }

        /// <summary>The live records, in display order.</summary>
        public List<TViewDBDeviceInfo> GetRegisteredTV2sFullInfo()
        {
            lock (_lock)
                return _devices.OrderBy(d => d.DisplayOrder).ThenBy(d => d.SerialNumber).ToList();
        }

        /// <summary>The address ("ip:port") of each registered device.</summary>
        public List<string> GetRegisteredTV2s()
        {
            lock (_lock)
                return _devices.Select(d => d.IPAddress + ":" + d.IPPort).ToList();
        }

        public bool AlreadyRegistered(string ip, int port) => RetreiveDeviceInfoByIP(ip, port) != null;

        public TViewDBDeviceInfo RetreiveDeviceInfoByIP(string ip, int port)
        {
            lock (_lock)
                return _devices.FirstOrDefault(d => d.IPAddress == ip && d.IPPort == port);
        }

        public TViewDBDeviceInfo RetrieveDeviceInfoBySerial(string serial)
        {
            lock (_lock)
                return _devices.FirstOrDefault(d => string.Equals(d.SerialNumber, serial, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Adds a device, or updates the registered one with the same serial, then starts its
        /// download thread (restarting it when the address changed). An update keeps the live
        /// record and its download progress, and takes the names, address and sensors given.
        /// </summary>
        public void RegisterDevice(TViewDBDeviceInfo device)
        {
            Thread stopped = null;
            lock (_lock)
            {
                var existing = _devices.FirstOrDefault(d => string.Equals(d.SerialNumber, device.SerialNumber, StringComparison.OrdinalIgnoreCase));
                bool restart = true;
                if (existing == null)
                {
                    device.RegisteredAt ??= DateTime.Now;
                    device.DisplayOrder = _devices.Count == 0 ? 100 : Math.Max(100, _devices.Max(d => d.DisplayOrder) + 1);
                    _devices.Add(device);
                }
                else
                {
                    restart = existing.IPAddress != device.IPAddress || existing.IPPort != device.IPPort;
                    if (!ReferenceEquals(existing, device))
                    {
                        existing.DeviceName = device.DeviceName;
                        existing.Location = device.Location;
                        existing.IPAddress = device.IPAddress;
                        existing.IPPort = device.IPPort;
                        existing.CustomEmailNote = device.CustomEmailNote;
                        MergeFromDevice(existing, device, keepNames: false);
                    }
                    device = existing;
                }
                Save();
                if (!restart && IsAlive(_downloadThreads, device.SerialNumber))
                    return;
                stopped = Detach(_downloadThreads, device.SerialNumber);
            }
            // The old thread is waited for outside the lock, since it may be in UpdateDatabase.
            stopped?.Join(StopWait);
            lock (_lock)
            {
                if (_devices.Contains(device) && !IsAlive(_downloadThreads, device.SerialNumber))
                    StartDownloadThread(device);
            }
        }

        /// <summary>Stops the device's threads and forgets it.</summary>
        public void RemoveDevice(string serial)
        {
            Thread download, refresh;
            lock (_lock)
            {
                download = Detach(_downloadThreads, serial);
                refresh = Detach(_refreshThreads, serial);
                _devices.RemoveAll(d => string.Equals(d.SerialNumber, serial, StringComparison.OrdinalIgnoreCase));
                Save();
            }
            download?.Join(StopWait);
            refresh?.Join(StopWait);
        }

        public void MoveDeviceUp(string serial) => Move(serial, -1);

        public void MoveDeviceDown(string serial) => Move(serial, +1);

        /// <summary>Swaps the device's place in the display order with its neighbour.</summary>
        private void Move(string serial, int step)
        {
            lock (_lock)
            {
                var ordered = _devices.OrderBy(d => d.DisplayOrder).ThenBy(d => d.SerialNumber).ToList();
                int i = ordered.FindIndex(d => string.Equals(d.SerialNumber, serial, StringComparison.OrdinalIgnoreCase));
                int j = i + step;
                if (i < 0 || j < 0 || j >= ordered.Count) return;
                (ordered[i], ordered[j]) = (ordered[j], ordered[i]);
                // Renumbered in the new order, so equal or missing values cannot stall a move.
                int baseOrder = Math.Min(ordered.Min(d => d.DisplayOrder), 100);
                for (int k = 0; k < ordered.Count; k++)
                    ordered[k].DisplayOrder = baseOrder + k;
                Save();
            }
        }

        /// <summary>
        /// Starts a refresh thread that re-downloads the item's time window. It works on its own
        /// copy of the device record, so the device's download thread keeps its progress.
        /// </summary>
        public void ActivateDataRefresh(TViewDBRefreshItem item)
        {
            var copy = Copy(item.device);
            var refresh = new TViewDBRefreshItem { device = copy, startTime = item.startTime, endTime = item.endTime };
            Thread previous;
            lock (_lock)
                previous = Detach(_refreshThreads, copy.SerialNumber);
            previous?.Join(StopWait);
            lock (_lock)
            {
                var cts = new CancellationTokenSource();
                var thread = new Thread(TViewService.StartRefreshThread) { IsBackground = true, Name = "TV2 refresh " + copy.SerialNumber };
                _refreshThreads[copy.SerialNumber] = (thread, cts);
                thread.Start(new RefreshThreadArgs { RefreshItem = refresh, Token = cts.Token });
            }
        }

        /// <summary>Called by the refresh thread itself when its window is done.</summary>
        public void ShutdownRefreshThread(string serial)
        {
            Thread thread;
            lock (_lock)
                thread = Detach(_refreshThreads, serial);
            if (thread != null && thread != Thread.CurrentThread)
                thread.Join(StopWait);
        }

        /// <summary>A copy of a device record, detached from the live one.</summary>
        public static TViewDBDeviceInfo Copy(TViewDBDeviceInfo device)
            => JsonSerializer.Deserialize<TViewDBDeviceInfo>(JsonSerializer.Serialize(device, _json), _json);

        /// <summary>Starts a download thread for every registered device that has none running.</summary>
        public void ActivateDownloadThreads()
        {
            lock (_lock)
            {
                foreach (var device in _devices)
                    if (!IsAlive(_downloadThreads, device.SerialNumber))
                        StartDownloadThread(device);
            }
        }

        /// <summary>Cancels every thread, waits for them, and writes the records.</summary>
        public void ShutdownAllThreads()
        {
            var stopped = new List<Thread>();
            lock (_lock)
            {
                foreach (var serial in _downloadThreads.Keys.ToList())
                    stopped.Add(Detach(_downloadThreads, serial));
                foreach (var serial in _refreshThreads.Keys.ToList())
                    stopped.Add(Detach(_refreshThreads, serial));
            }
            foreach (var thread in stopped)
                thread.Join(StopWait);
            lock (_lock)
                Save();
        }

        /// <summary>Caller holds _lock.</summary>
        private void StartDownloadThread(TViewDBDeviceInfo device)
        {
            var cts = new CancellationTokenSource();
            var thread = new Thread(TViewService.StartDownloadThread) { IsBackground = true, Name = "TV2 download " + device.SerialNumber };
            _downloadThreads[device.SerialNumber] = (thread, cts);
            thread.Start(new DownloadThreadArgs { Device = device, Token = cts.Token });
        }

        private static bool IsAlive(Dictionary<string, (Thread Thread, CancellationTokenSource Cts)> threads, string serial)
            => threads.TryGetValue(serial, out var t) && t.Thread.IsAlive;

        /// <summary>How long a stopping thread is given to finish its current request.</summary>
        private static readonly TimeSpan StopWait = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Cancels the device's thread and forgets it; returns it so the caller can wait for it
        /// once the lock is released. Caller holds _lock.
        /// </summary>
        private static Thread Detach(Dictionary<string, (Thread Thread, CancellationTokenSource Cts)> threads, string serial)
        {
            var key = threads.Keys.FirstOrDefault(k => string.Equals(k, serial, StringComparison.OrdinalIgnoreCase));
            if (key == null) return null;
            var (thread, cts) = threads[key];
            threads.Remove(key);
            cts.Cancel();
            return thread;
        }

        /// <summary>
        /// Takes what the device reports into the registered record: firmware, each sensor's
        /// store times and period and its channels' scaling. A new sensor is added (downloading
        /// from its first stored sample), one no longer reported is stamped RemovedAt, and one
        /// that comes back is active again. keepNames leaves the names given in TView alone.
        /// </summary>
        internal static void MergeFromDevice(TViewDBDeviceInfo target, TViewDBDeviceInfo reported, bool keepNames)
        {
            target.DeviceType = reported.DeviceType;
            target.Firmware = reported.Firmware;
            foreach (var s in reported.Sensors)
            {
                var known = target.Sensors.FirstOrDefault(t => t.SerialNumber == s.SerialNumber);
                if (known == null)
                {
                    if (s.LastDownload < s.FirstStored)
                        s.LastDownload = s.FirstStored;
                    target.Sensors.Add(s);
                    Services.AdminEventLog.Instance.Record("sensor_topology", "info",
                        $"Device {target.SerialNumber}: sensor {s.SerialNumber} found on port {s.PortNumber}.");
                    continue;
                }
                if (known.RemovedAt.HasValue || known.PortNumber != s.PortNumber)
                    Services.AdminEventLog.Instance.Record("sensor_topology", "info",
                        $"Device {target.SerialNumber}: sensor {s.SerialNumber} " +
                        (known.RemovedAt.HasValue ? "is back" : $"moved from port {known.PortNumber}") + $" on port {s.PortNumber}.");
                known.RemovedAt = null;
                known.PortNumber = s.PortNumber;
                if (!keepNames)
                    known.SensorName = s.SensorName;
                known.StorePeriod = s.StorePeriod;
                known.FirstStored = s.FirstStored;
                known.LastStored = s.LastStored;
                if (known.Channels.Count != s.Channels.Count)
                {
                    known.Channels = s.Channels;
                    continue;
                }
                for (int i = 0; i < s.Channels.Count; i++)
                {
                    var c = known.Channels[i];
                    var r = s.Channels[i];
                    c.ChannelType = r.ChannelType;
                    c.Bits = r.Bits;
                    c.Signed = r.Signed;
                    // A probe carries no scaling; the device check fills it in.
                    if (r.RangeMax != r.RangeMin)
                    {
                        c.MinCode = r.MinCode;
                        c.MaxCode = r.MaxCode;
                        c.RangeMin = r.RangeMin;
                        c.RangeMax = r.RangeMax;
                    }
                }
            }
            foreach (var gone in target.Sensors.Where(t => !t.RemovedAt.HasValue && reported.Sensors.All(s => s.SerialNumber != t.SerialNumber)))
            {
                gone.RemovedAt = DateTime.Now;
                Services.AdminEventLog.Instance.Record("sensor_topology", "info",
                    $"Device {target.SerialNumber}: sensor {gone.SerialNumber} on port {gone.PortNumber} is no longer reported.");
            }
        }
    }
}
