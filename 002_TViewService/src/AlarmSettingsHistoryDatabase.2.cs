using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using TViewService.Logging;

namespace TViewService;

/// <summary>
/// Tracks alarm threshold changes over time in the alarm_settings_history table.
/// Used to display threshold step-changes on the chart overlay and tooltip.
/// </summary>
public class AlarmSettingsHistoryDatabase
{
    /// <summary>
    /// Lazily created on first access without locking; Instantiate replaces it.
    /// </summary>
    private static AlarmSettingsHistoryDatabase? _instance;
    public static AlarmSettingsHistoryDatabase Instance => _instance ??= new AlarmSettingsHistoryDatabase();

    private readonly Dictionary<(string, string, int), CachedThresholds> _cache = new();
    /// <summary>Keys whose "suspect-zero" reading is awaiting confirmation from a second consecutive poll.</summary>
    private readonly HashSet<(string, string, int)> _pendingSuspectZero = new();
    private readonly object _lock = new();

    private static readonly ILogger _log = TViewLog.CreateLogger<AlarmSettingsHistoryDatabase>();

    private AlarmSettingsHistoryDatabase() { }

    /// <summary>Reset singleton.</summary>
    public void Instantiate()
    {
        // Replaces the singleton first, so the cache filled below belongs to the new instance, not
        // to the object this method is called on.
        _instance = new AlarmSettingsHistoryDatabase();
        // Pre-populate cache from DB so restarts don't re-record unchanged settings
        try
        {
            using var conn = SqliteDatabase.Instance.GetConnection();
            using var cmd = conn.CreateCommand();
            // Picks, per channel, the row(s) with the latest changed_at; if two rows share that
            // timestamp, the one read last wins in the cache.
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
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var key = (reader.GetString(0), reader.GetString(1), reader.GetInt32(2));
                _instance._cache[key] = new CachedThresholds(
                    reader.GetDouble(3), reader.GetDouble(4),
                    reader.GetInt32(5), reader.GetInt32(6),
                    reader.GetInt32(7) != 0);
            }
        }
        catch (Exception ex)
        {
            // On failure the cache stays empty, so the next reading for each channel is treated as
            // new and written again.
            _log.LogWarning(ex, "Failed to pre-populate alarm settings history cache");
        }
    }

    /// <summary>
    /// Compare new thresholds against cached values. Record row only if different.
    /// A "0/0" reading arriving as a change after a previously non-zero value is treated
    /// as a candidate for communication corruption and requires a second
    /// consecutive poll reporting the same reading before it's persisted. This prevents
    /// a single bad packet from producing a spurious step-change marker on the
    /// chart. The first consecutive bad reading is dropped; a second confirms it as real.
    /// </summary>
    public void RecordIfChanged(string deviceSerial, string sensorSerial, int channelNumber,
        double minAlarm, double maxAlarm, int minLevelDuration, int maxLevelDuration, bool alarmEnabled)
    {
        var key = (deviceSerial, sensorSerial, channelNumber);
        var newValues = new CachedThresholds(minAlarm, maxAlarm, minLevelDuration, maxLevelDuration, alarmEnabled);

        lock (_lock)
        {
            // Records compare by value, so any difference in any of the five fields (including a
            // duration or the enabled flag) counts as a change. An absent key falls through with
            // existing null.
            if (_cache.TryGetValue(key, out var existing) && existing.Equals(newValues))
            {
                // No change — clear any pending suspect-zero flag (the prior bad reading was rejected).
                _pendingSuspectZero.Remove(key);
                return;
            }

            // "0/0 as a change" gate: a reading where both alarms are 0.0 and there was
            // a non-trivial prior value is treated as likely read corruption rather
            // than the user actually setting 0/0. Require a second consecutive poll
            // reporting the same 0/0 before accepting it.
            bool isSuspectZero = minAlarm == 0 && maxAlarm == 0;
            // A key with no cached entry never counts as having a real prior value, so a first
            // reading of 0/0 is accepted at once rather than held back.
            bool priorHadRealValue = existing != null && !(existing.MinAlarm == 0 && existing.MaxAlarm == 0);
            // The pending flag is set only by the first 0/0 after a non-zero value; the next poll
            // either repeats 0/0 (and is stored here) or differs, which clears the flag below or
            // above.
            if (isSuspectZero && priorHadRealValue && !_pendingSuspectZero.Contains(key))
            {
                _pendingSuspectZero.Add(key);
                // The cache is left untouched, so the prior non-zero value stays the comparison
                // point and nothing is written for this poll.
                return;  // wait for confirmation on next poll
            }

            // Either we're confirming a prior suspect-zero, or this is a normal change.
            _pendingSuspectZero.Remove(key);
            // The cache is updated before the insert and outside its try, so a failed insert still
            // leaves the new values cached and the same reading will not be retried until the
            // settings change again.
            _cache[key] = newValues;
        }

        // The database write runs outside the lock so a slow connection does not block other
        // channels' comparisons.
        try
        {
            using var conn = SqliteDatabase.Instance.GetConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO alarm_settings_history
                        (device_serial, sensor_serial, channel_number, changed_at,
                         min_alarm, max_alarm, min_level_duration, max_level_duration, alarm_enabled, source)
                        VALUES (@ds, @ss, @cn, @at, @mina, @maxa, @minld, @maxld, @ae, 'device')";
            cmd.Parameters.AddWithValue("@ds", deviceSerial);
            cmd.Parameters.AddWithValue("@ss", sensorSerial);
            cmd.Parameters.AddWithValue("@cn", channelNumber);
            // Timestamps are stored as local-time round-trip strings; range queries compare these
            // as text, so all callers must pass times in the same local form for ordering to hold.
            cmd.Parameters.AddWithValue("@at", DateTime.Now.ToString("o"));
            cmd.Parameters.AddWithValue("@mina", minAlarm);
            cmd.Parameters.AddWithValue("@maxa", maxAlarm);
            cmd.Parameters.AddWithValue("@minld", minLevelDuration);
            cmd.Parameters.AddWithValue("@maxld", maxLevelDuration);
            cmd.Parameters.AddWithValue("@ae", alarmEnabled ? 1 : 0);
            cmd.ExecuteNonQuery();
            _log.LogInformation("Alarm settings changed for {Device}/{Sensor} ch{Channel}: min={Min} max={Max} enabled={Enabled}",
                deviceSerial, sensorSerial, channelNumber, minAlarm, maxAlarm, alarmEnabled);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Failed to record alarm settings change for {Device}/{Sensor} ch{Channel}",
                deviceSerial, sensorSerial, channelNumber);
        }
    }

    /// <summary>
    /// Seed a baseline alarm settings record only if no record exists for this decoder.
    /// Uses in-memory cache to avoid a DB round-trip on every reading.
    /// Used for first reading on startup.
    /// </summary>
    public void SeedBaseline(string deviceSerial, string sensorSerial, int channelNumber,
        double minAlarm, double maxAlarm, int minLevelDuration, int maxLevelDuration, bool alarmEnabled)
    {
        var key = (deviceSerial, sensorSerial, channelNumber);

        lock (_lock)
        {
            // Any cached entry, whether from startup, a seed or a recorded change, means a row
            // already exists, so no baseline is written.
            if (_cache.ContainsKey(key))
                return;
        }

        try
        {
            using var conn = SqliteDatabase.Instance.GetConnection();
            using var cmd = conn.CreateCommand();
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

            // The cache is filled only after a successful insert, so a failed seed is retried on
            // the next reading. Two callers can both pass the check above and each insert a
            // baseline.
            lock (_lock)
            {
                _cache[key] = new CachedThresholds(minAlarm, maxAlarm, minLevelDuration, maxLevelDuration, alarmEnabled);
            }
            _log.LogDebug("Seeded alarm settings baseline for {Device}/{Sensor} ch{Channel}",
                deviceSerial, sensorSerial, channelNumber);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Failed to seed alarm settings baseline for {Device}/{Sensor} ch{Channel}",
                deviceSerial, sensorSerial, channelNumber);
        }
    }

    /// <summary>
    /// Get all alarm settings changes for a device+sensor+channel in a time range.
    /// Also returns the most recent value before startTime (for step-chart continuity).
    /// </summary>
    public List<AlarmSettingsRecord> GetHistory(string deviceSerial, string sensorSerial,
        int channelNumber, DateTime startTime, DateTime endTime)
    {
        var results = new List<AlarmSettingsRecord>();

        try
        {
            using var conn = SqliteDatabase.Instance.GetConnection();

            // Carry-forward: most recent row before range (provides starting threshold value)
            using var carryCmd = conn.CreateCommand();
            // Uses "<= @start" while the range query uses "> @start", so a row exactly at
            // startTime is returned once, as the carry-forward row.
            carryCmd.CommandText = @"SELECT changed_at, min_alarm, max_alarm, min_level_duration,
                            max_level_duration, alarm_enabled, source
                            FROM alarm_settings_history
                            WHERE device_serial = @ds AND sensor_serial = @ss AND channel_number = @cn
                              AND changed_at <= @start
                            ORDER BY changed_at DESC LIMIT 1";
            carryCmd.Parameters.AddWithValue("@ds", deviceSerial);
            carryCmd.Parameters.AddWithValue("@ss", sensorSerial);
            carryCmd.Parameters.AddWithValue("@cn", channelNumber);
            carryCmd.Parameters.AddWithValue("@start", startTime.ToString("o"));
            // The carry-forward row, when present, is always first in the list, followed by range
            // rows in ascending time.
            ReadRecords(carryCmd, results);

            // Range rows: changes within the time window
            using var rangeCmd = conn.CreateCommand();
            rangeCmd.CommandText = @"SELECT changed_at, min_alarm, max_alarm, min_level_duration,
                            max_level_duration, alarm_enabled, source
                            FROM alarm_settings_history
                            WHERE device_serial = @ds AND sensor_serial = @ss AND channel_number = @cn
                              AND changed_at > @start AND changed_at <= @end
                            ORDER BY changed_at";
            rangeCmd.Parameters.AddWithValue("@ds", deviceSerial);
            rangeCmd.Parameters.AddWithValue("@ss", sensorSerial);
            rangeCmd.Parameters.AddWithValue("@cn", channelNumber);
            rangeCmd.Parameters.AddWithValue("@start", startTime.ToString("o"));
            rangeCmd.Parameters.AddWithValue("@end", endTime.ToString("o"));
            ReadRecords(rangeCmd, results);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Failed to query alarm settings history for {Device}/{Sensor} ch{Channel}",
                deviceSerial, sensorSerial, channelNumber);
        }

        // Any query failure returns whatever was read before it, possibly an empty list, rather
        // than throwing.
        return results;
    }

    private static void ReadRecords(SqliteCommand cmd, List<AlarmSettingsRecord> result)
    {
        using var reader = cmd.ExecuteReader();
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

    /// <summary>
    /// A record type so Equals compares field values; doubles compare exactly, so 0.1 and a re-read
    /// 0.1000001 count as different.
    /// </summary>
    private record CachedThresholds(double MinAlarm, double MaxAlarm,
        int MinLevelDuration, int MaxLevelDuration, bool AlarmEnabled);
}

/// <summary>A single alarm settings history record.</summary>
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
