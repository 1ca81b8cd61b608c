/*
 * Builds and sends alarm e-mails. NotifyAlarm handles one alarm: it checks the in-memory start
 * dedup, gathers recipients, writes the subject and body from the device record, the alarm text
 * and any notes, sends, and then records the send time for starts. NotifyMissedAlarms puts a batch
 * of alarms into a single message for everyone who takes any of them. Recipients merges users,
 * filtered by their notification switch, device scope and opt-ins, with device contacts judged by
 * ContactTakes. Both public methods log and swallow any exception.
 */
using Microsoft.Extensions.Logging;
using TViewService.Logging;

namespace TViewService
{
    /// <summary>
    /// Turns alarms into e-mails. Recipients are the users who take the alarm's device, sensor
    /// and category (the Preferences page) and the device's notification contacts whose settings
    /// take it. An alarm start is not mailed again for the same device and alarm type within the
    /// dedup window, when dedup is on. Sending goes through <see cref="TViewEmailService"/>.
    /// </summary>
    public class TViewAlarmNotifificationService
    {
        private static readonly ILogger _log = TViewLog.CreateLogger<TViewAlarmNotifificationService>();
        private static readonly object _instanceLock = new();
        private static TViewAlarmNotifificationService _instance;

        /// <summary>
        /// Lazily created singleton; the lock gives racing first callers the same instance.
        /// </summary>
        public static TViewAlarmNotifificationService Instance
        {
            get { lock (_instanceLock) return _instance ??= new TViewAlarmNotifificationService(); }
        }

        /// <summary>When an alarm start was last mailed, per (device, alarm type).</summary>
        private readonly Dictionary<(string Device, AlarmType Type), DateTime> _lastStartSent = new();

        /// <summary>
        /// The Preferences page's category for an alarm type: null for device-level events (AC
        /// power, review), which users take through their own switches.
        /// </summary>
        private static string Category(AlarmType type) => type switch
        {
            AlarmType.AlarmStart0 or AlarmType.AlarmStart1 => "alarm_start",
            AlarmType.AlarmEnd0 or AlarmType.AlarmEnd1 => "alarm_end",
            AlarmType.UserEndedAlarm => "alarm_ack",
            AlarmType.AlertLow or AlarmType.AlertHigh => "alert",
            AlarmType.SensorDisconnect => "disconnect",
            _ => null,
        };

        public void NotifyAlarm(TViewDBAlarm alarm)
        {
            try
            {
                // The SMTP settings are read on every call, so changes to the dedup window or
                // units apply to the next alarm.
                var config = TViewServerConfigurationSys.Instance.SMTPEmailConfig;
                bool isStart = alarm.alarmType is AlarmType.AlarmStart0 or AlarmType.AlarmStart1;
                // The dedup key is device and type only, so within the window a start on any
                // sensor or channel of that device is suppressed. A missing serial is keyed as "".
                var key = (alarm.deviceSerial ?? "", alarm.alarmType);
                lock (_lastStartSent)
                {
                    // Only starts are checked, and only when dedup is on. For example, with a
                    // 12-hour window and a start mailed at 09:00, a start at 15:00 (6 hours later)
                    // is suppressed, while one at 22:00 (13 hours later) is sent.
                    if (isStart && config.DedupEnabled && _lastStartSent.TryGetValue(key, out var sent)
                        && DateTime.Now - sent < TimeSpan.FromHours(config.DedupWindowHours))
                    {
                        _log.LogInformation("Alarm e-mail for {Device} {Type} suppressed: one was sent at {Sent}", alarm.deviceSerial, alarm.alarmType, sent);
                        return;
                    }
                }

                var recipients = Recipients(alarm);
                // Returning here leaves the send time unrecorded, so the next start on this device
                // is not suppressed.
                if (recipients.Count == 0)
                    return;

                // May return null for an unknown serial; DeviceName, AlarmText and Notes all
                // accept a null device.
                var device = TViewDeviceDatabase.Instance.RetrieveDeviceInfoBySerial(alarm.deviceSerial);
                // Falls back to the enum name when there is no friendly name.
                string what = AlarmTypeShortName.ToFriendlyString(alarm.alarmType) ?? alarm.alarmType.ToString();
                string where = alarm is TViewDBSensorAlarmInstance s ? $"{DeviceName(alarm, device)} / {s.sensorName}" : DeviceName(alarm, device);
                string subject = $"TView: {what} — {where}";
                // The body holds the alarm text, a blank line, the device line (with its location
                // when set), the device-clock time, and then any notes.
                string body = string.Join(Environment.NewLine, new[]
                {
                    AlarmText(alarm, device, config),
                    "",
                    $"Device: {DeviceName(alarm, device)} ({alarm.deviceSerial})" + (string.IsNullOrWhiteSpace(device?.Location) ? "" : $", {device.Location}"),
                    $"Time (device clock): {alarm.alarmTime:yyyy-MM-dd HH:mm:ss}",
                }.Concat(Notes(device, config)));

                // The send time is recorded only after SendAlarmEmail returns; if sending throws,
                // the catch skips the record and the next start is mailed.
                TViewEmailService.Instance.SendAlarmEmail(subject, body, recipients);
                if (isStart)
                    lock (_lastStartSent)
                        _lastStartSent[key] = DateTime.Now;
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Alarm e-mail for {Device} {Type} failed", alarm.deviceSerial, alarm.alarmType);
            }
        }

        /// <summary>
        /// One e-mail for the alarms recorded while the device was not reporting, to everyone who
        /// takes at least one of them.
        /// </summary>
        public void NotifyMissedAlarms(string deviceSerial, string deviceName, DateTime from, DateTime to, List<TViewDBAlarm> alarms)
        {
            try
            {
                // The union of each alarm's recipients, merged without regard to case. No dedup
                // window applies to this message.
                var recipients = alarms.SelectMany(Recipients).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (recipients.Count == 0)
                    return;
                var config = TViewServerConfigurationSys.Instance.SMTPEmailConfig;
                var device = TViewDeviceDatabase.Instance.RetrieveDeviceInfoBySerial(deviceSerial);
                string name = string.IsNullOrWhiteSpace(deviceName) ? deviceSerial : deviceName;
                var lines = new List<string>
                {
                    $"{name} ({deviceSerial}) was not reporting from {from:yyyy-MM-dd HH:mm} to {to:yyyy-MM-dd HH:mm} (device clock).",
                    $"These {alarms.Count} alarm(s) were recorded by the device in that time:",
                    "",
                };
                // One line per alarm in time order: its device-clock time, then its text.
                lines.AddRange(alarms.OrderBy(a => a.alarmTime).Select(a => $"{a.alarmTime:yyyy-MM-dd HH:mm:ss}  {AlarmText(a, device, config)}"));
                lines.AddRange(Notes(device, config));
                TViewEmailService.Instance.SendAlarmEmail($"TView: {alarms.Count} alarm(s) while {name} was not reporting",
                    string.Join(Environment.NewLine, lines), recipients);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Missed-alarm e-mail for {Device} failed", deviceSerial);
            }
        }

        /// <summary>
        /// Prefers the device record's name, then the name stored on the alarm, then the serial.
        /// </summary>
        private static string DeviceName(TViewDBAlarm alarm, TViewDBDeviceInfo device)
            => !string.IsNullOrWhiteSpace(device?.DeviceName) ? device.DeviceName
             : !string.IsNullOrWhiteSpace(alarm.deviceName) ? alarm.deviceName : alarm.deviceSerial;

        /// <summary>The alarm's own text, with a channel reading in the e-mail units.</summary>
        private static string AlarmText(TViewDBAlarm alarm, TViewDBDeviceInfo device, SMTPEmailConfig config)
        {
            // Non-channel alarms use their own ToString.
            if (alarm is not TViewDBChannelAlarmInstance ca)
                return alarm.ToString();
            // The channel's configuration is found by sensor serial and then by list position
            // equal to channelNumber. It is null when either is missing, and the unit resolvers
            // then receive null.
            var channel = device?.Sensors.FirstOrDefault(s => s.SerialNumber == ca.sensorSerial)?.Channels.ElementAtOrDefault(ca.channelNumber);
            bool fahrenheit = UnitConversion.ResolveTempUnit(config.EmailTempUnit, channel) == TempUnit.F;
            string reading = ca.FormattedReading(fahrenheit);
            // For pressure channels the reading is replaced by a value converted to the configured
            // pressure unit, while ExportString still takes only the temperature choice.
            if (ca.channelType == TViewDeviceChannelType.PRESSURE)
            {
                var unit = UnitConversion.ResolvePressureUnit(config.EmailPressureUnit, channel);
                reading = string.Format(UnitConversion.GetPressureFormatString(unit), UnitConversion.ConvertPressure(ca.sample, unit))
                          + UnitConversion.GetPressureUnitLabel(unit);
            }
            return $"Sensor {ca.sensorName} (port {ca.portNumber}): {ca.ExportString(fahrenheit)} Reading: {reading}.";
        }

        /// <summary>
        /// Each note starts with a line break, so after the join a blank line separates it from the
        /// text above.
        /// </summary>
        private static IEnumerable<string> Notes(TViewDBDeviceInfo device, SMTPEmailConfig config)
        {
            if (!string.IsNullOrWhiteSpace(device?.CustomEmailNote))
                yield return Environment.NewLine + device.CustomEmailNote;
            if (!string.IsNullOrWhiteSpace(config.GlobalEmailNote))
                yield return Environment.NewLine + config.GlobalEmailNote;
        }

        /// <summary>The addresses that take this alarm.</summary>
        private static List<string> Recipients(TViewDBAlarm alarm)
        {
            var addresses = new List<string>();
            // null for AC power, review and any other type without a Preferences category.
            string category = Category(alarm.alarmType);
            var sensor = alarm as TViewDBSensorAlarmInstance;
            var users = TViewUserDatabase.Instance;
            foreach (var user in users.GetAllUsers())
            {
                if (!user.NotificationsEnabled) continue;
                // Admins skip the scope check. For other users, a null scope means no device
                // restriction.
                if (user.Role != "Admin")
                {
                    var scope = users.GetVisibleDevices(user.UniqueID);
                    if (scope != null && !scope.Contains(alarm.deviceSerial)) continue;
                }
                // A sensor or channel alarm with a category needs the user's opt-in for that
                // sensor serial and category. Every other alarm reaches users only when it is ACOn
                // or ACOff and the user has NotifyOnACPower set. A LastReview alarm, for example,
                // goes to no user and only to contacts whose Review switch is on.
                bool takes = sensor != null && category != null
                    ? users.GetUserSensorCategoryOptIns(user.UniqueID).Contains((sensor.sensorSerial, category))
                    : (alarm.alarmType is AlarmType.ACOn or AlarmType.ACOff) && user.NotifyOnACPower;
                if (!takes) continue;
                addresses.Add(user.Email);
                // SecondaryEmail may be null or blank; such entries are dropped by the filter at
                // the end.
                addresses.Add(user.SecondaryEmail);
            }

            // A device without a notification entry contributes no contacts.
            var contacts = TViewDeviceNotificationDatabase.Instance.GetEntryBySerial(alarm.deviceSerial)?.contactList ?? new();
            foreach (var contact in contacts)
                if (ContactTakes(contact, alarm))
                    addresses.Add(contact.ContactEmail);

            // Blank addresses are removed, and addresses that differ only in case are kept once.
            return addresses.Where(a => !string.IsNullOrWhiteSpace(a)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>A contact's switches for the alarm's device, sensor or channel.</summary>
        private static bool ContactTakes(TV2ContactNotificationSettings contact, TViewDBAlarm alarm)
        {
            // AC and review types are settled by the contact's device-wide switches before any
            // sensor lookup, whatever kind of alarm carries them.
            switch (alarm.alarmType)
            {
                case AlarmType.ACOn: return contact.ACOn;
                case AlarmType.ACOff: return contact.ACOff;
                case AlarmType.LastReview: return contact.Review;
            }
            if (alarm is not TViewDBSensorAlarmInstance sa)
                return false;
            // The contact's settings for this sensor, matched by serial; without them the contact
            // takes nothing from this sensor.
            var sensor = contact.sensorNofificationList.FirstOrDefault(s => s.SerialNumber == sa.sensorSerial);
            if (sensor == null)
                return false;
            if (alarm.alarmType == AlarmType.SensorDisconnect)
                return sensor.SensorDisconnect;
            if (alarm is not TViewDBChannelAlarmInstance ca)
                return false;
            // Channel settings are found by list position equal to channelNumber.
            var channel = sensor.channelNofificationList.ElementAtOrDefault(ca.channelNumber);
            // For a start, a sample at or above maxAlarm is treated as high: with maxAlarm 8.0, a
            // sample of 8.3 uses AlarmHighStart and 1.5 uses AlarmLowStart. An end is taken when
            // either stop switch is on.
            return channel != null && alarm.alarmType switch
            {
                AlarmType.AlertLow => channel.AlertLow,
                AlarmType.AlertHigh => channel.AlertHigh,
                AlarmType.AlarmStart0 or AlarmType.AlarmStart1 => ca.sample >= ca.maxAlarm ? channel.AlarmHighStart : channel.AlarmLowStart,
                AlarmType.AlarmEnd0 or AlarmType.AlarmEnd1 or AlarmType.UserEndedAlarm => channel.AlarmHighStop || channel.AlarmLowStop,
                _ => false,
            };
        }
    }
}
