/*
 * Persists alarms in the alarms and alarm_comments tables and reads them back as a per-device
 * tree. Every write method takes _writeLock and opens its own connection, so inserts, cycle
 * lookups and edits run one at a time within this process; reads open a connection without taking
 * the lock. Insert serves both the live path and the download path. It assigns a channel alarm's
 * cycle through CycleFor on the same connection and transaction, then inserts with OR IGNORE, so a
 * repeated downloaded event adds no row. GetDevice loads comment history first and then builds the
 * tree row by row through Read, leaving archived rows out.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using TViewService.Logging;

namespace TViewService
{
    /// <summary>
    /// The alarms of every device, in the configuration database (tables alarms and
    /// alarm_comments). Live alarms are stored as they happen; alarms decoded from a download
    /// are stored once per stored event however often it is downloaded. A channel alarm start
    /// opens a cycle and the next end on the same channel from the same source closes it with the
    /// same cycleId. A removed device's alarms are archived, and restored when its serial is
    /// registered again.
    /// </summary>
    public class TViewAlarmDatabase
    {
        /// <summary>
        /// Used only to log edits that throw in UpdateAlarmLists.
        /// </summary>
        private static readonly ILogger _log = TViewLog.CreateLogger<TViewAlarmDatabase>();
        private static readonly object _instanceLock = new();
        private static TViewAlarmDatabase _instance;

        public static TViewAlarmDatabase Instance
        {
            // Lazily created singleton; the lock gives racing first callers the same instance.
            get { lock (_instanceLock) return _instance ??= new TViewAlarmDatabase(); }
        }

        /// <summary>Writes are serialized, so a cycle is never opened or closed twice.</summary>
        private readonly object _writeLock = new();

        /// <summary>
        /// This order fixes the reader indexes used in Read: unique_id is 0, channel_type 8,
        /// alarm_type 9, cycle_id 24, and GetDevice appends kind as 25. Adding or reordering a
        /// column means changing Read's indexes and Insert's VALUES list together.
        /// </summary>
        private const string Columns = @"unique_id, kind, device_serial, device_name, sensor_serial, sensor_name, port_number,
            channel_number, channel_type, alarm_type, alarm_time, from_download, sample, min_alarm, max_alarm,
            min_level_duration, max_level_duration, relay_duration, acknowledged, acknowledged_time, hidden,
            comment, last_reviewed_at, last_reviewed_by, cycle_id";

        /// <summary>Stores a live alarm.</summary>
        public void AddAlarm(TViewDBAlarm alarm)
        {
            // The live path passes no transaction, so the cycle lookup and the insert each run in
            // autocommit. The lock keeps other writes made through this class from slipping in
            // between them.
            lock (_writeLock)
            {
                using var conn = SqliteDatabase.Instance.GetConnection();
                Insert(conn, null, alarm);
            }
        }

        /// <summary>
        /// Stores the alarms decoded from a download and returns those that were new; an event
        /// already stored by an earlier download of the same range is left out.
        /// </summary>
        public List<TViewDBAlarm> AddAlarms(List<TViewDataElement> alarms)
        {
            var inserted = new List<TViewDBAlarm>();
            lock (_writeLock)
            {
                using var conn = SqliteDatabase.Instance.GetConnection();
                // One transaction for the whole batch. If any insert throws, tx is disposed
                // without Commit and every row of the batch is rolled back. It also lets CycleFor
                // see starts inserted earlier in the same batch.
                using var tx = conn.BeginTransaction();
                // Sorted by time so a start is stored before the end that must find it. For
                // example, if an end at 10:05 arrives ahead of its start at 10:00, the start is
                // inserted first with a new cycle and the end then takes that cycle. Elements that
                // are not TViewDBAlarm are dropped, and OrderBy is stable, so alarms with equal
                // times keep the download's order.
                foreach (var alarm in alarms.OfType<TViewDBAlarm>().OrderBy(a => a.alarmTime))
                    if (Insert(conn, tx, alarm))
                        inserted.Add(alarm);
                tx.Commit();
            }
            // Only alarms whose rows were actually added. Events already stored are missing from
            // this list.
            return inserted;
        }

        private static bool Insert(SqliteConnection conn, SqliteTransaction tx, TViewDBAlarm alarm)
        {
            // A channel alarm is also treated as a sensor alarm here, so both casts succeed for it
            // and its sensor columns are filled as well.
            var sensor = alarm as TViewDBSensorAlarmInstance;
            var channel = alarm as TViewDBChannelAlarmInstance;
            // ??= keeps a cycleId already on the object. It is set before the insert, so the row
            // is written with its cycle.
            if (channel != null)
                alarm.cycleId ??= CycleFor(conn, tx, channel);

            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // OR IGNORE skips a row whose unique_id or download_key already exists, without error,
            // and ExecuteNonQuery then returns 0. Live alarms bind a NULL download_key, and SQLite
            // allows many NULLs in a UNIQUE column, so live rows are kept apart only by unique_id.
            cmd.CommandText = $@"INSERT OR IGNORE INTO alarms ({Columns}, download_key) VALUES
                (@uid, @kind, @dev, @devName, @sen, @senName, @port, @ch, @chType, @type, @time, @dl, @sample, @min, @max,
                 @minDur, @maxDur, @relay, @ack, @ackTime, @hidden, @comment, @revAt, @revBy, @cycle, @key)";
            cmd.Parameters.AddWithValue("@uid", alarm.uniqueID);
            // Channel is tested before sensor because a channel alarm passes both casts.
            cmd.Parameters.AddWithValue("@kind", channel != null ? "channel" : sensor != null ? "sensor" : "device");
            cmd.Parameters.AddWithValue("@dev", alarm.deviceSerial ?? "");
            cmd.Parameters.AddWithValue("@devName", alarm.deviceName ?? "");
            // The cast to object lets ?? fall back to DBNull.Value, which is written as SQL NULL
            // for device-level alarms.
            cmd.Parameters.AddWithValue("@sen", (object)sensor?.sensorSerial ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@senName", (object)sensor?.sensorName ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@port", (object)sensor?.portNumber ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@ch", (object)channel?.channelNumber ?? DBNull.Value);
            // Stored as the enum member's name; Read turns it back with Enum.Parse, so a renamed
            // member makes older rows fail to read.
            cmd.Parameters.AddWithValue("@chType", (object)channel?.channelType.ToString() ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@type", (int)alarm.alarmType);
            cmd.Parameters.AddWithValue("@time", alarm.alarmTime.Ticks);
            cmd.Parameters.AddWithValue("@dl", alarm.fromDownload ? 1 : 0);
            cmd.Parameters.AddWithValue("@sample", (object)channel?.sample ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@min", (object)channel?.minAlarm ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@max", (object)channel?.maxAlarm ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@minDur", (object)channel?.minLevelDuration ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@maxDur", (object)channel?.maxLevelDuration ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@relay", (object)channel?.relayDuration ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@ack", alarm.acknowledged ? 1 : 0);
            cmd.Parameters.AddWithValue("@ackTime", alarm.acknowledgedTime.Ticks);
            cmd.Parameters.AddWithValue("@hidden", alarm.hidden ? 1 : 0);
            cmd.Parameters.AddWithValue("@comment", alarm.comment ?? "");
            cmd.Parameters.AddWithValue("@revAt", alarm.lastReviewedAt.Ticks);
            cmd.Parameters.AddWithValue("@revBy", alarm.lastReviewedBy ?? "");
            cmd.Parameters.AddWithValue("@cycle", (object)alarm.cycleId ?? DBNull.Value);
            // A downloaded event is known by where and when it happened, not by its fresh id.
            cmd.Parameters.AddWithValue("@key", alarm.fromDownload
                ? $"{alarm.deviceSerial}|{sensor?.sensorSerial}|{channel?.channelNumber}|{(int)alarm.alarmType}|{alarm.alarmTime.Ticks}"
                : DBNull.Value);
            // True when a row was added, false when OR IGNORE skipped it.
            return cmd.ExecuteNonQuery() == 1;
        }

        private static bool IsStart(AlarmType t) => t == AlarmType.AlarmStart0 || t == AlarmType.AlarmStart1;

        /// <summary>
        /// UserEndedAlarm counts as an end, so a user-ended alarm closes a cycle just as a device
        /// end does.
        /// </summary>
        private static bool IsEnd(AlarmType t) => t == AlarmType.AlarmEnd0 || t == AlarmType.AlarmEnd1 || t == AlarmType.UserEndedAlarm;

        /// <summary>
        /// A start gets a new cycle; an end takes the cycle of the latest earlier start on its
        /// channel from the same source, when that cycle has no end yet.
        /// </summary>
        private static string CycleFor(SqliteConnection conn, SqliteTransaction tx, TViewDBChannelAlarmInstance alarm)
        {
            // "N" gives 32 hex digits without hyphens.
            if (IsStart(alarm.alarmType))
                return Guid.NewGuid().ToString("N");
            // Any type that is neither a start nor an end, such as an alert, is stored with a NULL
            // cycle_id.
            if (!IsEnd(alarm.alarmType))
                return null;
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // Picks the latest start at or before this end on the same device, sensor and channel,
            // from the same source (live or downloaded), leaving out archived rows. When two
            // starts share a time, the one with the higher id (inserted later) wins. Because
            // from_download must match, a live end never closes a downloaded cycle and a
            // downloaded end never closes a live one.
            cmd.CommandText = @"SELECT s.cycle_id FROM alarms s
                WHERE s.device_serial = @dev AND s.sensor_serial = @sen AND s.channel_number = @ch
                  AND s.from_download = @dl AND s.alarm_type IN (@s0, @s1) AND s.alarm_time <= @time
                  AND s.cycle_id IS NOT NULL AND s.archived_at IS NULL
                ORDER BY s.alarm_time DESC, s.id DESC LIMIT 1";
            cmd.Parameters.AddWithValue("@dev", alarm.deviceSerial ?? "");
            cmd.Parameters.AddWithValue("@sen", alarm.sensorSerial ?? "");
            cmd.Parameters.AddWithValue("@ch", alarm.channelNumber);
            cmd.Parameters.AddWithValue("@dl", alarm.fromDownload ? 1 : 0);
            cmd.Parameters.AddWithValue("@s0", (int)AlarmType.AlarmStart0);
            cmd.Parameters.AddWithValue("@s1", (int)AlarmType.AlarmStart1);
            cmd.Parameters.AddWithValue("@time", alarm.alarmTime.Ticks);
            // ExecuteScalar yields null when no start matches, and the pattern check turns that
            // into no cycle.
            if (cmd.ExecuteScalar() is not string cycle)
                return null;

            using var closed = conn.CreateCommand();
            closed.Transaction = tx;
            // Counts the rows of that cycle that are not starts; any such row means the cycle
            // already has its end. For example, a start at 10:00 opens cycle X and an end at 10:05
            // takes X. An end at 10:07 then finds the same start, counts 1, and is stored without
            // a cycle.
            closed.CommandText = "SELECT COUNT(*) FROM alarms WHERE cycle_id = @cycle AND alarm_type NOT IN (@s0, @s1)";
            closed.Parameters.AddWithValue("@cycle", cycle);
            closed.Parameters.AddWithValue("@s0", (int)AlarmType.AlarmStart0);
            closed.Parameters.AddWithValue("@s1", (int)AlarmType.AlarmStart1);
            // SQLite returns COUNT(*) as a 64-bit integer, hence the cast to long.
            return (long)closed.ExecuteScalar()! == 0 ? cycle : null;
        }

        /// <summary>
        /// True when a live alarm of the same type, on the same device, sensor and channel, lies
        /// within slack of the given alarm's time.
        /// </summary>
        public bool HasLiveCounterpart(TViewDBAlarm alarm, TimeSpan slack)
        {
            var sensor = alarm as TViewDBSensorAlarmInstance;
            var channel = alarm as TViewDBChannelAlarmInstance;
            using var conn = SqliteDatabase.Instance.GetConnection();
            using var cmd = conn.CreateCommand();
            // The @sen IS NULL and @ch IS NULL tests apply the sensor and channel filters only
            // when the given alarm has them. A device alarm therefore matches any live row of the
            // same device and type in the window.
            cmd.CommandText = @"SELECT COUNT(*) FROM alarms
                WHERE from_download = 0 AND device_serial = @dev AND alarm_type = @type
                  AND alarm_time BETWEEN @from AND @to
                  AND (@sen IS NULL OR sensor_serial = @sen) AND (@ch IS NULL OR channel_number = @ch)";
            cmd.Parameters.AddWithValue("@dev", alarm.deviceSerial ?? "");
            cmd.Parameters.AddWithValue("@type", (int)alarm.alarmType);
            // BETWEEN includes both ends: with a slack of 2 minutes, an alarm at 10:00 matches
            // live rows from 09:58 through 10:02.
            cmd.Parameters.AddWithValue("@from", (alarm.alarmTime - slack).Ticks);
            cmd.Parameters.AddWithValue("@to", (alarm.alarmTime + slack).Ticks);
            cmd.Parameters.AddWithValue("@sen", (object)sensor?.sensorSerial ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@ch", (object)channel?.channelNumber ?? DBNull.Value);
            return (long)cmd.ExecuteScalar()! > 0;
        }

        /// <summary>
        /// The device's alarms (archived ones left out) as a device / sensor / channel tree, in
        /// time order; null when it has none.
        /// </summary>
        public TViewDBDeviceAlarmList GetDevice(string deviceSerial)
        {
            using var conn = SqliteDatabase.Instance.GetConnection();
            // Comment history keyed by alarm unique id. It is built before the alarms so each
            // alarm can be handed its list while the tree is built.
            var history = new Dictionary<string, List<AlarmCommentHistoryEntry>>();
            using (var cmd = conn.CreateCommand())
            {
                // The join limits comments to this device's alarms. Ordering by rowid keeps
                // insertion order, so each list runs oldest first.
                cmd.CommandText = @"SELECT c.alarm_unique_id, c.set_at, c.comment, c.set_by FROM alarm_comments c
                    JOIN alarms a ON a.unique_id = c.alarm_unique_id
                    WHERE a.device_serial = @dev ORDER BY c.rowid";
                cmd.Parameters.AddWithValue("@dev", deviceSerial ?? "");
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    if (!history.TryGetValue(r.GetString(0), out var list))
                        history[r.GetString(0)] = list = new List<AlarmCommentHistoryEntry>();
                    list.Add(new AlarmCommentHistoryEntry { setAt = new DateTime(r.GetInt64(1)), comment = r.GetString(2), setBy = r.GetString(3) });
                }
            }

            // Stays null when the device has no unarchived rows, so callers get null rather than
            // an empty tree.
            TViewDBDeviceAlarmList result = null;
            using (var cmd = conn.CreateCommand())
            {
                // kind is appended after Columns so that Read finds it at index 25. Ordering by
                // time, then id, makes every list in the tree chronological, with insertion order
                // breaking ties.
                cmd.CommandText = $"SELECT {Columns}, kind FROM alarms WHERE device_serial = @dev AND archived_at IS NULL ORDER BY alarm_time, id";
                cmd.Parameters.AddWithValue("@dev", deviceSerial ?? "");
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // The serial comes from the first row. The name is overwritten on every row,
                    // so the latest alarm's device name wins.
                    result ??= new TViewDBDeviceAlarmList { deviceSerial = r.GetString(2) };
                    result.deviceName = r.GetString(3);
                    var alarm = Read(r);
                    alarm.commentHistory = history.GetValueOrDefault(alarm.uniqueID) ?? new List<AlarmCommentHistoryEntry>();
                    // Read builds a device instance for any kind other than channel or sensor, so
                    // the cast to the device type holds for everything that reaches this branch.
                    if (alarm is not TViewDBSensorAlarmInstance sa)
                    {
                        result.deviceAlarmList.Add((TViewDBDeviceAlarmInstance)alarm);
                        continue;
                    }
                    // Sensor nodes are found by serial with a linear search and created on the
                    // first alarm seen for that serial. Their name comes from the latest alarm.
                    var sensor = result.sensorList.FirstOrDefault(s => s.sensorSerial == sa.sensorSerial);
                    if (sensor == null)
                        result.sensorList.Add(sensor = new TViewDBSensorList { sensorSerial = sa.sensorSerial });
                    sensor.sensorName = sa.sensorName;
                    if (alarm is not TViewDBChannelAlarmInstance ca)
                    {
                        sensor.sensorAlarmList.Add(sa);
                        continue;
                    }
                    // Channel nodes are keyed by channel number, and channelType is taken from the
                    // first alarm seen on that channel.
                    var channel = sensor.channelList.FirstOrDefault(c => c.channelNum == ca.channelNumber);
                    if (channel == null)
                        sensor.channelList.Add(channel = new TViewDBChannelList { channelNum = ca.channelNumber, channelType = ca.channelType });
                    channel.alarmList.Add(ca);
                }
            }
            return result;
        }

        /// <summary>Builds the alarm object of a row selected as Columns followed by kind.</summary>
        private static TViewDBAlarm Read(SqliteDataReader r)
        {
            // Index 25 is the appended kind column. Any value other than "channel" or "sensor"
            // yields a device alarm.
            TViewDBAlarm alarm = r.GetString(25) switch
            {
                "channel" => new TViewDBChannelAlarmInstance
                {
                    channelNumber = r.GetInt32(7),
                    channelType = Enum.Parse<TViewDeviceChannelType>(r.GetString(8)),
                    sample = r.GetDouble(12),
                    minAlarm = r.GetDouble(13),
                    maxAlarm = r.GetDouble(14),
                    minLevelDuration = r.GetInt32(15),
                    maxLevelDuration = r.GetInt32(16),
                    relayDuration = r.GetInt32(17),
                },
                "sensor" => new TViewDBSensorAlarmInstance(),
                _ => new TViewDBDeviceAlarmInstance(),
            };
            // Channel instances also match here, so they get their sensor serial, name and port
            // too. A NULL sensor name reads as empty.
            if (alarm is TViewDBSensorAlarmInstance sensor)
            {
                sensor.sensorSerial = r.GetString(4);
                sensor.sensorName = r.IsDBNull(5) ? "" : r.GetString(5);
                sensor.portNumber = r.GetInt32(6);
            }
            alarm.uniqueID = r.GetString(0);
            alarm.deviceSerial = r.GetString(2);
            alarm.deviceName = r.GetString(3);
            alarm.alarmType = (AlarmType)r.GetInt32(9);
            alarm.alarmTime = new DateTime(r.GetInt64(10));
            // TViewTimeStamp is set equal to alarmTime.
            alarm.TViewTimeStamp = alarm.alarmTime;
            alarm.fromDownload = r.GetInt32(11) != 0;
            alarm.acknowledged = r.GetInt32(18) != 0;
            // The column default 0 reads back as DateTime.MinValue, the value a never-acknowledged
            // alarm carries.
            alarm.acknowledgedTime = new DateTime(r.GetInt64(19));
            alarm.hidden = r.GetInt32(20) != 0;
            alarm.comment = r.GetString(21);
            alarm.lastReviewedAt = new DateTime(r.GetInt64(22));
            alarm.lastReviewedBy = r.GetString(23);
            alarm.cycleId = r.IsDBNull(24) ? null : r.GetString(24);
            return alarm;
        }

        /// <summary>
        /// Applies acknowledge, hide, unhide and comment edits; a changed comment is also added to
        /// the alarm's comment history. Returns how many edits found their alarm (archived alarms
        /// are not edited).
        /// </summary>
        public (int Succeeded, int Total) UpdateAlarmLists(List<AlarmEditItem> edits)
        {
            int succeeded = 0;
            lock (_writeLock)
            {
                // One connection serves all edits, but each edit gets its own transaction, so an
                // edit that fails rolls back only itself and the loop goes on.
                using var conn = SqliteDatabase.Instance.GetConnection();
                foreach (var edit in edits)
                {
                    try
                    {
                        using var tx = conn.BeginTransaction();
                        using var cmd = conn.CreateCommand();
                        cmd.Transaction = tx;
                        // In an UPDATE, SQLite evaluates the right-hand sides against the old row.
                        // So acknowledged_time is set only when the alarm was not yet
                        // acknowledged, and later acknowledgments keep the first time.
                        // acknowledged is only ever set, never cleared. hide wins when both hide
                        // and unhide are set. The review fields are written on every matched edit,
                        // even one with no flags.
                        cmd.CommandText = @"UPDATE alarms SET
                                acknowledged = CASE WHEN @ack THEN 1 ELSE acknowledged END,
                                acknowledged_time = CASE WHEN @ack AND acknowledged = 0 THEN @ackTime ELSE acknowledged_time END,
                                hidden = CASE WHEN @hide THEN 1 WHEN @unhide THEN 0 ELSE hidden END,
                                comment = CASE WHEN @commentChanged THEN @comment ELSE comment END,
                                last_reviewed_at = @now, last_reviewed_by = @by
                            WHERE unique_id = @uid AND device_serial = @dev AND archived_at IS NULL";
                        // One timestamp is shared by the review time, the default acknowledgment
                        // time and the comment-history entry.
                        DateTime now = DateTime.Now;
                        cmd.Parameters.AddWithValue("@ack", edit.acknowledge);
                        cmd.Parameters.AddWithValue("@ackTime", (edit.ackTime == default ? now : edit.ackTime).Ticks);
                        cmd.Parameters.AddWithValue("@hide", edit.hide);
                        cmd.Parameters.AddWithValue("@unhide", edit.unhide);
                        cmd.Parameters.AddWithValue("@commentChanged", edit.commentChanged);
                        cmd.Parameters.AddWithValue("@comment", edit.comment ?? "");
                        cmd.Parameters.AddWithValue("@now", now.Ticks);
                        cmd.Parameters.AddWithValue("@by", edit.reviewedBy ?? "");
                        cmd.Parameters.AddWithValue("@uid", edit.alarmID ?? "");
                        cmd.Parameters.AddWithValue("@dev", edit.deviceSerial ?? "");
                        // Zero rows means the id was not found, belongs to another device, or is
                        // archived. The transaction is then disposed uncommitted and the edit is
                        // not counted.
                        if (cmd.ExecuteNonQuery() != 1)
                            continue;
                        // A history row is added only after the UPDATE matched, so history never
                        // names an alarm that the edit missed.
                        if (edit.commentChanged)
                        {
                            using var hist = conn.CreateCommand();
                            hist.Transaction = tx;
                            hist.CommandText = "INSERT INTO alarm_comments (alarm_unique_id, set_at, comment, set_by) VALUES (@uid, @at, @comment, @by)";
                            hist.Parameters.AddWithValue("@uid", edit.alarmID);
                            hist.Parameters.AddWithValue("@at", now.Ticks);
                            hist.Parameters.AddWithValue("@comment", edit.comment ?? "");
                            hist.Parameters.AddWithValue("@by", edit.reviewedBy ?? "");
                            hist.ExecuteNonQuery();
                        }
                        tx.Commit();
                        succeeded++;
                    }
                    catch (Exception ex)
                    {
                        // The exception is logged, the undisposed work of this edit rolls back,
                        // and the remaining edits still run.
                        _log.LogWarning(ex, "Alarm edit failed for {Alarm} on {Device}", edit.alarmID, edit.deviceSerial);
                    }
                }
            }
            // Total counts every edit, including those that missed their alarm or threw.
            return (succeeded, edits.Count);
        }

        /// <summary>Archives the device's alarms; returns how many. Throws when the database cannot be written.</summary>
        public int ArchiveDevice(string serial, string? removedBy)
        {
            lock (_writeLock)
            {
                using var conn = SqliteDatabase.Instance.GetConnection();
                using var cmd = conn.CreateCommand();
                // Only rows not yet archived are touched, so rows archived earlier keep their
                // original archive time and user. The time is stored as round-trip "o" text, and
                // the return value is 0 when the device has no unarchived alarms.
                cmd.CommandText = "UPDATE alarms SET archived_at = @at, archived_by = @by WHERE device_serial = @dev AND archived_at IS NULL";
                cmd.Parameters.AddWithValue("@at", DateTime.Now.ToString("o"));
                cmd.Parameters.AddWithValue("@by", removedBy ?? "");
                cmd.Parameters.AddWithValue("@dev", serial ?? "");
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>Brings back the alarms archived under the serial; returns how many.</summary>
        public int RestoreDevice(string serial)
        {
            lock (_writeLock)
            {
                using var conn = SqliteDatabase.Instance.GetConnection();
                using var cmd = conn.CreateCommand();
                // Every archived row of the serial is brought back, whenever it was archived.
                cmd.CommandText = "UPDATE alarms SET archived_at = NULL, archived_by = NULL WHERE device_serial = @dev AND archived_at IS NOT NULL";
                cmd.Parameters.AddWithValue("@dev", serial ?? "");
                return cmd.ExecuteNonQuery();
            }
        }
    }
}
