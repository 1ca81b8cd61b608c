using TViewService.Logging;
using Microsoft.Data.Sqlite;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;

namespace TViewService;

public class SampleDatabase
{
    private static SampleDatabase _instance;
    private static readonly Microsoft.Extensions.Logging.ILogger _log = TViewLog.CreateLogger<SampleDatabase>();

    /// <summary>How many recent daily backup copies to keep per device.</summary>
    public const int BackupsKept = 1;

    public static SampleDatabase Instance => LazyInitializer.EnsureInitialized( ref _instance, () => new SampleDatabase() );
    /// <summary>
    /// Holds the serials whose folder and schema were set up during this process. Only
    /// MoveDeviceAside and RecoverOrRecreate remove entries, so a folder deleted by other means is
    /// not set up again here.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _initialized = new();
    /// <summary>
    /// Maps a serial to a status message for the storage page. PruneOlderThan also stores its
    /// in-progress marker here.
    /// </summary>
    public ConcurrentDictionary<string, string> InitializationFailures { get; } = new();

    private SampleDatabase()
    {
    }

    public string DownloadsRoot() => Path.Combine( TViewServerConfigurationSys.Instance.dataPath, "Downloads" );
    public string DevicePath( string deviceSerial ) => Path.Combine( DownloadsRoot(), $"TV2{deviceSerial}" );
    public string SensorPath( string deviceSerial, string sensorSerial ) => Path.Combine( DevicePath( deviceSerial ), $"Sensor{sensorSerial}" );
    /// <summary>
    /// The month name is formatted with CurrentCulture, so TryParseMonthFile has to be able to read
    /// that form back.
    /// </summary>
    public string MonthFile( string deviceSerial, string sensorSerial, DateTime ts ) =>
        Path.Combine( SensorPath( deviceSerial, sensorSerial ), ts.ToString( "MMM-yyyy" ) + " log.txt" );
    public string DbPath( string deviceSerial ) => Path.Combine( DevicePath( deviceSerial ), "sensors.db" );

    private string ConnectionString( string deviceSerial ) => $"Data Source={DbPath( deviceSerial )}";

    /// <summary>Open a connection with the pragmas every use should run under (WAL, normal fsync).</summary>
    public SqliteConnection GetConnection( string deviceSerial )
    {
        // This runs first so that the device folder exists, because opening a connection in a
        // missing directory fails.
        EnsureInitialized( deviceSerial );
        SqliteConnection conn = new SqliteConnection( ConnectionString( deviceSerial ) );
        try
        {
            conn.Open();
            using SqliteCommand pragma = conn.CreateCommand();
            // The journal mode is stored in the file, but synchronous is set per connection, so every
            // connection runs both.
            pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;";
            pragma.ExecuteNonQuery();
        }
        catch
        {
            conn.Dispose();
            throw;
        }
        return conn;
    }

    /// <summary>
    /// Create device folder and ensure the sensors.db schema exists. Idempotent.
    /// Returns true when a fresh database file was created.
    /// </summary>
    public bool EnsureInitialized( string deviceSerial )
    {
        // A cache hit skips all disk work.
        if ( _initialized.ContainsKey( deviceSerial ) )
            return false;

        // This is checked before the connection opens, because opening creates the file and a
        // later check would always report false.
        bool created = !File.Exists( DbPath( deviceSerial ) );
        Directory.CreateDirectory( DevicePath( deviceSerial ) );

        using ( SqliteConnection conn = new SqliteConnection( ConnectionString( deviceSerial ) ) )
        {
            conn.Open();
            using ( SqliteCommand pragma = conn.CreateCommand() )
            {
                pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;";
                pragma.ExecuteNonQuery();
            }
            using ( SqliteCommand create = conn.CreateCommand() )
            {
                // The composite key keeps (sensor, channel, ts) unique, so the same instant cannot
                // be stored twice for one channel. ts counts ticks, where one second is
                // 10,000,000.
                create.CommandText = @"
CREATE TABLE IF NOT EXISTS samples (
    sensor_serial TEXT    NOT NULL,
    channel       INTEGER NOT NULL,
    ts            INTEGER NOT NULL,   -- DateTime.Ticks (kind-oblivious local time)
    value         REAL    NOT NULL,
    PRIMARY KEY (sensor_serial, channel, ts)
) WITHOUT ROWID;";
                create.ExecuteNonQuery();
            }
        }

        // The device is marked only after the schema exists, so a failure above lets the next call
        // try again.
        _initialized[deviceSerial] = true;
        return created;
    }

    /// <summary>Run PRAGMA integrity_check. True = healthy.</summary>
    public bool IntegrityCheck( string deviceSerial )
    {
        // A missing file counts as healthy, because there is nothing to check and opening it would
        // create an empty database.
        if ( !File.Exists( DbPath( deviceSerial ) ) )
            return true;
        try
        {
            using ( SqliteConnection conn = new SqliteConnection( ConnectionString( deviceSerial ) ) )
            {
                conn.Open();
                using ( SqliteCommand cmd = conn.CreateCommand() )
                {
                    cmd.CommandText = "PRAGMA integrity_check;";
                    using ( SqliteDataReader reader = cmd.ExecuteReader() )
                    {
                        // A healthy database returns a single row "ok". Otherwise the rows
                        // describe problems and only the first is logged. An empty result counts
                        // as unhealthy.
                        if ( reader.Read() )
                        {
                            string result = reader.GetString( 0 );
                            if ( result == "ok" )
                                return true;
                            _log.LogError( "Device {Serial} sensors.db integrity_check: {Result}", deviceSerial, result );
                        }
                        return false;
                    }
                }
            }
        }
        catch ( Exception ex )
        {
            _log.LogError( ex, "Device {Serial} sensors.db integrity_check threw", deviceSerial );
            return false;
        }
    }

    /// <summary>Write an online backup (VACUUM INTO) as backups/sensors-YYYYMMDD.db.</summary>
    public void Backup( string deviceSerial )
    {
        string dbPath = DbPath( deviceSerial );

        if ( !File.Exists( dbPath ) )
            return;

        string backupDir = Path.Combine( DevicePath( deviceSerial ), "backups" );
        Directory.CreateDirectory( backupDir );

        // The date comes from the local clock, so a second backup on the same day replaces the
        // first.
        string target = Path.Combine( backupDir, $"sensors-{DateTime.Now:yyyyMMdd}.db" );
        // The temp copy ends in .tmp, so the sensors-*.db pattern in TrimBackups never lists a
        // partial copy.
        string tmp = Path.Combine( backupDir, $"sensors-{DateTime.Now:yyyyMMdd}.tmp" );

        // VACUUM INTO refuses a target that already exists and is not empty, so a leftover from an
        // interrupted run is removed first.
        if ( File.Exists( tmp ) )
            File.Delete( tmp );

        using ( SqliteConnection conn = GetConnection(deviceSerial) )
        using ( SqliteCommand cmd = conn.CreateCommand() )
        {
            // VACUUM INTO writes a consistent snapshot while other connections keep writing.
            cmd.CommandText = "VACUUM INTO @target;";
            cmd.Parameters.AddWithValue( "@target", tmp );
            cmd.ExecuteNonQuery();
        }

        // Only a completed copy replaces today's backup.
        File.Move( tmp, target, overwrite: true );

        TrimBackups( deviceSerial );
    }

    /// <summary>
    /// Keep only the <see cref="BackupsKept"/> most recent backup copies,
    /// deleting the rest.
    /// </summary>
    public void TrimBackups( string deviceSerial )
    {
        string backupDir = Path.Combine( DevicePath( deviceSerial ), "backups" );
        if ( !Directory.Exists( backupDir ) )
            return;

        // Filenames are sensors-YYYYMMDD.db, so reverse name order is newest first.
        var stale = Directory.GetFiles( backupDir, "sensors-*.db" )
            .Where( f => f.EndsWith( ".db", StringComparison.OrdinalIgnoreCase ) )
            .OrderByDescending( f => f )
            .Skip( BackupsKept )
            .ToList();

        long freed = 0;
        int removed = 0;
        foreach ( string file in stale )
        {
            try
            {
                // The size is read before deleting, so a failed delete adds nothing to the freed
                // or removed counts.
                long size = new FileInfo( file ).Length;
                File.Delete( file );
                freed += size;
                removed++;
            }
            catch ( Exception ex )
            {
                _log.LogWarning( ex, "Could not prune old backup {File}", file );
            }
        }

        if ( removed > 0 )
            _log.LogInformation( "Device {Serial}: removed {Count} old backups ({Bytes} bytes), keeping {Kept}",
                deviceSerial, removed, freed, BackupsKept );
    }

    /// <summary>Folder for moved-aside devices (not matching the TV2* device scan).</summary>
    public string RemovedRoot() => Path.Combine( DownloadsRoot(), "_removed" );

    /// <summary>Days a moved-aside folder is kept before it may be purged.</summary>
    public const int RemovedDeviceRetentionDays = 30;

    /// <summary>
    /// Move a device folder out of the way (stop using it, keep data for a grace period):
    /// its open pooled connections are closed, the schema cache entry removed, and the
    /// folder renamed to _removed/TV2{serial}-{yyyyMMddHHmmss}. No-op if no folder exists.
    /// The caller is responsible for stopping any generator still using the device.
    /// </summary>
    public string? MoveDeviceAside( string deviceSerial )
    {
        string source = DevicePath( deviceSerial );
        if ( !Directory.Exists( source ) )
            return null;

        // Pooled connections hold handles on the DB/WAL files; release them so the
        // folder move cannot fail with a sharing violation.
        _initialized.TryRemove( deviceSerial, out _ );
        // This drops the pooled connections of every device, not only this one. The others reopen
        // on next use. The cache entry is removed so that a later call for this serial builds a
        // new folder instead of trusting the one that moved.
        SqliteConnection.ClearAllPools();

        Directory.CreateDirectory( RemovedRoot() );

        // This name format must match ListRemovedFolders, which parses the text after the last '-'
        // as yyyyMMddHHmmss.
        string dest = Path.Combine( RemovedRoot(), $"TV2{deviceSerial}-{DateTime.Now:yyyyMMddHHmmss}" );
        Directory.Move( source, dest );

        _log.LogInformation( "Device {Serial} data moved to {Dest}; deleted for good after {Days} days",
            deviceSerial, dest, RemovedDeviceRetentionDays );

        return dest;
    }

    /// <summary>
    /// Moved-aside folders with their removal time (parsed from the folder name)
    /// and total size on disk (recursive; unreadable files are skipped, not fatal).
    /// </summary>
    public record RemovedFolder( string Path, string DeviceSerial, DateTime RemovedAt, long Bytes )
    {
        /// <summary>
        /// For example, a folder removed at 10:00 on day D becomes purgeable at 10:00 on day D+30.
        /// </summary>
        public DateTime PurgeAfter => RemovedAt.AddDays( RemovedDeviceRetentionDays );
    }

    public List<RemovedFolder> ListRemovedFolders()
    {
        var result = new List<RemovedFolder>();
        if ( !Directory.Exists( RemovedRoot() ) )
            return result;

        foreach ( string dir in Directory.EnumerateDirectories( RemovedRoot(), "TV2*" ) )
        {
            string name = Path.GetFileName( dir );
            // TV2{serial}-{yyyyMMddHHmmss}: the timestamp contains no '-', so the last '-' splits it.
            int sep = name.LastIndexOf( '-' );
            // "TV2" is three characters, so requiring sep >= 4 ensures a serial of at least one
            // character. The serial itself may contain '-'. Folders whose names fail to parse are
            // skipped, so they are never purged.
            if ( sep < 4 || !DateTime.TryParseExact( name[( sep + 1 )..], "yyyyMMddHHmmss",
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime removedAt ) )
                continue;

            long bytes = 0;
            try
            {
                var opts = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
                // Inaccessible files are skipped. An IOException leaves Bytes at 0, but the folder
                // is still listed.
                bytes = new DirectoryInfo( dir ).EnumerateFiles( "*", opts ).Sum( f => f.Length );
            }
            catch ( IOException )
            {
            }

            // The [3..sep] range strips the "TV2" prefix.
            result.Add( new RemovedFolder( dir, name[3..sep], removedAt, bytes ) );
        }
        return result.OrderBy( r => r.RemovedAt ).ToList();
    }

    /// <summary>Delete folders whose retention period elapsed. Returns what was purged.</summary>
    public List<RemovedFolder> PurgeExpiredRemovedFolders()
    {
        var purged = new List<RemovedFolder>();

        // The check uses local time, the same clock MoveDeviceAside used to name the folder.
        foreach ( var folder in ListRemovedFolders().Where( f => DateTime.Now >= f.PurgeAfter ) )
        {
            try
            {
                System.IO.Directory.Delete( folder.Path, recursive: true );
                purged.Add( folder );
                _log.LogInformation( "Purged removed device folder {Path} ({Bytes} bytes), removed {RemovedAt:yyyy-MM-dd}",
                    folder.Path, folder.Bytes, folder.RemovedAt );
            }
            catch ( Exception ex )
            {
                _log.LogWarning( ex, "Could not purge removed device folder {Path}", folder.Path );
            }
        }
        return purged;
    }

    /// <summary>
    /// Storage overview for a device: page-based file accounting plus per-channel
    /// row counts with age bands. Read-only; null when no DB exists.
    /// </summary>
    public record DbStats( long PageSize, long PageCount, long FreelistCount, List<ChannelStats> Channels );

    public record ChannelStats( string SensorSerial, int Channel, long Rows,
        DateTime Oldest, DateTime Newest,
        long RowsOlderThan1Y, long RowsOlderThan2Y, long RowsLast7Days );

    public DbStats? GetStats( string deviceSerial )
    {
        if ( !File.Exists( DbPath( deviceSerial ) ) )
            return null;

        DateTime now = DateTime.Now;
        using var conn = new SqliteConnection( $"Data Source={DbPath( deviceSerial )};Mode=ReadOnly" );

        long Pragma( string name )
        {
            using SqliteCommand cmd = conn.CreateCommand();
            cmd.CommandText = "PRAGMA " + name + ";";
            return Convert.ToInt64( cmd.ExecuteScalar() );
        }

        conn.Open();

        var channels = new List<ChannelStats>();
        using ( SqliteCommand cmd = conn.CreateCommand() )
        {
            cmd.CommandText = @"
SELECT sensor_serial, channel, COUNT(*), MIN(ts), MAX(ts),
       SUM(CASE WHEN ts < @y1 THEN 1 ELSE 0 END),
       SUM(CASE WHEN ts < @y2 THEN 1 ELSE 0 END),
       SUM(CASE WHEN ts >= @d7 THEN 1 ELSE 0 END)
FROM samples GROUP BY sensor_serial, channel";
            // The age bands overlap: a row older than two years is also counted in
            // RowsOlderThan1Y.
            cmd.Parameters.AddWithValue( "@y1", now.AddYears( -1 ).Ticks );
            cmd.Parameters.AddWithValue( "@y2", now.AddYears( -2 ).Ticks );
            cmd.Parameters.AddWithValue( "@d7", now.AddDays( -7 ).Ticks );
            using SqliteDataReader rd = cmd.ExecuteReader();
            while ( rd.Read() )
            {
                channels.Add( new ChannelStats(
                    rd.GetString( 0 ), (int)rd.GetInt64( 1 ), rd.GetInt64( 2 ),
                    new DateTime( rd.GetInt64( 3 ) ), new DateTime( rd.GetInt64( 4 ) ),
                    rd.GetInt64( 5 ), rd.GetInt64( 6 ), rd.GetInt64( 7 ) ) );
            }
        }
        // The file size is about page_size × page_count. For example, 4096 × 2500 = 10,240,000
        // bytes, and 500 free pages are 2,048,000 bytes that VACUUM can return.
        return new DbStats( Pragma( "page_size" ), Pragma( "page_count" ), Pragma( "freelist_count" ), channels );
    }

    /// <summary>Data newer than this is never prunable (recent samples always kept).</summary>
    public static readonly TimeSpan PruneMinAge = TimeSpan.FromDays( 30 );

    /// <summary>What a prune <i>would</i> delete, without deleting anything.</summary>
    public (long Rows, long EstimatedBytes, int CsvFiles, long CsvBytes) PrunePreview( string deviceSerial, DateTime cutoff )
    {
        // Cutoffs newer than PruneMinAge are pulled back. For example, a cutoff of now becomes 30
        // days ago.
        DateTime latest = DateTime.Now - PruneMinAge;
        if ( cutoff > latest )
            cutoff = latest;
        var csvs = CsvMonthFilesBefore( deviceSerial, cutoff );
        int csvCount = csvs.Count;
        // CSV files are counted before the database check, so a device with only CSV logs still
        // gets a preview.
        long csvBytes = csvs.Sum( f => f.Length );

        if ( !File.Exists( DbPath( deviceSerial ) ) )
            return (0, 0, csvCount, csvBytes);

        // Rough estimate of about 32 bytes per row.
        using SqliteConnection conn = GetConnection( deviceSerial );
        using SqliteCommand cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM samples WHERE ts < @cutoff";
        cmd.Parameters.AddWithValue( "@cutoff", cutoff.Ticks );
        long rows = (long)cmd.ExecuteScalar()!;
        // The byte figure is an estimate, not a measurement. For example, 1,000,000 rows give
        // 32,000,000 bytes.
        return (rows, rows * 32, csvCount, csvBytes);
    }

    /// <summary>
    /// Monthly CSV logs (MMM-yyyy log.txt) whose whole month is strictly before the
    /// cutoff — prunable using the same per-device cutoff as the database.
    /// </summary>
    public List<FileInfo> CsvMonthFilesBefore( string deviceSerial, DateTime cutoff )
    {
        var files = new List<FileInfo>();
        string deviceDir = DevicePath( deviceSerial );
        if ( !Directory.Exists( deviceDir ) )
            return files;

        foreach ( string sensorDir in Directory.EnumerateDirectories( deviceDir, "Sensor*" ) )
        {
            foreach ( string file in Directory.EnumerateFiles( sensorDir, "* log.txt" ) )
            {
                // A month's file qualifies only when the cutoff is at or after the first instant
                // of the following month, so a cutoff in mid-month keeps that month's file.
                if ( TryParseMonthFile( Path.GetFileName( file ), out DateTime monthStart )
                     && monthStart.AddMonths( 1 ) <= cutoff )
                    files.Add( new FileInfo( file ) );
            }
        }
        return files;
    }

    // CSV names are MMM-yyyy with the writer's culture (MonthFile uses CurrentCulture);
    // accept the invariant form too.
    private static bool TryParseMonthFile( string fileName, out DateTime monthStart )
    {
        monthStart = default;
        if ( !fileName.EndsWith( " log.txt", StringComparison.OrdinalIgnoreCase ) )
            return false;
        string monthPart = fileName[..^" log.txt".Length];
        return DateTime.TryParseExact( monthPart, "MMM-yyyy", CultureInfo.CurrentCulture, DateTimeStyles.None, out monthStart )
               || DateTime.TryParseExact( monthPart, "MMM-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out monthStart );
    }

    /// <summary>
    /// Delete samples and CSV month files older than cutoff and reclaim the disk space
    /// (VACUUM + WAL checkpoint, both required to actually shrink the file).
    /// Returns (rows deleted, approx bytes reclaimed, CSV files deleted, CSV bytes deleted).
    /// </summary>
    public (long Rows, long ReclaimedBytes, int CsvFiles, long CsvBytes) PruneOlderThan( string deviceSerial, DateTime cutoff )
    {
        // This uses the same clamp as PrunePreview, so the preview and the prune agree on what is
        // deleted.
        DateTime latest = DateTime.Now - PruneMinAge;
        if ( cutoff > latest )
            cutoff = latest;

        if ( !File.Exists( DbPath( deviceSerial ) ) )
        {
            // CSV month files are pruned even when the device has no database.
            var (csvFiles, csvBytes) = DeleteCsvMonthFilesBefore( deviceSerial, cutoff );
            return (0, 0, csvFiles, csvBytes);
        }

        // This measures only the main file. WAL size is not part of the reclaimed figure.
        long sizeBefore = new FileInfo( DbPath( deviceSerial ) ).Length;

        // Surface the in-progress state to the storage page.
        InitializationFailures[deviceSerial] = "pruning in progress";
        try
        {
            using ( SqliteConnection conn = GetConnection( deviceSerial ) )
            {
                long rows;
                using ( SqliteCommand del = conn.CreateCommand() )
                {
                    del.CommandText = "DELETE FROM samples WHERE ts < @cutoff";
                    del.Parameters.AddWithValue( "@cutoff", cutoff.Ticks );
                    rows = del.ExecuteNonQuery();
                }
    
                using ( SqliteCommand vac = conn.CreateCommand() )
                {
                    // VACUUM rebuilds the whole file and can need temporary disk space close to
                    // the database's size.
                    vac.CommandText = "VACUUM;";
                    vac.ExecuteNonQuery();
                }
                // Truncate the WAL so its file shrinks as well.
                using ( SqliteCommand ckp = conn.CreateCommand() )
                {
                    ckp.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                    ckp.ExecuteNonQuery();
                }
    
                // VACUUM shrank the main file, but -wal/-shm keep their old size until
                // the last connection using them closes. Close and drop this pooled
                // handle so the files release now instead of on eventual GC/finalizer.
                conn.Close();
                SqliteConnection.ClearPool( conn );
    
                long sizeAfter = new FileInfo( DbPath( deviceSerial ) ).Length;
                // CSV files are deleted only after the database work succeeds. An exception above
                // leaves them in place.
                var (csvFiles, csvBytes) = DeleteCsvMonthFilesBefore( deviceSerial, cutoff );
                // Math.Max keeps the figure at zero or above if the file did not shrink.
                return (rows, Math.Max( 0, sizeBefore - sizeAfter ), csvFiles, csvBytes);
            }
        }
        finally
        {
            // This runs on success and on exceptions, so the marker never outlives the prune.
            InitializationFailures.TryRemove( deviceSerial, out _ );
        }
    }

    private (int Files, long Bytes) DeleteCsvMonthFilesBefore( string deviceSerial, DateTime cutoff )
    {
        int files = 0;
        long bytes = 0;
        foreach ( FileInfo file in CsvMonthFilesBefore( deviceSerial, cutoff ) )
        {
            try
            {
                long size = file.Length;
                file.Delete();
                files++;
                bytes += size;
            }
            catch ( Exception ex )
            {
                _log.LogWarning( ex, "Prune: could not delete CSV file {File}", file.FullName );
            }
        }
        if ( files > 0 )
            _log.LogInformation( "Prune device {Serial}: deleted {Files} CSV month files ({Bytes} bytes) before {Cutoff:yyyy-MM-dd}",
                deviceSerial, files, bytes, cutoff );
        return (files, bytes);
    }

    /// <summary>
    /// sensors.db is damaged and cannot be used: move the file aside
    /// (sensors.db.corrupt-{yyyyMMddHHmmss}, kept as evidence) and create a fresh empty DB
    /// in the normal schema so collection keeps running. Rows that can still be read
    /// from the damaged file are copied into the new DB.
    /// Returns true on success.
    /// </summary>
    public bool RecoverOrRecreate( string deviceSerial )
    {
        string dbPath = DbPath( deviceSerial );

        if ( !File.Exists( dbPath ) )
        {
            EnsureInitialized( deviceSerial );
            return true;
        }

        string corruptPath = dbPath + $".corrupt-{DateTime.Now:yyyyMMddHHmmss}";
        try
        {
            _log.LogError( "Device {Serial}: recovering corrupt sensors.db; moving aside to {Corrupt}",
                deviceSerial, Path.GetFileName( corruptPath ) );

            // The integrity check's pooled connection would otherwise keep the moved file open and
            // be handed to the fresh sensors.db below.
            SqliteConnection.ClearPool( new SqliteConnection( ConnectionString( deviceSerial ) ) );
            // WAL was enabled, so -wal/-shm sidecars may exist; delete them if they do.
            File.Move( dbPath, corruptPath );
            // The sidecars are deleted after the move, so the new sensors.db never opens alongside
            // the old file's WAL. Rows that lived only in that WAL are not salvaged.
            string[] sidecars = { dbPath + "-wal", dbPath + "-shm" };
            foreach ( string side in sidecars )
            {
                if ( File.Exists( side ) )
                    File.Delete( side );
            }

            _initialized.TryRemove( deviceSerial, out _ );   // force schema re-create on next ensure
            EnsureInitialized( deviceSerial );

            // Salvage when the file still opens and lists rows. Unique (serial,channel,ts):
            // if a fresh sample landed right after recovery, the fresh one is kept.
            try
            {
                using var src = new SqliteConnection( $"Data Source={corruptPath}" );
                src.Open();
                using var salvageRead = src.CreateCommand();
                salvageRead.CommandText = "SELECT sensor_serial, channel, ts, value FROM samples";
                using SqliteDataReader rd = salvageRead.ExecuteReader();

                using SqliteConnection dst = GetConnection( deviceSerial );
                using SqliteTransaction tx = dst.BeginTransaction();
                using SqliteCommand ins = dst.CreateCommand();
                ins.Transaction = tx;
                ins.CommandText = "INSERT OR IGNORE INTO samples (sensor_serial, channel, ts, value) VALUES (@s, @c, @t, @v)";
                var p1 = ins.CreateParameter(); p1.ParameterName = "@s"; ins.Parameters.Add( p1 );
                var p2 = ins.CreateParameter(); p2.ParameterName = "@c"; ins.Parameters.Add( p2 );
                var p3 = ins.CreateParameter(); p3.ParameterName = "@t"; ins.Parameters.Add( p3 );
                var p4 = ins.CreateParameter(); p4.ParameterName = "@v"; ins.Parameters.Add( p4 );

                long salvaged = 0;
                // Errors from a single row are skipped. If Read itself throws, the transaction is
                // disposed without a commit, so no salvaged rows are kept and the new database
                // stays empty.
                while ( rd.Read() )
                {
                    try
                    {
                        p1.Value = rd.GetString( 0 );
                        p2.Value = rd.GetInt32( 1 );
                        p3.Value = rd.GetInt64( 2 );
                        p4.Value = rd.GetDouble( 3 );
                        ins.ExecuteNonQuery();
                        salvaged++;
                    }
                    catch
                    {
                        // a bad page mid-table; keep reading what remains
                    }
                }
                // There is one commit for the whole salvage.
                tx.Commit();
                _log.LogWarning( "Device {Serial}: recovered {Count} rows from corrupt DB", deviceSerial, salvaged );
            }
            catch ( Exception salvageEx )
            {
                _log.LogError( salvageEx, "Device {Serial}: could not read corrupt DB for partial recovery; starting empty", deviceSerial );
            }

            // This returns true even when salvage failed, because the new empty database is
            // usable.
            return true;
        }
        catch ( Exception ex )
        {
            _log.LogError( ex, "Device {Serial}: RecoverOrRecreate failed", deviceSerial );
            // This returns false only when moving the file or re-creating the schema failed.
            return false;
        }
    }
}
