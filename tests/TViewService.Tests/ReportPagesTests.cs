/*
 * Tests the chart, data export, notification preference and audit trail pages through bUnit
 * against the program's shared singleton services, checking both the markup and what the pages
 * write to the stores and logs. Most tests register a Tv2Stub device with PipelineTests.Register
 * and wait until its history reaches SampleStore. They then drive a page and delete the device in
 * a finally block. Test users have login IDs beginning with "i6-" so that Dispose can find and
 * remove them. The e-mail tests point the alarm service's SMTP settings at an SmtpSink listening
 * on loopback.
 */
using AngleSharp.Dom;
using Bunit;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using TV2Stub;
using TViewService.Components.Pages;
using TViewService.Services;

namespace TViewService.Tests;

/// <summary>The chart, data export, preferences and audit trail pages, rendered with the program's services.</summary>
public class ReportPagesTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own service and uses
    /// it both to register its device and to delete it.
    /// </summary>
    private readonly DeviceManagementService _devices = new();
    /// <summary>
    /// This is a property, not a field, so every use calls Ui.User again with the same login ID and
    /// role.
    /// </summary>
    private static TViewUserEntry Admin => Ui.User("i6-admin", "Admin");

    // The user store is shared: the users a test adds leave with it (the first-run setup test needs none,
    // and alarm e-mails in later tests would go to them).
    public void Dispose()
    {
        // Matching on the prefix catches every user these tests make (i6-admin, i6-viewer,
        // i6-user, i6-other), not only Admin. Users are removed by UniqueID, not by login ID.
        foreach (var user in TViewUserDatabase.Instance.GetAllUsers().Where(u => u.UserId!.StartsWith("i6-")))
            TViewUserDatabase.Instance.RemoveUser(user.UniqueID);
    }

    /// <summary>Registers a stand-in with two hours of samples and waits until they are stored.</summary>
    private Tv2Stub Registered(string serial)
    {
        // Two hours of history gives the charts and exports below enough samples to fill their
        // windows.
        var stub = PipelineTests.Register(_devices, serial, TimeSpan.FromHours(2));
        // This is the span between the first and last stored sample, in whole minutes. For
        // example, a 119-minute span waits for 238 samples on the next line.
        int minutes = (int)(stub.LastStored - stub.FirstStored).TotalMinutes;
        // The wait asks for two samples per minute for sensor S1, one for each of its two
        // channels. The read starts a second early because Read leaves out a sample that falls
        // exactly on its start time. The wait gives up after 60 seconds.
        PipelineTests.WaitUntil(() => SampleStore.Instance.Read(serial, serial + "S1", stub.FirstStored.AddSeconds(-1), stub.LastStored).Count >= 2 * minutes, 60, "the backlog");
        return stub;
    }

    /// <summary>
    /// The page reads its query string from NavigationManager, so navigation must happen before
    /// rendering. The serial comes from the path: "/chart/I6CHRT1?sensors=…" splits on '/' and '?'
    /// into "", "chart", "I6CHRT1", "sensors=…", so index 2 is the serial.
    /// </summary>
    private static IRenderedComponent<SensorChart> Chart(BunitContext ctx, string url)
    {
        ctx.Services.GetRequiredService<NavigationManager>().NavigateTo(url);
        return ctx.Render<SensorChart>(p => p.Add(c => c.DeviceSerial, url.Split('/', '?')[2]));
    }

    /// <summary>
    /// The button's text is trimmed before comparing. First throws if no button matches, so a
    /// missing button fails the test at this point.
    /// </summary>
    private static IElement Button<T>(IRenderedComponent<T> cut, string text) where T : IComponent => cut.FindAll("button").First(b => b.TextContent.Trim() == text);

    [Fact]
    public void AChartFromADashboardCardDrawsTheStoredSamplesWithLimitsAndAlarmMarkers()
    {
        using var stub = Registered("I6CHRT1");
        try
        {
            // The limits in force since the first reading, in the device's clock (the chart's window).
            PipelineTests.WaitUntil(() => AlarmSettingsHistoryDatabase.Instance.GetHistory("I6CHRT1", "I6CHRT1S1", 0, DateTime.Now.AddDays(-1), DeviceClock.Now("I6CHRT1")).Count > 0, 20, "the limits");
            // The alarm is placed 30 minutes into the stored range, inside the 1-day window. Its
            // sample of 45 exceeds maxAlarm 40, and its comment text is looked for in a marker's
            // title below.
            TViewAlarmDatabase.Instance.AddAlarm(new TViewDBChannelAlarmInstance
            {
                alarmType = AlarmType.AlarmStart0, alarmTime = stub.FirstStored.AddMinutes(30), deviceSerial = "I6CHRT1", sensorSerial = "I6CHRT1S1",
                sensorName = "Lab bench", portNumber = 1, channelType = TViewDeviceChannelType.TEMPERATURE, sample = 45, maxAlarm = 40, comment = "door left open",
            });
            using var ctx = Ui.Context(Admin);
            var cut = Chart(ctx, "/chart/I6CHRT1?sensors=I6CHRT1S1&duration=1d&from=dashboard");
            // Loading is asynchronous, so the test retries for up to 10 seconds until one line per
            // channel is drawn.
            cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll("polyline").Count), TimeSpan.FromSeconds(10));

            // Both channels' lines hold every sample the range line counts.
            int samples = int.Parse(cut.Find(".chart-range").TextContent.Split("—")[1].Trim().Split(' ')[0]);
            // This requires at least two channels' worth of samples across a 119-minute span,
            // which is 238.
            Assert.True(samples >= 2 * 119);
            // Each polyline's points attribute is a space-separated list of x,y pairs. If the pair
            // counts add up to the range line's count, no sample was dropped from the drawing.
            Assert.Equal(samples, cut.FindAll("polyline").Sum(l => l.GetAttribute("points")!.Split(' ').Length));
            Assert.Contains("Temp (°F)", cut.Find(".chart-legend").TextContent);
            // The device's 0..40 °C limits lie far off the readings: pinned at the edge, in the user's unit.
            Assert.Contains(cut.FindAll("text"), t => t.TextContent == "High limit 104.0°F ↑");
            // The alarm marker's SVG title carries both the alarm type text and the comment added
            // above.
            Assert.Contains(cut.FindAll("title"), t => t.TextContent.StartsWith("Alarm Start") && t.TextContent.Contains("door left open"));
            // bUnit records JS interop calls, so this shows the page asked the browser side to set
            // up the crosshair.
            Assert.True(ctx.JSInterop.Invocations["initChartCrosshair"].Count > 0);

            // Choosing a range navigates to a new URL rather than redrawing in place. Only
            // duration changes, and sensors and from are kept.
            Button(cut, "7-Day").Click();
            cut.WaitForAssertion(() => Assert.EndsWith("/chart/I6CHRT1?sensors=I6CHRT1S1&duration=7d&from=dashboard", ctx.Services.GetRequiredService<NavigationManager>().Uri));
            var month = Chart(ctx, "/chart/I6CHRT1?sensors=I6CHRT1S1&duration=30d&from=dashboard");
            // Index 2 is the third range button, and the 30d URL must mark it active.
            month.WaitForAssertion(() => Assert.Contains("range-active", month.FindAll(".range-btn")[2].ClassName), TimeSpan.FromSeconds(10));
        }
        finally
        {
            // This runs even when an assertion fails, so the device never outlives its test.
            _devices.DeleteDevice("I6CHRT1", false, "test");
        }
    }

    [Fact]
    public void AnAdminSetsAndClearsAnAxisRangeInTheDisplayedUnitAndOthersCannot()
    {
        using var stub = Registered("I6AXIS1");
        try
        {
            using var ctx = Ui.Context(Admin);
            var cut = Chart(ctx, "/chart/I6AXIS1?sensors=I6AXIS1S1&duration=1d");
            // The toggle appears only once the chart has loaded, so the click is retried inside
            // WaitForAssertion until it succeeds.
            cut.WaitForAssertion(() => cut.Find(".axis-range-toggle").Click(), TimeSpan.FromSeconds(10));

            // The inputs are looked up again on every call, so each change acts on the inputs
            // rendered at that moment.
            void Save(string min, string max)
            {
                cut.FindAll(".axis-range-input")[0].Change(min);
                cut.FindAll(".axis-range-input")[1].Change(max);
                Button(cut, "Save").Click();
            }
            // A minimum above the maximum is rejected before anything is stored.
            Save("95", "59");
            Assert.Equal("The minimum must be below the maximum.", cut.Find(".axis-range-error").TextContent);
            Save("cold", "95");
            Assert.Equal("Enter a number for both the minimum and the maximum.", cut.Find(".axis-range-error").TextContent);
            // Neither rejected attempt left a range for channel 0.
            Assert.Null(ChartAxisRangeStore.Instance.Get("I6AXIS1", "I6AXIS1S1", 0));

            // Converted to °C, (59−32)×5/9 = 15 and (95−32)×5/9 = 35, which are the values checked
            // below.
            Save("59", "95");
            // Stored in the channel's own unit (°C), drawn in the user's (°F).
            cut.WaitForAssertion(() => Assert.Contains("axis set by admin", cut.Find(".chart-legend").TextContent));
            var range = ChartAxisRangeStore.Instance.Get("I6AXIS1", "I6AXIS1S1", 0)!;
            // Rounding to six places absorbs the floating-point error from converting °F back to
            // °C. SetBy holds the login ID.
            Assert.Equal((15.0, 35.0, "i6-admin"), (Math.Round(range.Min, 6), Math.Round(range.Max, 6), range.SetBy));
            Assert.Contains("59 to 95°F", cut.Find(".axis-range-toggle").TextContent);
            // The admin event log records the old state as "auto", since no range was set before.
            Assert.Contains(AdminEventLog.Instance.Recent(category: "chart_settings"), e => e.Message.Contains("I6AXIS1") && e.Message.Contains("(was auto)"));

            cut.Find(".axis-range-toggle").Click();
            // Going back to auto removes the stored range instead of keeping an empty one.
            Button(cut, "Back to auto").Click();
            cut.WaitForAssertion(() => Assert.Contains("axis: auto", cut.Find(".axis-range-toggle").TextContent));
            Assert.Null(ChartAxisRangeStore.Instance.Get("I6AXIS1", "I6AXIS1S1", 0));

            using var userCtx = Ui.Context(Ui.User("i6-viewer", "User"));
            var view = Chart(userCtx, "/chart/I6AXIS1?sensors=I6AXIS1S1&duration=1d");
            view.WaitForAssertion(() => Assert.NotEmpty(view.FindAll("polyline")), TimeSpan.FromSeconds(10));
            // A User-role viewer sees the chart but gets no axis range controls at all.
            Assert.Empty(view.FindAll(".axis-range-bar"));
        }
        finally
        {
            _devices.DeleteDevice("I6AXIS1", false, "test");
        }
    }

    [Fact]
    public void TheExportDownloadsAWorkbookOfTheRangesSamplesInTheChosenUnit()
    {
        using var stub = Registered("I6EXPT1");
        try
        {
            using var ctx = Ui.Context(Admin);
            var cut = ctx.Render<DataExport>();
            // The first select chooses the device, and the second and third set the temperature
            // and pressure units.
            cut.Find("select").Change("I6EXPT1");
            // Samples are read back later with these same bounds, so the sheet is compared against
            // the store's own (from, to] window.
            DateTime from = stub.FirstStored.AddMinutes(10), to = stub.FirstStored.AddMinutes(40);
            cut.FindAll("input[type=datetime-local]")[0].Change(from.ToString("yyyy-MM-ddTHH:mm:ss"));
            cut.FindAll("input[type=datetime-local]")[1].Change(to.ToString("yyyy-MM-ddTHH:mm:ss"));
            cut.FindAll("select")[1].Change("F");
            cut.FindAll("select")[2].Change("hPa");
            // The stand-in has no pressure sensor: port 2 stands in for one (stored in inH2O).
            _devices.GetDevice("I6EXPT1").Sensors[1].Channels[0].ChannelType = TViewDeviceChannelType.PRESSURE;
            // The click must come after the channel type change so that the export treats port 2
            // as pressure.
            Button(cut, "Download Excel").Click();

            // The page hands the file to the browser through a downloadFile interop call, whose
            // arguments are the file name and base64 content.
            cut.WaitForAssertion(() => Assert.NotEmpty(ctx.JSInterop.Invocations["downloadFile"]), TimeSpan.FromSeconds(10));
            var download = ctx.JSInterop.Invocations["downloadFile"][0];
            Assert.EndsWith(".xlsx", (string)download.Arguments[0]!);
            using var book = new XLWorkbook(new MemoryStream(Convert.FromBase64String((string)download.Arguments[1]!)));
            // Each port gets its own sheet, and its name begins "Port N".
            var sheet = book.Worksheets.Single(s => s.Name.StartsWith("Port 1"));
            var stored = SampleStore.Instance.Read("I6EXPT1", "I6EXPT1S1", from, to);
            // RowsUsed skips blank rows. Three used rows, including the header at row 4, sit above
            // the data, so rows[0] is the first sample and is matched below against stored[0].
            var rows = sheet.RowsUsed().Skip(3).ToList();
            Assert.Equal(stored.Count, rows.Count);
            Assert.Equal("Temperature (F)", sheet.Cell(4, 2).GetString());
            var channel = _devices.GetDevice("I6EXPT1").Sensors[0].Channels[0];
            Assert.Equal(stored[0].TViewTimeStamp.ToString("MM-dd-yyyy HH:mm:ss"), rows[0].Cell(1).GetString());
            // The Fahrenheit value is rounded to two decimals, the same as in the cell.
            Assert.Equal(Math.Round(channel.CToF(stored[0].Sample), 2), rows[0].Cell(2).GetDouble());
            var pressure = book.Worksheets.Single(s => s.Name.StartsWith("Port 2"));
            Assert.Equal("Pressure (hPa)", pressure.Cell(4, 2).GetString());
            // Pressure stored in inH2O is multiplied by 2.49089 to get hPa and rounded to three
            // decimals. For example, 1 inH2O becomes 2.491.
            Assert.Equal(Math.Round(SampleStore.Instance.Read("I6EXPT1", "I6EXPT1S2", from, to)[0].Sample * 2.49089, 3), pressure.Cell(5, 2).GetDouble());
            // The export is audited under the "export" action group with the device in its target.
            Assert.Contains(AuditLog.Instance.Recent(actionGroup: "export", userId: "i6-admin"), e => e.Target.Contains("I6EXPT1"));

            // Device events alone, with no window given, span every event.
            var events = ctx.Services.GetRequiredService<DataExportService>().GenerateExcel("I6EXPT1", "Lab", [], TempUnit.C, PressureUnit.inH2O, includeDeviceEvents: true);
            // With no sensors and no time window, the workbook holds the device events sheet and
            // nothing else.
            Assert.Equal("Device Events", new XLWorkbook(new MemoryStream(events)).Worksheets.Single().Name);
        }
        finally
        {
            _devices.DeleteDevice("I6EXPT1", false, "test");
        }
    }

    [Fact]
    public void ViewChartFromTheExportOpensTheChartOnTheSameWindow()
    {
        using var stub = Registered("I6VIEW1");
        try
        {
            using var ctx = Ui.Context(Admin);
            var export = ctx.Render<DataExport>();
            export.Find("select").Change("I6VIEW1");
            Button(export, "Last Hour").Click(); // device-clock times, with the server's UTC offset
            // These are the two window bounds the Last Hour preset wrote into the inputs, which
            // the chart must reuse.
            var bounds = export.FindAll("input[type=datetime-local]").Select(i => DateTime.Parse(i.GetAttribute("value")!)).ToList();
            Button(export, "View Chart").Click();

            var nav = ctx.Services.GetRequiredService<NavigationManager>();
            // ToBaseRelativePath returns the path without its leading slash. Putting the slash
            // back ("chart/I6VIEW1?…" becomes "/chart/I6VIEW1?…") keeps the serial at index 2 in
            // Chart's split.
            var cut = Chart(ctx, nav.ToBaseRelativePath(nav.Uri).Insert(0, "/"));
            cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll(".chart-panel").Count), TimeSpan.FromSeconds(10));
            // The range line opens with both bounds in the culture's short "g" format and then a
            // newline, which shows the chart kept the export's window.
            Assert.StartsWith($"{bounds[0]:g} to {bounds[1]:g}\n", cut.Find(".chart-range").TextContent);
            Button(cut, "Back").Click();
            // Back returns to the page the chart was opened from, which here is the export page.
            cut.WaitForAssertion(() => Assert.EndsWith("/export", nav.Uri));
        }
        finally
        {
            _devices.DeleteDevice("I6VIEW1", false, "test");
        }
    }

    /// <summary>
    /// The alarm is timed now, with sample 45 over the maximum of 40 on sensor S1, port 1.
    /// </summary>
    private static TViewDBChannelAlarmInstance Alarm(string device, AlarmType type) => new()
    {
        alarmType = type, alarmTime = DateTime.Now, deviceSerial = device, sensorSerial = device + "S1", sensorName = "Lab bench",
        portNumber = 1, channelType = TViewDeviceChannelType.TEMPERATURE, sample = 45, maxAlarm = 40,
    };

    /// <summary>
    /// The helper waits for as many mails as there are expected prefixes. It maps each received
    /// subject to the first prefix it starts with and compares the result in order. An unexpected
    /// subject makes First throw, and an extra mail makes the sequences differ.
    /// </summary>
    private static void AssertMails(SmtpSink sink, string address, params string[] subjectStarts)
    {
        PipelineTests.WaitUntil(() => PipelineTests.MailTo(sink, address).Count >= subjectStarts.Length, 20, "the e-mails");
        Thread.Sleep(1000); // time for a mail that should not come
        Assert.Equal(subjectStarts, PipelineTests.MailTo(sink, address).Select(m => subjectStarts.First(m.Subject.StartsWith)));
    }

    [Fact]
    public void PreferencesSaveSensorCategoriesThatTheNextAlarmEmailHonours()
    {
        using var sink = new SmtpSink();
        // This must run before any alarm is raised, so that the notification service sends to this
        // sink.
        sink.Configure();
        var user = Ui.User("i6-user", "User");
        using var stub = Registered("I6PREF1");
        try
        {
            using var ctx = Ui.Context(user);
            var cut = ctx.Render<Notifications>();
            var row = cut.FindAll("tr").First(r => r.TextContent.Contains("(I6PREF1S1)"));
            row.QuerySelectorAll("input")[1].Change(false); // Alarm Start
            // The opt-out is saved as soon as the checkbox changes, with no save button involved.
            Assert.DoesNotContain(("I6PREF1S1", "alarm_start"), TViewUserDatabase.Instance.GetUserSensorCategoryOptIns(user.UniqueID));

            TViewAlarmNotifificationService.Instance.NotifyAlarm(Alarm("I6PREF1", AlarmType.AlarmStart0));
            // Both a start and an end alarm are raised. Only the end mail may arrive, because
            // alarm start was opted out above.
            TViewAlarmNotifificationService.Instance.NotifyAlarm(Alarm("I6PREF1", AlarmType.AlarmEnd0));
            AssertMails(sink, user.Email!, "TView: Alarm End");

            // Verify sends a test e-mail to the address, and says why when it cannot.
            Button(cut, "Verify").Click();
            cut.WaitForAssertion(() => Assert.Contains("Verification email sent to i6-user@example.test", cut.Markup), TimeSpan.FromSeconds(10));
            // The test mail must arrive after the earlier alarm mail, since AssertMails compares
            // in order.
            AssertMails(sink, user.Email!, "TView: Alarm End", "TView SMTP Test");
            // Blanking the SMTP host makes the next verification fail with a message instead of
            // sending.
            TViewServerConfigurationSys.Instance.SMTPEmailConfig.SMTPClient = "";
            Button(cut, "Verify").Click();
            cut.WaitForAssertion(() => Assert.Contains("Failed: SMTP server not configured", cut.Markup));
        }
        finally
        {
            _devices.DeleteDevice("I6PREF1", false, "test");
        }
    }

    [Fact]
    public void AnAdminEditsAnotherUsersPreferencesAndTheChangeIsAudited()
    {
        using var sink = new SmtpSink();
        sink.Configure();
        var user = Ui.User("i6-other", "User");
        using var stub = Registered("I6PREF2");
        try
        {
            using var ctx = Ui.Context(Admin);
            var cut = ctx.Render<Notifications>();
            // The first select picks whose preferences are edited, so every change below applies
            // to the other user.
            cut.Find("select").Change(user.UniqueID);
            cut.FindAll("tr").First(r => r.TextContent.Contains("(I6PREF2S2)")).QuerySelectorAll("input")[3].Change(false); // Disconnect
            Assert.DoesNotContain(("I6PREF2S2", "disconnect"), TViewUserDatabase.Instance.GetUserSensorCategoryOptIns(user.UniqueID));
            // The admin's own opt-in for the same sensor and category is left untouched.
            Assert.Contains(("I6PREF2S2", "disconnect"), TViewUserDatabase.Instance.GetUserSensorCategoryOptIns(Admin.UniqueID));

            cut.FindAll("select")[1].Change("C");
            Button(cut, "Save Units").Click();
            Assert.Equal(TempUnit.C, TViewUserDatabase.Instance.GetUserByUserId("i6-other")!.TempUnit);
            cut.FindAll("input[type=checkbox]")[0].Change(false); // Email notifications enabled
            Button(cut, "Save Preferences").Click();
            Assert.False(TViewUserDatabase.Instance.GetUserByUserId("i6-other")!.NotificationsEnabled);
            // This relies on the admin's newest "user" group entry coming first, which is the one
            // from Save Preferences.
            var entry = AuditLog.Instance.Recent(actionGroup: "user", userId: "i6-admin")[0];
            Assert.Equal(("user.notifications", "i6-other", "notice"), (entry.Action, entry.Target, entry.Severity));
            Assert.Contains("Alarm emails: 'True' -> 'False'", entry.Details);

            // With notifications off the user takes no alarm e-mail at all; the admin still does.
            TViewAlarmNotifificationService.Instance.NotifyAlarm(Alarm("I6PREF2", AlarmType.AlarmEnd0));
            AssertMails(sink, Admin.Email!, "TView: Alarm End");
            // The user gets no mail even for categories they kept, because notifications are off.
            Assert.Empty(PipelineTests.MailTo(sink, user.Email!));
        }
        finally
        {
            _devices.DeleteDevice("I6PREF2", false, "test");
        }
    }

    [Fact]
    public void TheAuditPageListsTheRecordsAndFiltersThem()
    {
        AuditLog.Instance.Record("i6-auditor", AuditLog.Action.DataExported, "Stub (I6)", "EXP-1");
        // Marking this record Destructive should give it the alarm-style badge checked below.
        AuditLog.Instance.Record("i6-auditor", AuditLog.Action.DeviceRemovedWithData, "Stub (I6)", "", AuditLog.Severity.Destructive);
        using var ctx = Ui.Context(Admin);
        var cut = ctx.Render<AuditTrail>();
        Assert.Contains("Data exported", cut.Find("tbody").TextContent);

        // The login filter ignores surrounding spaces and letter case, so " I6-AUDITOR " matches
        // i6-auditor.
        cut.Find("input[placeholder='Login ID']").Change(" I6-AUDITOR ");
        // Newest comes first: the removal, recorded second, is listed above the export.
        Assert.Equal(["Device removed, readings deleted", "Data exported"], cut.FindAll("tbody tr").Select(r => r.QuerySelector(".alarm-type-badge")!.TextContent));
        Assert.Contains("badge-alarm", cut.Find("tbody .alarm-type-badge").ClassName);
        cut.Find("select").Change("export");
        // Children[4] is the fifth cell of the only remaining row, which holds the details text.
        Assert.Equal("EXP-1", Assert.Single(cut.FindAll("tbody tr")).Children[4].TextContent);
        cut.FindAll("input[type=date]")[0].Change(DateTime.Today.ToString("yyyy-MM-dd"));
        Assert.Single(cut.FindAll("tbody tr"));
        // A "to" date before the "from" date leaves no rows, and the page says so.
        cut.FindAll("input[type=date]")[1].Change(DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"));
        Assert.Contains("No entries", cut.Markup);
    }

    [Fact]
    public void AdminPagesSendOthersHomeAndPreferencesNeedASignIn()
    {
        using var ctx = Ui.Context(Ui.User("i6-viewer", "User"));
        var nav = ctx.Services.GetRequiredService<NavigationManager>();
        nav.NavigateTo("/admin/audit");
        var audit = ctx.Render<AuditTrail>();
        // Being sent home means the URI is back at the base, and the audit table is never
        // rendered.
        Assert.Equal(nav.BaseUri, nav.Uri);
        Assert.Empty(audit.FindAll("table"));

        // A context with no user stands for someone not signed in.
        using var anonymous = Ui.Context();
        anonymous.Services.GetRequiredService<NavigationManager>().NavigateTo("/preferences");
        Assert.Empty(anonymous.Render<Notifications>().FindAll(".form-card"));
        Assert.Equal(anonymous.Services.GetRequiredService<NavigationManager>().BaseUri, anonymous.Services.GetRequiredService<NavigationManager>().Uri);
    }
}
