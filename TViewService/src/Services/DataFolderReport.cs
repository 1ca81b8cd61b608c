using Microsoft.Extensions.Logging;
using TViewService.Logging;

namespace TViewService.Services;

/// <summary>
/// Reports what is using the data folders, once a day: for each root its total size, a
/// breakdown by kind of file and its largest files, and for each registered device the
/// state of its sample store.
///
/// It measures two root folders:
///
/// <list type="bullet">
/// <item><description><b>the configuration root</b> — the configuration and the sample stores.</description></item>
/// <item><description><b>the configured <c>dataPath</c></b> — measured separately because it
/// can live elsewhere; skipped when it is the same as the first root or under it.</description></item>
/// </list>
/// </summary>
public static class DataFolderReport
{
    static readonly Microsoft.Extensions.Logging.ILogger _log =
        TViewLog.CreateLogger(typeof(DataFolderReport).FullName!);

    const int LargestFileCount = 10;

    // First report a minute after start, then once a day.
    static System.Threading.Timer? _timer;
    static readonly TimeSpan FirstDelay = TimeSpan.FromMinutes(1);
    static readonly TimeSpan Interval = TimeSpan.FromHours(24);

    public static void Start()
    {
        // A second call keeps the existing timer, so reports never run twice a day.
        if (_timer != null) return;
        _timer = new System.Threading.Timer(_ => LogAll(), null, FirstDelay, Interval);
    }

    static void LogAll()
    {
        try
        {
            var roots = new List<string> { TViewServerConfigurationSys.GetConfigRoot() };

            var dataPath = TViewServerConfigurationSys.Instance.dataPath;
            // dataPath can be the same root as the configuration (measured above) or one of
            // its subfolders, which is already inside the root measured first.
            if (!string.IsNullOrEmpty(dataPath) && !IsSameOrUnder(dataPath, roots[0]))
                roots.Add(dataPath);

            foreach (var root in roots)
                LogRoot(root);

            LogSampleStores();
        }
        catch (Exception ex)
        {
            // A report that fails must never take anything else with it.
            _log.LogWarning(ex, "Data folder report failed");
        }
    }

    static void LogRoot(string root)
    {
        if (!Directory.Exists(root))
        {
            _log.LogWarning("Data folder {Root} does not exist", root);
            return;
        }

        var files = new List<FileInfo>();
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            // A folder that is gone or locked shuts that folder out, not the whole
            // task — which it would, as an exception, without this.
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint
        };
        foreach (var path in Directory.EnumerateFiles(root, "*", options))
        {
            try { files.Add(new FileInfo(path)); }
            catch (IOException) { /* removed between enumeration and stat */ }
            catch (UnauthorizedAccessException) { }
        }

        var total = files.Sum(f => SafeLength(f));
        _log.LogInformation("Data folder {Root}: {Total} in {Count} files", root, FormatSize(total), files.Count);

        // Which kinds of file the total is made of, largest first.
        var kinds = files.GroupBy(Kind)
            .Select(g => (Kind: g.Key, Size: g.Sum(f => SafeLength(f)), Count: g.Count()))
            .OrderByDescending(k => k.Size)
            .Select(k => $"{k.Kind}={FormatSize(k.Size)} ({k.Count} files)");
        _log.LogInformation("Data folder {Root} by kind: {Breakdown}",
            root, string.Join(", ", kinds));

        var largest = files
            .OrderByDescending(f => SafeLength(f))
            .Take(LargestFileCount)
            .Select(f => $"{Path.GetRelativePath(root, f.FullName)} {FormatSize(SafeLength(f))} (modified {f.LastWriteTime:yyyy-MM-dd HH:mm})");
        _log.LogInformation("Data folder {Root} largest files: {Files}", root, string.Join("; ", largest));
    }

    // Which part of the folder a file is, matched on the file's own name and the
    // folder it sits in.
    static string Kind(FileInfo f)
    {
        var name = f.Name;
        var dir = f.DirectoryName ?? "";

        // Checked first so a database or WAL of a removed device counts as awaiting purge rather
        // than under its own kind.
        if (dir.Contains(Path.DirectorySeparatorChar + "_removed" + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase) ||
            dir.EndsWith(Path.DirectorySeparatorChar + "_removed", StringComparison.OrdinalIgnoreCase))
            return "removed devices awaiting purge";
        // Checked before the sample-DB rule, since "sensors.db-wal" would not match it anyway but
        // the config DB's WAL would otherwise count as a config DB.
        if (name.EndsWith("-wal", StringComparison.OrdinalIgnoreCase) ||
            name.EndsWith("-shm", StringComparison.OrdinalIgnoreCase))
            return "WAL/SHM";

        if (dir.EndsWith(Path.DirectorySeparatorChar + "backups", StringComparison.OrdinalIgnoreCase))
            return "sample DB backups";
        if (name.Equals("sensors.db", StringComparison.OrdinalIgnoreCase))
            return "sample DBs";
        if (name.StartsWith("sensors.db.corrupt", StringComparison.OrdinalIgnoreCase))
            return "corrupt sample DBs set aside";
        if (name.EndsWith(" log.txt", StringComparison.OrdinalIgnoreCase))
            return "CSV mirror";
        if (name.StartsWith("tviewservice", StringComparison.OrdinalIgnoreCase) &&
            name.EndsWith(".db", StringComparison.OrdinalIgnoreCase))
            return "config DB and pre-migration copies";
        if (dir.EndsWith(Path.DirectorySeparatorChar + "Logs", StringComparison.OrdinalIgnoreCase))
            return "service logs";
        return "other";
    }

    /// <summary>
    /// How the sample store itself is doing, per registered device and per sensor of it —
    /// the database and its free pages, the WAL, the backups, the rows and their span, last
    /// week's rate against the sensor's registered store period, and how many rows are
    /// older than one and two years.
    /// </summary>
    static void LogSampleStores()
    {
        foreach (var device in TViewDeviceDatabase.Instance.GetRegisteredTV2sFullInfo())
        {
            var serial = device?.SerialNumber;
            // A device without a serial has no store folder to measure and is passed over.
            if (serial == null) continue;
            try
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var stats = SampleDatabase.Instance.GetStats(serial);
                if (stats == null)
                {
                    _log.LogInformation("Samples device {Serial}: no sensors.db", serial);
                    continue;
                }

                // The WAL is measured apart from the page count, since rows not yet checkpointed
                // live only there.
                var walPath        = SampleDatabase.Instance.DbPath(serial) + "-wal";
                var backupsPath    = Path.Combine(SampleDatabase.Instance.DevicePath(serial), "backups");
                long walLength     = FileSize(walPath);
                var backupFiles    = Directory.Exists(backupsPath)
                                   ? new DirectoryInfo(backupsPath).GetFiles("sensors-*.db")
                                   : Array.Empty<FileInfo>();
                long channelRows   = stats.Channels.Sum(c => c.Rows);
                string span        = stats.Channels.Count > 0
                                   ? $"{stats.Channels.Min(c => c.Oldest):yyyy-MM-dd}..{stats.Channels.Max(c => c.Newest):yyyy-MM-dd}"
                                   : "empty";

                _log.LogInformation(
                    "Samples device {Serial}: db {Db} ({Free} free), wal {Wal}, " +
                    "{BackupCount} backups {BackupSize}; {Rows} rows {Span}; {Older1Y} older than 1y, {Older2Y} older than 2y ({Ms} ms)",
                    serial, FormatSize(stats.PageSize * stats.PageCount),
                    FormatSize(stats.PageSize * stats.FreelistCount), FormatSize(walLength),
                    backupFiles.Length, FormatSize(backupFiles.Sum(b => SafeLength(b))),
                    channelRows, span,
                    stats.Channels.Sum(c => c.RowsOlderThan1Y), stats.Channels.Sum(c => c.RowsOlderThan2Y),
                    sw.ElapsedMilliseconds);

                foreach (var sensor in stats.Channels.GroupBy(c => c.SensorSerial))
                {
                    var chans  = sensor.ToList();
                    var oldest = chans.Min(c => c.Oldest);
                    var newest = chans.Max(c => c.Newest);
                    // a brand-new device's entire span is an hour or two; dividing today's
                    // samples by that reads as a runaway rate rather than a young dataset
                    var days   = Math.Max((newest - oldest).TotalDays, 1d / 24);
                    var perDay = chans.Average(c => c.Rows) / days;

                    // the store period the sensor is registered with on the device
                    var reg = device!.Sensors?.FirstOrDefault(s => s.SerialNumber == sensor.Key);
                    // A store period of 60 s gives 86400 / 60 = 1440/day; a null or non-positive
                    // period falls to the text branch, so the division never sees zero.
                    string expected    = reg?.StorePeriod > 0
                                       ? $"{86400.0 / reg.StorePeriod:F0}/day at store period {reg.StorePeriod}s"
                                       : "not currently registered";

                    // Averaged per channel and divided by 7, to compare directly with the expected
                    // per-day rate of one channel.
                    var last7PerDay = chans.Average(c => c.RowsLast7Days) / 7d;

                    _log.LogInformation(
                        "Samples device {Serial} sensor {Sensor}: {Rows} rows, {Channels} ch, {Oldest:yyyy-MM-dd}..{Newest:yyyy-MM-dd}, last 7 days {Last7PerDay:F0}/day/ch (expected {Expected}), whole span {PerDay:F0}/day/ch; {Older1Y} older than 1y, {Older2Y} older than 2y",
                        serial, sensor.Key, chans.Sum(c => c.Rows), chans.Count, oldest, newest,
                        last7PerDay, expected, perDay,
                        chans.Sum(c => c.RowsOlderThan1Y), chans.Sum(c => c.RowsOlderThan2Y));
                }
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Samples device {Serial}: stats failed", serial);
            }
        }
    }

    static long FileSize(string path)
    {
        try { return File.Exists(path) ? new FileInfo(path).Length : 0; }
        catch (IOException) { return 0; }
    }

    // Same folder or below it, compared on full paths.
    static bool IsSameOrUnder(string path, string root)
    {
        var fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // The separator appended to the root keeps a sibling such as "data2" from matching a root
        // named "data".
        return fullPath.Equals(fullRoot, StringComparison.OrdinalIgnoreCase)
            || fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    // A file can vanish between enumeration and its length — one being purged or
    // checkpointed is routine, and none of it should end the report.
    static long SafeLength(FileInfo f)
    {
        try { return f.Exists ? f.Length : 0; }
        catch (IOException) { return 0; }
    }

    static string FormatSize(long bytes)
    {
        // 1536 bytes prints as "2 KB" at F0, while 1.5 MB prints as "1.5 MB".
        if (bytes >= 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024 * 1024):F2} GB";
        if (bytes >= 1024L * 1024) return $"{bytes / (1024.0 * 1024):F1} MB";
        if (bytes >= 1024L) return $"{bytes / 1024.0:F0} KB";
        return $"{bytes} B";
    }
}

/// <summary>
/// Moves the data tree from <c>Downloads</c> under one base folder to the same under
/// another: every file is copied to the same relative path, overwriting what is there,
/// and the old folder is removed afterwards only when <paramref name="deleteOld"/> is set.
/// </summary>
public static class DataPathMigrationService
{
    public static async Task<MigrationResult> MigrateAsync(
        string oldBasePath,
        string newBasePath,
        bool deleteOld,
        Action<int, string>? progressCallback,
        CancellationToken ct = default)
    {
        var oldDir = Path.GetFullPath(Path.Combine(oldBasePath, "Downloads"));
        var newDir = Path.GetFullPath(Path.Combine(newBasePath, "Downloads"));

        // Compared case-insensitively, so paths differing only in case count as the same folder
        // and nothing is copied onto itself.
        if (string.Equals(oldDir, newDir, StringComparison.OrdinalIgnoreCase))
            return MigrationResult.SamePathNoOp;

        try
        {
            Directory.CreateDirectory(newDir);
            // Proves the new folder can be written before any file is copied; any failure here,
            // including cancellation, reports the path as not writable.
            var testFile = Path.Combine(newDir, ".tview_write_test");
            await File.WriteAllTextAsync(testFile, "test", ct);
            File.Delete(testFile);
        }
        catch
        {
            return MigrationResult.PathNotWritable;
        }

        if (!Directory.Exists(oldDir))
        {
            progressCallback?.Invoke(100, "No existing data to migrate.");
            return MigrationResult.Success;
        }

        string[] allFiles;
        try
        {
            allFiles = Directory.GetFiles(oldDir, "*", SearchOption.AllDirectories);
        }
        catch
        {
            return MigrationResult.CopyFailed;
        }

        if (allFiles.Length == 0)
        {
            progressCallback?.Invoke(100, "No files to migrate.");
            return MigrationResult.Success;
        }

        var migrated = 0;
        try
        {
            foreach (var file in allFiles)
            {
                ct.ThrowIfCancellationRequested();

                var relative = Path.GetRelativePath(oldDir, file);
                var target = Path.Combine(newDir, relative);
                var targetDir = Path.GetDirectoryName(target)!;
                if (!Directory.Exists(targetDir))
                    Directory.CreateDirectory(targetDir);

                File.Copy(file, target, overwrite: true);
                migrated++;

                // Computed in double before the cast so the product cannot overflow int; with 3
                // files the steps read 33, 66, 100, and the last file always reports 100.
                var percent = (int)((migrated * 100.0) / allFiles.Length);
                progressCallback?.Invoke(percent, $"Copied {migrated} of {allFiles.Length} files...");
            }
        }
        catch (OperationCanceledException)
        {
            // Rethrown so cancellation reaches the caller instead of being reported as a failed
            // copy; files already copied stay in the new folder.
            throw;
        }
        catch
        {
            return MigrationResult.CopyFailed;
        }

        // Not when the new folder lies inside the old one: deleting the old would take the copy with it.
        if (deleteOld && !newDir.StartsWith(oldDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // Runs only after every file copied without error, since any copy failure returns
                // before this point.
                Directory.Delete(oldDir, recursive: true);
            }
            catch
            {
                // best-effort: a leftover old folder is harmless and can be removed later by hand
            }
        }

        return MigrationResult.Success;
    }
}

public static class DeviceClock
{
    // How far each device's clock stood from the server's when it last reported its time,
    // so that timestamps shown about that device can be given in its own clock.
    static readonly System.Collections.Concurrent.ConcurrentDictionary<string, TimeSpan>
        _offsets = new();

    public static void Record(string? serial, DateTime deviceTime)
    {
        // A default DateTime has zero ticks; such a report would record an offset of roughly minus
        // the whole current date, so it is dropped.
        if (string.IsNullOrEmpty(serial) || deviceTime.Ticks <= 0) return;
        // Positive when the device runs ahead of the server. Both sides are taken as local time,
        // and a later report for the same serial replaces the earlier one.
        _offsets[serial] = deviceTime - DateTime.Now;
    }

    /// <summary>How far this device's clock stood from the server's, or null if it never reported one.</summary>
    public static TimeSpan? Offset(string? serial) =>
        serial != null && _offsets.TryGetValue(serial, out var offset) ? offset : null;

    /// <summary>The server's now, as this device's clock would have read it.</summary>
    public static DateTime Now(string? serial) => DateTime.Now + (Offset(serial) ?? TimeSpan.Zero);
}
