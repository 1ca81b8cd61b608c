/*
 * Drives the System Status, Admin Events and Data Maintenance pages as an admin and checks their
 * effect on each device's sample database. The tests read and change that database with raw SQL on
 * the samples table. Devices come from PipelineTests.Register and are deleted in finally blocks.
 * Rows and Backlog count rows by tick timestamp to tell when a device's history has arrived or
 * changed. Dispose removes the three 8b- users.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using TV2Stub;
using TViewService.Components.Pages;
using TViewService.Services;

namespace TViewService.Tests;

/// <summary>System Status, Admin Events and Data Maintenance as an admin uses them.</summary>
public class SystemPagesTests : IDisposable
{
    private readonly DeviceManagementService _devices = new();
    private static TViewUserEntry Admin => Ui.User("8b-admin", "Admin");

    // The first-run setup of other tests needs an empty user store.
    public void Dispose()
    {
        foreach (var id in new[] { "8b-admin", "8b-user", "8b-viewer" })
            if (TViewUserDatabase.Instance.GetUserByUserId(id) is { } user) TViewUserDatabase.Instance.RemoveUser(user.UniqueID);
    }

    /// <summary>
    /// This counts the half-open range [from, to) on tick timestamps, unlike SampleStore.Read's
    /// (from, to].
    /// </summary>
    private static long Rows(string device, DateTime from, DateTime to)
    {
        using var conn = SampleDatabase.Instance.GetConnection(device);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM samples WHERE ts >= @from AND ts < @to";
        cmd.Parameters.AddWithValue("@from", from.Ticks);
        cmd.Parameters.AddWithValue("@to", to.Ticks);
        return (long)cmd.ExecuteScalar()!;
    }

    /// <summary>
    /// The wait needs three rows per minute of span. For example, a 19-minute span waits for 57
    /// rows, and it gives up after 60 seconds.
    /// </summary>
    private static void Backlog(Tv2Stub stub, string serial) => PipelineTests.WaitUntil(
        () => Rows(serial, stub.FirstStored, stub.LastStored) >= 3 * (int)(stub.LastStored - stub.FirstStored).TotalMinutes, 60, "the backlog");

    [Fact]
    public void TheStatusPageShowsARegisteredDeviceAndItsStore()
    {
        using var stub = PipelineTests.Register(_devices, "8BSTAT1", TimeSpan.FromMinutes(20));
        try
        {
            Backlog(stub, "8BSTAT1");
            PipelineTests.WaitUntil(() => _devices.GetDevice("8BSTAT1").IsOnline, 20, "the device online");
            using var ctx = Ui.Context(Admin);
            var rows = ctx.Render<SystemStatus>().FindAll("tr").Where(r => r.TextContent.Contains("8BSTAT1")).ToList();
            // The serial appears on two rows, the device row and its store row.
            Assert.Equal(2, rows.Count);
            Assert.Contains("Online", rows[0].TextContent);
            Assert.Contains("127.0.0.1:" + stub.Port, rows[0].TextContent);
            // The stored total is summed over every channel in GetStats and must appear on the
            // store row.
            long stored = SampleDatabase.Instance.GetStats("8BSTAT1")!.Channels.Sum(c => c.Rows);
            Assert.Contains(stored.ToString(), rows[1].TextContent);
        }
        finally
        {
            _devices.DeleteDevice("8BSTAT1", false, "test");
        }
    }

    [Fact]
    public void AnAdminEventShowsUnderItsCategoryAndSeverityOnly()
    {
        // A Guid makes the text unique, so other entries in the shared log cannot match it.
        string text = "8b event " + Guid.NewGuid();
        AdminEventLog.Instance.Record(AdminEventLog.Category.SensorTopology, AdminEventLog.Severity.Error, text);
        using var ctx = Ui.Context(Admin);
        var page = ctx.Render<AdminEvents>();
        page.FindAll("select")[0].Change(AdminEventLog.Category.SensorTopology);
        page.FindAll("select")[1].Change(AdminEventLog.Severity.Error);
        Assert.Contains(text, page.Markup);
        page.FindAll("select")[1].Change(AdminEventLog.Severity.Info);
        Assert.DoesNotContain(text, page.Markup);
        // Clearing severity before switching category means only the category decides the last
        // check.
        page.FindAll("select")[1].Change("");
        page.FindAll("select")[0].Change(AdminEventLog.Category.Security);
        Assert.DoesNotContain(text, page.Markup);
    }

    [Fact]
    public void APruneDeletesOnlyReadingsOlderThanTheCutoffAndRefusesARecentCutoff()
    {
        using var stub = PipelineTests.Register(_devices, "8BPRUNE", TimeSpan.FromMinutes(20));
        try
        {
            Backlog(stub, "8BPRUNE");
            // A cutoff 50 days back falls between these two rows, 60 and 40 days old.
            DateTime old = DateTime.Now.AddDays(-60), kept = DateTime.Now.AddDays(-40);
            using (var conn = SampleDatabase.Instance.GetConnection("8BPRUNE"))
            using (var cmd = conn.CreateCommand())
            {
                // VALUES is positional, so this relies on the samples table's column order:
                // sensor, channel, tick timestamp, value.
                cmd.CommandText = "INSERT INTO samples VALUES ('8BPRUNES1', 0, @old, 20), ('8BPRUNES1', 0, @kept, 21)";
                cmd.Parameters.AddWithValue("@old", old.Ticks);
                cmd.Parameters.AddWithValue("@kept", kept.Ticks);
                cmd.ExecuteNonQuery();
            }
            // This count is saved to prove later that the prune left recent readings alone.
            long recent = Rows("8BPRUNE", stub.FirstStored, stub.LastStored);
            using var ctx = Ui.Context(Admin);
            var page = ctx.Render<DataMaintenance>();
            page.Find("#device").Change("8BPRUNE");
            // The lambda looks the button up on each call, so it clicks the button as currently
            // rendered.
            var delete = () => page.FindAll("button").Single(b => b.TextContent == "Delete").Click();

            page.Find("#cutoff").Change(DateTime.Today.AddDays(-10).ToString("yyyy-MM-dd"));
            delete();
            Assert.Contains("at least 30 days ago", page.Find(".login-error").TextContent);
            // The rejected cutoff deleted nothing: [old, kept+1s) still holds both inserted rows.
            Assert.Equal(2, Rows("8BPRUNE", old, kept.AddSeconds(1)));

            page.Find("#cutoff").Change(DateTime.Today.AddDays(-50).ToString("yyyy-MM-dd"));
            // Preview reports the count without deleting anything. Only the 60-day row is older
            // than the cutoff.
            page.FindAll("button").Single(b => b.TextContent == "Preview").Click();
            Assert.Contains("Would delete 1 readings", page.Markup);
            delete();
            Assert.Contains("1 readings", page.Find(".status-success").TextContent);
            Assert.Equal(0, Rows("8BPRUNE", old, old.AddSeconds(1)));
            Assert.Equal(1, Rows("8BPRUNE", kept, kept.AddSeconds(1)));
            // The device's own recent history is still all there.
            Assert.Equal(recent, Rows("8BPRUNE", stub.FirstStored, stub.LastStored));
            Assert.Contains(AuditLog.Instance.Recent(actionGroup: "data", userId: "8b-admin"),
                e => e.Action == AuditLog.Action.DataPrune && e.Target == "8BPRUNE");
        }
        finally
        {
            _devices.DeleteDevice("8BPRUNE", false, "test");
        }
    }

    [Fact]
    public void AReSyncRefillsAWindowFromTheDevice()
    {
        using var stub = PipelineTests.Register(_devices, "8BRSYNC", TimeSpan.FromHours(1));
        try
        {
            Backlog(stub, "8BRSYNC");
            // The window spans 20 minutes, so at three rows per minute it holds the 60 rows
            // deleted below.
            DateTime from = stub.FirstStored.AddMinutes(10), to = stub.FirstStored.AddMinutes(30);
            using (var conn = SampleDatabase.Instance.GetConnection("8BRSYNC"))
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "DELETE FROM samples WHERE ts >= @from AND ts < @to";
                cmd.Parameters.AddWithValue("@from", from.Ticks);
                cmd.Parameters.AddWithValue("@to", to.Ticks);
                Assert.Equal(20 * 3, cmd.ExecuteNonQuery());
            }
            using var ctx = Ui.Context(Admin);
            var page = ctx.Render<DataMaintenance>();
            page.Find("#device").Change("8BRSYNC");
            page.Find("#resyncFrom").Change(from.ToString("yyyy-MM-ddTHH:mm:ss"));
            page.Find("#resyncTo").Change(to.ToString("yyyy-MM-ddTHH:mm:ss"));
            page.FindAll("button").Single(b => b.TextContent == "Re-sync").Click();
            // The re-sync is only queued. The refill happens later, hence the wait.
            Assert.Contains("queued", page.Find(".status-success").TextContent);
            // The window's rows run from its start up to, not including, its end.
            PipelineTests.WaitUntil(() => Rows("8BRSYNC", from, to) == 20 * 3, 60, "the window");
            Assert.Contains(AuditLog.Instance.Recent(actionGroup: "data", userId: "8b-admin"),
                e => e.Action == AuditLog.Action.DataResync && e.Target == "8BRSYNC");

            // A window that ends before it starts queues nothing.
            page.Find("#resyncTo").Change(from.AddMinutes(-1).ToString("yyyy-MM-ddTHH:mm:ss"));
            // The end time is now one minute before the start.
            page.FindAll("button").Single(b => b.TextContent == "Re-sync").Click();
            Assert.Contains("Nothing was queued", page.Find(".login-error").TextContent);
        }
        finally
        {
            _devices.DeleteDevice("8BRSYNC", false, "test");
        }
    }

    [Fact]
    public void TheSystemPagesSendNonAdminsHome()
    {
        // Three users, including a signed-out null, are each tried on three pages, giving nine
        // renders.
        foreach (var user in new[] { Ui.User("8b-user", "User"), Ui.User("8b-viewer", "ViewOnly"), null })
        foreach (var (type, route) in new[] { (typeof(SystemStatus), "/admin/status"), (typeof(AdminEvents), "/admin/events"), (typeof(DataMaintenance), "/admin/data-maintenance") })
        {
            using var ctx = Ui.Context(user);
            var nav = ctx.Services.GetRequiredService<NavigationManager>();
            nav.NavigateTo(route);
            // The page type is only known at run time, so it is rendered through a render tree
            // builder rather than Render<T>.
            var page = ctx.Render(b => { b.OpenComponent(0, type); b.CloseComponent(); });
            // A redirect home leaves the URI at the base, and no page heading is drawn.
            Assert.Equal(nav.BaseUri, nav.Uri);
            Assert.Empty(page.FindAll("h1"));
        }
    }
}
