/*
 * Keeps an append-only audit trail in the audit_log table of the shared SQLite database. Record
 * echoes each entry to the server log and inserts a row; after a successful insert it may also
 * delete expired rows, at most once a day. Recent reads rows back with optional filters, newest
 * first, and Diff builds "field: old -> new" text for the details column. Every database call
 * catches its own exceptions, so auditing never throws into the caller; a failed write is instead
 * raised through AdminEventLog. The trim timestamp is the only mutable state, held on the lazily
 * created Instance.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using TViewService.Logging;

namespace TViewService.Services
{
    // Persistent audit trail. Sign-ins and admin activity (user and device
    // management, settings, alarms, data) are recorded here as an append-only
    // history.
    //
    // Entries are kept for RetentionYears (7) and older ones are trimmed daily.
    public class AuditLog
    {
        /// <summary>
        /// One static logger shared by all instances; Record writes every entry to it before
        /// touching the database, so the entry reaches the server log even when the insert fails.
        /// </summary>
        private static readonly ILogger _log = TViewLog.CreateLogger<AuditLog>();

        // Stable action codes, so the audit page can group / filter reliably
        // independent of wording changes.
        public static class Action
        {
            /// <summary>
            /// Each code is "group.name". Recent filters on the part before the first dot, so
            /// actionGroup "auth" matches all five of these codes.
            /// </summary>
            public const string LoginSucceeded         = "auth.login";
            public const string LoginFailed            = "auth.login_failed";
            public const string Logout                 = "auth.logout";
            public const string LoginLockedOut         = "auth.lockout";
            public const string IdleLogout             = "auth.idle_logout";

            /// <summary>
            /// All "user." codes, so Recent("user") returns every user-management entry.
            /// </summary>
            public const string UserCreated            = "user.create";
            public const string UserEdited             = "user.edit";
            public const string UserPasswordReset      = "user.password_reset";
            public const string UserDeleted            = "user.delete";
            public const string UserVisibilityChanged  = "user.visibility";
            public const string UserNotificationsChanged = "user.notifications";
            public const string UsersResetAll          = "user.reset_all";

            /// <summary>
            /// All "device." codes; they are matched by actionGroup "device".
            /// </summary>
            public const string DeviceRegistered       = "device.register";
            public const string DeviceEdited           = "device.edit";
            public const string DeviceRemoved          = "device.remove";
            public const string DeviceRemovedWithData  = "device.remove_with_data";
            public const string DevicePurged           = "device.purge_data";
            public const string DeviceAlarmsPurged     = "device.purge_alarms";

            // Server settings
            public const string SettingsChanged        = "settings.change";
            /// <summary>
            /// These two codes share the "settings." prefix with SettingsChanged, so actionGroup
            /// "settings" returns them too.
            /// </summary>
            public const string DataPathChanged        = "settings.data_path";
            public const string ServiceRestart         = "settings.restart";

            /// <summary>
            /// Hide, unhide, acknowledge and unacknowledge all fall under actionGroup "alarm".
            /// </summary>
            public const string AlarmHidden            = "alarm.hide";
            public const string AlarmUnhidden          = "alarm.unhide";

            public const string AlarmAcknowledged      = "alarm.acknowledge";
            public const string AlarmUnacknowledged    = "alarm.unacknowledge";

            /// <summary>
            /// Matched by actionGroup "data"; DataExported below is only reached with actionGroup
            /// "export".
            /// </summary>
            public const string DataPrune              = "data.prune";
            public const string DataResync             = "data.resync";

            // A user pulled data out of the system
            public const string DataExported           = "export.excel";
        }

        // Severity of an entry:
        //   destructive - removes something that is hard to undo without its data
        //   notice      - security-relevant, worth reviewing but not destructive
        //   info        - routine management activity
        public static class Severity
        {
            /// <summary>
            /// Stored verbatim in the severity column; Record writes "info" when severity is passed
            /// as null.
            /// </summary>
            public const string Info        = "info";
            public const string Notice      = "notice";
            public const string Destructive = "destructive";
        }

        private static AuditLog _instance;
        /// <summary>
        /// Created on first access; the trim schedule in _lastTrim belongs to this instance.
        /// </summary>
        public static AuditLog Instance => _instance ?? (_instance = new AuditLog());

        public const int RetentionYears = 7;

        private readonly object _trimLock = new object();
        /// <summary>
        /// MinValue makes the first successful Record of the process run a trim.
        /// </summary>
        private DateTime _lastTrim = DateTime.MinValue;

        public void Record(string userId, string action, string target, string details,
                           string severity = Severity.Info)
        {
            // Blank user ids are stored as "(unknown)", and null target or details as empty
            // strings, so those columns are never null.
            userId = string.IsNullOrWhiteSpace(userId) ? "(unknown)" : userId;
            target = target ?? "";
            details = details ?? "";

            _log.LogInformation("AUDIT {Action} by {User} on {Target}: {Details}",
                action, userId, target, details);

            try
            {
                using (var conn = SqliteDatabase.Instance.GetConnection())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"INSERT INTO audit_log (ts, user_id, action, target, details, severity)
                                    VALUES (@ts, @user, @action, @target, @details, @sev)";
                    // Local time with offset in round-trip "o" format; TrimIfDue and Recent
                    // compare ts against strings in this same format.
                    cmd.Parameters.AddWithValue("@ts", DateTimeOffset.Now.ToString("o"));
                    cmd.Parameters.AddWithValue("@user", userId);
                    cmd.Parameters.AddWithValue("@action", action ?? "");
                    cmd.Parameters.AddWithValue("@target", target);
                    cmd.Parameters.AddWithValue("@details", details);
                    cmd.Parameters.AddWithValue("@sev", severity ?? "info");
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                // The exception is swallowed here, so callers cannot tell whether the row was
                // written.
                _log.LogError(ex, "Audit log write failed: {Action} by {User} on {Target}",
                    action, userId, target);

                // The audit trail failing is a compliance problem, so it is raised
                // straight away rather than only ever appearing in the server log.
                AdminEventLog.Instance.Record("security", "error",
                    $"Audit trail write failed for {action} by {userId} on {target}: {ex.Message}");
                // Returning skips the trim, so a failing database is not hit a second time for the
                // same call.
                return;
            }

            // Trimming has no timer of its own; it only happens when some entry is written
            // successfully.
            TrimIfDue();
        }

        // Once a day, remove entries older than the retention window.
        private void TrimIfDue()
        {
            lock (_trimLock)
            {
                // Only the check-and-set is locked, so concurrent Record calls start at most one
                // trim a day, while the DELETE itself runs outside the lock.
                if (DateTime.Now - _lastTrim < TimeSpan.FromDays(1))
                    return;
                // Set before the delete runs, so a failed trim is not retried until a day later.
                _lastTrim = DateTime.Now;
            }

            try
            {
                using (var conn = SqliteDatabase.Instance.GetConnection())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "DELETE FROM audit_log WHERE ts < @cutoff";
                    cmd.Parameters.AddWithValue("@cutoff",
                        DateTimeOffset.Now.AddYears(-RetentionYears).ToString("o"));
                    int removed = cmd.ExecuteNonQuery();
                    if (removed > 0)
                        _log.LogInformation("Audit log: removed {Count} entries older than {Years} years",
                            removed, RetentionYears);
                }
            }
            catch (Exception ex)
            {
                // Only logged as a warning; the entry that triggered the trim has already been
                // saved.
                _log.LogWarning(ex, "Audit log retention trim failed");
            }
        }

        // Recent entries, newest first.
        //   actionGroup  - "auth", "user", "device" or "settings"
        //   userId / from / to - narrow the view for an accountability look-up, e.g.
        //     recent("user")                       -- all user management
        //     recent(actionGroup:"auth", from:..)  -- who logged in over a period
        public List<AuditEntry> Recent(int limit = 500, string actionGroup = null,
                                       string userId = null, DateTime? from = null, DateTime? to = null)
        {
            // Returned empty on any failure, so callers see an error the same way as "no entries".
            var list = new List<AuditEntry>();
            try
            {
                using (var conn = SqliteDatabase.Instance.GetConnection())
                using (var cmd = conn.CreateCommand())
                {
                    var where = new List<string>();
                    if (!string.IsNullOrEmpty(actionGroup))
                    {
                        where.Add("action LIKE @grp");
                        // "device" becomes the LIKE pattern "device.%", which matches every code
                        // starting with "device.".
                        cmd.Parameters.AddWithValue("@grp", actionGroup + ".%");
                    }
                    if (!string.IsNullOrEmpty(userId))
                    {
                        where.Add("user_id = @user COLLATE NOCASE");
                        cmd.Parameters.AddWithValue("@user", userId);
                    }
                    if (from.HasValue)
                    {
                        where.Add("ts >= @from");
                        // Only the date of from is used, so a value of 14:30 on some day includes
                        // everything from midnight of that day.
                        cmd.Parameters.AddWithValue("@from", new DateTimeOffset(from.Value.Date).ToString("o"));
                    }
                    if (to.HasValue)
                    {
                        where.Add("ts < @to");
                        // Made inclusive of the whole to day: to's date plus one day, compared
                        // with "<".
                        cmd.Parameters.AddWithValue("@to", new DateTimeOffset(to.Value.Date.AddDays(1)).ToString("o"));
                    }

                    string sql = "SELECT id, ts, user_id, action, target, details, severity FROM audit_log";
                    // All filters combine with AND; with none, the query covers the whole table.
                    if (where.Count > 0) sql += " WHERE " + string.Join(" AND ", where);
                    // Order by id, the insertion order, rather than by ts; the limit applies after
                    // filtering.
                    sql += " ORDER BY id DESC LIMIT @lim";

                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@lim", limit);

                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            list.Add(new AuditEntry
                            {
                                Id        = r.GetInt64(0),
                                Timestamp = DateTimeOffset.TryParse(r.GetString(1), out var ts) ? ts : DateTimeOffset.MinValue ,
                                UserId    = r.GetString(2),
                                Action    = r.GetString(3),
                                Target    = r.GetString(4),
                                Details   = r.GetString(5),
                                Severity  = r.GetString(6)
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "AuditLog.Recent failed");
            }
            return list;
        }

        // Describe the changes between an old and new product, as
        // "ip: 10.0.1.8 -> 10.0.0.91; name: A -> B". Empty when nothing changed,
        // so callers can skip logging a no-op edit.
        public static string Diff(params (string Field, object Old, object New)[] fields)
        {
            // Values are compared as strings, so null and "" count as equal, and so do values that
            // only differ in type.
            var changes = new List<string>();
            foreach (var (field, oldVal, newVal) in fields)
            {
                string o = oldVal?.ToString() ?? "";
                string n = newVal?.ToString() ?? "";
                // E.g. ("name", "A", "B") gives "name: 'A' -> 'B'", and ("name", null, "B") gives
                // "name: (blank) -> 'B'"; unchanged fields add nothing.
                if (o != n) changes.Add($"{field}: {Show(o)} -> {Show(n)}");
            }
            return string.Join("; ", changes);
        }

        /// <summary>
        /// Quotes make leading and trailing spaces visible, and "(blank)" separates an empty value
        /// from a literal one.
        /// </summary>
        private static string Show(string v) => string.IsNullOrEmpty(v) ? "(blank)" : "'" + v + "'";
    }

    /// <summary>
    /// One audit_log row as returned by Recent, with one property per column in the SELECT.
    /// </summary>
    public class AuditEntry
    {
        public long Id { get; set; }
        public DateTimeOffset Timestamp { get; set; }
        public string UserId { get; set; }
        public string Action { get; set; }
        public string Target { get; set; }
        public string Details { get; set; }
        public string Severity { get; set; }
    }
}
