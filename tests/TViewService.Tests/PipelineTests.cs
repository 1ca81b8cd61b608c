/*
 * Runs the device pipeline end to end. Each test starts a Tv2Stub on a loopback port, then probes
 * and registers it through DeviceManagementService. It then polls the shared stores (SampleStore,
 * TViewAlarmDatabase, TViewDeviceDatabase and an SMTP sink) until the download thread has produced
 * the expected effect. Register, WaitUntil and MailTo are shared with other test classes. The
 * tests cover backlog download, live alarm cycles and their mails, archiving alarms on removal and
 * restoring them, going offline, and alarm markers in stored data. Each test deletes its device in
 * finally.
 */
using System.Diagnostics;
using MimeKit;
using TV2Stub;
using TViewService.Services;

namespace TViewService.Tests;

/// <summary>
/// The device pipeline as the program joins it: a TV2 stand-in on a free loopback port,
/// registered through DeviceManagementService, served by its download thread.
/// </summary>
public class PipelineTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own service.
    /// </summary>
    private readonly DeviceManagementService _devices = new();

    /// <summary>
    /// Polls every 200 ms until done returns true, and fails with the description once the limit
    /// passes; with seconds = 20 that is about 100 checks.
    /// </summary>
    internal static void WaitUntil(Func<bool> done, int seconds, string what)
    {
        var watch = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(seconds), "timed out waiting for " + what);
            Thread.Sleep(200);
        }
    }

    /// <summary>Starts a stand-in and registers it (probe, then register); the caller removes it.</summary>
    internal static Tv2Stub Register(DeviceManagementService devices, string serial, TimeSpan history)
    {
        // Port 0 lets the system choose a free port, which is read back from stub.Port for the
        // probe.
        var stub = new Tv2Stub(serial, history);
        stub.Start("127.0.0.1", 0);
        var probe = devices.ProbeDevice("127.0.0.1", stub.Port);
        Assert.True(probe.Success, probe.Error);
        // RegisterDevice must return null here; any non-null result fails the test.
        Assert.Null(devices.RegisterDevice(probe.Device!));
        return stub;
    }

    private static int Stored(string device, string sensor, DateTime from, DateTime to)
        => SampleStore.Instance.Read(device, sensor, from, to).Count;

    [Fact]
    public void ARegisteredDeviceHasItsStoredSamplesDownloaded()
    {
        using var stub = Register(_devices, "TV2PIPE1", TimeSpan.FromHours(2));
        try
        {
            // The test keeps this record and later polls its IsOnline and channel readings, so the
            // download thread must update this same object.
            var device = TViewDeviceDatabase.Instance.RetrieveDeviceInfoBySerial("TV2PIPE1");
            Assert.NotNull(device.RegisteredAt);
            DateTime end = stub.LastStored;
            // Port 1 stores two channels, port 2 one, a sample a minute since FirstStored.
            int minutes = (int)(end - stub.FirstStored).TotalMinutes;
            // The range starts one second before FirstStored so the first stored sample is
            // included.
            WaitUntil(() => Stored("TV2PIPE1", "TV2PIPE1S1", stub.FirstStored.AddSeconds(-1), end) >= 2 * minutes
                         && Stored("TV2PIPE1", "TV2PIPE1S2", stub.FirstStored.AddSeconds(-1), end) >= minutes, 60, "the backlog");
            var sample = SampleStore.Instance.Read("TV2PIPE1", "TV2PIPE1S1", stub.FirstStored, end).Last(s => s.Channel == 0);
            // The stored value must match what the stub produces for port 1 channel 0 at that
            // timestamp, to two decimal places.
            Assert.Equal(stub.ValueAt(1, 0, sample.TViewTimeStamp), sample.Sample, 2);
            // Downloads go to a folder named TV2 plus the serial, under the test root.
            Assert.True(File.Exists(Path.Combine(TestRoot.Path, "Downloads", "TV2TV2PIPE1", "sensors.db")));
            // Live readings reach the same record the UI reads.
            WaitUntil(() => device.IsOnline && device.Sensors[0].Channels[0].LastReading > -100, 20, "live readings");
        }
        finally
        {
            _devices.DeleteDevice("TV2PIPE1", removeData: false, "test");
        }
    }

    /// <summary>
    /// Selects each captured message addressed to that recipient and parses its raw data, encoded
    /// as UTF-8, into a MimeMessage.
    /// </summary>
    internal static List<MimeMessage> MailTo(SmtpSink sink, string address)
        => sink.Received.Where(m => m.To.Contains(address))
               .Select(m => MimeMessage.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(m.Data)))).ToList();

    /// <summary>
    /// Collects the alarms from every channel of the device that came from live readings rather
    /// than from download; the list is empty when the alarm store has no entry for the device.
    /// </summary>
    private static List<TViewDBChannelAlarmInstance> LiveAlarms(string device)
        => TViewAlarmDatabase.Instance.GetDevice(device)?.sensorList.SelectMany(s => s.channelList).SelectMany(c => c.alarmList)
               .Where(a => !a.fromDownload).ToList() ?? new();

    [Fact]
    public void AReadingPastALimitRecordsAnAlarmCycleAndMailsTheSubscribedUser()
    {
        using var sink = new SmtpSink();
        sink.Configure();
        var user = new TViewUserEntry { UserId = "alarm-reader", Email = "reader@example.test", Role = "User" };
        // The user is added to the store and removed in finally.
        Assert.True(TViewUserDatabase.Instance.AddUser(user, "reader-password"));
        using var stub = Register(_devices, "TV2ALRM1", TimeSpan.FromMinutes(30));
        try
        {
            var channel = TViewDeviceDatabase.Instance.RetrieveDeviceInfoBySerial("TV2ALRM1").Sensors[0].Channels[0];
            // Waiting for Nominal first makes the later alarm a transition from a known state.
            WaitUntil(() => channel.channelAlarmState == ChannelAlarmState.Nominal, 30, "a nominal channel");

            // High for the last two minutes: beyond the 40 °C limit for longer than its 60 s dwell.
            stub.SetOffset(1, 0, 30, DateTime.Now.AddMinutes(-2));
            // The start comes from live readings, and the channel state must then be HighAlarm.
            WaitUntil(() => LiveAlarms("TV2ALRM1").Any(a => a.alarmType == AlarmType.AlarmStart0), 30, "the alarm start");
            Assert.Equal(ChannelAlarmState.HighAlarm, channel.channelAlarmState);
            // Removing the offset brings the reading back inside the limit, which must record the
            // alarm end.
            stub.SetOffset(1, 0, 0);
            WaitUntil(() => LiveAlarms("TV2ALRM1").Any(a => a.alarmType == AlarmType.AlarmEnd0), 30, "the alarm end");

            // Single requires exactly one start and one end; both must carry the same non-null
            // cycleId, and the start's sample must be above the 40 limit.
            var start = LiveAlarms("TV2ALRM1").Single(a => a.alarmType == AlarmType.AlarmStart0);
            var end = LiveAlarms("TV2ALRM1").Single(a => a.alarmType == AlarmType.AlarmEnd0);
            Assert.NotNull(start.cycleId);
            Assert.Equal(start.cycleId, end.cycleId);
            Assert.True(start.sample > 40);

            // The alert, the start and the end each reach the user who takes every category.
            WaitUntil(() => MailTo(sink, "reader@example.test").Count >= 3, 20, "the e-mails");
            var subjects = MailTo(sink, "reader@example.test").Select(m => m.Subject).ToList();
            Assert.Contains(subjects, s => s.StartsWith("TView: High Alert"));
            Assert.Contains(subjects, s => s.StartsWith("TView: Alarm —"));
            Assert.Contains(subjects, s => s.StartsWith("TView: Alarm End"));
            // Only the first captured message's text body is checked for the serial.
            Assert.Contains("TV2ALRM1", MailTo(sink, "reader@example.test")[0].TextBody);
        }
        finally
        {
            _devices.DeleteDevice("TV2ALRM1", removeData: false, "test");
            TViewUserDatabase.Instance.RemoveUser(user.UniqueID);
        }
    }

    [Fact]
    public void RemovingADeviceArchivesItsAlarmsAndRegisteringItAgainRestoresThem()
    {
        // There is no using here: the stub must keep answering after DeleteDevice so it can be
        // probed again, and it is disposed in finally.
        var stub = Register(_devices, "TV2ARCH1", TimeSpan.FromMinutes(20));
        try
        {
            // The alarm is added before removal so the archive holds at least one alarm.
            TViewAlarmDatabase.Instance.AddAlarm(new TViewDBSensorAlarmInstance
            {
                alarmType = AlarmType.SensorDisconnect, alarmTime = DateTime.Now, deviceSerial = "TV2ARCH1",
                sensorSerial = "TV2ARCH1S2", sensorName = "Fridge", portNumber = 2,
            });
            // Registration created a notification entry, which removal must delete together with
            // the device and its alarm record.
            Assert.NotNull(TViewDeviceNotificationDatabase.Instance.GetEntryBySerial("TV2ARCH1"));

            // With removeData true the stored samples are moved, and DataMovedTo reports where
            // they went.
            var removed = _devices.DeleteDevice("TV2ARCH1", removeData: true, "test");
            Assert.True(removed.Ok, removed.Error);
            Assert.True(removed.AlarmsArchived >= 1);
            Assert.NotNull(removed.DataMovedTo);
            Assert.Null(TViewDeviceDatabase.Instance.RetrieveDeviceInfoBySerial("TV2ARCH1"));
            Assert.Null(TViewDeviceNotificationDatabase.Instance.GetEntryBySerial("TV2ARCH1"));
            Assert.Null(TViewAlarmDatabase.Instance.GetDevice("TV2ARCH1"));

            // The same stub port is probed again; after registering, RestoreDevice must bring back
            // at least the disconnect alarm.
            var probe = _devices.ProbeDevice("127.0.0.1", stub.Port);
            Assert.Null(_devices.RegisterDevice(probe.Device!));
            Assert.True(TViewAlarmDatabase.Instance.RestoreDevice("TV2ARCH1") >= 1);
            Assert.Contains(TViewAlarmDatabase.Instance.GetDevice("TV2ARCH1")!.sensorList.SelectMany(s => s.sensorAlarmList),
                a => a.alarmType == AlarmType.SensorDisconnect);
        }
        finally
        {
            _devices.DeleteDevice("TV2ARCH1", removeData: false, "test");
            stub.Dispose();
        }
    }

    [Fact]
    public void ADeviceThatStopsAnsweringGoesOffline()
    {
        // There is no using here, so Stop can be called mid-test and Dispose is left to finally.
        var stub = Register(_devices, "TV2GONE1", TimeSpan.FromMinutes(20));
        try
        {
            var device = TViewDeviceDatabase.Instance.RetrieveDeviceInfoBySerial("TV2GONE1");
            WaitUntil(() => device.IsOnline, 20, "the device online");
            // Stop closes the listener but keeps the registration; within 30 seconds the device
            // must be marked offline.
            stub.Stop();
            WaitUntil(() => !device.IsOnline, 30, "the device offline");
        }
        finally
        {
            _devices.DeleteDevice("TV2GONE1", removeData: false, "test");
            stub.Dispose();
        }
    }

    [Fact]
    public void AlarmsInStoredDataAreDownloadedAsAlarmCycles()
    {
        // The offsets are set before Start so the history the device serves already contains them.
        var stub = new Tv2Stub("TV2MARK1", TimeSpan.FromHours(1));
        DateTime end = stub.LastStored;
        // Port 1 limits: temperature above 40, humidity above 90, each for 60 s.
        stub.SetOffset(1, 0, 30, end.AddMinutes(-30));
        stub.SetOffset(1, 1, 60, end.AddMinutes(-25));
        stub.SetOffset(1, 1, 0, end.AddMinutes(-22));
        stub.SetOffset(1, 0, 0, end.AddMinutes(-20));
        stub.Start("127.0.0.1", 0);
        var probe = _devices.ProbeDevice("127.0.0.1", stub.Port);
        Assert.Null(_devices.RegisterDevice(probe.Device!));
        try
        {
            List<TViewDBChannelAlarmInstance> Downloaded() => TViewAlarmDatabase.Instance.GetDevice("TV2MARK1")?.sensorList
                .SelectMany(s => s.channelList).SelectMany(c => c.alarmList).Where(a => a.fromDownload).ToList() ?? new();
            // At least four alarms are expected: a start and an end for each of the two channels.
            WaitUntil(() => Downloaded().Count >= 4, 60, "the downloaded alarms");
            // Worked through: temperature goes high at −30, so its start lands at −29; humidity
            // goes high at −25, so its start lands at −24; the ends fall at −22 and −20, where the
            // offsets are removed.
            var alarms = Downloaded();
            // Markers take no time slot: each is stamped with the row that follows it.
            Assert.Equal([(end.AddMinutes(-29), AlarmType.AlarmStart0), (end.AddMinutes(-24), AlarmType.AlarmStart1),
                          (end.AddMinutes(-22), AlarmType.AlarmEnd1), (end.AddMinutes(-20), AlarmType.AlarmEnd0)],
                alarms.OrderBy(a => a.alarmTime).Select(a => (a.alarmTime, a.alarmType)));
            // Each channel's start and end must share one cycleId, and the two channels' cycles
            // are checked separately.
            Assert.Equal(alarms.Single(a => a.alarmType == AlarmType.AlarmStart0).cycleId, alarms.Single(a => a.alarmType == AlarmType.AlarmEnd0).cycleId);
            Assert.Equal(alarms.Single(a => a.alarmType == AlarmType.AlarmStart1).cycleId, alarms.Single(a => a.alarmType == AlarmType.AlarmEnd1).cycleId);
            // The samples between the markers are on the grid, the high one included.
            var high = SampleStore.Instance.Read("TV2MARK1", "TV2MARK1S1", end.AddMinutes(-30), end.AddMinutes(-29));
            // The minute from −30 to −29 holds the first high temperature row, which must be above
            // the 40 limit.
            Assert.True(high.Single(s => s.Channel == 0).Sample > 40);
        }
        finally
        {
            _devices.DeleteDevice("TV2MARK1", removeData: false, "test");
            stub.Dispose();
        }
    }
}
