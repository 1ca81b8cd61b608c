/*
 * Renders an admin-only audit-log page by building its render tree by hand: a filter bar (action
 * group, user, from and to dates, a refresh button) above a table of the newest matching entries.
 * OnInitializedAsync reads the cascading authentication state. It sends users without the Admin
 * role to the root; for admins it sets isAdmin and loads entries. Until that happens,
 * BuildRenderTree draws only the page title. Each filter change and the Refresh button call
 * Refresh, which replaces the entries list with AuditLog.Instance.Recent for the current filter
 * values, and the next render draws that list.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TViewService.Services;

namespace TViewService.Components.Pages;

/// <summary>
/// Access is gated by the role check in OnInitializedAsync, which redirects anyone without the
/// Admin role.
/// </summary>
[Route("/admin/audit")]
public class AuditTrail : ComponentBase
{
    /// <summary>Newest entries loaded per refresh. Filtering server-side keeps the page quick
    /// even after years of routine traffic.</summary>
    private const int Limit = 500;

    /// <summary>
    /// Matches the value format of HTML date inputs and is used with the invariant culture both to
    /// format the bound value and to parse it back.
    /// </summary>
    private const string DateFormat = "yyyy-MM-dd";

    /// <summary>
    /// Value is what Refresh passes as actionGroup, and Label is what the dropdown shows. The
    /// values match the prefixes of the action codes handled in ActionLabel; for example, "user"
    /// goes with "user.create" and "user.delete".
    /// </summary>
    private static readonly (string Value, string Label)[] Groups =
    {
        ("auth",     "Sign-in"),
        ("user",     "Users"),
        ("device",   "Devices"),
        ("settings", "Server settings"),
        ("alarm",    "Alarms"),
        ("data",     "Data maintenance"),
        ("export",   "Data exports"),
    };

    /// <summary>
    /// Stays false until the role check passes. Everything after the title is skipped while it is
    /// false.
    /// </summary>
    private bool isAdmin;
    private List<AuditEntry> entries = new();
    /// <summary>
    /// An empty string means all groups; Refresh turns it into null rather than passing it on.
    /// </summary>
    private string filterGroup = "";
    /// <summary>
    /// Text that is empty or only whitespace means no user filter; any other text is trimmed before
    /// the query.
    /// </summary>
    private string filterUser = "";
    /// <summary>
    /// Null leaves that end of the date range open. Clearing a date input sets these back to null.
    /// </summary>
    private DateTime? filterFrom;
    private DateTime? filterTo;

    [CascadingParameter] private Task<AuthenticationState> AuthState { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "TView — Audit Trail")));
        builder.CloseComponent();

        // Draws nothing but the title before the role check finishes and for non-admins, so no
        // entries show before the redirect.
        if (!isAdmin)
            return;

        builder.AddMarkupContent(3, "<div class=\"page-header\"><h1>Audit Trail</h1></div>\n\n");

        builder.OpenElement(4, "p");
        builder.AddAttribute(5, "style", "color:#666; max-width:60em;");
        builder.AddMarkupContent(6, "\n    Who did what, and when: sign-ins, changes to users, devices and settings,\n    alarm hide and review actions, data exports, and data deletions. Entries are kept for\n    ");
        // The retention period comes from AuditLog, so the text follows that value rather than a
        // fixed number.
        builder.AddContent(7, AuditLog.RetentionYears);
        builder.AddMarkupContent(8, " years and cannot be edited or removed from within\n    TView. Passwords are never recorded, only the fact that one was changed.\n");
        builder.CloseElement();

        // Filter bar
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "form-card");
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "form-row");

        // Type
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "form-group");
        builder.AddAttribute(16, "style", "min-width:11rem;");
        builder.AddMarkupContent(17, "<label>Type</label>\n            ");
        builder.OpenElement(18, "select");
        builder.AddAttribute(19, "class", "form-input");
        // Two-way binding: the select shows filterGroup, and the change binder below writes the
        // chosen value back and re-queries at once.
        builder.AddAttribute(20, "value", BindConverter.FormatValue(filterGroup, culture: null));
        builder.AddAttribute(21, "onchange", EventCallback.Factory.CreateBinder(this, value =>
        {
            filterGroup = value;
            Refresh();
        }, filterGroup, culture: null));
        // Tells the renderer that the browser changes the value attribute through this event, so
        // diffing treats the user's choice as current.
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(22, "option");
        // A name-only attribute gives this option an empty value. Picking "All" sets filterGroup
        // to "", which Refresh turns into no group filter.
        builder.AddAttribute(23, "value");
        builder.AddMarkupContent(24, "— All —");
        builder.CloseElement();
        // The same sequence numbers are reused on each pass of the loop, as the renderer expects
        // for repeated content from one source position.
        foreach (var group in Groups)
        {
            builder.OpenElement(26, "option");
            builder.AddAttribute(27, "value", group.Value);
            builder.AddContent(28, group.Label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // User
        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "form-group");
        builder.AddAttribute(56, "style", "min-width:14rem;");
        builder.AddMarkupContent(57, "<label>User</label>\n            ");
        builder.OpenElement(58, "input");
        builder.AddAttribute(59, "class", "form-input");
        builder.AddAttribute(60, "placeholder", "Login ID");
        builder.AddAttribute(61, "value", BindConverter.FormatValue(filterUser, culture: null));
        builder.AddAttribute(62, "onchange", EventCallback.Factory.CreateBinder(this, value =>
        {
            filterUser = value;
            Refresh();
        }, filterUser, culture: null));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // From
        builder.OpenElement(64, "div");
        builder.AddAttribute(65, "class", "form-group");
        builder.AddMarkupContent(66, "<label>From</label>\n            ");
        builder.OpenElement(67, "input");
        builder.AddAttribute(68, "class", "form-input");
        builder.AddAttribute(69, "type", "date");
        // The binder parses the date with DateFormat in the invariant culture. An empty input
        // yields null, which removes the From bound.
        builder.AddAttribute(70, "value", BindConverter.FormatValue(filterFrom, DateFormat, CultureInfo.InvariantCulture));
        builder.AddAttribute(71, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime? value) =>
        {
            filterFrom = value;
            Refresh();
        }, filterFrom, DateFormat, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // To
        builder.OpenElement(73, "div");
        builder.AddAttribute(74, "class", "form-group");
        builder.AddMarkupContent(75, "<label>To</label>\n            ");
        builder.OpenElement(76, "input");
        builder.AddAttribute(77, "class", "form-input");
        builder.AddAttribute(78, "type", "date");
        builder.AddAttribute(79, "value", BindConverter.FormatValue(filterTo, DateFormat, CultureInfo.InvariantCulture));
        builder.AddAttribute(80, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime? value) =>
        {
            filterTo = value;
            Refresh();
        }, filterTo, DateFormat, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // Refresh button
        builder.OpenElement(82, "div");
        builder.AddAttribute(83, "class", "form-group");
        builder.AddAttribute(84, "style", "align-self:flex-end;");
        builder.OpenElement(85, "button");
        builder.AddAttribute(86, "class", "btn-secondary btn-sm");
        // Re-runs the query with the filters unchanged, so entries recorded since the last load
        // appear.
        builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Refresh));
        builder.AddContent(88, "Refresh");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // With nothing to show, the empty-state message takes the place of the table.
        if (entries.Count == 0)
        {
            builder.AddMarkupContent(89, "<div class=\"empty-state\"><h2>No entries</h2>\n        <p>Nothing matching the current filter has been recorded.</p></div>");
            return;
        }

        // A full page of results is taken as possibly cut short. Exactly 500 entries shows the
        // hint even if there are no older ones.
        if (entries.Count >= Limit)
        {
            builder.OpenElement(90, "p");
            builder.AddAttribute(91, "class", "form-hint");
            builder.AddContent(92, "Showing the newest ");
            builder.AddContent(93, Limit);
            builder.AddContent(94, " entries. Narrow the dates or filters to see older ones.");
            builder.CloseElement();
        }

        builder.OpenElement(95, "table");
        builder.AddAttribute(96, "class", "data-table");
        builder.AddMarkupContent(97, "<thead><tr><th>Time (server clock)</th>\n                <th>User</th>\n                <th>Action</th>\n                <th>On</th>\n                <th>Details</th></tr></thead>\n        ");
        builder.OpenElement(98, "tbody");
        foreach (var entry in entries)
        {
            builder.OpenElement(99, "tr");

            builder.OpenElement(100, "td");
            builder.AddAttribute(101, "style", "white-space:nowrap;");
            // The cell shows the time without an offset; the tooltip repeats it with the offset so
            // the server clock's zone can be checked.
            builder.AddAttribute(102, "title", entry.Timestamp.ToString("yyyy-MM-dd HH:mm:ss zzz"));
            builder.AddContent(103, entry.Timestamp.ToString("yyyy-MM-dd HH:mm:ss"));
            builder.CloseElement();

            builder.OpenElement(105, "td");
            builder.AddAttribute(106, "style", "white-space:nowrap;");
            builder.AddContent(107, entry.UserId);
            builder.CloseElement();

            builder.OpenElement(109, "td");
            builder.AddAttribute(110, "style", "white-space:nowrap;");
            builder.OpenElement(111, "span");
            // The badge colour follows the entry's severity, while the text comes from its action
            // code.
            builder.AddAttribute(112, "class", "alarm-type-badge " + SeverityBadgeClass(entry.Severity));
            builder.AddContent(113, ActionLabel(entry.Action));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(115, "td");
            builder.AddContent(116, entry.Target);
            builder.CloseElement();

            builder.OpenElement(118, "td");
            builder.AddContent(119, entry.Details);
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        var state = await AuthState;
        // The comparison with true also catches a null User, so a missing principal is redirected
        // like a non-admin.
        if (state.User?.IsInRole("Admin") != true)
        {
            // Navigates within the app without a full page reload, and returns before any entries
            // are loaded.
            Nav.NavigateTo("/", forceLoad: false);
            return;
        }
        isAdmin = true;
        // Loads synchronously, so the render after initialization already has the entries.
        Refresh();
    }

    private void Refresh()
    {
        // Normalizes the filters before the query: an empty group and a blank user become null,
        // and "  op1 " becomes "op1". Dates pass through unchanged, and the result list replaces
        // the old one instead of being merged with it.
        entries = AuditLog.Instance.Recent(
            Limit,
            actionGroup:  string.IsNullOrEmpty(filterGroup) ? null : filterGroup,
            userId: string.IsNullOrWhiteSpace(filterUser) ? null : filterUser.Trim(),
            from:   filterFrom,
            to:     filterTo);
    }

    /// <summary>Colours by how much the action matters, not by type: destructive actions are red,
    /// notices amber, and the rest a neutral blue. Reuses the alarm badge colours so the screen
    /// stays visually consistent with the rest of the app.</summary>
    private static string SeverityBadgeClass(string severity) => severity switch
    {
        "destructive" => "badge-alarm",
        "notice"      => "badge-warning",
        _             => "badge-info",
    };

    /// <summary>
    /// Maps known action codes to readable text. Any other code, such as a newly added one, is
    /// shown as the raw code, so no entry drops out of the table.
    /// </summary>
    private static string ActionLabel(string action) => action switch
    {
        "auth.login"              => "Signed in",
        "auth.login_failed"       => "Sign-in failed",
        "auth.logout"             => "Signed out",
        "auth.lockout"            => "Account locked",
        "auth.idle_logout"        => "Signed out (idle)",
        "user.create"             => "User created",
        "user.edit"               => "User edited",
        "user.password_reset"     => "Password reset",
        "user.delete"             => "User deleted",
        "user.visibility"         => "Device access changed",
        "user.notifications"      => "Notifications changed",
        "user.reset_all"          => "All users reset (console)",
        "device.register"         => "Device registered",
        "device.edit"             => "Device edited",
        "device.remove"           => "Device removed",
        "device.remove_with_data" => "Device removed, readings deleted",
        "device.purge_data"       => "Removed device's data purged",
        "device.purge_alarms"     => "Archived alarms purged",
        "settings.change"         => "Settings changed",
        "settings.data_path"      => "Data path changed",
        "settings.restart"        => "Server restarted",
        "alarm.hide"              => "Alarm hidden",
        "alarm.unhide"            => "Alarm unhidden",
        "alarm.acknowledge"       => "Alarm reviewed",
        "alarm.unacknowledge"     => "Alarm review cleared",
        "data.prune"              => "Readings deleted",
        "data.resync"             => "Re-sync from TV2",
        "export.excel"            => "Data exported",
        _ => action
    };
}
