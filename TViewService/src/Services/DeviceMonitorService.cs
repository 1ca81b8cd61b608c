/*
 * Keeps a periodically refreshed list of sidebar statuses and builds full device and channel
 * snapshots on demand, both read from TViewDeviceDatabase. A thread-pool timer calls OnTick, which
 * swaps in a new Statuses list from BuildStatuses and then raises OnChange so subscribers re-read
 * it. GetSnapshot runs on the caller's thread and its result is not stored. OnSamplesStored is
 * raised only when another component calls NotifySamplesStored, and Current exposes the most
 * recently constructed instance statically.
 */
using Microsoft.Extensions.Logging;
using TViewService.Logging;

namespace TViewService.Services
{
    /*
     * DeviceMonitorService
     * Every 3 seconds, rebuilds the per-device sidebar statuses from the device
     * database and notifies subscribers. Also builds on request a snapshot of all
     * device and channel states for the Monitor UI.
     */

    public class DeviceMonitorService : IDisposable
    {
        /// <summary>
        /// Shared by all instances and used only to log the failures that the refresh and
        /// notification paths catch and swallow.
        /// </summary>
        private static readonly ILogger _log = TViewLog.CreateLogger<DeviceMonitorService>();
        private readonly List<Action> _subscribers = new();
        private readonly object _lock = new();
        private readonly Timer _timer;

        /// <summary>
        /// Assigned in the constructor, so it is null until the first instance exists and then
        /// points at whichever instance was constructed last.
        /// </summary>
        public static DeviceMonitorService? Current { get; private set; }

        /// <summary>
        /// Replaced with a new list on each successful tick rather than modified in place, so a
        /// reader holding a reference keeps a stable set; empty until the first tick, about one
        /// second after construction.
        /// </summary>
        public IReadOnlyList<DeviceStatus> Statuses { get; private set; } = Array.Empty<DeviceStatus>();

        public DeviceMonitorService()
        {
            // First tick after 1 second, then every 3 seconds; the callback runs on a thread-pool
            // thread, not the UI thread.
            _timer = new Timer(OnTick, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3));
            Current = this;
        }

        /// <summary>
        /// Raised after every tick, including ticks where BuildStatuses failed and Statuses kept
        /// its previous value.
        /// </summary>
        public event Action? OnChange;

        // Raised when a batch of samples has been written to history. The string payload is
        // the device serial that produced the batch — subscribers filter against their
        // currently-selected device.
        public event Action<string>? OnSamplesStored;

        /// <summary>
        /// An exception thrown by a subscriber is logged here and does not propagate back to the
        /// code that stored the samples.
        /// </summary>
        public void NotifySamplesStored(string deviceSerial)
        {
            try { OnSamplesStored?.Invoke(deviceSerial); }
            catch (Exception ex) { _log.LogWarning(ex, "Error notifying samples-stored subscribers"); }
        }

        /// <summary>
        /// Reads every registered device from the database on each call and returns one
        /// DeviceSnapshot per device, in the order the database returns them. Channels from all
        /// non-removed sensors go into that device's single Channels list, sensor by sensor.
        /// </summary>
        public List<DeviceSnapshot> GetSnapshot()
        {
            var registered = TViewDeviceDatabase.Instance.GetRegisteredTV2sFullInfo();
            var snapshot = new List<DeviceSnapshot>();

            foreach (var tv2 in registered)
            {
                var deviceSnapshot = new DeviceSnapshot
                {
                    SerialNumber = tv2.SerialNumber,
                    DeviceName = tv2.DeviceName,
                    Location = tv2.Location,
                    DeviceType = tv2.DeviceType,
                    Firmware = tv2.Firmware,
                    IPAddress = tv2.IPAddress,
                    IPPort = tv2.IPPort,
                    ActiveDownload = tv2.ActiveDownload,
                    IsOnline = tv2.IsOnline,
                    NeedsReboot = tv2.NeedsReboot,
                    DeviceTime = tv2.LastConnection,
                    Channels = new()
                };

                foreach (var sensor in tv2.Sensors)
                {
                    // Removed sensors contribute no channels, the same filter BuildStatuses
                    // applies.
                    if (sensor.RemovedAt.HasValue) continue;

                    for (int ch = 0; ch < sensor.Channels.Count; ch++)
                    {
                        var channel = sensor.Channels[ch];
                        // A LastReading of negative infinity or a Disconnected alarm state each
                        // make the channel disconnected, and both formatted readings then become
                        // "Disconnected".
                        bool isConnected = channel.LastReading != double.NegativeInfinity && channel.channelAlarmState != ChannelAlarmState.Disconnected;

                        var snap = new ChannelSnapshot
                        {
                            DeviceSerial = tv2.SerialNumber,
                            DeviceLocation = tv2.Location,
                            SensorName = sensor.SensorName,
                            SensorSerial = sensor.SerialNumber,
                            PortNumber = sensor.PortNumber,
                            ChannelNumber = ch,
                            ChannelType = channel.ChannelType,
                            IsConnected = isConnected,
                            DisplayUnitSuffix = channel.DisplayUnitSuffix ?? "",
                            LastReading = channel.LastReading,
                            MinAlarm = channel.MinAlarm,
                            MaxAlarm = channel.MaxAlarm,
                            MinLevelDuration = channel.MinLevelDuration,
                            MaxLevelDuration = channel.MaxLevelDuration,
                            FiveMinMax = channel.FiveMinMax,
                            FiveMinMin = channel.FiveMinMin,
                            MinMeasurement = channel.MinMeasurement,
                            MaxMeasurement = channel.MaxMeasurement,
                            AlarmState = channel.channelAlarmState,
                            AlarmEnabled = sensor.AlarmEnabled,
                            RecentReadings = channel.recentReadings?.ToList() ?? new(),
                            RecentReadingTimes = channel.recentReadingTimes?.ToList() ?? new(),
                            TimeInState = channel.timeInState,
                            FormattedReading = isConnected ? channel.FormattedReading() : "Disconnected",
                            FormattedReadingF = isConnected ? channel.FormattedReading(isFarenheit: true) : "Disconnected",
                            FormattedMinAlarm = channel.FormattedMinAlarm(false),
                            FormattedMaxAlarm = channel.FormattedMaxAlarm(false),
                            FormattedFiveMinMax = channel.FormattedFiveMinMax(false),
                            FormattedFiveMinMin = channel.FormattedFiveMinMin(false),
                            FormattedMinMeasurement = channel.FormattedMinMeasurement(false),
                            FormattedMaxMeasurement = channel.FormattedMaxMeasurement(false),
                            // Fahrenheit variants
                            FormattedMinAlarmF = channel.FormattedMinAlarm(true),
                            FormattedMaxAlarmF = channel.FormattedMaxAlarm(true),
                            FormattedFiveMinMaxF = channel.FormattedFiveMinMax(true),
                            FormattedFiveMinMinF = channel.FormattedFiveMinMin(true),
                            FormattedMinMeasurementF = channel.FormattedMinMeasurement(true),
                            FormattedMaxMeasurementF = channel.FormattedMaxMeasurement(true),
                        };

                        // Limits count as configured only when the sensor has alarms enabled and
                        // the two limits differ; for example MinAlarm = MaxAlarm = 0 leaves the
                        // channel unconfigured even with AlarmEnabled true.
                        if (sensor.AlarmEnabled && channel.MinAlarm != channel.MaxAlarm)
                        {
                            // Checks the high limit first, so a value outside both limits (when
                            // min > max) shows as HighAlert.
                            snap.FiveMinMaxColor = channel.FiveMinMax > channel.MaxAlarm ? ChannelAlarmState.HighAlert
                                : channel.FiveMinMax < channel.MinAlarm ? ChannelAlarmState.LowAlert
                                : ChannelAlarmState.Nominal;
                            // Checks the low limit first, the mirror of the line above: with
                            // MinAlarm 10 and MaxAlarm 30, a FiveMinMin of 5 gives LowAlert and 35
                            // gives HighAlert.
                            snap.FiveMinMinColor = channel.FiveMinMin < channel.MinAlarm ? ChannelAlarmState.LowAlert
                                : channel.FiveMinMin > channel.MaxAlarm ? ChannelAlarmState.HighAlert
                                : ChannelAlarmState.Nominal;
                            // GetAlarmStatus and AlarmStatusText return "Alarms not configured"
                            // unless this is true.
                            snap.AlarmsConfigured = true;

                            // Plottability — whether neither alarm limit is an implausible
                            // reading for this channel.
                            snap.AlarmsPlottable =
                                !TViewDownloadThread.IsImplausibleReading(channel, channel.MinAlarm) &&
                                !TViewDownloadThread.IsImplausibleReading(channel, channel.MaxAlarm);
                        }
                        else
                        {
                            // Without configured limits both five-minute cells stay Nominal, so no
                            // colour flags appear.
                            snap.FiveMinMaxColor = ChannelAlarmState.Nominal;
                            snap.FiveMinMinColor = ChannelAlarmState.Nominal;
                            // AlarmsPlottable is not assigned on this path and keeps its default
                            // of false.
                            snap.AlarmsConfigured = false;
                        }

                        deviceSnapshot.Channels.Add(snap);
                    }
                }

                snapshot.Add(deviceSnapshot);
            }

            return snapshot;
        }

        // Builds the per-device sidebar status from the database on the background
        // thread — no channel/network work, just DB reads.
        private static List<DeviceStatus> BuildStatuses()
        {
            var statuses = new List<DeviceStatus>();
            // Re-reads the full device list on every tick and yields one DeviceStatus per
            // registered device.
            foreach (var tv2 in TViewDeviceDatabase.Instance.GetRegisteredTV2sFullInfo())
            {
                int withoutAlarms = 0;
                foreach (var sensor in tv2.Sensors)
                {
                    if (sensor.RemovedAt.HasValue) continue;
                    // Same connection test GetSnapshot applies per channel; one connected channel
                    // is enough for the sensor to count as connected.
                    bool connected = sensor.Channels.Any(c => c.LastReading != double.NegativeInfinity && c.channelAlarmState != ChannelAlarmState.Disconnected);
                    // Alarms are judged per sensor here: one channel with distinct limits marks
                    // the whole sensor as alarmed, whereas GetSnapshot decides AlarmsConfigured
                    // channel by channel.
                    bool alarmed = sensor.AlarmEnabled && sensor.Channels.Any(c => c.MinAlarm != c.MaxAlarm);
                    // Example: a live sensor with AlarmEnabled true but every channel's MinAlarm
                    // equal to its MaxAlarm is counted, while a sensor with no connected channel
                    // never is.
                    if (connected && !alarmed) withoutAlarms++;
                }
                statuses.Add(new DeviceStatus(tv2.SerialNumber, tv2.DeviceName, tv2.IsOnline, withoutAlarms));
            }
            return statuses;
        }

        // Background-thread tick: pre-compute the sidebar statuses off the UI
        // thread, then notify subscribers (which re-read Statuses during render).
        private void OnTick(object? state)
        {
            // Statuses is assigned only after the whole list is built, so a failure part-way
            // leaves the previous list in place.
            try { Statuses = BuildStatuses(); }
            catch (Exception ex) { _log.LogWarning(ex, "Error building sidebar device statuses"); }

            // Raised even when the build failed, so subscribers re-render with the last good
            // statuses.
            try { OnChange?.Invoke(); }
            catch (Exception ex) { _log.LogWarning(ex, "Error notifying monitor subscribers"); }
        }

        public void Dispose()
        {
            // Stops the refresh timer; Statuses keeps its last value.
            _timer?.Dispose();
        }
    }
}
