using TViewService.Logging;

namespace TViewService.Services
{
    public class AlarmService
    {
        private static readonly Microsoft.Extensions.Logging.ILogger _log = TViewLog.CreateLogger<AlarmService>();

        /// <summary>
        /// Returns an empty list for an unknown serial. Otherwise it returns device, sensor and
        /// channel alarms merged into one list, newest first by AlarmTime.
        /// </summary>
        public List<AlarmViewItem> GetAlarms(string deviceSerial,
            TempUnit userTempUnit = TempUnit.F,
            PressureUnit userPressureUnit = PressureUnit.inH2O)
        {
            var items = new List<AlarmViewItem>();
            var device = TViewAlarmDatabase.Instance.GetDevice(deviceSerial);
            if (device == null) return items;

            // Pull live device info so we can resolve each channel's
            // display unit (ChannelInfo.DisplayUnitSuffix). The alarm
            // row's sensorSerial + channelNumber are the lookup key; the
            // resolved unit decides how the alarm's value is formatted.
            var liveDevice = TViewDeviceDatabase.Instance
                .RetrieveDeviceInfoBySerial(deviceSerial);
            // The channel number is used as a zero-based index into the sensor's channel list. A
            // missing sensor or channel leaves the suffix null, so the user's preference decides.
            bool IsSensorFahrenheit(string sensorSerial, int channelNumber)
            {
                var ch = liveDevice?.Sensors
                    ?.FirstOrDefault(s => s.SerialNumber == sensorSerial)
                    ?.Channels
                    ?.ElementAtOrDefault(channelNumber);
                // Per-channel suffix wins; if blank, fall through to the user's
                // global preference.
                return UnitConversion.ResolveTempUnit(userTempUnit,
                    ch?.DisplayUnitSuffix) == TempUnit.F;
            }

            // Device alarms
            foreach (var da in device.deviceAlarmList)
            {
                // Device-level rows use -1 for port and channel and carry no reading, so in
                // CollapseCycles' fallback they all share the tuple (serial, "", -1).
                items.Add(new AlarmViewItem
                {
                    AlarmId = da.uniqueID,
                    DeviceSerial = da.deviceSerial,
                    DeviceName = da.deviceName,
                    SensorSerial = "",
                    SensorName = "",
                    PortNumber = -1,
                    ChannelNumber = -1,
                    ChannelType = null,
                    AlarmTime = da.alarmTime,
                    AlarmType = da.alarmType,
                    AlarmTypeDisplay = AlarmTypeShortName.ToFriendlyString(da.alarmType) ?? da.alarmType.ToString(),
                    Source = "Device",
                    Reading = "",
                    AlarmSetting = "",
                    Acknowledged = da.acknowledged,
                    AcknowledgedTime = da.acknowledgedTime,
                    FromDownload = da.fromDownload,
                    Hidden = da.hidden,
                    Comment = da.comment ?? "",
                    CommentDraft = da.comment ?? "",
                    LastReviewedBy = da.lastReviewedBy ?? "",
                    LastReviewedAt = da.lastReviewedAt,
                    CommentHistory = da.commentHistory ?? new(),
                });
            }

            // Sensor alarms
            foreach (var sl in device.sensorList)
            {
                // Sensor-level alarms (e.g. SensorNotResponding).
                foreach (var sa in sl.sensorAlarmList)
                {
                    // Sensor-level rows carry no comment fields and no CycleId, so they keep the
                    // AlarmViewItem defaults. Their channel number is -1, like the device-level
                    // rows, so they share no pairing tuple with a channel's alarms.
                    items.Add(new AlarmViewItem
                    {
                        AlarmId = sa.uniqueID,
                        DeviceSerial = sa.deviceSerial,
                        DeviceName = sa.deviceName,
                        SensorSerial = sa.sensorSerial,
                        SensorName = sa.sensorName,
                        PortNumber = sa.portNumber,
                        ChannelNumber = -1,
                        ChannelType = null,
                        AlarmTime = sa.alarmTime,
                        AlarmType = sa.alarmType,
                        AlarmTypeDisplay = AlarmTypeShortName.ToFriendlyString(sa.alarmType) ?? sa.alarmType.ToString(),
                        Source = $"Sensor: {sa.sensorName}",
                        Reading = "",
                        AlarmSetting = "",
                        Acknowledged = sa.acknowledged,
                        AcknowledgedTime = sa.acknowledgedTime,
                        FromDownload = sa.fromDownload,
                        Hidden = sa.hidden,
                    });
                }

                foreach (var cl in sl.channelList)
                {
                    foreach (var ca in cl.alarmList)
                    {
                        // Only channel alarms carry a CycleId from storage, so they are the only
                        // rows pass 1 of CollapseCycles can pair by id.
                        items.Add(new AlarmViewItem
                        {
                            AlarmId = ca.uniqueID,
                            DeviceSerial = ca.deviceSerial,
                            DeviceName = ca.deviceName,
                            SensorSerial = ca.sensorSerial,
                            SensorName = ca.sensorName,
                            PortNumber = ca.portNumber,
                            ChannelNumber = ca.channelNumber,
                            ChannelType = ca.channelType,
                            AlarmTime = ca.alarmTime,
                            AlarmType = ca.alarmType,
                            AlarmTypeDisplay = AlarmTypeShortName.ToFriendlyString(ca.alarmType) ?? ca.alarmType.ToString(),
                            Source = $"{ca.sensorName}: {ca.channelType}",
                            Reading = ca.FormattedReading(IsSensorFahrenheit(ca.sensorSerial, ca.channelNumber)),
                            AlarmSetting = ca.AlarmSettings(IsSensorFahrenheit(ca.sensorSerial, ca.channelNumber)),
                            Acknowledged = ca.acknowledged,
                            AcknowledgedTime = ca.acknowledgedTime,
                            FromDownload = ca.fromDownload,
                            Hidden = ca.hidden,
                            Comment = ca.comment ?? "",
                            CommentDraft = ca.comment ?? "",
                            LastReviewedBy = ca.lastReviewedBy ?? "",
                            LastReviewedAt = ca.lastReviewedAt,
                            CommentHistory = ca.commentHistory ?? new(),
                            CycleId = ca.cycleId
                        });
                    }
                }
            }

            // Sorting happens after all three sources are merged, so device, sensor and channel
            // alarms interleave by time.
            return items.OrderByDescending(a => a.AlarmTime).ToList();
        }

        /// <summary>
        /// Collapse {entry, stop} alarm event pairs into
        /// a single row per alarm cycle, listed at its entry, flagged
        /// InProgress until the matching stop arrives.
        ///
        /// Rows carrying a CycleId are paired by that id. Rows without one
        /// fall back to pairing on (device, sensor, channel): each stop
        /// closes the most recent open entry of that tuple, and a newer
        /// entry on the same tuple marks an older still-open one as
        /// Superseded.
        ///
        /// When currentlyAlarming is given, open entries whose tuple the
        /// device no longer reports as alarming are marked Superseded.
        ///
        /// Stop rows that closed a cycle are dropped from the result; the
        /// input order is kept.
        /// </summary>
        public static List<AlarmViewItem> CollapseCycles(
            List<AlarmViewItem> input,
            HashSet<(string DeviceSerial, string SensorSerial, int ChannelNumber)> currentlyAlarming = null)
        {
            // A null input yields a new empty list. A non-empty input has its rows changed in
            // place, because EndTime, EndAlarmId and Superseded are set on the caller's objects.
            if (input == null || input.Count == 0) return input ?? new();

            // Process oldest-first so each stop pairs with its immediate
            // predecessor entry. The returned list keeps the input order.
            var ordered = input.OrderBy(a => a.AlarmTime).ToList();
            // Shared by all passes. It holds both paired stop rows and duplicate CycleId entries,
            // and everything in it is filtered out of the result at the end.
            var claimedEndIds = new HashSet<string>();

            // Pairing pass 1: stamp CycleId-matched stops onto their entry.
            var entriesByCycle = new Dictionary<string, AlarmViewItem>();
            foreach (var row in ordered)
            {
                if (string.IsNullOrEmpty(row.CycleId)) continue;
                // Only the two start types can own a cycle. Any other row with a CycleId is
                // considered only as a possible stop in the next loop.
                if (row.AlarmType != AlarmType.AlarmStart0 &&
                    row.AlarmType != AlarmType.AlarmStart1)
                    continue;
                // First (CycleId) entry wins — there should only be one
                // entry per cycle, but if a duplicate slips in (replay?),
                // keep the earliest.
                if (!entriesByCycle.TryGetValue(row.CycleId, out var existing))
                    entriesByCycle[row.CycleId] = row;
                else
                {
                    // Mark the duplicate for removal so it doesn't render
                    // alongside the canonical entry.
                    claimedEndIds.Add(row.AlarmId);
                }
            }
            // Any number of stops with the same CycleId match one entry; the latest one overwrites
            // EndTime, and every such stop is removed from the result.
            foreach (var row in ordered)
            {
                if (string.IsNullOrEmpty(row.CycleId)) continue;
                bool isStop =
                    row.AlarmType == AlarmType.AlarmEnd0 ||
                    row.AlarmType == AlarmType.AlarmEnd1 ||
                    // AlarmType.UserEndedAlarm also closes a cycle.
                    row.AlarmType == AlarmType.UserEndedAlarm;
                // A stop whose CycleId has no entry in the input stays in the list as its own row.
                if (isStop && entriesByCycle.TryGetValue(row.CycleId, out var entry))
                {
                    entry.EndTime      = row.AlarmTime;
                    entry.EndAlarmId   = row.AlarmId;
                    entry.PairedEndAlarmType = row.AlarmType;
                    claimedEndIds.Add(row.AlarmId);
                }
            }

            // Pairing pass 2: rows without a CycleId pair on the
            // (device, sensor, channel) tuple. Oldest-first iteration makes
            // each stop close the immediately preceding open entry.
            var lastEntryByKey = new Dictionary<(string dev, string sns, int ch), AlarmViewItem>();
            foreach (var row in ordered)
            {
                // Rows with a CycleId never take part in tuple pairing, even when their id found
                // no partner in pass 1.
                if (!string.IsNullOrEmpty(row.CycleId)) continue;
                bool isEntry =
                    row.AlarmType == AlarmType.AlarmStart0 ||
                    row.AlarmType == AlarmType.AlarmStart1;
                bool isStop =
                    row.AlarmType == AlarmType.AlarmEnd0 ||
                    row.AlarmType == AlarmType.AlarmEnd1 ||
                    row.AlarmType == AlarmType.UserEndedAlarm;
                if (!isEntry && !isStop) continue;
                // Null serials become "", so a row with a null serial and one with an empty serial
                // share a tuple.
                var key = (row.DeviceSerial ?? "", row.SensorSerial ?? "",
                           row.ChannelNumber);
                if (isEntry)
                {
                    // A newer entry on the same tuple supersedes an older
                    // one that never received its stop.
                    if (lastEntryByKey.TryGetValue(key, out var previous))
                        previous.Superseded = true;
                    // Duplicate entries in this pass are not removed, unlike in pass 1; each
                    // becomes its own row, and only the newest can be closed.
                    lastEntryByKey[key] = row;
                }
                else if (lastEntryByKey.TryGetValue(key, out var entry))
                {
                    entry.EndTime      = row.AlarmTime;
                    entry.EndAlarmId   = row.AlarmId;
                    entry.PairedEndAlarmType = row.AlarmType;
                    claimedEndIds.Add(row.AlarmId);
                    // Removing the key means a second stop right after is not paired again and
                    // stays visible.
                    lastEntryByKey.Remove(key);
                }
            }

            // Pairing pass 3: open entries the device no longer reports as
            // alarming are superseded. When currentlyAlarming is null
            // (caller didn't query), this pass is a no-op.
            if (currentlyAlarming != null)
            {
                // Walks input rather than ordered; both lists hold the same objects, so the marks
                // from passes 1 and 2 are visible here.
                foreach (var entry in input)
                {
                    // Entries already closed or superseded are skipped; only open cycle starts are
                    // checked against the device's live state.
                    if (entry.EndTime.HasValue || entry.Superseded) continue;
                    bool isCycleEntry =
                        entry.AlarmType == AlarmType.AlarmStart0 ||
                        entry.AlarmType == AlarmType.AlarmStart1;
                    if (!isCycleEntry) continue;
                    var key = (entry.DeviceSerial ?? "", entry.SensorSerial ?? "", entry.ChannelNumber);
                    // An empty but non-null set marks every open entry superseded, which differs
                    // from passing null.
                    if (!currentlyAlarming.Contains(key))
                        entry.Superseded = true;
                }
            }

            // Filter out the stop rows that got paired as cycle ends.
            return input.Where(a => !claimedEndIds.Contains(a.AlarmId)).ToList();
        }

        /// <summary>
        /// Apply Note / Hide / Unhide / Acknowledge updates. Returns
        /// (succeeded, total) — caller can show a status banner like
        /// "2 succeeded, 1 failed" when batches partially fail.
        /// </summary>
        public (int Succeeded, int Total) SubmitEdits(List<AlarmEditItem> edits)
        {
            // Throws on a null list; an empty list skips the database and reports (0, 0).
            if (edits.Count == 0) return (0, 0);
            return TViewAlarmDatabase.Instance.UpdateAlarmLists(edits);
        }

        public List<DeviceAlarmSummary> GetDevicesWithAlarms()
        {
            var devices = TViewDeviceDatabase.Instance.GetRegisteredTV2sFullInfo();
            var summaries = new List<DeviceAlarmSummary>();
            foreach (var d in devices)
            {
                // CollapseCycles pairs cycle stops with
                // their entry; filter Hidden afterwards.
                var alarms = CollapseCycles(GetAlarms(d.SerialNumber))
                    .Where(a => !a.Hidden)
                    .ToList();
                summaries.Add(new DeviceAlarmSummary
                {
                    SerialNumber = d.SerialNumber,
                    DeviceName = d.DeviceName,
                    Location = d.Location,
                    TotalAlarms = alarms.Count,
                    UnacknowledgedAlarms = alarms.Count(a => !a.Acknowledged)
                });
            }
            return summaries;
        }
    }

    public class AlarmViewItem
    {
        public string AlarmId { get; set; }
        public string DeviceSerial { get; set; }
        public string DeviceName { get; set; }
        public string SensorSerial { get; set; }
        public string SensorName { get; set; }
        public int PortNumber { get; set; }
        public int ChannelNumber { get; set; }
        public TViewDeviceChannelType? ChannelType { get; set; }
        public DateTime AlarmTime { get; set; }
        public AlarmType AlarmType { get; set; }
        public string AlarmTypeDisplay { get; set; }
        public string Source { get; set; }
        public string Reading { get; set; }
        public string AlarmSetting { get; set; }
        public bool Acknowledged { get; set; }
        public DateTime AcknowledgedTime { get; set; }
        public bool FromDownload { get; set; }
        public bool Hidden { get; set; }

        // Collapsed cycle metadata. Cycle entry rows
        // stash the stop alarm's identity/timestamp here so the UI can
        // render an "End" column. AlarmTime stays at the entry. Stop rows
        // are dropped from the collapsed list.
        public DateTime? EndTime { get; set; }
        /// <summary>
        /// Set together with EndTime and PairedEndAlarmType; all three stay null for rows left
        /// unpaired.
        /// </summary>
        public string    EndAlarmId { get; set; }

        // AlarmType of the stop row that closed this
        // cycle (when EndAlarmId is set).
        public AlarmType? PairedEndAlarmType { get; set; }

        // Set by AlarmService.CollapseCycles when an open cycle entry was
        // replaced by a newer entry or is no longer reported as alarming.
        public bool Superseded { get; set; }

        // Correlation id shared by a cycle's entry and stop
        // rows. AlarmService pairs via this field and falls back to
        // matching on device, sensor and channel where it is missing.
        public string CycleId { get; set; }

        /// <summary>
        /// True if this alarm is a cycle-start row, no matching stop row
        /// has been received yet and it hasn't been superseded.
        /// </summary>
        public bool InProgress =>
            (AlarmType == AlarmType.AlarmStart0
             || AlarmType == AlarmType.AlarmStart1)
            && !EndTime.HasValue
            && !Superseded;

        // Operator review audit trail.
        // CommentHistory is the append-only log (oldest first). Populated
        // by AlarmService.GetAlarms().
        public string                          Comment { get; set; }         = "";
        public string                          LastReviewedBy { get; set; }  = "";
        /// <summary>
        /// Defaults to DateTime.MinValue when the stored value carries no review.
        /// </summary>
        public DateTime                        LastReviewedAt { get; set; }
        public List<AlarmCommentHistoryEntry>  CommentHistory { get; set; }  = new();

        /// <summary>
        /// Row-local comment textarea content, staged here before the user
        /// saves. Initialised from Comment when the alarms list loads.
        /// </summary>
        public string CommentDraft { get; set; } = "";

        /// <summary>
        /// Row-local expanded state of the operator notes panel.
        /// </summary>
        public bool Expanded { get; set; }

        /// <summary>
        /// Row-local "the operator has typed something different from
        /// what was saved" flag.
        /// </summary>
        public bool CommentEdited { get; set; }

        // Transient intent flags for the Acknowledge/Hide
        // checkboxes.
        public bool MarkedAcknowledge { get; set; }
        public bool MarkedHide { get; set; }
        public bool MarkedUnhide { get; set; }
    }

    public class DeviceAlarmSummary
    {
        public string SerialNumber { get; set; }
        public string DeviceName { get; set; }
        public string Location { get; set; }
        public int TotalAlarms { get; set; }
        public int UnacknowledgedAlarms { get; set; }
    }
}
