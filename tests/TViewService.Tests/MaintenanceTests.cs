/*
 * Checks start-up maintenance by booting the whole web host with WebApplicationFactory against
 * stores prepared beforehand. One device has a valid sample, and the other has a sample database
 * with damaged pages. Starting the host must write the CSV month file for the first device and set
 * the damaged file aside under a corrupt- name. Afterwards, appends must recreate a working store
 * at the same path. Devices go straight into the device database, and the logger, culture and
 * registrations are reset in finally.
 */
using Microsoft.AspNetCore.Mvc.Testing;
using TViewService.Logging;
using TViewService.Services;

namespace TViewService.Tests;

/// <summary>What the program does with the stored data when it starts.</summary>
public class MaintenanceTests
{
    private static TViewDBDeviceInfo Record(string serial) => new()
    {
        // An address nothing listens on: the device's thread only fails to connect.
        SerialNumber = serial, IPAddress = "127.0.0.1", IPPort = 9,
        Sensors = [new TViewDBSensorInfo { SerialNumber = serial + "S1", PortNumber = 1, StorePeriod = 60 }],
    };

    [Fact]
    public async Task AtStartACorruptSampleStoreIsSetAsideAndTheCsvMirrorIsWritten()
    {
        var devices = TViewDeviceDatabase.Instance;
        devices.RegisterDevice(Record("MAINT1"));
        devices.RegisterDevice(Record("MAINT2"));
        var t = new DateTime(2025, 5, 4, 3, 2, 0);
        SampleStore.Instance.AppendBatch("MAINT1", "MAINT1S1", [new TViewTempSample { TViewTimeStamp = t, Channel = 0, Sample = 21.5 }]);
        // A real store of some pages, closed as at a stop, then pages 4 to 6 overwritten.
        SampleStore.Instance.AppendBatch("MAINT2", "MAINT2S1", Enumerable.Range(0, 2000)
            .Select(i => new TViewTempSample { TViewTimeStamp = t.AddMinutes(i), Channel = 0, Sample = i }));
        // Pooled SQLite connections are cleared before the file is opened for raw writes.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        string corrupt = SampleDatabase.Instance.DbPath("MAINT2");
        using (var file = File.OpenWrite(corrupt))
        {
            // Offset 3 × 4096 = 12288 is the start of the fourth 4096-byte page, and 3 × 4096
            // bytes of 0xFF cover pages 4, 5 and 6.
            file.Position = 3 * 4096;
            file.Write(Enumerable.Repeat((byte)0xFF, 3 * 4096).ToArray());
        }
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        try
        {
            // A comma decimal culture: the mirror's columns stay three.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            // Requesting a client makes the host start up; disposing it at the end of the block
            // stops it before the file checks below.
            await using (var host = new WebApplicationFactory<Program>())
            {
                host.CreateClient();
                string month = SampleDatabase.Instance.MonthFile("MAINT1", "MAINT1S1", t);
                PipelineTests.WaitUntil(() => File.Exists(month), 20, "the CSV mirror");
                // The line has exactly three comma-separated fields under de-DE: a slash-and-colon
                // timestamp, the channel, and the value with a dot and three decimals.
                Assert.Equal(["05/04/2025 03:02:00", "0", "21.500"], File.ReadAllLines(month)[0].Split(','));
            }

            // Exactly one set-aside main file must exist; the -wal and -shm side files are
            // excluded from the count.
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(corrupt)!, "sensors.db.corrupt-*"), f => !f.EndsWith("-wal") && !f.EndsWith("-shm"));
            var later = new DateTime(2025, 6, 1);
            // Appending after the set-aside recreates sensors.db at the original path, and the new
            // file passes the integrity check and returns the new sample.
            SampleStore.Instance.AppendBatch("MAINT2", "MAINT2S1", [new TViewTempSample { TViewTimeStamp = later, Channel = 0, Sample = 7 }]);
            Assert.True(File.Exists(corrupt));
            Assert.True(SampleDatabase.Instance.IntegrityCheck("MAINT2"));
            Assert.Contains(SampleStore.Instance.Read("MAINT2", "MAINT2S1", later.AddDays(-1), later), s => s.Sample == 7);
        }
        finally
        {
            TViewLog.Initialize(null); // the host's logger factory is gone
            System.Globalization.CultureInfo.CurrentCulture = culture;
            devices.RemoveDevice("MAINT1");
            devices.RemoveDevice("MAINT2");
        }
    }
}
