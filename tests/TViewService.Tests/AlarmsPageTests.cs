/*
 * Renders the Alarms page with bUnit and checks what it shows and saves. The data comes from stub
 * devices registered through PipelineTests, or from alarms written straight into the alarm
 * database. Open renders the page and picks a device. Audit, LiveCycle and Recorded read back the
 * rows, the stored alarms and the audit entries a step produced. Each test uses its own device
 * serials and user ids, and deletes them in its finally block so later tests start from a known
 * store. One test calls AlarmService.CollapseCycles directly on hand-built rows to pin down how
 * starts and ends are paired.
 */
using Bunit;
using TViewService.Components.Pages;
using TViewService.Services;

namespace TViewService.Tests;

/// <summary>The /alarms page over AlarmService, and the rules it rests on.</summary>
public class AlarmsPageTests
{
    /// <summary>
    /// Registers the stub devices through PipelineTests.Register; every test deletes its own in
    /// finally.
    /// </summary>
    private readonly DeviceManagementService _devices = new();

    /// <summary>
    /// Each call renders a fresh page and raises a change on its select, so the rows are those
    /// stored for that serial at this moment. Tests call it again to see saved state rather than
    /// reusing an old render.
    /// </summary>
    private static IRenderedComponent<Alarms> Open(BunitContext ctx, string serial)
    {
        var page = ctx.Render<Alarms>();
        page.Find("select").Change(serial);
        return page;
    }

    /// <summary>Removes the users a test added: the first-run setup tests need a store without users.</summary>
    private static void RemoveUsers(params string[] userIds)
    {
        // Ids with no account are skipped, so a test may list users it did not get as far as
        // creating. Removal goes by UniqueID, not by the typed id.
        foreach (var id in userIds)
            if (TViewUserDatabase.Instance.GetUserByUserId(id) is { } user)
                TViewUserDatabase.Instance.RemoveUser(user.UniqueID);
    }

    /// <summary>
    /// Matches the exact action and any target containing the serial. Tests use Single or Contains
    /// on the result to count what a save added.
    /// </summary>
    private static List<AuditEntry> Audit(string action, string serial)
        => AuditLog.Instance.Recent(actionGroup: "alarm").Where(e => e.Action == action && e.Target.Contains(serial)).ToList();

    /// <summary>The row of the alarm the download thread recorded live (not one decoded from a download).</summary>
    private static AngleSharp.Dom.IElement LiveCycle(IRenderedComponent<Alarms> page)
        => page.FindAll("tbody tr").Single(r => r.QuerySelector(".alarm-type-badge")?.TextContent == "Alarm" && !r.TextContent.Contains("downloaded"));

    /// <summary>
    /// Polled by WaitUntil; a new AlarmService is created on each call to read what is stored now.
    /// Alarms decoded from a download are excluded, so only live recordings count.
    /// </summary>
    private static bool Recorded(string serial, AlarmType type)
        => new AlarmService().GetAlarms(serial).Any(a => a.AlarmType == type && !a.FromDownload);

    [Fact]
    public void AnAlarmFromTheDeviceIsListedAsOneCycleAndAcknowledgedWithAComment()
    {
        // No alarm e-mails: an earlier test's SMTP receiver is gone and failed sends would be logged.
        TViewServerConfigurationSys.Instance.SMTPEmailConfig = new SMTPEmailConfig();
        using var stub = PipelineTests.Register(_devices, "7ALARMS1", TimeSpan.FromMinutes(10));
        using var ctx = Ui.Context(Ui.User("7-admin", "Admin"));
        try
        {
            var channel = TViewDeviceDatabase.Instance.RetrieveDeviceInfoBySerial("7ALARMS1").Sensors[0].Channels[0];
            // The channel must read nominal before the alarm is forced, so the start that follows
            // is a fresh change.
            PipelineTests.WaitUntil(() => channel.channelAlarmState == ChannelAlarmState.Nominal, 30, "a nominal channel");
            // Moves the stub's reading into alarm; the wait below is for the start the service
            // records.
            stub.SetOffset(1, 0, 30, DateTime.Now.AddMinutes(-2));
            PipelineTests.WaitUntil(() => Recorded("7ALARMS1", AlarmType.AlarmStart0), 30, "the alarm");
            Assert.Contains("In progress", LiveCycle(Open(ctx, "7ALARMS1")).TextContent);

            // Moves the reading back, which should record the matching end.
            stub.SetOffset(1, 0, 0);
            PipelineTests.WaitUntil(() => Recorded("7ALARMS1", AlarmType.AlarmEnd0), 30, "the alarm end");
            var page = Open(ctx, "7ALARMS1");
            // The start and its end are one row; the end has no row of its own.
            var row = LiveCycle(page);
            // The third cell holds the end time as yyyy-MM-dd HH:mm:ss once the cycle is closed,
            // replacing "In progress".
            Assert.Matches(@"^\s*\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\s*$", row.QuerySelectorAll("td")[2].TextContent);
            Assert.DoesNotContain(page.FindAll("tbody .alarm-type-badge"), b => b.TextContent == "Alarm End");

            // Ticking Acknowledge re-renders the page, so the row is found again before its button
            // is clicked to open the comment box.
            row.QuerySelector("input[title=Acknowledge]")!.Change(true);
            LiveCycle(page).QuerySelector("button")!.Click();
            page.Find("textarea").Input("checked the door");
            page.Find(".form-actions button").Click();
            // The status line counts the saved changes out of the changes asked for.
            Assert.Equal("1 of 1 alarm change saved.", page.Find(".status-success").TextContent);

            var reloaded = Open(ctx, "7ALARMS1").FindAll("tbody tr").First(r => r.TextContent.Contains("checked the door"));
            Assert.Contains("Acknowledged", reloaded.TextContent);
            Assert.Contains("by 7-admin", reloaded.TextContent);
            // An acknowledged row no longer offers the Acknowledge checkbox.
            Assert.Null(reloaded.QuerySelector("input[title=Acknowledge]"));
            Assert.Contains(Audit(AuditLog.Action.AlarmAcknowledged, "7ALARMS1"), e => e.UserId == "7-admin" && e.Details.Contains("checked the door"));
        }
        finally
        {
            // Runs even when an assert failed, so the serial and user do not leak into other
            // tests.
            _devices.DeleteDevice("7ALARMS1", removeData: false, "test");
            RemoveUsers("7-admin");
        }
    }

    /// <summary>
    /// A fixed base time, so the pairing test's minutes are exact.
    /// </summary>
    private static readonly DateTime T0 = new(2025, 6, 1, 12, 0, 0);

    /// <summary>
    /// Every row is on device 7CYC, sensor 7CYCS1 and channel 0 unless given otherwise. The minute
    /// is an offset from T0, and the cycle id is optional.
    /// </summary>
    private static AlarmViewItem Row(string id, AlarmType type, int minute, string? cycle = null, int channel = 0)
        => new() { AlarmId = id, DeviceSerial = "7CYC", SensorSerial = "7CYCS1", ChannelNumber = channel, AlarmType = type, AlarmTime = T0.AddMinutes(minute), CycleId = cycle };

    [Fact]
    public void CyclesPairByIdOrElseByChannelAndOpenOnesFollowTheDevice()
    {
        // Trace: a and b share cycle c1, so they form one row that ends at minute 5. Start d at
        // minute 12 supersedes the open start c on channel 0, and user-end e at minute 15 closes
        // d. Start f on channel 1 matches the (device, sensor, channel) tuple passed as in alarm,
        // so it is in progress. Start g on channel 0 is open but not in that list, so it is
        // superseded. Ends b and e get no rows.
        var rows = AlarmService.CollapseCycles(
        [
            Row("a", AlarmType.AlarmStart0, 0, "c1"), Row("b", AlarmType.AlarmEnd0, 5, "c1"),
            Row("c", AlarmType.AlarmStart0, 10), Row("d", AlarmType.AlarmStart0, 12), Row("e", AlarmType.UserEndedAlarm, 15),
            Row("f", AlarmType.AlarmStart1, 20, channel: 1), Row("g", AlarmType.AlarmStart0, 21, "c2"),
        ], [("7CYC", "7CYCS1", 1)]);

        Assert.Equal(["a", "c", "d", "f", "g"], rows.Select(r => r.AlarmId));
        Assert.Equal((T0.AddMinutes(5), "b"), (rows[0].EndTime, rows[0].EndAlarmId));
        // A newer start on the same channel supersedes an open one; the end closes the newer.
        Assert.True(rows[1].Superseded);
        Assert.Equal(AlarmType.UserEndedAlarm, rows[2].PairedEndAlarmType);
        // Still open: in progress while the device reports the channel in alarm, else superseded.
        Assert.True(rows[3].InProgress);
        Assert.True(rows[4].Superseded && !rows[4].InProgress);
    }

    /// <summary>
    /// A stored alarm start on port 1 with sample 45 above a max of 40, placed the given number of
    /// minutes from now.
    /// </summary>
    private static TViewDBChannelAlarmInstance Channel(string device, string sensor, int minute) => new()
    {
        alarmType = AlarmType.AlarmStart0, alarmTime = DateTime.Now.AddMinutes(minute), deviceSerial = device, deviceName = device,
        sensorSerial = sensor, sensorName = sensor, portNumber = 1, channelType = TViewDeviceChannelType.TEMPERATURE, sample = 45, maxAlarm = 40,
    };

    [Fact]
    public void HiddenRowsLeaveTheListUntilUnhiddenAndViewersOnlyLook()
    {
        using var stub = PipelineTests.Register(_devices, "7HIDE1", TimeSpan.FromMinutes(10));
        using var ctx = Ui.Context(Ui.User("7-admin", "Admin"));
        // The page reads this global setting, so its value is saved and restored in finally.
        bool anonymous = TViewServerConfigurationSys.Instance.AllowAnonymousViewing;
        try
        {
            // Two alarms on different sensors, ten minutes apart; S2 is the newer one.
            TViewAlarmDatabase.Instance.AddAlarm(Channel("7HIDE1", "7HIDE1S1", -20));
            TViewAlarmDatabase.Instance.AddAlarm(Channel("7HIDE1", "7HIDE1S2", -10));
            var page = Open(ctx, "7HIDE1");
            // Open starts on channels the device does not report in alarm.
            Assert.All(page.FindAll("tbody tr"), r => Assert.Contains("Superseded", r.TextContent));

            // The first row is the newer S2 alarm, as the asserts below show: S2 leaves the list
            // and S1 stays.
            page.Find("tbody tr input[title=Hide]").Change(true);
            page.Find(".form-actions button").Click();
            Assert.Equal("1 of 1 alarm change saved.", page.Find(".status-success").TextContent);
            Assert.Contains("7HIDE1S1", page.Find("tbody").TextContent);
            Assert.DoesNotContain("7HIDE1S2", page.Find("tbody").TextContent);
            Assert.Single(Audit(AuditLog.Action.AlarmHidden, "7HIDE1"));

            // The filter checkbox brings hidden rows back into the list; the hidden row's checkbox
            // then asks for it to be unhidden.
            page.Find(".alarm-filter input").Change(true);
            page.Find("tr.alarm-row-hidden label input").Change(true);
            page.Find(".form-actions button").Click();
            Assert.Empty(page.FindAll("tr.alarm-row-hidden"));
            Assert.Single(Audit(AuditLog.Action.AlarmUnhidden, "7HIDE1"));

            // Anonymous viewing is turned on so the null user, meaning no sign-in, can open the
            // page at all.
            TViewServerConfigurationSys.Instance.AllowAnonymousViewing = true;
            foreach (var viewer in new[] { Ui.User("7-viewer", "ViewOnly"), null })
            {
                using var view = Ui.Context(viewer);
                var looked = Open(view, "7HIDE1");
                // Both read-only viewers see both rows, including the unhidden one, but get no
                // inputs and no save actions.
                Assert.Equal(2, looked.FindAll("tbody tr").Count);
                Assert.Empty(looked.FindAll("tbody input"));
                Assert.Empty(looked.FindAll(".form-actions"));
            }
            TViewServerConfigurationSys.Instance.AllowAnonymousViewing = anonymous;

            // Alarms deleted since the page was loaded: nothing is saved and nothing audited.
            using (var conn = SqliteDatabase.Instance.GetConnection())
            using (var cmd = conn.CreateCommand())
            {
                // Deletes the alarms behind the page's back; the page still lists the rows it
                // loaded earlier.
                cmd.CommandText = "DELETE FROM alarms WHERE device_serial = '7HIDE1'";
                cmd.ExecuteNonQuery();
            }
            page.Find("tbody tr input[title=Hide]").Change(true);
            page.Find(".form-actions button").Click();
            // A save that finds nothing to change is shown as an error. The audit count stays at
            // the single earlier hide.
            Assert.Equal("0 of 1 alarm change saved.", page.Find(".login-error").TextContent);
            Assert.Single(Audit(AuditLog.Action.AlarmHidden, "7HIDE1"));
        }
        finally
        {
            TViewServerConfigurationSys.Instance.AllowAnonymousViewing = anonymous;
            _devices.DeleteDevice("7HIDE1", removeData: false, "test");
            RemoveUsers("7-admin", "7-viewer");
        }
    }

    [Fact]
    public void ANonAdminSeesOnlyTheDevicesAssignedToThem()
    {
        using var one = PipelineTests.Register(_devices, "7VIS1", TimeSpan.FromMinutes(10));
        using var two = PipelineTests.Register(_devices, "7VIS2", TimeSpan.FromMinutes(10));
        var user = Ui.User("7-user", "User");
        try
        {
            TViewAlarmDatabase.Instance.AddAlarm(Channel("7VIS2", "7VIS2S1", -5));
            // Limits the user to 7VIS1; the alarm sits on 7VIS2.
            TViewUserDatabase.Instance.SetVisibleDevices(user.UniqueID, ["7VIS1"]);

            using var ctx = Ui.Context(user);
            // Selecting a serial that is not offered shows no rows. The option check filters on
            // the 7VIS prefix, so devices left by other tests do not count.
            var page = Open(ctx, "7VIS2");
            Assert.Equal(["7VIS1"], page.FindAll("option").Select(o => o.GetAttribute("value")).Where(v => v!.StartsWith("7VIS")));
            Assert.Empty(page.FindAll("tbody tr"));

            using var admin = Ui.Context(Ui.User("7-admin", "Admin"));
            // An administrator sees the 7VIS2 alarm, which shows that the empty list above comes
            // from the assignment.
            Assert.Single(Open(admin, "7VIS2").FindAll("tbody tr"));
        }
        finally
        {
            RemoveUsers("7-user", "7-admin");
            _devices.DeleteDevice("7VIS1", removeData: false, "test");
            _devices.DeleteDevice("7VIS2", removeData: false, "test");
        }
    }
}
