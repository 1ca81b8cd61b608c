/*
 * Calls the alarm database, the alarm-settings history and the alarm notifier directly with
 * channel alarms built by Channel, each test on its own device serial so records in the shared
 * stores don't mix. The tests expect repeated downloaded events to be stored once and starts to
 * pair with ends into cycles per channel. They also expect a live counterpart to be found only
 * within the slack and on the same channel, and a failed history insert to be made up by the next
 * reading. The last test expects a repeated start mail to be held back while dedup is on.
 */
namespace TViewService.Tests;

/// <summary>The alarm store's and the alarm e-mails' rules.</summary>
public class AlarmRulesTests
{
    /// <summary>
    /// A fixed base time keeps every event time here the same from run to run.
    /// </summary>
    private static readonly DateTime T0 = new(2025, 6, 1, 12, 0, 0);

    /// <summary>
    /// Builds a port 1 temperature alarm whose sample 45 lies above its 40 upper limit. The channel
    /// number is set apart from the alarm type, so a channel-0 type can be placed on channel 1.
    /// </summary>
    private static TViewDBChannelAlarmInstance Channel(string device, AlarmType type, DateTime time, int channel = 0, bool download = false) => new()
    {
        alarmType = type, alarmTime = time, fromDownload = download, deviceSerial = device, deviceName = device,
        sensorSerial = device + "S1", sensorName = "Probe", portNumber = 1, channelNumber = channel,
        channelType = TViewDeviceChannelType.TEMPERATURE, sample = 45, minAlarm = 0, maxAlarm = 40,
    };

    /// <summary>
    /// Flattens the stored device into all its alarms across sensors and channels; the ! takes the
    /// device as stored.
    /// </summary>
    private static List<TViewDBChannelAlarmInstance> All(string device)
        => TViewAlarmDatabase.Instance.GetDevice(device)!.sensorList.SelectMany(s => s.channelList).SelectMany(c => c.alarmList).ToList();

    [Fact]
    public void ADownloadedEventIsStoredOnceAndPairsStartsWithEnds()
    {
        var db = TViewAlarmDatabase.Instance;
        var batch = new List<TViewDataElement>
        {
            Channel("RULES1", AlarmType.AlarmStart0, T0, download: true),
            Channel("RULES1", AlarmType.AlarmStart1, T0.AddMinutes(1), channel: 1, download: true),
            Channel("RULES1", AlarmType.AlarmEnd0, T0.AddMinutes(5), download: true),
        };
        Assert.Equal(3, db.AddAlarms(batch).Count);
        // The same range downloaded again brings the same events with new ids.
        var again = new List<TViewDataElement> { Channel("RULES1", AlarmType.AlarmStart0, T0, download: true), Channel("RULES1", AlarmType.AlarmEnd1, T0.AddMinutes(6), channel: 1, download: true) };
        var inserted = db.AddAlarms(again);
        // The repeated start at T0 is dropped as a duplicate and only the new end is inserted,
        // leaving 3 + 1 = 4 stored.
        Assert.Equal([AlarmType.AlarmEnd1], inserted.Select(a => a.alarmType));

        var stored = All("RULES1");
        Assert.Equal(4, stored.Count);
        var start0 = stored.Single(a => a.alarmType == AlarmType.AlarmStart0);
        // Channel 0's start and end share a cycle, and channel 1's start from the first batch
        // pairs with its end from the second.
        Assert.Equal(start0.cycleId, stored.Single(a => a.alarmType == AlarmType.AlarmEnd0).cycleId);
        Assert.Equal(stored.Single(a => a.alarmType == AlarmType.AlarmStart1).cycleId, stored.Single(a => a.alarmType == AlarmType.AlarmEnd1).cycleId);
        Assert.NotEqual(start0.cycleId, stored.Single(a => a.alarmType == AlarmType.AlarmStart1).cycleId);

        // A second end finds its cycle closed; a live end does not close a downloaded cycle.
        var late = Channel("RULES1", AlarmType.UserEndedAlarm, T0.AddMinutes(7), download: true);
        db.AddAlarm(late);
        db.AddAlarm(Channel("RULES1", AlarmType.AlarmStart0, T0.AddMinutes(8)));
        db.AddAlarm(Channel("RULES1", AlarmType.AlarmEnd0, T0.AddMinutes(9), channel: 1));
        stored = All("RULES1");
        // The user end at +7 minutes comes after channel 0's cycle closed at +5, so it gets no
        // cycle id.
        Assert.Null(stored.Single(a => a.uniqueID == late.uniqueID).cycleId);
        // This live end sits on channel 1, while the open live start at +8 minutes is on channel
        // 0, so it stays without a cycle id.
        Assert.Null(stored.Single(a => a.alarmType == AlarmType.AlarmEnd0 && !a.fromDownload).cycleId);
    }

    [Fact]
    public void ALiveCounterpartIsFoundWithinTheSlackOnly()
    {
        var db = TViewAlarmDatabase.Instance;
        db.AddAlarm(Channel("RULES2", AlarmType.AlarmStart0, T0));
        var downloaded = Channel("RULES2", AlarmType.AlarmStart0, T0.AddMinutes(1), download: true);
        // The live start is 60 seconds before the downloaded one, so a 2-minute slack finds it and
        // 30 seconds does not; another channel is not matched.
        Assert.True(db.HasLiveCounterpart(downloaded, TimeSpan.FromMinutes(2)));
        Assert.False(db.HasLiveCounterpart(downloaded, TimeSpan.FromSeconds(30)));
        Assert.False(db.HasLiveCounterpart(Channel("RULES2", AlarmType.AlarmStart0, T0, channel: 1, download: true), TimeSpan.FromMinutes(2)));
    }

    [Fact]
    public void EditsAcknowledgeHideUnhideAndKeepTheCommentHistory()
    {
        var db = TViewAlarmDatabase.Instance;
        var alarm = Channel("RULES3", AlarmType.AlarmStart0, T0);
        db.AddAlarm(alarm);
        var edit = new AlarmEditItem { deviceSerial = "RULES3", alarmID = alarm.uniqueID, acknowledge = true, hide = true, commentChanged = true, comment = "door open", reviewedBy = "ann" };
        var unknown = new AlarmEditItem { deviceSerial = "RULES3", alarmID = "no-such-alarm", acknowledge = true };
        // One matching edit out of two is expected to give (1, 2), and one out of one (1, 1); the
        // unknown alarm id changes nothing.
        Assert.Equal((1, 2), db.UpdateAlarmLists([edit, unknown]));
        Assert.Equal((1, 1), db.UpdateAlarmLists([new AlarmEditItem { deviceSerial = "RULES3", alarmID = alarm.uniqueID, unhide = true, commentChanged = true, comment = "closed it", reviewedBy = "bob" }]));

        var stored = All("RULES3").Single();
        // The second edit does not set acknowledge, so the first acknowledgement stays while
        // unhide clears hidden.
        Assert.True(stored.acknowledged);
        Assert.False(stored.hidden);
        Assert.Equal(("closed it", "bob"), (stored.comment, stored.lastReviewedBy));
        Assert.Equal(["door open", "closed it"], stored.commentHistory.Select(c => c.comment));
    }

    [Fact]
    public void ALimitChangeWhoseInsertFailedIsRecordedByTheNextReading()
    {
        var history = AlarmSettingsHistoryDatabase.Instance;
        DateTime from = DateTime.Now.AddMinutes(-1);
        history.RecordIfChanged("RULES5", "RULES5S1", 0, 10, 50, 60, 60, true);
        void Sql(string text)
        {
            using var conn = SqliteDatabase.Instance.GetConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = text;
            cmd.ExecuteNonQuery();
        }
        // With the table renamed away the next insert fails; finally renames it back whatever
        // happens.
        Sql("ALTER TABLE alarm_settings_history RENAME TO alarm_settings_history_away");
        try { history.RecordIfChanged("RULES5", "RULES5S1", 0, 12, 50, 60, 60, true); } // the table is missing: not recorded
        finally { Sql("ALTER TABLE alarm_settings_history_away RENAME TO alarm_settings_history"); }

        // The same 12 is recorded now because the failed attempt was not kept as the last value,
        // giving [10, 12].
        history.RecordIfChanged("RULES5", "RULES5S1", 0, 12, 50, 60, 60, true);
        Assert.Equal([10.0, 12.0], history.GetHistory("RULES5", "RULES5S1", 0, from, DateTime.Now.AddMinutes(1)).Select(r => r.MinAlarm));
    }

    [Fact]
    public void AnAlarmStartIsNotMailedAgainWithinTheDedupWindow()
    {
        using var sink = new SmtpSink();
        sink.Configure();
        var user = new TViewUserEntry { UserId = "dedup-reader", Email = "dedup@example.test", Role = "Admin" };
        Assert.True(TViewUserDatabase.Instance.AddUser(user, "dedup-password"));
        // Users take the categories of the registered devices' sensors.
        var devices = new Services.DeviceManagementService();
        using var stub = PipelineTests.Register(devices, "RULES4", TimeSpan.FromMinutes(10));
        try
        {
            var notifier = TViewAlarmNotifificationService.Instance;
            TViewServerConfigurationSys.Instance.SMTPEmailConfig.DedupEnabled = true;
            notifier.NotifyAlarm(Channel("RULES4", AlarmType.AlarmStart0, T0));
            notifier.NotifyAlarm(Channel("RULES4", AlarmType.AlarmStart0, T0.AddMinutes(10)));
            notifier.NotifyAlarm(Channel("RULES4", AlarmType.AlarmEnd0, T0.AddMinutes(11)));
            notifier.NotifyAlarm(Channel("RULES4", AlarmType.AlarmEnd0, T0.AddMinutes(12)));
            // Waits for at least three mails, then pauses so any late mail arrives before the
            // count. A single start mail means the second start was held back.
            PipelineTests.WaitUntil(() => PipelineTests.MailTo(sink, "dedup@example.test").Count >= 3, 20, "the e-mails");
            Thread.Sleep(500);
            Assert.Equal(1, PipelineTests.MailTo(sink, "dedup@example.test").Count(m => m.Subject.StartsWith("TView: Alarm —")));

            TViewServerConfigurationSys.Instance.SMTPEmailConfig.DedupEnabled = false;
            // With dedup off a further start is mailed, bringing the start mails to two.
            notifier.NotifyAlarm(Channel("RULES4", AlarmType.AlarmStart0, T0.AddMinutes(20)));
            PipelineTests.WaitUntil(() => PipelineTests.MailTo(sink, "dedup@example.test").Count(m => m.Subject.StartsWith("TView: Alarm —")) == 2, 20, "the second start");
        }
        finally
        {
            devices.DeleteDevice("RULES4", removeData: false, "test");
            TViewUserDatabase.Instance.RemoveUser(user.UniqueID);
        }
    }
}
