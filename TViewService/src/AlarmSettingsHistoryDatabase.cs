/*
 * Keeps a history of alarm threshold settings for each device, sensor and channel in the
 * alarm_settings_history table, and keeps an in-memory cache of the last setting written for each
 * channel. RecordIfChanged compares every reading against that cache and inserts a row only when
 * the setting differs. A first (0, 0) reading that replaces a non-zero setting is held in a
 * pending set until a second one confirms it. SeedBaseline writes one starting row for channels
 * the cache does not know yet. GetHistory returns the setting in force at the start of a span,
 * then every change inside it, in time order.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using TViewService.Logging;
using TViewService.Services;

namespace TViewService
{
    /// <summary>
    /// One shared object reached through Instance; RecordIfChanged only compares a reading with
    /// earlier ones made through the same object, because the cache and pending set live on it.
    /// </summary>
    public class AlarmSettingsHistoryDatabase
    {
        private static readonly ILogger _log = TViewLog.CreateLogger<AlarmSettingsHistoryDatabase>();
        private static AlarmSettingsHistoryDatabase _instance;
        public static AlarmSettingsHistoryDatabase Instance
        {
            get
            {
                // Created on first access; with the constructor private, this getter and
                // Instantiate are the only places an object is made.
                if (_instance == null)
                {
                    _instance = new AlarmSettingsHistoryDatabase();
                }
                return _instance;
            }
        }

        // Cache of last known thresholds per (device_serial, sensor_serial, channel_number)
        /// <summary>
        /// A record type so Equals compares field values; doubles compare exactly, so 0.1 and a re-read
        /// 0.1000001 count as different.
        /// </summary>
        private record CachedThresholds(
            double MinAlarm, double MaxAlarm,
            int MinLevelDuration, int MaxLevelDuration, bool AlarmEnabled);

        /// <summary>
        /// Keyed by device serial, sensor serial and channel number in that order; each value is
        /// the last setting written for that channel, so repeats are skipped without querying the
        /// database.
        /// </summary>
        private readonly Dictionary<(string, string, int), CachedThresholds> _cache = new();

        // Keys holding one suspicious (0, 0) reading awaiting confirmation from a second
        private readonly HashSet<(string, string, int)> _pendingSuspectZero = new();

        /// <summary>
        /// Guards both _cache and _pendingSuspectZero; every database call runs outside it.
        /// </summary>
        private readonly object _lock = new();

        private AlarmSettingsHistoryDatabase() { }

        /// <summary>
        /// Replaces the shared Instance with a new object and fills that object's cache from the
        /// newest row per channel, so later calls through Instance compare against what is already
        /// stored.
        /// </summary>
        public void Instantiate()
        {
            // Pre-populate cache from the latest history rows
            _instance = new AlarmSettingsHistoryDatabase();

            try
            {
                using (var con = SqliteDatabase.Instance.GetConnection())
                {
                    using (var cmd = con.CreateCommand())
                    {
                        // The subquery finds each channel's latest changed_at, compared as text;
                        // the round-trip "o" format puts year first, so text order follows time
                        // order.
                        cmd.CommandText = @"
                        SELECT device_serial, sensor_serial, channel_number,
                               min_alarm, max_alarm, min_level_duration, max_level_duration, alarm_enabled
                        FROM alarm_settings_history h1
                        WHERE changed_at = (
                            SELECT MAX(h2.changed_at) FROM alarm_settings_history h2
                            WHERE h2.device_serial = h1.device_serial
                              AND h2.sensor_serial = h1.sensor_serial
                              AND h2.channel_number = h1.channel_number
                        )";
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                var key = (
                                    reader.GetString(0), reader.GetString(1), reader.GetInt32(2));
                                // alarm_enabled is stored as an integer, and any non-zero value
                                // reads as enabled; if two rows share the latest time, the last
                                // one read wins.
                                _instance._cache[key] = new CachedThresholds(
                                    reader.GetDouble(3), reader.GetDouble(4),
                                    reader.GetInt32(5), reader.GetInt32(6),
                                    reader.GetInt32(7) != 0);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // If loading fails the cache stays empty, so each channel's first reading
                // afterwards is written as a change.
                _log.LogWarning(e, "Failed to pre-populate alarm settings history cache");
            }
        }

        /// <summary>
        /// Writes a 'device' row only for a real change; the same setting twice in a row writes
        /// nothing, and a lone (0, 0) that replaces non-zero thresholds is held back once.
        /// </summary>
        public void RecordIfChanged(
            string deviceSerial, string sensorSerial, int channelNumber,
            double minAlarm, double maxAlarm,
            int minLevelDuration, int maxLevelDuration, bool alarmEnabled)
        {
            var key = (deviceSerial, sensorSerial, channelNumber);
            var current = new CachedThresholds(
                minAlarm, maxAlarm, minLevelDuration, maxLevelDuration, alarmEnabled);

            CachedThresholds previous;
            lock (_lock)
            {
                // Record equality compares all five fields by value, so (10, 50, 5, 5, true)
                // against the same values returns here, while any single field that differs
                // carries on.
                if (_cache.TryGetValue(key, out previous) && previous.Equals(current))
                {
                    // A repeat of the stored setting cancels a held (0, 0); with 10/50 cached, the
                    // sequence 0/0, 10/50, 0/0 holds back both zeros.
                    _pendingSuspectZero.Remove(key);
                    return;
                }

                // A (0, 0) reading after a different non-zero setting is treated as a
                // suspected device glitch and skipped, unless confirmed by a second
                // consecutive reading.
                bool suspectZero = minAlarm == 0 && maxAlarm == 0
                    && previous != null && (previous.MinAlarm != 0 || previous.MaxAlarm != 0);
                // Example: 10/50 is cached and 0/0 arrives, so the key is marked pending and
                // nothing is written; a second 0/0 finds the key pending and falls through to be
                // recorded. When nothing is cached, previous is null, so a first 0/0 is recorded
                // at once.
                if (suspectZero && !_pendingSuspectZero.Contains(key))
                {
                    _pendingSuspectZero.Add(key);
                    return;
                }

                // Any reading that reaches this point clears the pending mark, so a later 0/0
                // needs confirming again.
                _pendingSuspectZero.Remove(key);
                _cache[key] = current;
            }

            // The insert runs after the lock is released, so other channels are not blocked on the
            // database.
            try
            {
                using (var con = SqliteDatabase.Instance.GetConnection())
                {
                    using (var cmd = con.CreateCommand())
                    {
                        cmd.CommandText = @"INSERT INTO alarm_settings_history
                        (device_serial, sensor_serial, channel_number, changed_at,
                         min_alarm, max_alarm, min_level_duration, max_level_duration, alarm_enabled, source)
                        VALUES (@ds, @ss, @cn, @at, @mina, @maxa, @minld, @maxld, @ae, 'device')";
                        cmd.Parameters.AddWithValue("@ds", deviceSerial);
                        cmd.Parameters.AddWithValue("@ss", sensorSerial);
                        cmd.Parameters.AddWithValue("@cn", channelNumber);
                        // Local time in round-trip format, stored as text; GetHistory and
                        // Instantiate order rows by comparing these strings.
                        cmd.Parameters.AddWithValue("@at", DateTime.Now.ToString("o"));
                        cmd.Parameters.AddWithValue("@mina", minAlarm);
                        cmd.Parameters.AddWithValue("@maxa", maxAlarm);
                        cmd.Parameters.AddWithValue("@minld", minLevelDuration);
                        cmd.Parameters.AddWithValue("@maxld", maxLevelDuration);
                        cmd.Parameters.AddWithValue("@ae", alarmEnabled ? 1 : 0);
                        cmd.ExecuteNonQuery();
                    }
                }

                // Logged only after the insert succeeds; durations are written to the row but left
                // out of this message.
                _log.LogInformation(
                    "Alarm settings changed for {Device}/{Sensor} ch{Channel}: min={Min} max={Max} enabled={Enabled}",
                    deviceSerial, sensorSerial, channelNumber, minAlarm, maxAlarm, alarmEnabled);
            }
            catch (Exception e)
            {
                _log.LogWarning(e,
                    "Failed to record alarm settings change for {Device}/{Sensor} ch{Channel}",
                    deviceSerial, sensorSerial, channelNumber);
                // The cache goes back to what it held, so the next reading records the change.
                lock (_lock)
                {
                    if (_cache.TryGetValue(key, out var cached) && ReferenceEquals(cached, current))
                    {
                        if (previous == null) _cache.Remove(key); else _cache[key] = previous;
                    }
                }
            }
        }

        /// <summary>
        /// Writes a 'baseline' row only for a channel with no cached setting; a channel already
        /// known keeps its history unchanged.
        /// </summary>
        public void SeedBaseline(
            string deviceSerial, string sensorSerial, int channelNumber,
            double minAlarm, double maxAlarm,
            int minLevelDuration, int maxLevelDuration, bool alarmEnabled)
        {
            var key = (deviceSerial, sensorSerial, channelNumber);

            lock (_lock)
            {
                // Only this check runs under the lock; the insert below runs without it.
                if (_cache.ContainsKey(key)) return;
            }

            try
            {
                using (var con = SqliteDatabase.Instance.GetConnection())
                {
                    using (var cmd = con.CreateCommand())
                    {
                        cmd.CommandText = @"INSERT INTO alarm_settings_history
                        (device_serial, sensor_serial, channel_number, changed_at,
                         min_alarm, max_alarm, min_level_duration, max_level_duration, alarm_enabled, source)
                        VALUES (@ds, @ss, @cn, @at, @mina, @maxa, @minld, @maxld, @ae, 'baseline')";
                        cmd.Parameters.AddWithValue("@ds", deviceSerial);
                        cmd.Parameters.AddWithValue("@ss", sensorSerial);
                        cmd.Parameters.AddWithValue("@cn", channelNumber);
                        cmd.Parameters.AddWithValue("@at", DateTime.Now.ToString("o"));
                        cmd.Parameters.AddWithValue("@mina", minAlarm);
                        cmd.Parameters.AddWithValue("@maxa", maxAlarm);
                        cmd.Parameters.AddWithValue("@minld", minLevelDuration);
                        cmd.Parameters.AddWithValue("@maxld", maxLevelDuration);
                        cmd.Parameters.AddWithValue("@ae", alarmEnabled ? 1 : 0);
                        cmd.ExecuteNonQuery();
                    }
                }

                // The cache is filled only after the insert succeeds, so a failed seed leaves the
                // key absent and a later call tries again; a setting recorded meanwhile is kept.
                lock (_lock)
                {
                    _cache.TryAdd(key, new CachedThresholds(
                        minAlarm, maxAlarm, minLevelDuration, maxLevelDuration, alarmEnabled));
                }

                _log.LogDebug("Seeded alarm settings baseline for {Device}/{Sensor} ch{Channel}",
                    deviceSerial, sensorSerial, channelNumber);
            }
            catch (Exception e)
            {
                _log.LogWarning(e,
                    "Failed to seed alarm settings baseline for {Device}/{Sensor} ch{Channel}",
                    deviceSerial, sensorSerial, channelNumber);
            }
        }

        /// <summary>
        /// Returns at most one row at or before startTime, followed by the rows after it up to
        /// endTime, in ascending time order. Example: with rows at 08:00, 10:00 and 12:00, a span
        /// from 09:00 to 11:00 gives 08:00, then 10:00.
        /// </summary>
        public List<AlarmSettingsRecord> GetHistory(
            string deviceSerial, string sensorSerial, int channelNumber,
            DateTime startTime, DateTime endTime)
        {
            var result = new List<AlarmSettingsRecord>();

            try
            {
                using (var con = SqliteDatabase.Instance.GetConnection())
                {
                    // Baseline: latest entry at or before start time
                    using (var cmd = con.CreateCommand())
                    {
                        // LIMIT 1 with DESC keeps only the setting in force at startTime; it is
                        // empty when the channel has no row that early.
                        cmd.CommandText = @"SELECT changed_at, min_alarm, max_alarm, min_level_duration,
                            max_level_duration, alarm_enabled, source
                            FROM alarm_settings_history
                            WHERE device_serial = @ds AND sensor_serial = @ss AND channel_number = @cn
                              AND changed_at <= @start
                            ORDER BY changed_at DESC LIMIT 1";
                        cmd.Parameters.AddWithValue("@ds", deviceSerial);
                        cmd.Parameters.AddWithValue("@ss", sensorSerial);
                        cmd.Parameters.AddWithValue("@cn", channelNumber);
                        cmd.Parameters.AddWithValue("@start", startTime.ToString("o"));
                        ReadRecords(cmd, result);
                    }

                    // Changes within (start, end]
                    using (var cmd = con.CreateCommand())
                    {
                        // The lower bound is strict, so a row exactly at startTime comes only from
                        // the baseline query and is not listed twice.
                        cmd.CommandText = @"SELECT changed_at, min_alarm, max_alarm, min_level_duration,
                            max_level_duration, alarm_enabled, source
                            FROM alarm_settings_history
                            WHERE device_serial = @ds AND sensor_serial = @ss AND channel_number = @cn
                              AND changed_at > @start AND changed_at <= @end
                            ORDER BY changed_at";
                        cmd.Parameters.AddWithValue("@ds", deviceSerial);
                        cmd.Parameters.AddWithValue("@ss", sensorSerial);
                        cmd.Parameters.AddWithValue("@cn", channelNumber);
                        cmd.Parameters.AddWithValue("@start", startTime.ToString("o"));
                        cmd.Parameters.AddWithValue("@end", endTime.ToString("o"));
                        ReadRecords(cmd, result);
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged, not thrown; the list returned holds whatever was read before
                // the failure, and may be empty.
                _log.LogWarning(e,
                    "Failed to query alarm settings history for {Device}/{Sensor} ch{Channel}",
                    deviceSerial, sensorSerial, channelNumber);
            }

            return result;
        }

        /// <summary>
        /// Appends to the caller's list rather than replacing it, so both GetHistory queries build
        /// one list; column positions must match both SELECT lists.
        /// </summary>
        private static void ReadRecords(SqliteCommand cmd, List<AlarmSettingsRecord> result)
        {
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    result.Add(new AlarmSettingsRecord
                    {
                        ChangedAt = DateTime.Parse(reader.GetString(0)),
                        MinAlarm = reader.GetDouble(1),
                        MaxAlarm = reader.GetDouble(2),
                        MinLevelDuration = reader.GetInt32(3),
                        MaxLevelDuration = reader.GetInt32(4),
                        AlarmEnabled = reader.GetInt32(5) != 0,
                        Source = reader.GetString(6)
                    });
                }
            }
        }
    }

    /// <summary>
    /// One history row; Source holds the value written by the insert, 'device' from RecordIfChanged
    /// or 'baseline' from SeedBaseline.
    /// </summary>
    public class AlarmSettingsRecord
    {
        public DateTime ChangedAt { get; set; }
        public double MinAlarm { get; set; }
        public double MaxAlarm { get; set; }
        public int MinLevelDuration { get; set; }
        public int MaxLevelDuration { get; set; }
        public bool AlarmEnabled { get; set; }
        /// <summary>
        /// Either "device" for a detected change or "baseline" for the first seeded reading, as written
        /// by this class.
        /// </summary>
        public string Source { get; set; }
    }
}
