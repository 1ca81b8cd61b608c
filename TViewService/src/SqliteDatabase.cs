using Microsoft.Data.Sqlite;

namespace TViewService
{
    /// <summary>
    /// The configuration database, TViewService.db in the configuration root: audit trail, admin
    /// events, chart axis ranges, alarm settings history and the alarms. Every caller disposes the
    /// connection it gets.
    /// </summary>
    public class SqliteDatabase
    {
        /// <summary>
        /// Created on the first read of Instance. _lock guards both this field and
        /// _initializedPath.
        /// </summary>
        private static SqliteDatabase _instance;
        private static readonly object _lock = new();
        /// <summary>
        /// The path whose tables were last created. It is null until the first GetConnection, and
        /// any other path makes CreateTables run again.
        /// </summary>
        private string _initializedPath;

        public static SqliteDatabase Instance
        {
            // The lock makes threads that race on first access all get the same instance, because
            // ??= assigns only while the field is still null.
            get { lock (_lock) return _instance ??= new SqliteDatabase(); }
        }

        /// <summary>
        /// Read fresh on every access rather than cached, so it follows whatever GetConfigRoot
        /// returns at that moment.
        /// </summary>
        public string DbPath => Path.Combine(TViewServerConfigurationSys.GetConfigRoot(), "TViewService.db");

        /// <summary>Returns an open connection; the tables are created on first use.</summary>
        public SqliteConnection GetConnection()
        {
            string path = DbPath;
            // A new connection per call; the caller owns it and disposes it.
            var conn = new SqliteConnection($"Data Source={path}");
            conn.Open();
            using (var pragma = conn.CreateCommand())
            {
                // In SQLite, WAL mode is stored in the file and lets readers go on while one
                // writer writes. synchronous and busy_timeout apply per connection, so they are
                // set on every open. With the 5000 ms timeout, a connection that meets another's
                // write lock waits up to five seconds before failing as busy.
                pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=5000;";
                pragma.ExecuteNonQuery();
            }
            lock (_lock)
            {
                // Comparing paths instead of keeping a one-time flag means a new configuration
                // root gets its own tables. Every statement uses IF NOT EXISTS, so running again
                // on an existing file leaves its tables and rows as they are.
                if (_initializedPath != path)
                {
                    // Done inside the lock, so no caller gets past this block while another thread
                    // is still creating the tables. If CreateTables throws, _initializedPath is
                    // left unchanged and the next call tries again.
                    CreateTables(conn);
                    _initializedPath = path;
                }
            }
            return conn;
        }

        /// <summary>
        /// Microsoft.Data.Sqlite runs semicolon-separated statements in order, so one command
        /// creates every table and index. The UNIQUE columns unique_id and download_key in alarms
        /// are what let INSERT OR IGNORE skip duplicates. chart_axis_ranges keeps one row per
        /// device, sensor and channel through its composite primary key. Alarm times are stored as
        /// DateTime ticks, while audit and archive times are stored as text.
        /// </summary>
        private static void CreateTables(SqliteConnection conn)
        {
            using var create = conn.CreateCommand();
            create.CommandText = @"
CREATE TABLE IF NOT EXISTS audit_log (
    id       INTEGER PRIMARY KEY AUTOINCREMENT,
    ts       TEXT NOT NULL,
    user_id  TEXT NOT NULL,
    action   TEXT NOT NULL,
    target   TEXT NOT NULL,
    details  TEXT NOT NULL,
    severity TEXT NOT NULL DEFAULT 'info'
);
CREATE INDEX IF NOT EXISTS ix_audit_log_ts ON audit_log (ts);
CREATE TABLE IF NOT EXISTS admin_events (
    id       INTEGER PRIMARY KEY AUTOINCREMENT,
    ts       TEXT NOT NULL,
    category TEXT NOT NULL,
    severity TEXT NOT NULL,
    message  TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS chart_axis_ranges (
    device_serial TEXT    NOT NULL,
    sensor_serial TEXT    NOT NULL,
    channel       INTEGER NOT NULL,
    min_value     REAL    NOT NULL,
    max_value     REAL    NOT NULL,
    set_by        TEXT    NOT NULL,
    set_at        TEXT    NOT NULL,
    PRIMARY KEY (device_serial, sensor_serial, channel)
);
CREATE TABLE IF NOT EXISTS alarm_settings_history (
    device_serial      TEXT    NOT NULL,
    sensor_serial      TEXT    NOT NULL,
    channel_number     INTEGER NOT NULL,
    changed_at         TEXT    NOT NULL,
    min_alarm          REAL    NOT NULL,
    max_alarm          REAL    NOT NULL,
    min_level_duration INTEGER NOT NULL,
    max_level_duration INTEGER NOT NULL,
    alarm_enabled      INTEGER NOT NULL,
    source             TEXT    NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_alarm_settings_history
    ON alarm_settings_history (device_serial, sensor_serial, channel_number, changed_at);
CREATE TABLE IF NOT EXISTS alarms (
    id                 INTEGER PRIMARY KEY AUTOINCREMENT,
    unique_id          TEXT    NOT NULL UNIQUE,
    kind               TEXT    NOT NULL,          -- device | sensor | channel
    device_serial      TEXT    NOT NULL,
    device_name        TEXT    NOT NULL,
    sensor_serial      TEXT,
    sensor_name        TEXT,
    port_number        INTEGER,
    channel_number     INTEGER,
    channel_type       TEXT,
    alarm_type         INTEGER NOT NULL,
    alarm_time         INTEGER NOT NULL,          -- DateTime.Ticks, device clock
    from_download      INTEGER NOT NULL,
    sample             REAL,
    min_alarm          REAL,
    max_alarm          REAL,
    min_level_duration INTEGER,
    max_level_duration INTEGER,
    relay_duration     INTEGER,
    acknowledged       INTEGER NOT NULL DEFAULT 0,
    acknowledged_time  INTEGER NOT NULL DEFAULT 0,
    hidden             INTEGER NOT NULL DEFAULT 0,
    comment            TEXT    NOT NULL DEFAULT '',
    last_reviewed_at   INTEGER NOT NULL DEFAULT 0,
    last_reviewed_by   TEXT    NOT NULL DEFAULT '',
    cycle_id           TEXT,
    download_key       TEXT    UNIQUE,            -- downloaded alarms: one row per stored event
    archived_at        TEXT,
    archived_by        TEXT
);
CREATE INDEX IF NOT EXISTS ix_alarms_device ON alarms (device_serial, alarm_time);
CREATE TABLE IF NOT EXISTS alarm_comments (
    alarm_unique_id TEXT    NOT NULL,
    set_at          INTEGER NOT NULL,
    comment         TEXT    NOT NULL,
    set_by          TEXT    NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_alarm_comments ON alarm_comments (alarm_unique_id);";
            create.ExecuteNonQuery();
        }
    }
}
