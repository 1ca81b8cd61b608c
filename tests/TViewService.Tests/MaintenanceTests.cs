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
        string corrupt = SampleDatabase.Instance.DbPath("MAINT2");
        Directory.CreateDirectory(Path.GetDirectoryName(corrupt)!);
        File.WriteAllText(corrupt, "not a database");
        try
        {
            await using (var host = new WebApplicationFactory<Program>())
            {
                host.CreateClient();
                string month = SampleDatabase.Instance.MonthFile("MAINT1", "MAINT1S1", t);
                PipelineTests.WaitUntil(() => File.Exists(month), 20, "the CSV mirror");
                Assert.Contains(",0,21.500", File.ReadAllText(month));
            }
            TViewLog.Initialize(null);

            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(corrupt)!, "sensors.db.corrupt-*"));
            Assert.True(SampleDatabase.Instance.IntegrityCheck("MAINT2"));
        }
        finally
        {
            devices.RemoveDevice("MAINT1");
            devices.RemoveDevice("MAINT2");
        }
    }
}
