/*
 * Runs the program's own host in memory through AuthHost, plus direct calls to SetupBootstrap,
 * SignInSecurity, the user store and the Login component. Sign-in goes through a one-time token
 * from TViewAuthLogin.CreateToken. /api/auth/login redeems it, sets the cookie and redirects to
 * "/". /api/auth/keepalive answers 204 with a valid cookie and 401 without one, so it serves as
 * the probe for whether a client is signed in. Time moves only through the shared ShiftedClock's
 * Offset, which both the cookie handler and the token issuer read. The constructor resets it to
 * zero before each test.
 */
using System.Net;
using System.Security.Claims;
using Bunit;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using TViewService.Auth;
using TViewService.Components.Pages;
using TViewService.Logging;
using TViewService.Services;

namespace TViewService.Tests;

/// <summary>A clock that runs with the real one, shifted by Offset.</summary>
public class ShiftedClock : TimeProvider
{
    public TimeSpan Offset { get; set; }
    /// <summary>
    /// Only the UTC time is shifted; members not overridden, such as GetTimestamp, keep
    /// TimeProvider's base behaviour.
    /// </summary>
    public override DateTimeOffset GetUtcNow() => base.GetUtcNow() + Offset;
}

/// <summary>The program's own host, in memory, with the sign-in clocks on one ShiftedClock.</summary>
public class AuthHost : WebApplicationFactory<Program>
{
    /// <summary>
    /// The fixture is shared by the whole test class, so every test moves this one clock.
    /// </summary>
    public ShiftedClock Clock { get; } = new();

    /// <summary>
    /// A static hook, so token lifetimes follow the same clock as the cookies.
    /// </summary>
    public AuthHost() => TViewAuthLogin.Clock = Clock;

    /// <summary>
    /// PostConfigure runs after the program's own cookie setup, so the cookie scheme's expiry and
    /// sliding read Clock.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder) =>
        builder.ConfigureTestServices(s => s.PostConfigure<CookieAuthenticationOptions>(
            CookieAuthenticationDefaults.AuthenticationScheme, o => o.TimeProvider = Clock));

    // The program hands its logger factory to TViewLog; the tests after this host's go back to none.
    public override async ValueTask DisposeAsync()
    {
        // The base host is disposed first, then the logger is reset, so nothing logs through a
        // disposed factory.
        await base.DisposeAsync();
        TViewLog.Initialize(null);
    }
}

/// <summary>First-run setup, sign-in, lockout, sign-out and keepalive.</summary>
public class AuthTests : IClassFixture<AuthHost>
{
    private const string AdminPassword = "correct horse";
    private static readonly TViewUserDatabase Users = TViewUserDatabase.Instance;
    private readonly AuthHost _host;

    // The first administrator, made by the first-run setup for whichever test needs it first (the
    // tests share one configuration root, and nothing else creates users).
    private static readonly Lazy<TViewUserEntry> _admin = new(() =>
    {
        // TryCreateFirstAdmin succeeds only while the store needs first-run setup. Because the
        // Lazy is static, it runs once for all test instances. The account gets the Admin role, as
        // the setup test checks, although it is not set here.
        var admin = new TViewUserEntry { UserId = "Admin1", Name = "Ada Admin" };
        Assert.True(SetupBootstrap.TryCreateFirstAdmin(admin, AdminPassword));
        return admin;
    });
    /// <summary>
    /// Tests that add other users read Admin first (the `_ = Admin` lines), so setup runs on a
    /// store that has no users yet.
    /// </summary>
    private static TViewUserEntry Admin => _admin.Value;

    public AuthTests(AuthHost host)
    {
        _host = host;
        // xUnit makes a new instance for each test, so this undoes the offsets earlier tests left
        // on the shared clock.
        _host.Clock.Offset = TimeSpan.Zero;
    }

    /// <summary>
    /// With redirects off, tests read the Location header. The factory's client still keeps cookies
    /// between requests.
    /// </summary>
    private HttpClient NewClient() => _host.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    private static string LoginUrl(string token) => "/api/auth/login?token=" + token;

    private async Task<HttpClient> SignedInClient()
    {
        var client = NewClient();
        // A redirect to "/" means the token was accepted and the cookie set.
        var login = await client.GetAsync(LoginUrl(TViewAuthLogin.CreateToken(Admin.UserId, Admin.Role)));
        Assert.Equal("/", login.Headers.Location?.OriginalString);
        return client;
    }

    /// <summary>
    /// Takes the first entry of the admin's auth entries as the latest action.
    /// </summary>
    private static string LastAuthAction() => AuditLog.Instance.Recent(actionGroup: "auth", userId: Admin.UserId)[0].Action;

    [Fact]
    public void SetupCreatesTheFirstAdminOnceAndRefusesASecond()
    {
        Assert.Equal("Admin", Admin.Role);
        Assert.False(Users.NeedsInitialSetup());
        int count = Users.GetAllUsers().Count;

        // A second setup is refused once users exist, and leaves the user count and store
        // unchanged.
        Assert.False(SetupBootstrap.TryCreateFirstAdmin(new TViewUserEntry { UserId = "second" }, "another password"));
        Assert.Equal(count, Users.GetAllUsers().Count);
        Assert.Null(Users.GetUserByUserId("second"));
        // Stored as a salted hash, never as the password itself.
        Assert.StartsWith("pbkdf2$", Users.GetUserByUserId("admin1")!.WebPasswordHash);
        Assert.DoesNotContain(AdminPassword, File.ReadAllText(Path.Combine(TestRoot.Path, "TViewUsers.json")));
    }

    [Fact]
    public async Task RightPasswordSignsInThroughTheTokenEndpointAndAWrongOneGetsNoToken()
    {
        // The Login page mints a token only when the password checks out.
        Assert.False(Users.ValidateWebPassword(Admin.UserId, "wrong password"));
        // The user id is matched regardless of case.
        Assert.True(Users.ValidateWebPassword("ADMIN1", AdminPassword));

        var client = NewClient();
        // Without a cookie the probe is refused, which shows that the 204 after sign-in comes from
        // the login.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/auth/keepalive")).StatusCode);
        var login = await client.GetAsync(LoginUrl(TViewAuthLogin.CreateToken(Admin.UserId, Admin.Role)));

        Assert.Equal("/", login.Headers.Location?.OriginalString);
        Assert.Contains(login.Headers.GetValues("Set-Cookie"), c => c.StartsWith(".AspNetCore.Cookies="));
        Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync("/api/auth/keepalive")).StatusCode);
        Assert.Equal("auth.login", LastAuthAction());
    }

    [Fact]
    public void AnAccountWithNoRoleSignsInAsAUserNotAnAdmin()
    {
        _ = Admin;
        var noRole = new TViewUserEntry { UserId = "norole", Role = null };
        Assert.True(Users.AddUser(noRole, "norole password"));
        try
        {
            using var ctx = Ui.Context();
            var page = ctx.Render<Login>();
            // Fills and submits the real form. The token then appears in the URI the component
            // navigated to, and redeeming it gives the role.
            page.Find("#userId").Change("norole");
            page.Find("#password").Change("norole password");
            page.Find("form").Submit();
            string uri = ctx.Services.GetRequiredService<Microsoft.AspNetCore.Components.NavigationManager>().Uri;
            Assert.True(TViewAuthLogin.TryRedeem(uri.Split("token=")[1], out _, out var role));
            Assert.Equal("User", role);
        }
        finally { Users.RemoveUser(noRole.UniqueID); }
    }

    [Fact]
    public void TheThresholdthFailureLocksTheTypedIdForTheDuration()
    {
        var cfg = TViewServerConfigurationSys.Instance;
        // A fresh random id keeps failures from other tests out of the count.
        string id = "nobody-" + Guid.NewGuid().ToString("N"); // unknown ids are tracked too
        // The first threshold-minus-one failures report no lockout.
        for (int i = 1; i < cfg.LockoutThreshold; i++)
            Assert.False(SignInSecurity.Instance.RecordFailure(id));
        Assert.False(SignInSecurity.Instance.IsLockedOut(id, out _));

        Assert.True(SignInSecurity.Instance.RecordFailure(id));
        // The lock holds for the id in another case. The remaining time falls within the
        // duration's last minute, since almost no time has passed.
        Assert.True(SignInSecurity.Instance.IsLockedOut(id.ToUpperInvariant(), out var remaining));
        Assert.InRange(remaining, TimeSpan.FromMinutes(cfg.LockoutDurationMinutes - 1), TimeSpan.FromMinutes(cfg.LockoutDurationMinutes));
        Assert.False(SignInSecurity.Instance.IsLockedOut(id + "x", out _));
    }

    [Fact]
    public async Task SignOutClearsTheCookieAndIsAudited()
    {
        var client = await SignedInClient();
        var logout = await client.GetAsync("/api/auth/logout");
        Assert.Equal("/login", logout.Headers.Location?.OriginalString);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/auth/keepalive")).StatusCode);
        Assert.Equal("auth.logout", LastAuthAction());

        // The browser's idle timer fires when the cookie, which slides over the same idle time, has just expired.
        client = await SignedInClient();
        // Jumps past the idle time, so the cookie has expired when the idle sign-out arrives. The
        // audit entry is still recorded for the admin.
        _host.Clock.Offset = TimeSpan.FromMinutes(TViewServerConfigurationSys.Instance.IdleTimeoutMinutes + 1);
        logout = await client.GetAsync("/api/auth/logout?reason=idle");
        Assert.Equal("/login?reason=idle", logout.Headers.Location?.OriginalString);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/auth/keepalive")).StatusCode);
        Assert.Equal("auth.idle_logout", LastAuthAction());
    }

    [Fact]
    public async Task KeepaliveSlidesTheCookieAcrossTheIdleTimeout()
    {
        var idle = TimeSpan.FromMinutes(TViewServerConfigurationSys.Instance.IdleTimeoutMinutes);
        var client = await SignedInClient();

        // 0.6 of the idle time is past the half-way point at which ASP.NET Core's sliding
        // expiration reissues a cookie. The new cookie ends at 1.6.
        _host.Clock.Offset = idle * 0.6;
        var ping = await client.GetAsync("/api/auth/keepalive");
        Assert.Equal(HttpStatusCode.NoContent, ping.StatusCode);
        Assert.True(ping.Headers.Contains("Set-Cookie")); // renewed
        _host.Clock.Offset = idle * 1.5; // past the first cookie's end, inside the renewed one
        Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync("/api/auth/keepalive")).StatusCode);
        // The ping at 1.5 was again past half-way and slid the end to 2.5, so 2.6 is past it.
        _host.Clock.Offset = idle * 2.6; // no ping for longer than the idle timeout
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/auth/keepalive")).StatusCode);
    }

    [Fact]
    public async Task EachRequestChecksTheCookieAgainstTheUserStoreAndViewOnlyHasNoIdleTimeout()
    {
        _ = Admin;
        var bob = new TViewUserEntry { UserId = "bob", Role = "User" };
        Assert.True(Users.AddUser(bob, "bobs password"));
        var client = NewClient();
        // Signs bob in with the role he has in the store.
        await client.GetAsync(LoginUrl(TViewAuthLogin.CreateToken("bob", "User")));
        Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync("/api/auth/keepalive")).StatusCode);

        bob.Role = "ViewOnly"; // changed by an admin: signs in again with the new role
        Assert.True(Users.UpdateUser(bob));
        // Changing the stored role makes the next request refuse the old cookie.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/auth/keepalive")).StatusCode);
        await client.GetAsync(LoginUrl(TViewAuthLogin.CreateToken("bob", "ViewOnly")));
        // Three idle timeouts pass without a ping, yet the ViewOnly cookie is still accepted.
        _host.Clock.Offset = TimeSpan.FromMinutes(TViewServerConfigurationSys.Instance.IdleTimeoutMinutes * 3);
        Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync("/api/auth/keepalive")).StatusCode);

        Assert.True(Users.RemoveUser(bob.UniqueID));
        // Removing the account ends the session on its next request.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/auth/keepalive")).StatusCode);
    }

    [Fact]
    public async Task TheProgramsAuthStateProviderGivesTheSignedInUserAndAnonymousAnEmptyId()
    {
        // The provider is taken from a scope so each test gets its own instance, as a circuit
        // would.
        using var scope = _host.Services.CreateScope();
        var provider = Assert.IsType<TViewAuthStateProvider>(scope.ServiceProvider.GetRequiredService<AuthenticationStateProvider>());
        // An identity with no authentication type is unauthenticated. It gets an empty id and the
        // default pressure unit of a new TViewUserEntry.
        provider.SetAuthenticationState(Task.FromResult(new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity()))));
        Assert.Equal("", await provider.GetUniqueIdAsync());
        Assert.Equal(new TViewUserEntry().PressureUnit, await provider.GetPressureUnitAsync());

        // The Name claim "admin1" maps to the admin's UniqueID.
        var user = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, "admin1") }, CookieAuthenticationDefaults.AuthenticationScheme);
        provider.SetAuthenticationState(Task.FromResult(new AuthenticationState(new ClaimsPrincipal(user))));
        Assert.Equal(Admin.UniqueID, await provider.GetUniqueIdAsync());
        provider.SetUnits(TempUnit.C, PressureUnit.hPa); // applies to this circuit at once
        Assert.Equal(TempUnit.C, await provider.GetTempUnitAsync());
    }

    [Fact]
    public async Task AnExpiredReusedOrUnknownTokenDoesNotSignIn()
    {
        string token = TViewAuthLogin.CreateToken(Admin.UserId, Admin.Role);
        // Minted at the same time but never used, so only expiry can refuse it later.
        string expired = TViewAuthLogin.CreateToken(Admin.UserId, Admin.Role);
        Assert.Matches("^[0-9A-F]{64}$", token);
        Assert.Equal("/", (await NewClient().GetAsync(LoginUrl(token))).Headers.Location?.OriginalString);

        // The token was spent by the sign-in above, so using it again is refused.
        await AssertRefused(token);
        await AssertRefused("0123");
        await AssertRefused("");
        // One second past TokenLifetime on the shared clock.
        _host.Clock.Offset = TViewAuthLogin.TokenLifetime + TimeSpan.FromSeconds(1);
        await AssertRefused(expired);
    }

    private async Task AssertRefused(string token)
    {
        // A refused token redirects to /login, sets no cookie and leaves the client signed out.
        var client = NewClient();
        var login = await client.GetAsync(LoginUrl(token));
        Assert.Equal("/login", login.Headers.Location?.OriginalString);
        Assert.False(login.Headers.Contains("Set-Cookie"));
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/auth/keepalive")).StatusCode);
    }

    [Fact]
    public void AnUnknownUserHasNoAccountAndNoPasswordMatches()
    {
        _ = Admin;
        Assert.Null(Users.GetUserByUserId("no-such-user"));
        Assert.False(Users.ValidateWebPassword("no-such-user", AdminPassword));
        // An empty id matches no account either.
        Assert.False(Users.ValidateWebPassword("", AdminPassword));
    }

    [Fact]
    public void FailuresOlderThanTheWindowDoNotCountAndALockoutEnds()
    {
        var cfg = TViewServerConfigurationSys.Instance;
        var clock = new ShiftedClock();
        // Its own instance on its own clock, so the shared SignInSecurity.Instance and the host
        // clock stay untouched.
        var security = new SignInSecurity(clock);
        for (int i = 1; i < cfg.LockoutThreshold; i++)
            security.RecordFailure("ann");

        // With every earlier failure older than the window, the next failure counts as the first.
        clock.Offset = TimeSpan.FromMinutes(cfg.LockoutWindowMinutes + 1);
        Assert.False(security.RecordFailure("ann")); // the earlier ones fell out of the window
        // Adds threshold minus two more, so the next one is the threshold-th inside the window and
        // locks.
        for (int i = 2; i < cfg.LockoutThreshold; i++)
            security.RecordFailure("ann");
        Assert.True(security.RecordFailure("ann"));

        // One second past the lock's duration, the id is free and nothing remains.
        clock.Offset += TimeSpan.FromMinutes(cfg.LockoutDurationMinutes) + TimeSpan.FromSeconds(1);
        Assert.False(security.IsLockedOut("ann", out var remaining));
        Assert.Equal(TimeSpan.Zero, remaining);
    }
}
