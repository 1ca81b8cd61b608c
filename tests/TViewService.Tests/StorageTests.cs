/*
 * Calls SampleStore, AuditLog and AdminEventLog directly, with no pages, to pin down how
 * appending, windowed reads and log filters behave. The logs are shared singletons, so the tests
 * look for their own entries rather than exact totals.
 */
using TViewService.Services;

namespace TViewService.Tests;

/// <summary>The sample store and the configuration database's logs.</summary>
public class StorageTests
{
    [Fact]
    public void SampleStoreReadsBackWhatWasAppendedOnceEach()
    {
        var t0 = new DateTime(2025, 3, 1, 0, 0, 0);
        // Three real readings on two channels, plus a missing-sample marker that the store should
        // not return.
        var batch = new List<TViewDataElement>
        {
            new TViewTempSample { TViewTimeStamp = t0, Channel = 0, Sample = 21.5 },
            new TViewHumiditySample { TViewTimeStamp = t0, Channel = 1, Sample = 45 },
            new TViewTempSample { TViewTimeStamp = t0.AddMinutes(1), Channel = 0, Sample = 21.6 },
            new TViewMissingSample { TViewTimeStamp = t0.AddMinutes(2) },
        };
        SampleStore.Instance.AppendBatch("D100", "S1", batch);
        // After two appends the read below still finds three samples, so duplicates are dropped.
        SampleStore.Instance.AppendBatch("D100", "S1", batch); // a repeated download adds nothing

        // Each device's samples live in their own file, in a folder named TV2 plus the serial.
        Assert.True(File.Exists(Path.Combine(TestRoot.Path, "Downloads", "TV2D100", "sensors.db")));
        var all = SampleStore.Instance.Read("D100", "S1", t0.AddSeconds(-1), t0.AddHours(1));
        // The missing-sample marker is absent, and the samples come back in time order.
        Assert.Equal([(0, 21.5), (1, 45.0), (0, 21.6)], all.Select(s => (s.Channel, s.Sample)));
        // The window is (start, end]: a sample at the start is left out, one at the end kept.
        var window = SampleStore.Instance.Read("D100", "S1", t0, t0.AddMinutes(1));
        // In the window (t0, t0+1min], both samples at t0 are left out and only the 21.6 reading
        // remains.
        Assert.Equal([t0.AddMinutes(1)], window.Select(s => s.TViewTimeStamp));
        // An unknown device yields an empty list, not an exception.
        Assert.Empty(SampleStore.Instance.Read("NOSUCH", "S1", t0, t0.AddDays(1)));
    }

    [Fact]
    public void AuditTrailFiltersByGroupUserAndDay()
    {
        AuditLog.Instance.Record("ann", "auth.login", "Web UI", "");
        AuditLog.Instance.Record("bob", "device.register", "TV2 7", "ip 127.0.0.1");
        // An empty user and null details are both accepted.
        AuditLog.Instance.Record("", "authx.odd", "", null);

        var auth = AuditLog.Instance.Recent(actionGroup: "auth");
        Assert.Contains(auth, e => e.UserId == "ann" && e.Action == "auth.login");
        // A group matches only the whole prefix before the dot, so "auth" does not pick up
        // "authx.odd".
        Assert.DoesNotContain(auth, e => e.Action == "authx.odd");
        // The user filter ignores case: "BOB" finds the entries for "bob".
        var bob = AuditLog.Instance.Recent(userId: "BOB");
        Assert.All(bob, e => Assert.Equal("bob", e.UserId));
        Assert.Equal("device.register", bob[0].Action);
        // An empty user ID is shown as "(unknown)".
        Assert.Equal("(unknown)", AuditLog.Instance.Recent(actionGroup: "authx")[0].UserId);
        Assert.Empty(AuditLog.Instance.Recent(from: DateTime.Today.AddDays(1)));
        // A "to" day includes that whole day, since from today to today still finds today's
        // entries.
        Assert.NotEmpty(AuditLog.Instance.Recent(from: DateTime.Today, to: DateTime.Today));
    }

    [Fact]
    public void AdminEventsFilterByCategoryAndSeverityNewestFirst()
    {
        AdminEventLog.Instance.Record("device_offline", "warn", "TV2 1 offline");
        AdminEventLog.Instance.Record("security", "error", "storage test");
        AdminEventLog.Instance.Record("device_offline", "info", "TV2 1 back");

        var offline = AdminEventLog.Instance.Recent(category: "device_offline");
        // Newest comes first: "back", recorded after "offline", leads.
        Assert.Equal(["TV2 1 back", "TV2 1 offline"], offline.Take(2).Select(e => e.Message));
        Assert.Equal("storage test", AdminEventLog.Instance.Recent(category: "security", severity: "error")[0].Message);
        Assert.DoesNotContain(AdminEventLog.Instance.Recent(category: "security", severity: "warn"), e => e.Message == "storage test");
    }
}
