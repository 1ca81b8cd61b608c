using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TViewService.Logging;

namespace TViewService.Services
{
    // CSV mirror: dumps every sensor's history to monthly text files, alongside
    // the per-device SQLite databases. CSV is ONLY a mirror - it is never read
    // back, so the SQLite stores keep the authoritative data.
    //
    // Whether the mirror is enabled is read live each cycle, so switching it in
    // the UI takes effect without a restart.
    public class CsvMirrorExporter : BackgroundService
    {
        // Last timestamp exported, per channel per sensor (incremental append).
        // A full rewrite starts from 0 and re-exports everything.
        private readonly Dictionary<(string deviceSerial, string sensorSerial, int channel), long> _cursor = new();

        // Incremental CSV append runs every few minutes; a whole-file rewrite
        // plus integrity check and backup runs once a day, off-peak.
        private static readonly ILogger _log = TViewLog.CreateLogger<CsvMirrorExporter>();

        /// <summary>
        /// Append cycles run on this interval after the delay, so the first one comes five minutes
        /// after startup.
        /// </summary>
        private static readonly TimeSpan IncrementalInterval = TimeSpan.FromMinutes(5);
        private const int DailyRewriteHour = 3; // 03:00 local time

        // Runs once right away. Otherwise a freshly registered sensor has no CSV
        // until the first full rewrite comes round - on the next daily 03:00 for
        // a server that is not restarted - which reads as the export being broken.
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            if (CsvEnabled())
                SafeRun("startup full rewrite", () => ExportAllSensors(fullRewrite: true));

            // The first nightly run is the next 03:00 after startup, even though a full rewrite
            // has just run.
            DateTime nextDaily = NextDailyRewrite(DateTime.Now);

            while (!stoppingToken.IsCancellationRequested)
            {
                try { await Task.Delay(IncrementalInterval, stoppingToken); }
                catch (OperationCanceledException) { break; }

                // Re-checked each cycle, so switching the mirror on or off in
                // Settings takes effect without a restart.
                if (CsvEnabled())
                    SafeRun("incremental append", () => ExportAllSensors(fullRewrite: false));

                // The daily check happens only after a delay, so the nightly jobs can start up to
                // five minutes after 03:00.
                if (DateTime.Now >= nextDaily)
                {
                    if (CsvEnabled())
                        SafeRun("daily full rewrite", () => ExportAllSensors(fullRewrite: true));

                    // Integrity check + backup also run each night; they do not
                    // depend on CSV being enabled.
                    SafeRun("daily maintenance", () => RunDailyMaintenance());
                    // Each nightly step has its own SafeRun, so a failing rewrite or check does
                    // not stop the purge.
                    SafeRun("removed device purge", () => DeviceManagementService.PurgeExpiredRemovedDevices());
                    nextDaily = NextDailyRewrite(DateTime.Now);
                }
            }
        }

        private static bool CsvEnabled()
            => TViewServerConfigurationSys.Instance.CsvMirrorEnabled;

        private static void SafeRun(string label, Action a)
        {
            try { a(); }
            catch (Exception ex) { _log.LogError(ex, "CSV mirror: {Label} failed", label); }
        }

        private static DateTime NextDailyRewrite(DateTime from)
        {
            var todayAt = new DateTime(from.Year, from.Month, from.Day, DailyRewriteHour, 0, 0);
            // At exactly 03:00 or later the run moves to tomorrow; e.g. from 02:59 gives today
            // 03:00, from 03:00 gives tomorrow 03:00.
            return from < todayAt ? todayAt : todayAt.AddDays(1);
        }

        // Walk every registered device / sensor once per call. Missing path
        // is fine - a sensor with no rows yet has no CSV.
        private void ExportAllSensors(bool fullRewrite)
        {
            foreach (TViewDBDeviceInfo dev in TViewDeviceDatabase.Instance.GetRegisteredTV2sFullInfo())
            {
                if (dev?.Sensors == null) continue;
                // No device database file = no data recorded for this device yet, so
                // there is nothing to mirror.
                if (!File.Exists(SampleDatabase.Instance.DbPath(dev.SerialNumber))) continue;

                foreach (TViewDBSensorInfo sen in dev.Sensors)
                {
                    if (sen?.SerialNumber == null) continue;
                    ExportSensor(dev.SerialNumber, sen.SerialNumber, fullRewrite);
                }
            }
        }

        // Export one sensor's samples from its device database into monthly
        // CSV files.
        private void ExportSensor(string deviceSerial, string sensorSerial, bool fullRewrite)
        {
            long startTicks;
            if (fullRewrite)
            {
                startTicks = 0;
            }
            else
            {
                // The cursor lives only in memory: a sensor with none yet (the mirror switched on
                // after start, or an earlier rewrite that failed) is rewritten in full, since an
                // append from 0 would duplicate the rows already in its files.
                startTicks = MinChannelCursor(deviceSerial, sensorSerial);
                fullRewrite = startTicks == 0;
            }

            // Create truncates each month file it opens, so a full rewrite replaces files only for
            // months that still have rows; files for months with no rows are left as they are.
            FileMode fileMode = fullRewrite ? FileMode.Create : FileMode.OpenOrCreate;
            string sensorDir = SampleDatabase.Instance.SensorPath(deviceSerial, sensorSerial);
            long totalWritten = 0;

            using (SqliteConnection conn = SampleDatabase.Instance.GetConnection(deviceSerial))
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                // Channels do not run at a uniform rate, so the LOWEST channel
                // cursor is used as `since` - every channel is guaranteed to be
                // exported. Rows a channel has already passed come back too and
                // are skipped by the per-channel cursor test below.
                cmd.CommandText = @"
SELECT channel, ts, value FROM samples
WHERE sensor_serial = @s AND ts > @t
ORDER BY ts, channel";
                cmd.Parameters.AddWithValue("@s", sensorSerial);
                cmd.Parameters.AddWithValue("@t", startTicks);

                using (SqliteDataReader r = cmd.ExecuteReader())
                {
                    string currentMonth = null;
                    StreamWriter current = null;
                    try
                    {
                        while (r.Read())
                        {
                            int channel     = r.GetInt32(0);
                            long ts         = r.GetInt64(1);
                            double value    = r.GetDouble(2);

                            var key = (deviceSerial, sensorSerial, channel);
                            // Rows at or before a channel's own cursor are skipped, so channels
                            // ahead of the lowest cursor are not written twice.
                            if (!fullRewrite && _cursor.TryGetValue(key, out long cs) && ts <= cs)
                                continue; // already exported

                            DateTime dt = new DateTime(ts);
                            // Rows are ordered by ts, so each month file is opened once per run;
                            // reopening it with Create in the same run would erase what was just
                            // written.
                            string month = SampleDatabase.Instance.MonthFile(deviceSerial, sensorSerial, dt);
                            if (month != currentMonth)
                            {
                                current?.Flush();
                                current?.Dispose();
                                Directory.CreateDirectory(sensorDir);
                                current = OpenMonthWriter(month, fileMode);
                                currentMonth = month;
                            }

                            current.WriteLine(FormattableString.Invariant($"{dt},{channel},{value:0.000}"));
                            // The cursor advances per row as it is written, so if a later row
                            // throws, rows already written are not appended again.
                            _cursor[key] = ts;
                            totalWritten++;
                        }
                    }
                    finally
                    {
                        current?.Flush();
                        current?.Dispose();
                    }
                }
            }

            if (fullRewrite)
                _log.LogInformation(
                    "CSV mirror full rewrite: device {Dev} sensor {Sen}: {Rows} rows",
                    deviceSerial, sensorSerial, totalWritten);
            else if (totalWritten > 0)
                _log.LogDebug(
                    "CSV mirror append: device {Dev} sensor {Sen}: {Rows} rows",
                    deviceSerial, sensorSerial, totalWritten);
        }

        // Off-peak: integrity-check and back up each device database.
        private void RunDailyMaintenance()
        {
            foreach (TViewDBDeviceInfo d in TViewDeviceDatabase.Instance.GetRegisteredTV2sFullInfo())
            {
                if (d?.SerialNumber == null) continue;
                string deviceSerial = d.SerialNumber;

                bool ok = SampleDatabase.Instance.IntegrityCheck(deviceSerial);
                // A device that fails the check is not backed up, so a damaged database does not
                // replace its last good backup.
                if (!ok)
                {
                    _log.LogError(
                        "Daily maintenance: device {Serial} integrity_check failed; will recover on next startup",
                        deviceSerial);
                    continue;
                }

                try
                {
                    SampleDatabase.Instance.Backup(deviceSerial);
                }
                catch (Exception ex)
                {
                    _log.LogError(ex, "Daily backup failed for device {Serial}", deviceSerial);
                }
            }
        }

        private long MinChannelCursor(string deviceSerial, string sensorSerial)
        {
            long minCursor = long.MaxValue;
            foreach (var kvp in _cursor)
            {
                var (dev, sen, _) = kvp.Key;
                if (dev == deviceSerial && sen == sensorSerial && kvp.Value < minCursor)
                    minCursor = kvp.Value;
            }
            // A sensor with no cursors yet starts from 0 and is exported in full.
            return minCursor == long.MaxValue ? 0 : minCursor;
        }

        private static StreamWriter OpenMonthWriter(string path, FileMode mode)
        {
            FileStream fs = new FileStream(path, mode, FileAccess.Write);
            StreamWriter sw = new StreamWriter(fs);
            // For append, position at end so existing rows are kept.
            if (mode == FileMode.OpenOrCreate)
                sw.BaseStream.Seek(0, SeekOrigin.End);
            return sw;
        }
    }

}
