/*
 * Drives the users page and the settings page through bUnit, changing inputs by their id and
 * pressing buttons by their text, then checks the shared singletons the pages write to: the user
 * database, configuration, sign-in security and audit log. Every context carries the test's own
 * ApplicationLifetime, so the restart can be observed. Dispose removes the "8a-" users after each
 * test, and tests that change the configuration, the data path or the registered devices put them
 * back in finally blocks. LastAudit reads the audit entry these assertions compare, filtered by
 * group for the admin id "8a-admin".
 */
using System.Net;
using System.Net.Sockets;
using AngleSharp.Dom;
using Bunit;
using Bunit.TestDoubles;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using TViewService.Components.Pages;
using TViewService.Services;

namespace TViewService.Tests;

/// <summary>The users page (/admin/users) and the settings page (/admin/settings).</summary>
public class AdminUsersSettingsTests : IDisposable
{
    /// <summary>
    /// One instance is shared with the other test classes, so users made here stay after the test
    /// unless Dispose removes them.
    /// </summary>
    private static readonly TViewUserDatabase Users = TViewUserDatabase.Instance;
    /// <summary>
    /// Read through Instance on every use rather than held in a field, so after
    /// TViewServerConfigurationSys.Reload the assertions see whatever Instance then returns.
    /// </summary>
    private static TViewServerConfigurationSys Cfg => TViewServerConfigurationSys.Instance;
    private readonly DeviceManagementService _devices = new();
    /// <summary>
    /// Handed to every context built by Context, so RestartStopsTheHost can watch its
    /// ApplicationStopping token.
    /// </summary>
    private readonly ApplicationLifetime _lifetime = new(NullLogger<ApplicationLifetime>.Instance);

    // The settings page restarts through the host's lifetime, which the program's host provides.
    private BunitContext Context(string id = "8a-admin", string role = "Admin")
    {
        var ctx = Ui.Context(Ui.User(id, role));
        ctx.Services.AddSingleton<IHostApplicationLifetime>(_lifetime);
        return ctx;
    }

    // The first-run setup tests need an empty user store, so the users made here go again.
    public void Dispose()
    {
        // xUnit calls this after each test; the "8a-" prefix covers every id these tests use, such
        // as 8a-admin, 8a-user, 8a-other and 8a-locked, and the ! takes every stored UserId as
        // present.
        foreach (var user in Users.GetAllUsers().Where(u => u.UserId!.StartsWith("8a-")))
            Users.RemoveUser(user.UniqueID);
    }

    /// <summary>
    /// With no row, presses the first button on the page whose trimmed text equals text. With a
    /// row, it first finds the table row whose first cell reads exactly row, so Click(cut, "Edit",
    /// "8a-other") presses Edit on that user's line. A missing row or button makes First throw,
    /// which fails the test.
    /// </summary>
    private static void Click<T>(IRenderedComponent<T> cut, string text, string? row = null) where T : IComponent
        => (row == null ? cut.FindAll("button") : cut.FindAll("tr").First(r => r.QuerySelector("td")?.TextContent == row).QuerySelectorAll("button"))
            .First(b => b.TextContent.Trim() == text).Click();

    /// <summary>
    /// Takes element 0 of what Recent returns for the group and the admin id, and the assertions
    /// treat it as the newest action; an empty result fails with an index error.
    /// </summary>
    private static string LastAudit(string group) => AuditLog.Instance.Recent(actionGroup: group, userId: "8a-admin")[0].Action;

    [Fact]
    public void ACreatedUserSignsInAndSeesOnlyTheDevicesChosen()
    {
        using var stub1 = PipelineTests.Register(_devices, "8AVIS1", TimeSpan.FromMinutes(10));
        using var stub2 = PipelineTests.Register(_devices, "8AVIS2", TimeSpan.FromMinutes(10));
        try
        {
            using var ctx = Context();
            var cut = ctx.Render<Users>();
            Click(cut, "Add User");
            cut.Find("#userId").Change("8a-user");
            cut.Find("#password").Change("8a-user-password");
            Click(cut, "Create User");
            var user = Users.GetUserByUserId("8a-user")!;
            Assert.Equal("User", user.Role); // not the entry's default, Admin
            Assert.True(Users.ValidateWebPassword("8a-user", "8a-user-password"));
            Assert.Equal(AuditLog.Action.UserCreated, LastAudit("user"));

            Click(cut, "Devices", "8a-user");
            // Clearing the all-devices box and ticking only 8AVIS2 should leave a non-admin view
            // of exactly that one serial.
            cut.Find("#allDevices").Change(false);
            cut.Find("#dev-8AVIS2").Change(true);
            Click(cut, "Save Devices");
            Assert.Equal(["8AVIS2"], _devices.GetVisibleDevices(user.UniqueID, isAdmin: false).Select(d => d.SerialNumber));
            Assert.Equal(AuditLog.Action.UserVisibilityChanged, LastAudit("user"));

            Click(cut, "Devices", "8a-user");
            cut.Find("#allDevices").Change(true);
            Click(cut, "Save Devices");
            // Going back to all devices stores no list at all, null rather than the two serials.
            Assert.Null(Users.GetVisibleDevices(user.UniqueID));
        }
        finally
        {
            _devices.DeleteDevice("8AVIS1", false, "test");
            _devices.DeleteDevice("8AVIS2", false, "test");
        }
    }

    [Fact]
    public void TheUserFormRefusesATakenIdOrAShortPasswordAndAnEditKeepsThePassword()
    {
        Ui.User("8a-other", "User");
        using var ctx = Context();
        var cut = ctx.Render<Users>();
        Click(cut, "Add User");
        // The upper-case id clashes with the existing 8a-other, so ids are expected to be compared
        // without regard to case.
        cut.Find("#userId").Change("8A-OTHER");
        cut.Find("#password").Change("long enough");
        Click(cut, "Create User");
        Assert.Contains("already taken", cut.Find(".login-error").TextContent);
        cut.Find("#userId").Change("8a-short");
        cut.Find("#password").Change("short");
        Click(cut, "Create User");
        Assert.Null(Users.GetUserByUserId("8a-short"));

        Click(cut, "Edit", "8a-other");
        cut.Find("#role").Change("ViewOnly");
        Click(cut, "Save User");
        Assert.Equal("ViewOnly", Users.GetUserByUserId("8a-other")!.Role);
        // Only the role was changed, so the password 8a-other had before the edit must still work.
        Assert.True(Users.ValidateWebPassword("8a-other", "8a-other-password"));

        Click(cut, "Delete", "8a-other");
        Click(cut, "Yes, delete");
        Assert.Null(Users.GetUserByUserId("8a-other"));
        Assert.Equal(AuditLog.Action.UserDeleted, LastAudit("user"));
    }

    [Fact]
    public void APasswordResetReplacesThePasswordAndLiftsTheLockout()
    {
        Ui.User("8a-locked", "User");
        // Exactly LockoutThreshold failures are recorded, the count at which the assertion below
        // expects a lockout.
        for (int i = 0; i < Cfg.LockoutThreshold; i++)
            SignInSecurity.Instance.RecordFailure("8a-locked");
        Assert.True(SignInSecurity.Instance.IsLockedOut("8a-locked", out _));

        using var ctx = Context();
        var cut = ctx.Render<Users>();
        Click(cut, "Password", "8a-locked");
        cut.Find("#newPassword").Change("short");
        Click(cut, "Set Password");
        // The too-short password is refused, so the lockout stays.
        Assert.True(SignInSecurity.Instance.IsLockedOut("8a-locked", out _));
        cut.Find("#newPassword").Change("8a-new-password");
        Click(cut, "Set Password");

        Assert.False(SignInSecurity.Instance.IsLockedOut("8a-locked", out _));
        Assert.True(Users.ValidateWebPassword("8a-locked", "8a-new-password"));
        Assert.False(Users.ValidateWebPassword("8a-locked", "8a-locked-password"));
        Assert.Equal(AuditLog.Action.UserPasswordReset, LastAudit("user"));
    }

    [Fact]
    public void TheAdminPagesSendOthersHome()
    {
        using var ctx = Context("8a-viewer", "ViewOnly");
        Assert.DoesNotContain("<table", ctx.Render<Users>().Markup);
        Assert.DoesNotContain("<h1", ctx.Render<Settings>().Markup);
        // Each page sends the viewer to the root once, so the history holds two entries, both "/".
        Assert.Equal(["/", "/"], ctx.Services.GetRequiredService<BunitNavigationManager>().History.Select(h => h.Uri));
    }

    [Fact]
    public void ASavedSettingSurvivesAReloadOfTheConfiguration()
    {
        // The original note is restored and saved in finally, so the stored configuration does not
        // keep the test's value.
        string note = Cfg.SMTPEmailConfig.GlobalEmailNote;
        try
        {
            using var ctx = Context();
            var cut = ctx.Render<Settings>();
            cut.Find("#emailNote").Change("8a note");
            Click(cut, "Save Settings");
            // Reloading shows that the save reached the stored configuration, not just the page's
            // form.
            TViewServerConfigurationSys.Reload();
            Assert.Equal("8a note", Cfg.SMTPEmailConfig.GlobalEmailNote);
            Assert.Equal(AuditLog.Action.SettingsChanged, LastAudit("settings"));
            // The leave-page warning is on while the form differs from the saved settings.
            Assert.Equal([true, false], ctx.JSInterop.Invocations["setUnsavedChangesWarning"].Select(i => (bool)i.Arguments[0]!));
        }
        finally
        {
            Cfg.SMTPEmailConfig.GlobalEmailNote = note;
            Cfg.Save();
        }
    }

    [Fact]
    public void TheTestSendUsesTheUnsavedSmtpSettingsAndShowsAFailure()
    {
        using var sink = new SmtpSink();
        using var ctx = Context();
        var cut = ctx.Render<Settings>();
        cut.Find("#smtpServer").Change("127.0.0.1");
        cut.Find("#smtpPort").Change(sink.Port.ToString());
        cut.Find("#smtpSender").Change("tview@example.test");
        cut.Find("#smtpTls").Change(false);
        cut.Find("#testAddress").Change("8a-test@example.test");
        Click(cut, "Send Test");
        cut.WaitForAssertion(() => Assert.Contains("Test email sent", cut.Markup), TimeSpan.FromSeconds(10));
        Assert.Single(PipelineTests.MailTo(sink, "8a-test@example.test"));
        // The sink's port was typed into the form but never saved, so the stored EmailPort is
        // expected to differ.
        Assert.NotEqual(sink.Port.ToString(), Cfg.SMTPEmailConfig.EmailPort);

        // A port the system has just handed out, freed again by Stop, has nothing listening, so
        // the next test send fails to connect and the page shows "Failed:".
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        cut.Find("#smtpPort").Change(((IPEndPoint)closed.LocalEndpoint).Port.ToString());
        closed.Stop();
        Click(cut, "Send Test");
        cut.WaitForAssertion(() => Assert.Contains("Failed:", cut.Markup), TimeSpan.FromSeconds(10));
    }

    [Fact]
    public void TheDataPathMovesOnlyToAWritableFolderAndIsSaved()
    {
        string old = Cfg.dataPath, to = Path.Combine(Path.GetTempPath(), "tview-8a-" + Guid.NewGuid().ToString("N"));
        // A marker file under the old Downloads folder shows afterwards whether the data was
        // copied.
        string marker = Path.Combine(old, "Downloads", "TV28AMOVE", "marker.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
        File.WriteAllText(marker, "8a");
        try
        {
            using var ctx = Context();
            var cut = ctx.Render<Settings>();
            // No folder can be made below a file, so the page must refuse this path as not
            // writable and leave dataPath as it was.
            cut.Find("#dataPath").Change(Path.Combine(marker, "under-a-file"));
            Click(cut, "Move Data");
            cut.WaitForAssertion(() => Assert.Contains("cannot be written", cut.Markup), TimeSpan.FromSeconds(10));
            Assert.Equal(old, Cfg.dataPath);

            cut.Find("#dataPath").Change(to);
            Click(cut, "Move Data");
            cut.WaitForAssertion(() => Assert.Contains("Data moved", cut.Markup), TimeSpan.FromSeconds(10));
            Assert.True(File.Exists(Path.Combine(to, "Downloads", "TV28AMOVE", "marker.txt")));
            Assert.True(File.Exists(marker)); // the old folder is kept unless asked
            TViewServerConfigurationSys.Reload();
            Assert.Equal(to, Cfg.dataPath);
            Assert.Equal(AuditLog.Action.DataPathChanged, LastAudit("settings"));

            // A new folder inside the old Downloads keeps its copy when the old folder is to be deleted.
            string inner = Path.Combine(to, "Downloads", "inner");
            // Moves into a folder nested inside the source's Downloads with the old folder to be
            // deleted, and the copy must still be left in place; Result blocks until the move
            // ends.
            Assert.Equal(MigrationResult.Success, DataPathMigrationService.MigrateAsync(to, inner, true, null).Result);
            Assert.True(File.Exists(Path.Combine(inner, "Downloads", "TV28AMOVE", "marker.txt")));
        }
        finally
        {
            Cfg.dataPath = old;
            Cfg.Save();
            Directory.Delete(Path.GetDirectoryName(marker)!, true);
            if (Directory.Exists(to)) Directory.Delete(to, true);
        }
    }

    [Fact]
    public void RestartStopsTheHost()
    {
        using var ctx = Context();
        Click(ctx.Render<Settings>(), "Restart Service");
        // Polls until the test's lifetime reports stopping, then checks that the restart was
        // audited.
        PipelineTests.WaitUntil(() => _lifetime.ApplicationStopping.IsCancellationRequested, 10, "the stop");
        Assert.Equal(AuditLog.Action.ServiceRestart, LastAudit("settings"));
    }
}
