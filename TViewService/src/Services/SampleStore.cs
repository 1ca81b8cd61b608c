using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using TViewService.Logging;

namespace TViewService.Services
{
    /// <summary>
    /// SampleStore
    /// SQLite-backed sample history store.
    /// 
    /// Connections are obtained from <see cref="SampleDatabase"/>, one database per device.
    /// 
    /// Storage shape: one row per sensor per channel per sample time.
    /// </summary>
    public class SampleStore
    {
        private static readonly ILogger _log = TViewLog.CreateLogger<SampleStore>();
        private static SampleStore? _instance;
        /// <summary>
        /// Lazy and not synchronized; two threads racing on first access can each build an
        /// instance. That is harmless here because the class holds no state.
        /// </summary>
        public static SampleStore Instance => _instance ?? (_instance = new SampleStore());
        private SampleStore() { }

        // -------------------------------------------------------------- Write

        /// <summary>
        /// Appends all TViewSample rows in the given batch for a sensor in a single transaction.
        /// </summary>
        public void AppendBatch(string deviceSerial, string sensorSerial,
            IEnumerable<TViewDataElement> samples)
        {
            // Batches for a device whose history store failed to initialize are dropped silently:
            // nothing is written and nothing is logged.
            if (SampleDatabase.Instance.InitializationFailures.ContainsKey(deviceSerial))
                return; // device history store is unhealthy — don't re-touch it every batch

            // No file-existence check here, unlike Read; writing is expected to create or open the
            // device database.
            using var conn = SampleDatabase.Instance.GetConnection(deviceSerial);

            using var tx = conn.BeginTransaction();
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // OR IGNORE drops rows that clash with an existing key, so replaying an overlapping
            // batch is idempotent, as long as the table has a matching unique constraint.
            cmd.CommandText = "INSERT OR IGNORE INTO samples (sensor_serial, channel, ts, value) VALUES (@s, @c, @t, @v)";

            // The command and parameters are prepared once and reused for every row; only the
            // values change per iteration.
            var pSensor = cmd.CreateParameter(); pSensor.ParameterName = "@s"; pSensor.Value = sensorSerial; cmd.Parameters.Add(pSensor);
            var pChan = cmd.CreateParameter(); pChan.ParameterName = "@c"; cmd.Parameters.Add(pChan);
            var pTick = cmd.CreateParameter(); pTick.ParameterName = "@t"; cmd.Parameters.Add(pTick);
            var pVal = cmd.CreateParameter(); pVal.ParameterName = "@v"; cmd.Parameters.Add(pVal);

            int written = 0, ignored = 0, skipped = 0;
            foreach (var data in samples)
            {
                // Non-sample elements in the batch are counted and skipped, never written.
                if (data is not TViewSample sample) { skipped++; continue; }

                pChan.Value = sample.Channel;
                // Timestamps are stored as raw DateTime ticks, with DateTimeKind not kept; Read
                // rebuilds them with Kind Unspecified.
                pTick.Value = sample.TViewTimeStamp.Ticks;
                pVal.Value = sample.Sample;
                // Zero affected rows means OR IGNORE discarded a duplicate.
                int rows = cmd.ExecuteNonQuery();
                if (rows > 0) written++;
                else ignored++;
            }

            // If an insert throws, Commit is never reached, and disposing the transaction rolls
            // back the whole batch.
            tx.Commit();
            // An empty batch logs nothing.
            if (written > 0 || ignored > 0 || skipped > 0)
                _log.LogDebug("Device {Dev} sensor {Sen}: wrote {Written} samples ({Ignored} dedup-ignored, {Skipped} non-sample)",
                deviceSerial, sensorSerial, written, ignored, skipped);
        }

        // -------------------------------------------------------------- Read

        /// <summary>
        /// Returns all samples for a sensor with timestamp greater than start
        /// and less than or equal to end. Results are ordered by timestamp then channel.
        /// </summary>
        public List<TViewSample> Read(string deviceSerial, string sensorSerial,
            DateTime start, DateTime end)
        {
            var results = new List<TViewSample>();

            // A device with no history file returns an empty list rather than creating the
            // database on read.
            if (!File.Exists(SampleDatabase.Instance.DbPath(deviceSerial)))
                return results; // no history database yet for this device

            using var conn = SampleDatabase.Instance.GetConnection(deviceSerial);

            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
SELECT channel, ts, value
FROM samples
WHERE sensor_serial = @s AND ts > @start AND ts <= @end
ORDER BY ts, channel";
            cmd.Parameters.AddWithValue("@s", sensorSerial);
            // Compared as ticks, so start and end must use the same clock kind as the stored
            // timestamps.
            cmd.Parameters.AddWithValue("@start", start.Ticks);
            cmd.Parameters.AddWithValue("@end", end.Ticks);

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                results.Add(new TViewSample
                {
                    Channel = reader.GetInt32(0),
                    TViewTimeStamp = new DateTime(reader.GetInt64(1)),
                    Sample = reader.GetDouble(2)
                });
            }

            return results;
        }
    }
}
