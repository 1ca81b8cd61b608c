/*
 * Builds the application shell: a sidebar whose navigation sections depend on the user's roles or
 * on anonymous viewing, the routed page in the main area, and a support dialog that opens and
 * closes on a flag. On initialization it redirects to first-run setup or to login when needed.
 * Otherwise it works out the admin flag, the avatar initials and, for non-admins, the set of
 * device serials the user may see. It then derives status counts from the monitor's snapshot and
 * subscribes to the monitor's change event, re-rendering only when a shown value changes. Dispose
 * removes that subscription. After the first render it starts a browser-side idle sign-out timer
 * for accounts that are not ViewOnly.
 */
using System;

using System.Collections.Generic;

using System.Diagnostics.CodeAnalysis;

using System.Linq;

using System.Reflection;

using System.Threading.Tasks;

using TViewService;

using TViewService.Auth;

using TViewService.Components.Shared;

using TViewService.Services;
using Microsoft.AspNetCore.Components;

using Microsoft.AspNetCore.Components.Authorization;

using Microsoft.AspNetCore.Components.Rendering;

using Microsoft.AspNetCore.Components.Routing;

using Microsoft.AspNetCore.Components.Web;

using Microsoft.JSInterop;



namespace TViewService.Components.Layout;

/// <summary>
/// Implements IDisposable so the framework calls Dispose when the layout instance is torn down,
/// which detaches the handler added to Monitor.OnChange.
/// </summary>
public class MainLayout : LayoutComponentBase, IDisposable
{
    /// <summary>
    /// Awaited only in OnInitializedAsync, so every role and identity flag reflects the state at
    /// initialization and is not re-read on later renders.
    /// </summary>
    [SuppressMessage("Style", "CS8618:Non-nullable field must contain a value when exiting constructor. Consider declaring the field with the 'required' modifier.", Justification = "Set by DI container before any methods are called")]
    [CascadingParameter]
    private Task<AuthenticationState> AuthState { get; set; }

    // Injected as the abstract AuthenticationStateProvider so that Razor's
    // own compile-time check sees a type that is accessible from Components/,
    // but at runtime the DI container hands us the assembly-internal
    // TViewAuthStateProvider registered in AuthServiceExtensions.
    // GetUniqueIdAsync() is *not* a member of the abstract class, so we cast
    // the instance to the concrete type at the single call site below
    // (`(TViewAuthStateProvider)AuthStateProvider`) instead of injecting the
    // concrete type directly.
    [SuppressMessage("Style", "CS8618:Non-nullable property 'AuthStateProvider' must contain a value when exiting constructor. Consider declaring the field as nullable.", Justification = "<Pending>")]
    [Inject]
    private AuthenticationStateProvider AuthStateProvider { get; set; }
    /// <summary>
    /// Used only to resolve the visible device scope for signed-in non-admin users.
    /// </summary>
    [SuppressMessage("Style", "CS8618:Non-nullable property 'DeviceMgr' must contain a value when exiting constructor. Consider declaring the field as nullable.", Justification = "<Pending>")]
    [Inject] private DeviceManagementService DeviceMgr { get; set; }
    /// <summary>
    /// Supplies the Statuses snapshot read by RefreshDeviceCounts and the OnChange event that
    /// drives live sidebar updates.
    /// </summary>
    [SuppressMessage("Style", "CS8618:Non-nullable property 'Monitor' must contain a value when exiting constructor. Consider declaring the field as nullable.", Justification = "<Pending>")]
    [Inject] private DeviceMonitorService Monitor { get; set; }
    /// <summary>
    /// Used once, after the first render, to start the client-side idle sign-out timer.
    /// </summary>
    [SuppressMessage("Style", "CS8618:Non-nullable property 'JS' must contain a value when exiting constructor. Consider declaring the field as nullable.", Justification = "<Pending>")]
    [Inject] private IJSRuntime JS { get; set; }
    /// <summary>
    /// Performs the setup, login and logout redirects; logout alone forces a full page load.
    /// </summary>
    [SuppressMessage("Style", "CS8618:Non-nullable property 'Nav' must contain a value when exiting constructor. Consider declaring the field as nullable.", Justification = "<Pending>")]
    [Inject] private NavigationManager Nav { get; set; }

    /// <summary>
    /// Set from the Admin role; gates the Data Maintenance, Admin and System links and the alarm
    /// badge, and it makes the scope lookup be skipped.
    /// </summary>
    private bool isAdmin;
    /// <summary>
    /// False when the user or identity is null; together with isAnonymousViewing it decides whether
    /// live counts and the data links are shown.
    /// </summary>
    private bool isAuthenticated;
    /// <summary>
    /// True only for unauthenticated visitors when the configuration allows anonymous viewing;
    /// unauthenticated visitors without that setting are sent to login.
    /// </summary>
    private bool isAnonymousViewing;
    /// <summary>
    /// Set by either Support button and cleared by the backdrop or the Close button;
    /// BuildRenderTree emits the dialog only while it is true.
    /// </summary>
    private bool showSupport;
    /// <summary>
    /// Identity name of the signed-in user, or empty; shown in the footer and used to look up the
    /// stored user record.
    /// </summary>
    private string userLoginId = "";
    private string userInitials = "";
    /// <summary>
    /// Null means no filtering, which is the case for admins and anonymous viewers, so every
    /// monitored device is counted; otherwise it holds the serial numbers the user may see.
    /// </summary>
    private HashSet<string>? visibleScope;
    /// <summary>
    /// The last values computed by RefreshDeviceCounts; the next refresh compares against them to
    /// decide whether a re-render is needed.
    /// </summary>
    private int devicesTotal;
    private int devicesOnline;
    /// <summary>
    /// Sum of the per-device sensors that have no alarm limits; shown as a badge to admins only.
    /// </summary>
    private int sensorsWithoutAlarms;
    /// <summary>
    /// Comma-separated names of offline devices, used as the hover text of the status pill.
    /// </summary>
    private string OfflineTooltip = "";
    /// <summary>
    /// Stays false for anonymous viewers because it is set only in the authenticated branch, so
    /// they never get the idle timer.
    /// </summary>
    private bool idleSignOut;

    // Display version built from the assembly's InformationalVersion, falling
    // back to the bare AssemblyVersion ("x.y.z") when that attribute is absent.
    private string appVersion = GetDisplayVersion();

    // Cache-bust token applied to CSS and favicon URLs. InformationalVersion is
    // unique per build (always contains the git hash or CI build id), so it
    // gives us a clean "new build → fresh asset" handle without server-side
    // files. Switch to a content hash here if we want stability across
    // identical rebuilds.
    private static string AssetVersion => StaticAssets.Version;

    // Visible version chip in the sidebar footer and on System Status. Strips the "+<meta>" suffix
    // so "1.0.0-dev+local" / "1.0.0-dev+ci" collapse to the dev label we display
    // for all dev branches; CI release builds keep just the bare X.Y.Z.
    // Display form: "1.2.3-beta" -> "1.2.3 - beta"; "1.2.3" (release) unchanged.
    internal static string GetDisplayVersion()
    {
        // Reads the informational version from the assembly metadata; this is null when the
        // attribute is absent.
        string? raw = typeof(MainLayout).Assembly
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

        // Without an informational version there is no pre-release or metadata text to reformat.
        if (raw is null)
        {
            return typeof(MainLayout).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        }

        // Finds the start of the build metadata suffix; -1 when there is none.
        int plus = raw.IndexOf('+');

        // Example: "1.0.0-dev+ci" becomes "1.0.0-dev"; "1.2.3" passes through unchanged.
        string core = (plus >= 0 ? raw[..plus] : raw);

        // If the pre-release contains a hyphen, insert spaces around it: 1.0.0-dev -> 1.0.0 - dev
        int hyphen = core.IndexOf('-');
        // Only the first hyphen is rewritten, so "1.0.0-rc-1" becomes "1.0.0 - rc-1".
        if (hyphen >= 0)
        {
            // Example: hyphen = 5 in "1.0.0-dev", giving "1.0.0" + " - " + "dev".
            core = core[..hyphen] + " - " + core[(hyphen + 1)..];
        }

        // This value is shown after a "v" prefix in the sidebar footer.
        return core;
    }

    /// <summary>
    /// The order of checks matters: setup comes first, then authentication, then scope. Each early
    /// return leaves the counts unset and creates no subscription, so nothing refreshes afterwards.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // If no users exist yet, route to the first-run setup wizard. The /setup
        // page is bounded by a transaction + SetupBootstrap to refuse second
        // calls, so it is safe to navigate to it on every empty-DB visit.
        if (TViewUserDatabase.Instance.NeedsInitialSetup())
        {
            // Client-side navigation; returning here skips reading authentication, so every flag
            // keeps its default and the sidebar shows only the Dashboard link and the Sign In
            // button.
            Nav.NavigateTo("/setup", forceLoad: false);
            return;
        }

        // Awaiting the cascaded task yields the authentication state for this circuit.
        var state = await AuthState;
        // A missing user or identity counts as unauthenticated rather than throwing.
        isAuthenticated = state.User?.Identity?.IsAuthenticated ?? false;

        if (!isAuthenticated)
        {
            // Anonymous viewing is allowed — show only the Devices page.
            // Redirect to login if the config flag is off.
            if (!TViewServerConfigurationSys.Instance.AllowAnonymousViewing)
            {
                // Returns before isAnonymousViewing is set, so neither the live counts nor the
                // monitor subscription are set up.
                Nav.NavigateTo("/login", forceLoad: false);
                return;
            }
            // Anonymous viewers keep visibleScope null and isAdmin false.
            isAnonymousViewing = true;
        }
        else
        {
            // The null-forgiving operator is sound here because isAuthenticated can only be true
            // when User was non-null.
            isAdmin = state.User!.IsInRole("Admin");
            // ViewOnly accounts are dashboard-only and bypass the idle timeout.
            idleSignOut = !state.User.IsInRole("ViewOnly");
            // A null name becomes empty, and Initials then falls back to "?" unless the stored
            // record has a multi-word name.
            userLoginId = state.User.Identity?.Name ?? "";
            // The stored display name is null when no user record matches the login id, and
            // Initials then uses the login id.
            userInitials = Initials(
                TViewUserDatabase.Instance.GetUserByUserId(userLoginId)?.Name,
                userLoginId);

            // Admins skip the lookup, so visibleScope stays null and they count every monitored
            // device.
            if (!isAdmin)
            {
                // The cast throws InvalidCastException if the registered provider is not the
                // concrete type.
                string uniqueId = await ((TViewAuthStateProvider)AuthStateProvider).GetUniqueIdAsync();
                // isAdmin is always false at this point, so the scope is resolved for a non-admin.
                visibleScope = DeviceMgr.GetVisibleDeviceScope(uniqueId, isAdmin);
            }
        }

        // The signed-in nav (devices, alarms, and the live online/offline
        // counts) is shown to authenticated users and to anonymous viewers
        // alike, so the live data must be available to both.
        if (isAuthenticated || isAnonymousViewing)
        {
            // Fills the counts before the first render; the change flag is ignored because that
            // render follows anyway.
            RefreshDeviceCounts();
            // Subscribed only after the scope and counts exist, so the first event compares
            // against real values; removing an unattached handler in Dispose has no effect.
            Monitor.OnChange += HandleMonitorChange;
        }
    }

    // User initials for the sidebar avatar. Built from the user's Name when
    // present (first + last word); otherwise falls back to the first letter
    // of the login id; "?" if both are empty.
    private static string Initials(string? name, string loginId)
    {
        // Splits on single spaces and drops empty entries, so doubled spaces do not create blank
        // words.
        var parts = (name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Example: "alpha beta gamma" gives "AG" from the first and last words; a one-word name
        // falls through to the login id.
        if (parts.Length >= 2)
            return $"{char.ToUpperInvariant(parts[0][0])}{char.ToUpperInvariant(parts[^1][0])}";
        // Example: no usable name and login "ops" gives "O".
        if (!string.IsNullOrEmpty(loginId))
            return char.ToUpperInvariant(loginId[0]).ToString();
        // Reached only when the name has fewer than two words and the login id is empty.
        return "?";
    }
    // Recomputes the nav badges (visible-scope device counts + render-time
    // alarms queue depth) from the latest monitor snapshot. Returns true if
    // any value changed so the caller can re-render only when needed.
    private bool RefreshDeviceCounts()
    {
        // ToList takes one filtered snapshot so that every count below is computed from the same
        // set of devices.
        var statuses = Monitor.Statuses
            .Where(s => visibleScope == null || visibleScope.Contains(s.SerialNumber))
            .ToList();

        // These are the visible devices only, because of the scope filter above.
        int total = statuses.Count;
        int online = statuses.Count(s => s.IsOnline);
        int noAlarms = statuses.Sum(s => s.SensorsWithoutAlarms);

        // Offline devices without a usable name are listed by serial number instead.
        var offlineNames = statuses.Where(s => !s.IsOnline)
            .Select(s => string.IsNullOrWhiteSpace(s.DeviceName) ? s.SerialNumber : s.DeviceName)
            .ToList();
        // Example: two offline devices named A and B give "Not responding: A, B".
        string tooltip = offlineNames.Count == 0
            ? "All devices are responding"
            : "Not responding: " + string.Join(", ", offlineNames);

        // The tooltip is part of the comparison. If device A comes back online while B drops, the
        // counts stay the same but the tooltip differs, so the method still reports a change.
        bool changed = total != devicesTotal
                    || online != devicesOnline
                    || noAlarms != sensorsWithoutAlarms
                    || tooltip != OfflineTooltip;

        // The values are stored unconditionally so that the next call compares against this
        // snapshot.
        devicesTotal = total;
        devicesOnline = online;
        sensorsWithoutAlarms = noAlarms;
        OfflineTooltip = tooltip;
        return changed;
    }

    /// <summary>
    /// May be raised outside the renderer's context, so the work is marshalled through InvokeAsync
    /// before any state is touched or a render is requested.
    /// </summary>
    private void HandleMonitorChange()
    {
        // Fires on poll results, breach updates, and offline debounce.
        // Re-check whether the visible-scope counts actually produced a new
        // nav value before paying for a re-render.
        _ = InvokeAsync(() =>
        {
            // Renders only when a shown value actually changed, which avoids a re-render on every
            // poll.
            if (RefreshDeviceCounts())
                StateHasChanged();
        });
    }

    /// <summary>
    /// Detaches the handler so the monitor no longer holds a reference to this component or calls
    /// into a disposed circuit.
    /// </summary>
    public void Dispose() => Monitor.OnChange -= HandleMonitorChange;

    /// <summary>
    /// Runs after every render, but acts only on the first one, so the timer is started once per
    /// layout instance.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // idleSignOut is false for anonymous viewers and ViewOnly accounts.
        if (firstRender && idleSignOut)
        {
            // SignalR may not have completed its handshake yet — degrade silently
            // rather than surfacing a transient InvalidOperationException.
            try
            {
                // Passes the configured timeout in minutes to a script function that must be
                // defined on the host page.
                await JS.InvokeVoidAsync("startIdleSignOut", TViewServerConfigurationSys.Instance.IdleTimeoutMinutes);
            }
            catch (JSDisconnectedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }
    }

    // Endpoint URL (not a .razor route) so the response actually clears the
    // cookie — see TViewAuthenticationExtensions. forceLoad is required: a
    // client-side nav would request the .razor /logout route instead.
    private void HandleLogout()
    {
        Nav.NavigateTo("/api/auth/logout", forceLoad: true);
    }

    /// <summary>
    /// Used by the Sign In button shown to anonymous viewers.
    /// </summary>
    private void GoToLogin()
    {
        // Client-side navigation is enough here because the login page is a routed component.
        Nav.NavigateTo("/login", forceLoad: false);
    }

    /// <summary>
    /// Every sequence number is a fixed literal tied to its call site, so the diff can match frames
    /// across renders even when conditional blocks are skipped. New elements need numbers that are
    /// unique and follow source order, and existing ones must not be renumbered by branch.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The outer page div wraps the sidebar and the main content; the support dialog is emitted
        // after it as a sibling.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "page");

        builder.OpenElement(2, "nav");
        builder.AddAttribute(3, "class", "sidebar");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "sidebar-brand");
        builder.OpenElement(6, "img");
        // The version query string makes the browser fetch a fresh logo whenever the version
        // changes.
        builder.AddAttribute(7, "src", "images/brand/tview-lockup-on-dark.svg?v=" + AssetVersion);
        builder.AddAttribute(8, "alt", "TView Server");
        builder.AddAttribute(9, "class", "sidebar-logo");
        builder.CloseElement();
        builder.CloseElement();

        // The status pill is hidden when no visible devices exist, for example before the first
        // poll, for a user with an empty scope, or after an early redirect.
        if (devicesTotal > 0)
        {
            // Example: 3 of 3 online gives "ok", 0 of 3 gives "bad", and 2 of 3 gives "warn".
            string statusClass = devicesOnline == devicesTotal ? "ok" : devicesOnline == 0 ? "bad" : "warn";
            // Example: 2 of 3 shows "2 of 3 online"; all online shows "1 device online" or "3
            // devices online".
            string statusText = devicesOnline != devicesTotal
                ? $"{devicesOnline} of {devicesTotal} online"
                : $"{devicesTotal} device{(devicesTotal == 1 ? "" : "s")} online";

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "sidebar-status " + statusClass);
            // The hover text lists the offline devices by name, as computed in
            // RefreshDeviceCounts.
            builder.AddAttribute(12, "title", OfflineTooltip);
            builder.AddMarkupContent(13, "<span class=\"status-dot\"></span>\n                ");
            builder.AddContent(14, statusText);
            builder.CloseElement();
        }

        // Monitor section
        builder.AddMarkupContent(15, "<div class=\"sidebar-section-label\">Monitor</div>\n        ");
        builder.OpenElement(16, "ul");
        builder.AddAttribute(17, "class", "sidebar-nav");

        builder.OpenElement(18, "li");
        // The empty href with Match All makes the Dashboard link active only on the root URL, not
        // on every page.
        builder.OpenComponent<NavLink>(19);
        builder.AddComponentParameter(20, "href", "");
        builder.AddComponentParameter(21, "Match", NavLinkMatch.All);
        builder.AddAttribute(22, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<NavIcon>(23);
            content.AddComponentParameter(24, "Name", "dashboard");
            content.CloseComponent();
            content.AddMarkupContent(25, "<span>Dashboard</span>");
        }));
        builder.CloseComponent();
        builder.CloseElement();

        // The Devices and Alarms links need live data, so they are shown only to the audiences
        // that received counts and a subscription.
        if (isAuthenticated || isAnonymousViewing)
        {
            builder.OpenElement(26, "li");
            builder.OpenComponent<NavLink>(27);
            builder.AddComponentParameter(28, "href", "devices");
            builder.AddAttribute(29, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<NavIcon>(30);
                content.AddComponentParameter(31, "Name", "devices");
                content.CloseComponent();
                content.AddMarkupContent(32, "<span>Devices</span>");
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(33, "\n                ");

            builder.OpenElement(34, "li");
            builder.OpenComponent<NavLink>(35);
            builder.AddComponentParameter(36, "href", "alarms");
            builder.AddAttribute(37, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<NavIcon>(38);
                content.AddComponentParameter(39, "Name", "alarms");
                content.CloseComponent();
                content.AddMarkupContent(40, "<span>Alarms</span>");
                // The badge appears only for admins with at least one sensor lacking limits.
                // Example: 1 gives the title "1 connected sensor has no alarm limits set..." and
                // the text "1 not set".
                if (isAdmin && sensorsWithoutAlarms > 0)
                {
                    content.OpenElement(41, "span");
                    content.AddAttribute(42, "class", "nav-badge");
                    content.AddAttribute(43, "title",
                        sensorsWithoutAlarms + " connected sensor" + (sensorsWithoutAlarms == 1 ? " has" : "s have")
                        + " no alarm limits set. Limits are set on the TV2 itself.");
                    content.AddContent(44, sensorsWithoutAlarms);
                    content.AddContent(45, " not set");
                    content.CloseElement();
                }
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }
        // Closes the Monitor list, which is always emitted even when it holds only the Dashboard
        // link.
        builder.CloseElement();

        // Data section
        if (isAuthenticated || isAnonymousViewing)
        {
            // The Data section uses the same audience check as the Devices and Alarms links.
            builder.AddMarkupContent(46, "<div class=\"sidebar-section-label\">Data</div>\n            ");
            builder.OpenElement(47, "ul");
            builder.AddAttribute(48, "class", "sidebar-nav");

            builder.OpenElement(49, "li");
            builder.OpenComponent<NavLink>(50);
            builder.AddComponentParameter(51, "href", "export");
            builder.AddAttribute(52, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<NavIcon>(53);
                content.AddComponentParameter(54, "Name", "export");
                content.CloseComponent();
                content.AddMarkupContent(55, "<span>Data Export</span>");
            }));
            builder.CloseComponent();
            builder.CloseElement();

            // Data Maintenance is listed for admins only; Data Export is shown to every viewer of
            // this section.
            if (isAdmin)
            {
                builder.OpenElement(56, "li");
                builder.OpenComponent<NavLink>(57);
                builder.AddComponentParameter(58, "href", "admin/data-maintenance");
                builder.AddAttribute(59, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<NavIcon>(60);
                    content.AddComponentParameter(61, "Name", "maintenance");
                    content.CloseComponent();
                    content.AddMarkupContent(62, "<span>Data Maintenance</span>");
                }));
                builder.CloseComponent();
                builder.CloseElement();
            }
            // Closes the Data list.
            builder.CloseElement();
        }

        // Admin and System sections
        if (isAdmin)
        {
            // Admin and System are both inside the same isAdmin block, so non-admins see neither
            // heading.
            builder.AddMarkupContent(63, "<div class=\"sidebar-section-label\">Admin</div>\n            ");
            builder.OpenElement(64, "ul");
            builder.AddAttribute(65, "class", "sidebar-nav");

            builder.OpenElement(66, "li");
            builder.OpenComponent<NavLink>(67);
            builder.AddComponentParameter(68, "href", "admin/users");
            builder.AddAttribute(69, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<NavIcon>(70);
                content.AddComponentParameter(71, "Name", "users");
                content.CloseComponent();
                content.AddMarkupContent(72, "<span>Users</span>");
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(73, "\n                ");

            builder.OpenElement(74, "li");
            builder.OpenComponent<NavLink>(75);
            builder.AddComponentParameter(76, "href", "admin/settings");
            builder.AddAttribute(77, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<NavIcon>(78);
                content.AddComponentParameter(79, "Name", "settings");
                content.CloseComponent();
                content.AddMarkupContent(80, "<span>System Settings</span>");
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(81, "\n                ");

            builder.OpenElement(82, "li");
            builder.OpenComponent<NavLink>(83);
            builder.AddComponentParameter(84, "href", "admin/audit");
            builder.AddAttribute(85, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<NavIcon>(86);
                content.AddComponentParameter(87, "Name", "audit");
                content.CloseComponent();
                content.AddMarkupContent(88, "<span>Audit Trail</span>");
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(89, "\n            ");

            // The System list holds the status and event pages, which are admin-only.
            builder.AddMarkupContent(90, "<div class=\"sidebar-section-label\">System</div>\n            ");
            builder.OpenElement(91, "ul");
            builder.AddAttribute(92, "class", "sidebar-nav");

            builder.OpenElement(93, "li");
            builder.OpenComponent<NavLink>(94);
            builder.AddComponentParameter(95, "href", "admin/status");
            builder.AddAttribute(96, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<NavIcon>(97);
                content.AddComponentParameter(98, "Name", "status");
                content.CloseComponent();
                content.AddMarkupContent(99, "<span>System Status</span>");
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(100, "\n                ");

            builder.OpenElement(101, "li");
            builder.OpenComponent<NavLink>(102);
            builder.AddComponentParameter(103, "href", "admin/events");
            builder.AddAttribute(104, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<NavIcon>(105);
                content.AddComponentParameter(106, "Name", "events");
                content.CloseComponent();
                content.AddMarkupContent(107, "<span>Admin Events</span>");
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Footer: account, sign in/out, support, version
        builder.OpenElement(108, "div");
        builder.AddAttribute(109, "class", "sidebar-footer");
        // Signed-in users get the account block with sign-out and Preferences; everyone else gets
        // Sign In, Support and the version.
        if (isAuthenticated)
        {
            builder.OpenElement(110, "div");
            builder.AddAttribute(111, "class", "sidebar-account");

            builder.OpenElement(112, "span");
            builder.AddAttribute(113, "class", "sidebar-avatar");
            builder.AddAttribute(114, "aria-hidden", "true");
            // Initials computed once in OnInitializedAsync; this span is hidden from assistive
            // technology.
            builder.AddContent(115, userInitials);
            builder.CloseElement();
            builder.AddMarkupContent(116, "\n                    ");

            builder.OpenElement(117, "div");
            builder.AddAttribute(118, "class", "sidebar-account-text");
            builder.OpenElement(119, "div");
            builder.AddAttribute(120, "class", "sidebar-user");
            // The title repeats the login id so it can still be read when the visible text is cut
            // short.
            builder.AddAttribute(121, "title", userLoginId);
            builder.AddContent(122, userLoginId);
            builder.CloseElement();
            builder.AddMarkupContent(123, "\n                        ");
            builder.OpenElement(124, "div");
            builder.AddAttribute(125, "class", "sidebar-version");
            builder.AddContent(126, "v");
            builder.AddContent(127, appVersion);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(128, "\n                    ");

            builder.OpenElement(129, "button");
            builder.AddAttribute(130, "class", "btn-icon");
            builder.AddAttribute(131, "title", "Sign out");
            builder.AddAttribute(132, "aria-label", "Sign out");
            // Goes through HandleLogout, which does a full-page load of the logout endpoint.
            builder.AddAttribute(133, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleLogout));
            builder.OpenComponent<NavIcon>(134);
            builder.AddComponentParameter(135, "Name", "logout");
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(136, "\n                ");

            builder.OpenElement(137, "div");
            builder.AddAttribute(138, "class", "sidebar-links");
            builder.OpenElement(139, "button");
            builder.AddAttribute(140, "class", "sidebar-link");
            // An EventCallback created with this component as receiver re-renders it after the
            // handler, which makes the dialog appear.
            builder.AddAttribute(141, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showSupport = true; }));
            builder.AddContent(142, "Support");
            builder.CloseElement();
            builder.AddMarkupContent(143, "\n                    ");
            builder.OpenComponent<NavLink>(144);
            builder.AddComponentParameter(145, "class", "sidebar-link");
            builder.AddComponentParameter(146, "href", "preferences");
            builder.AddAttribute(147, "ChildContent", (RenderFragment)(content =>
            {
                content.AddContent(148, "Preferences");
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            // Unauthenticated visitors reach this branch only through anonymous viewing or an
            // early redirect.
            builder.OpenElement(149, "button");
            builder.AddAttribute(150, "class", "btn-logout");
            builder.AddAttribute(151, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToLogin));
            builder.AddContent(152, "Sign In");
            builder.CloseElement();
            builder.AddMarkupContent(153, "\n                ");

            builder.OpenElement(154, "div");
            builder.AddAttribute(155, "class", "sidebar-links");
            builder.OpenElement(156, "button");
            builder.AddAttribute(157, "class", "sidebar-link");
            builder.AddAttribute(158, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showSupport = true; }));
            builder.AddContent(159, "Support");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(160, "\n                ");

            builder.OpenElement(161, "div");
            builder.AddAttribute(162, "class", "sidebar-version");
            builder.AddContent(163, "v");
            builder.AddContent(164, appVersion);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(165, "\n\n    ");

        builder.OpenElement(166, "main");
        builder.AddAttribute(167, "class", "main-content");
        // Body is the content of the routed page that uses this layout.
        builder.AddContent(168, Body);
        builder.CloseElement();
        builder.CloseElement();

        // Support dialog
        if (showSupport)
        {
            // Clicking the backdrop closes the dialog.
            builder.OpenElement(169, "div");
            builder.AddAttribute(170, "class", "modal-backdrop");
            builder.AddAttribute(171, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showSupport = false; }));

            builder.OpenElement(172, "div");
            builder.AddAttribute(173, "class", "modal-card");
            // Stops clicks inside the card from bubbling to the backdrop, which would otherwise
            // close the dialog.
            builder.AddEventStopPropagationAttribute(174, "onclick", true);
            builder.AddMarkupContent(175, "<img src=\"images/company_logo_full.jpg\" alt=\"Sample Company, LLC\" style=\"display:block; max-width:100%; height:auto; margin:0 auto 1rem; max-height:140px;\">\n            ");
            builder.AddMarkupContent(176, "<h3>Support</h3>\n            ");
            builder.AddMarkupContent(177, "<div class=\"support-row\">Phone: <a href=\"tel:+15550100000\">(555) 010-0000</a></div>\n            ");
            builder.AddMarkupContent(178, "<div class=\"support-row\">Email: <a href=\"mailto:info@company.example\">info@company.example</a></div>\n            ");
            builder.AddMarkupContent(179, "<div class=\"support-row\">Web: <a href=\"https://www.company.example\" target=\"_blank\" rel=\"noopener\">www.company.example</a></div>\n            ");

            builder.OpenElement(180, "p");
            builder.AddAttribute(181, "class", "support-copyright");
            builder.AddMarkupContent(182, "© ");
            // Uses the server's local clock at render time.
            builder.AddContent(183, DateTime.Now.Year);
            builder.AddContent(184, " Sample Company, LLC. All rights reserved.");
            builder.CloseElement();
            builder.AddMarkupContent(185, "\n            ");

            builder.OpenElement(186, "div");
            builder.AddAttribute(187, "class", "modal-actions");
            builder.OpenElement(188, "button");
            builder.AddAttribute(189, "class", "btn-secondary");
            // Closes the dialog the same way the backdrop does.
            builder.AddAttribute(190, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showSupport = false; }));
            builder.AddContent(191, "Close");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
