/*
 * Stores admin events as rows in an sqlite admin_events table and reads them back for display.
 * Record inserts a row with the current local time and then deletes all but the newest MaxRows
 * rows by id. Recent builds a filtered query newest-first. Both obtain their own connection from
 * the shared SqliteDatabase instance and log exceptions instead of throwing them.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using TViewService.Logging;

namespace TViewService.Services
{
    /// <summary>
    /// Durable admin event log. Kept in sqlite with a retention
    /// of the last 1000 rows, so the filter UI can page.
    /// Categories are arbitrary strings but we publish a known set so
    /// the UI's filter dropdown knows what to show.
    /// </summary>
    public class AdminEventLog
    {
        private static readonly ILogger _log = TViewLog.CreateLogger<AdminEventLog>();
        private static AdminEventLog _instance;
        /// <summary>
        /// Created lazily on first access and then shared by every caller of Instance.
        /// </summary>
        public static AdminEventLog Instance => _instance ??= new AdminEventLog();

        /// <summary>
        /// Category values stored in the category column; Recent filters on exact string equality
        /// against them.
        /// </summary>
        public static class Category
        {
            public const string EmailFailure      = "email";
            public const string DeviceOffline     = "device_offline";
            public const string SensorTopology    = "sensor_topology";
            public const string ImplausibleReading = "implausible_reading";
            public const string Migration         = "migration";
            public const string AlarmEdit         = "alarm_edit";
            public const string Security          = "security";
        }

        public static class Severity
        {
            public const string Info  = "info";
            public const string Warn  = "warn";
            public const string Error = "error";
        }

        /// <summary>
        /// Persist a single event row and trim the table to the newest
        /// MaxRows rows. Failures are logged, never thrown.
        /// </summary>
        public void Record(string category, string severity, string message)
        {
            try
            {
                using var conn = SqliteDatabase.Instance.GetConnection();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"INSERT INTO admin_events (ts, category, severity, message)
                                    VALUES (@ts, @cat, @sev, @msg)";
                // Stored as a round-trip ("o") local time string, which Recent parses back with
                // DateTime.TryParse.
                cmd.Parameters.AddWithValue("@ts", DateTime.Now.ToString("o"));
                cmd.Parameters.AddWithValue("@cat", category ?? "");
                // Null category and message are stored as empty strings, and a null severity is
                // stored as Severity.Info.
                cmd.Parameters.AddWithValue("@sev", severity ?? Severity.Info);
                cmd.Parameters.AddWithValue("@msg", message ?? "");
                cmd.ExecuteNonQuery();

                // Trim retention: keep only the latest MaxRows rows.
                using var trim = conn.CreateCommand();
                // Keeps the MaxRows rows with the highest ids; for example, once 1001 rows exist,
                // the row with the lowest id is deleted.
                trim.CommandText = @"DELETE FROM admin_events
                                     WHERE id NOT IN (SELECT id FROM admin_events ORDER BY id DESC LIMIT @cap)";
                trim.Parameters.AddWithValue("@cap", MaxRows);
                trim.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // Don't let event-log failure cascade — worst case the
                // row goes missing, telemetry/email path keeps running.
                _log.LogWarning(ex, "AdminEventLog.Record failed ({Category})", category);
            }
        }

        /// <summary>
        /// Returns up to limit rows ordered by descending id; a null or empty category or severity
        /// applies no filter on that column.
        /// </summary>
        public List<AdminEvent> Recent(int limit = 200, string category = null, string severity = null)
        {
            var rows = new List<AdminEvent>();
            try
            {
                using var conn = SqliteDatabase.Instance.GetConnection();
                using var cmd = conn.CreateCommand();
                var where = new List<string>();
                if (!string.IsNullOrEmpty(category))
                {
                    where.Add("category = @cat");
                    cmd.Parameters.AddWithValue("@cat", category);
                }
                if (!string.IsNullOrEmpty(severity))
                {
                    where.Add("severity = @sev");
                    cmd.Parameters.AddWithValue("@sev", severity);
                }
                var sql = "SELECT id, ts, category, severity, message FROM admin_events";
                // With category "email" and no severity, this yields "... WHERE category = @cat
                // ORDER BY id DESC LIMIT @lim"; with both set, the two conditions are joined by
                // AND.
                if (where.Count > 0) sql += " WHERE " + string.Join(" AND ", where);
                sql += " ORDER BY id DESC LIMIT @lim";
                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("@lim", limit);

                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    rows.Add(new AdminEvent
                    {
                        Id        = r.GetInt64(0),
                        Timestamp = DateTime.TryParse(r.GetString(1), out var ts) ? ts : DateTime.MinValue,
                        Category  = r.GetString(2),
                        Severity  = r.GetString(3),
                        Message   = r.GetString(4),
                    });
                }
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "AdminEventLog.Recent failed");
            }
            // If an exception occurs mid-read, the rows collected before it are still returned,
            // possibly none.
            return rows;
        }

        /// <summary>
        /// Retention cap used by the trim step in Record.
        /// </summary>
        private const int MaxRows = 1000;
    }

    /// <summary>
    /// One row of admin_events as read back by Recent.
    /// </summary>
    public class AdminEvent
    {
        public long Id { get; set; }
        public DateTime Timestamp { get; set; }
        public string Category { get; set; }
        public string Severity { get; set; }
        public string Message { get; set; }
    }
}
