/*
 * Drives the Blazor pages through bUnit against the real device service. Each test registers
 * simulated TV2 devices with PipelineTests.Register, renders Dashboard, Devices, RegisterDevice or
 * MainLayout for a chosen user, and clicks through the markup. It then checks both the rendered
 * elements and the shared singletons: device service, alarm database, audit log, user database and
 * server configuration. Those stores are process-wide and other tests read them, so every test
 * deletes its devices in a finally block and one test restores the anonymous-viewing flag.
 */
using AngleSharp.Dom;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using TV2Stub;
using TViewService.Components.Layout;
using TViewService.Components.Pages;
using TViewService.Services;

namespace TViewService.Tests;

/// <summary>The dashboard, the devices list, the register and edit page, and the sidebar.</summary>
public class DevicePagesTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own service for
    /// registering and deleting its devices.
    /// </summary>
    private readonly DeviceManagementService _devices = new();
    /// <summary>
    /// The signed-in user for most tests; the dashboard test changes its CombineTempRh flag
    /// directly on this object.
    /// </summary>
    private readonly TViewUserEntry _admin = Ui.User("i5-admin", "Admin");

    // The first-run setup tests need a store without users, so each test's users go again.
    public void Dispose() => TViewUserDatabase.Instance.RemoveUser(_admin.UniqueID);

    /// <summary>
    /// Clicks the first button whose trimmed text equals the label exactly; First throws when no
    /// button matches, which fails the test if an expected button is absent.
    /// </summary>
    private static void Press<T>(IRenderedComponent<T> page, string text) where T : IComponent => page.FindAll("button").First(b => b.TextContent.Trim() == text).Click();

    /// <summary>
    /// Takes the first device-group entry from Recent with this action and returns its Target;
    /// throws when there is no such entry.
    /// </summary>
    private static string LastAudit(string action) => AuditLog.Instance.Recent(actionGroup: "device").First(e => e.Action == action).Target;

    [Fact]
    public void TheDashboardShowsACardPerChannelCombinedWhenTheUserWantsIt()
    {
        // The using disposes the stub only after the finally block has deleted the device, so the
        // device is never left pointing at a closed listener while still registered.
        using var stub = PipelineTests.Register(_devices, "I5DASH", TimeSpan.FromMinutes(10));
        try
        {
            using var ctx = Ui.Context(_admin);
            // Picks this test's card by its h3 text so devices left by other tests do not
            // interfere; Single fails if the card is missing or repeated.
            IElement Device(IRenderedComponent<Dashboard> page) => page.FindAll(".dashboard-device").Single(d => d.QuerySelector("h3")!.TextContent == "I5DASH");

            // Port 1's temperature and humidity share a card; port 2's temperature has its own.
            var page = ctx.Render<Dashboard>();
            // With combining on, port 1 gets one combined card and port 2's temperature gets its
            // own, giving 2 cards and exactly one combo row.
            Assert.Equal(2, Device(page).QuerySelectorAll(".channel-card").Length);
            Assert.Single(Device(page).QuerySelectorAll(".combo-readings-row"));

            // Changing the flag on the user object and rendering again splits port 1, giving 3
            // cards (port 1 temperature, port 1 humidity, port 2 temperature) and no combo row.
            _admin.CombineTempRh = false;
            page = ctx.Render<Dashboard>();
            Assert.Equal(3, Device(page).QuerySelectorAll(".channel-card").Length);
            Assert.Empty(Device(page).QuerySelectorAll(".combo-readings-row"));
            // In the user's units (°F for a new user; the device reports °C), and refreshed as readings arrive.
            string Reading() => Device(page).QuerySelector(".card-reading")!.TextContent;
            // Reading queries the card again on each call, so this captured text is compared with
            // whatever the page has re-rendered later.
            string before = Reading();
            Assert.EndsWith("°F", before);
            stub.SetOffset(1, 0, 5); // still inside the limits, so no alert mail
            // The page is not rendered again here; WaitForAssertion keeps retrying for up to 20
            // seconds until the page's own refresh shows a different value.
            page.WaitForAssertion(() => Assert.NotEqual(before, Reading()), TimeSpan.FromSeconds(20));
        }
        finally
        {
            // Passing false keeps stored data; this runs in finally so a failed assertion does not
            // leave the device registered for later tests.
            _devices.DeleteDevice("I5DASH", false, "test");
        }
    }

    [Fact]
    public void TheDevicesListReordersAndRemovesWithOrWithoutData()
    {
        // A is registered first, so it starts above B in the list.
        using var first = PipelineTests.Register(_devices, "I5LISTA", TimeSpan.FromMinutes(10));
        using var second = PipelineTests.Register(_devices, "I5LISTB", TimeSpan.FromMinutes(10));
        try
        {
            using var ctx = Ui.Context(_admin);
            var page = ctx.Render<Devices>();
            // Gives the index of the first row containing the serial, or -1 once it is gone; the
            // index is recomputed from the current markup on each call.
            int Row(string serial) => page.FindAll("tbody tr").ToList().FindIndex(r => r.TextContent.Contains(serial));
            // Matches a button in that row by its text or by its title attribute; Single fails if
            // no button or several buttons match.
            IElement Button(string serial, string text) => page.FindAll("tbody tr")[Row(serial)].QuerySelectorAll("button").Single(b => b.TextContent == text || b.GetAttribute("title") == text);

            Assert.True(Row("I5LISTA") < Row("I5LISTB"));
            // Move down must swap the pair in the rendered order, and Move up must swap them back.
            Button("I5LISTA", "Move down").Click();
            Assert.True(Row("I5LISTA") > Row("I5LISTB"));
            Button("I5LISTA", "Move up").Click();
            Assert.True(Row("I5LISTA") < Row("I5LISTB"));

            // Removing asks first; Cancel keeps the device.
            Button("I5LISTB", "Remove").Click();
            // Cancel on the confirmation must leave the device in the service.
            Press(page, "Cancel");
            Assert.NotNull(_devices.GetDevice("I5LISTB"));

            Button("I5LISTB", "Remove").Click();
            Press(page, "Remove, keep data");
            // Row -1 shows the row has left the table, and the service no longer knows the serial.
            Assert.Equal(-1, Row("I5LISTB"));
            Assert.Null(_devices.GetDevice("I5LISTB"));
            Assert.Contains("I5LISTB", LastAudit(AuditLog.Action.DeviceRemoved));

            Button("I5LISTA", "Remove").Click();
            // Removal with data is audited under its own action, and the status banner reports
            // success.
            Press(page, "Remove with data");
            Assert.Null(_devices.GetDevice("I5LISTA"));
            Assert.Contains("I5LISTA", LastAudit(AuditLog.Action.DeviceRemovedWithData));
            Assert.Contains("removed", page.Find(".status-success").TextContent);
        }
        finally
        {
            // Both serials are deleted wherever the test stopped, so a failed step leaves nothing
            // registered.
            _devices.DeleteDevice("I5LISTA", false, "test");
            _devices.DeleteDevice("I5LISTB", false, "test");
        }
    }

    [Fact]
    public void TheRegisterPageRegistersTheStandInByIpRestoresItsArchivedAlarmsAndEditsItsNames()
    {
        // The page talks to a TV2's fixed port 80, so this stand-in has a loopback address of its own.
        using var stub = new Tv2Stub("I5REG");
        stub.Start("127.0.5.5", 80);
        // The alarm is stored and archived before the device exists, so registration finds exactly
        // one archived alarm to restore.
        TViewAlarmDatabase.Instance.AddAlarm(new TViewDBSensorAlarmInstance
        {
            alarmType = AlarmType.SensorDisconnect, alarmTime = DateTime.Now, deviceSerial = "I5REG",
            sensorSerial = "I5REGS2", sensorName = "Fridge", portNumber = 2,
        });
        TViewAlarmDatabase.Instance.ArchiveDevice("I5REG", "test");
        try
        {
            using var ctx = Ui.Context(_admin);
            var nav = ctx.Services.GetRequiredService<NavigationManager>();
            // The address is passed as a query string, so navigation happens before the page is
            // rendered.
            nav.NavigateTo("devices/register?ip=127.0.5.5");
            var page = ctx.Render<RegisterDevice>();
            // The page contacts the device before showing its summary, so the test waits up to 15
            // seconds for the serial to appear.
            page.WaitForAssertion(() => Assert.Contains("I5REG", page.Find(".device-info-summary").TextContent), TimeSpan.FromSeconds(15));
            // The first form input is the device name, as the DeviceName check below confirms.
            page.FindAll("input.form-input")[0].Change("Walk-in");
            Press(page, "Register");

            // A successful registration navigates back to the devices list.
            page.WaitForAssertion(() => Assert.EndsWith("/devices", nav.Uri), TimeSpan.FromSeconds(15));
            Assert.Equal(("Walk-in", 80), (_devices.GetDevice("I5REG").DeviceName, _devices.GetDevice("I5REG").IPPort));
            Assert.NotNull(TViewAlarmDatabase.Instance.GetDevice("I5REG"));
            Assert.Contains("1 archived alarms restored", AuditLog.Instance.Recent(actionGroup: "device").First(e => e.Action == AuditLog.Action.DeviceRegistered).Details);

            // An edit left without saving does not reach the running device.
            ctx.Render<RegisterDevice>(p => p.Add(x => x.SerialNumber, "I5REG")).FindAll("input.form-input")[0].Change("Abandoned");
            Assert.Equal("Walk-in", _devices.GetDevice("I5REG").DeviceName);

            // Edit: the names are kept and a sensor renamed; a refresh from the device keeps them too.
            var edit = ctx.Render<RegisterDevice>(p => p.Add(x => x.SerialNumber, "I5REG"));
            // The wait ends when the button label shows again; the name input must then still hold
            // the saved name.
            Press(edit, "Refresh from Device");
            edit.WaitForAssertion(() => Assert.Contains("Refresh from Device", edit.Markup), TimeSpan.FromSeconds(15));
            Assert.Equal("Walk-in", edit.FindAll("input.form-input")[0].GetAttribute("value"));
            // The third input is the first sensor's name; Update must change
            // Sensors[0].SensorName, and the edit audit entry quotes the new name.
            edit.FindAll("input.form-input")[2].Change("Door probe");
            Press(edit, "Update");
            edit.WaitForAssertion(() => Assert.Equal("Door probe", _devices.GetDevice("I5REG").Sensors[0].SensorName), TimeSpan.FromSeconds(15));
            Assert.Contains("'Door probe'", AuditLog.Instance.Recent(actionGroup: "device").First(e => e.Action == AuditLog.Action.DeviceEdited).Details);
        }
        finally
        {
            _devices.DeleteDevice("I5REG", false, "test");
        }
    }

    [Fact]
    public void ANonAdminSeesOnlyTheDevicesInItsScopeAndChangesNothing()
    {
        // A User-role account; it is removed in finally because Dispose removes only the admin.
        var viewer = Ui.User("i5-viewer", "User");
        using var mine = PipelineTests.Register(_devices, "I5SEEN", TimeSpan.FromMinutes(10));
        using var other = PipelineTests.Register(_devices, "I5HIDDEN", TimeSpan.FromMinutes(10));
        // Only I5SEEN is made visible to the viewer; I5HIDDEN is registered so that the filter has
        // something to hide.
        TViewUserDatabase.Instance.SetVisibleDevices(viewer.UniqueID, ["I5SEEN"]);
        try
        {
            using var ctx = Ui.Context(viewer);
            var list = ctx.Render<Devices>();
            // The second column holds the serial; with no buttons and no register link, the list
            // is read-only.
            Assert.Equal(["I5SEEN"], list.FindAll("tbody tr td:nth-child(2)").Select(td => td.TextContent));
            Assert.Empty(list.FindAll("tbody button"));
            Assert.Empty(list.FindAll("a[href='devices/register']"));

            Assert.Equal(["I5SEEN"], ctx.Render<Dashboard>().FindAll(".dashboard-device h3").Select(h => h.TextContent));

            // The sidebar counts the viewer's devices only.
            var layout = ctx.Render<MainLayout>();
            // Two devices are registered, but the count must be 1 once the visible one is online.
            layout.WaitForAssertion(() => Assert.Contains("1 device online", layout.Find(".sidebar-status").TextContent), TimeSpan.FromSeconds(20));

            // A signed-in user missing from the store (deleted while its page was open) sees none.
            using var goneCtx = Ui.Context(new TViewUserEntry { UserId = "i5-gone", Role = "User" });
            Assert.Empty(goneCtx.Render<Devices>().FindAll("tbody tr td:nth-child(2)"));
        }
        finally
        {
            TViewUserDatabase.Instance.RemoveUser(viewer.UniqueID);
            _devices.DeleteDevice("I5SEEN", false, "test");
            _devices.DeleteDevice("I5HIDDEN", false, "test");
        }
    }

    [Fact]
    public void AnAnonymousVisitorIsSentToSignInUnlessAnonymousViewingIsOn()
    {
        // The setting is process-wide, so the original value is saved here and put back in
        // finally.
        var config = TViewServerConfigurationSys.Instance;
        bool before = config.AllowAnonymousViewing;
        try
        {
            using var ctx = Ui.Context();
            var nav = ctx.Services.GetRequiredService<NavigationManager>();
            // With anonymous viewing off, rendering the layout alone redirects to the login page.
            config.AllowAnonymousViewing = false;
            ctx.Render<MainLayout>();
            Assert.EndsWith("/login", nav.Uri);

            // Returns to the root first; otherwise the URI would still end in /login from the
            // previous redirect.
            nav.NavigateTo("/");
            config.AllowAnonymousViewing = true;
            var layout = ctx.Render<MainLayout>();
            Assert.False(nav.Uri.EndsWith("/login"));
            // With anonymous viewing on, the layout stays put and offers the devices link and a
            // Sign In button.
            Assert.NotNull(layout.Find("a[href='devices']"));
            Assert.NotNull(layout.FindAll("button").Single(b => b.TextContent == "Sign In"));
            // Read-only: no admin actions on the devices list.
            Assert.Empty(ctx.Render<Devices>().FindAll("a[href='devices/register']"));
        }
        finally
        {
            config.AllowAnonymousViewing = before;
        }
    }
}
