/*
 * Reads, writes and deletes one fixed chart axis range per device, sensor and channel in the
 * chart_axis_ranges table, through a lazily created shared store. Get turns any failure into a
 * null result. Set and Clear let exceptions reach the caller. All three map null serials to empty
 * strings, so they address the same row.
 */
using System;
using System.Globalization;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using TViewService.Logging;
using TViewService.Services;

// Manual per-channel Y-range pins for the history chart. Persisted so the
// fixed axis survives restarts and is seen by every user.
namespace TViewService
{
    public class ChartAxisRangeStore
    {
        private static readonly ILogger _log = TViewLog.CreateLogger<ChartAxisRangeStore>();
        private static ChartAxisRangeStore _instance;
        /// <summary>
        /// Created on first access; the private constructor leaves this property as the only way to
        /// get the store.
        /// </summary>
        public static ChartAxisRangeStore Instance => _instance ?? (_instance = new ChartAxisRangeStore());

        private ChartAxisRangeStore() { }

        /// <summary>
        /// SetAt is the local time of the latest Set; SetBy is stored as an empty string when Set
        /// received null.
        /// </summary>
        public record AxisRange(double Min, double Max, string SetBy, DateTime SetAt);

        // Null when no fixed range is pinned for the channel.
        public AxisRange Get(string deviceSerial, string sensorSerial, int channel)
        {
            try
            {
                // Every call opens its own connection, which is disposed when the method returns.
                using var con = SqliteDatabase.Instance.GetConnection();
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"SELECT min_value, max_value, set_by, set_at FROM chart_axis_ranges
                                    WHERE device_serial = @d AND sensor_serial = @s AND channel = @c";
                cmd.Parameters.AddWithValue("@d", deviceSerial ?? "");
                cmd.Parameters.AddWithValue("@s", sensorSerial ?? "");
                cmd.Parameters.AddWithValue("@c", channel);
                using var reader = cmd.ExecuteReader();
                if (!reader.Read()) return null;
                // A time that cannot be parsed leaves "at" as default(DateTime) and does not fail
                // the read.
                DateTime.TryParse(reader.GetString(3), CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var at);
                return new AxisRange(reader.GetDouble(0), reader.GetDouble(1), reader.GetString(2), at);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Reading chart axis range failed for {Device}/{Sensor} ch {Channel}",
                    deviceSerial, sensorSerial, channel);
                // Callers cannot tell a failed read from a channel with no pinned range; both give
                // null.
                return null;
            }
        }

        public void Set(string deviceSerial, string sensorSerial, int channel,
            double min, double max, string setBy)
        {
            // NaN and infinities are rejected, and min must be strictly below max: 0 and 100 pass,
            // while 5 and 5 throw.
            if (!double.IsFinite(min) || !double.IsFinite(max) || min >= max)
                throw new ArgumentException("Axis minimum must be a number below the maximum.");

            using var con = SqliteDatabase.Instance.GetConnection();
            using var cmd = con.CreateCommand();
            // Upsert on the (device_serial, sensor_serial, channel) conflict target: the first Set
            // inserts the row, later ones overwrite its range, author and time.
            cmd.CommandText = @"INSERT INTO chart_axis_ranges (device_serial, sensor_serial, channel, min_value, max_value, set_by, set_at)
                                VALUES (@d, @s, @c, @min, @max, @by, @at)
                                ON CONFLICT (device_serial, sensor_serial, channel)
                                DO UPDATE SET min_value = @min, max_value = @max, set_by = @by, set_at = @at";
            cmd.Parameters.AddWithValue("@d", deviceSerial ?? "");
            cmd.Parameters.AddWithValue("@s", sensorSerial ?? "");
            cmd.Parameters.AddWithValue("@c", channel);
            cmd.Parameters.AddWithValue("@min", min);
            cmd.Parameters.AddWithValue("@max", max);
            cmd.Parameters.AddWithValue("@by", setBy ?? "");
            cmd.Parameters.AddWithValue("@at", DateTime.Now.ToString("o"));
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns true when a pinned row was deleted and false when none existed for the channel;
        /// database errors are thrown, not logged.
        /// </summary>
        public bool Clear(string deviceSerial, string sensorSerial, int channel)
        {
            using var con = SqliteDatabase.Instance.GetConnection();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"DELETE FROM chart_axis_ranges
                                WHERE device_serial = @d AND sensor_serial = @s AND channel = @c";
            cmd.Parameters.AddWithValue("@d", deviceSerial ?? "");
            cmd.Parameters.AddWithValue("@s", sensorSerial ?? "");
            cmd.Parameters.AddWithValue("@c", channel);
            return cmd.ExecuteNonQuery() > 0;
        }
    }
}
