/*
 * Renders the web UI sign-in page and handles its form submission. BuildRenderTree draws the logo,
 * an error or idle-timeout notice, and an EditForm bound to a private LoginModel, whose valid
 * submit calls HandleLogin. HandleLogin checks SignInSecurity for a lockout before it checks the
 * password against TViewUserDatabase. On success it navigates with a full page load to the sign-in
 * endpoint, carrying a token. On failure it writes audit entries and may start a lockout. The
 * errorMessage and isLoggingIn fields carry the handler's outcome into the next render.
 */
using System;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TViewService.Services;

namespace TViewService.Components.Pages
{
    [Layout(typeof(global::TViewService.Components.Layout.MinimalLayout))]
    [Route("/login")]
    public class Login : ComponentBase
    {
        // Cache-busts the logo when the branding asset set is updated.
        private static string AssetVersion => StaticAssets.Version;

        // Reason carried by the idle-timeout redirect (?reason=idle). Captured from the query string.
        [SupplyParameterFromQuery] private string? Reason { get; set; }

        /// <summary>
        /// Holds the typed values across renders through the inputs' ValueChanged callbacks, so
        /// after a failed attempt both fields, the password included, keep what was typed.
        /// </summary>
        private LoginModel model = new();
        /// <summary>
        /// Cleared at the start of each HandleLogin; when non-empty it replaces the idle-timeout
        /// notice in the render.
        /// </summary>
        private string? errorMessage;
        /// <summary>
        /// Set true at the start of HandleLogin and reset to false at every exit; it drives the
        /// submit button's disabled state and label.
        /// </summary>
        private bool isLoggingIn = false;

        [Inject]
        private NavigationManager Nav { get; set; } = default!;

        /// <summary>
        /// Sequence numbers are fixed literals per call site so the renderer can diff successive
        /// trees; they must stay unique and stable if markup is added.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "TView — Login")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\n\n");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "login-card");

            builder.OpenElement(6, "img");
            builder.AddAttribute(7, "src", "images/brand/tview-lockup-on-light.svg?v=" + AssetVersion);
            builder.AddAttribute(8, "alt", "TView Server");
            builder.AddAttribute(9, "class", "login-logo");
            builder.CloseElement();
            builder.AddMarkupContent(10, "\n    ");
            builder.AddMarkupContent(11, "<h2>Sign in</h2>");

            // An error takes precedence, so the idle notice shows only when no attempt has failed
            // yet.
            if (!string.IsNullOrEmpty(errorMessage))
            {
                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", "login-error");
                builder.AddContent(14, errorMessage);
                builder.CloseElement();
            }
            else if (Reason == "idle")
            {
                builder.OpenElement(15, "div");
                builder.AddAttribute(16, "class", "status-success");
                builder.AddContent(17, "You were signed out after ");
                // Read from the configuration singleton at render time, so the message shows the
                // current setting rather than the timeout that actually applied to the expired
                // session.
                builder.AddContent(18, TViewServerConfigurationSys.Instance.IdleTimeoutMinutes);
                builder.AddContent(19, " minutes without activity.");
                builder.CloseElement();
            }

            // OnValidSubmit fires HandleLogin only after the EditForm's validation passes;
            // FormName identifies this form for submit handling.
            builder.OpenComponent<EditForm>(20);
            builder.AddComponentParameter(21, "Model", model);
            builder.AddComponentParameter(22, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, HandleLogin));
            builder.AddComponentParameter(23, "FormName", "login");
            // The EditContext argument is unused; each InputText binds two-way via Value,
            // ValueChanged and ValueExpression, the expression telling the input which model field
            // it represents.
            builder.AddAttribute(24, "ChildContent", (RenderFragment<EditContext>)(context => form =>
            {
                form.OpenElement(25, "div");
                form.AddAttribute(26, "class", "form-group");
                form.AddMarkupContent(27, "<label for=\"userId\">User ID</label>\n            ");
                form.OpenComponent<InputText>(28);
                form.AddComponentParameter(29, "id", "userId");
                form.AddComponentParameter(30, "class", "form-input");
                form.AddComponentParameter(31, "Value", model.UserId);
                form.AddComponentParameter(32, "ValueChanged", EventCallback.Factory.Create<string>(this, value => model.UserId = value));
                form.AddComponentParameter(33, "ValueExpression", (Expression<Func<string>>)(() => model.UserId));
                form.CloseComponent();
                form.CloseElement();
                form.AddMarkupContent(34, "\n        ");

                form.OpenElement(35, "div");
                form.AddAttribute(36, "class", "form-group");
                form.AddMarkupContent(37, "<label for=\"password\">Password</label>\n            ");
                form.OpenComponent<InputText>(38);
                form.AddComponentParameter(39, "id", "password");
                // Not an InputText parameter, so it is captured as an extra attribute and emitted
                // on the input element, masking the typed text.
                form.AddComponentParameter(40, "type", "password");
                form.AddComponentParameter(41, "class", "form-input");
                form.AddComponentParameter(42, "Value", model.Password);
                form.AddComponentParameter(43, "ValueChanged", EventCallback.Factory.Create<string>(this, value => model.Password = value));
                form.AddComponentParameter(44, "ValueExpression", (Expression<Func<string>>)(() => model.Password));
                form.CloseComponent();
                form.CloseElement();
                form.AddMarkupContent(45, "\n        ");

                form.OpenElement(46, "button");
                form.AddAttribute(47, "type", "submit");
                form.AddAttribute(48, "class", "btn-primary");
                // A false value makes Blazor omit the disabled attribute entirely.
                form.AddAttribute(49, "disabled", isLoggingIn);
                form.AddContent(50, isLoggingIn ? "Signing in..." : "Sign In");
                form.CloseElement();
            }));
            builder.CloseComponent();

            builder.CloseElement();
        }

        private void HandleLogin()
        {
            isLoggingIn = true;
            errorMessage = null;

            var security = SignInSecurity.Instance;
            // A null ID becomes empty and surrounding spaces are dropped, e.g. " alice " becomes
            // "alice". The trimmed value is used for the lockout check, validation and audit
            // entries. The password is not trimmed.
            var userId = (model.UserId ?? "").Trim();

            // Short-circuit before this attempt — correct password or not — can count toward lockout.
            if (security.IsLockedOut(userId, out var remaining))
            {
                errorMessage = LockedMessage(remaining);
                AuditLog.Instance.Record(userId, "auth.login_failed", "Web UI", "Attempt while locked out", "notice");
                isLoggingIn = false;
                return;
            }

            var userDb = TViewUserDatabase.Instance;

            if (userDb.ValidateWebPassword(userId, model.Password))
            {
                // Account detail is only needed to mint a properly-roled token.
                var entry = userDb.GetUserByUserId(userId)!;
                security.RecordSuccess(userId);
                security.RecordPasswordCompliance(entry.UniqueID, model.Password);

                // Hand the token to the sign-in endpoint with a full page load.
                var token = global::TViewService.Auth.TViewAuthLogin.CreateToken(entry.UserId, entry.Role ?? "User");
                // A role of null falls back to "User". forceLoad bypasses client-side routing so
                // the request reaches the server endpoint instead of a Blazor route.
                Nav.NavigateTo($"/api/auth/login?token={token}", forceLoad: true);
            }
            else
            {
                errorMessage = "Invalid user ID or password.";

                // Audit-only: whether the typed user ID exists. Kept off the on-screen message so
                // account enumeration isn't trivial.
                var knownUser = userDb.GetUserByUserId(userId) != null;

                // The audit reason distinguishes an unknown ID from a wrong password, while the
                // user sees the same message either way.
                AuditLog.Instance.Record(userId, "auth.login_failed", "Web UI", knownUser ? "Wrong password" : "No such user ID", "notice");

                // When RecordFailure reports that this failure tripped the lockout, the message
                // shows the full lockout duration. With threshold 5, window 10 and duration 15, an
                // unknown ID is logged as "5 failed sign-ins within 10 min; locked for 15 min; no
                // such user ID".
                if (security.RecordFailure(userId))
                {
                    var cfg = TViewServerConfigurationSys.Instance;
                    errorMessage = LockedMessage(TimeSpan.FromMinutes(cfg.LockoutDurationMinutes));
                    var detail = $"{cfg.LockoutThreshold} failed sign-ins within {cfg.LockoutWindowMinutes} min; " +
                                 $"locked for {cfg.LockoutDurationMinutes} min" + (knownUser ? "" : "; no such user ID");
                    AuditLog.Instance.Record(userId, "auth.lockout", "Web UI", detail, "notice");
                    // Also raised in the admin event log at warn level, under the security
                    // category.
                    AdminEventLog.Instance.Record("security", "warn", $"Sign-in locked for '{userId}': {detail}.");
                }
            }

            // Reached on both the success and failure paths; the lockout branch returns earlier
            // and resets the flag itself.
            isLoggingIn = false;
        }

        // Remaining lockout time, shown as whole minutes (rounded up), floored at 1.
        private static string LockedMessage(TimeSpan remaining)
        {
            // Rounds up and never shows less than 1. 4.2 minutes becomes 5, 0.3 becomes 1, and
            // zero or negative becomes 1. Exactly 1 yields the singular "minute".
            var minutes = Math.Max(1, (int)Math.Ceiling(remaining.TotalMinutes));
            return $"Too many failed sign-in attempts. Try again in {minutes} minute{(minutes == 1 ? "" : "s")}, or ask an administrator to reset your password.";
        }

        private class LoginModel
        {
            /// <summary>
            /// Both fields default to empty so the bound inputs start blank.
            /// </summary>
            public string UserId { get; set; } = "";
            public string Password { get; set; } = "";
        }
    }
}
