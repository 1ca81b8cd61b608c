using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Extensions.Options;
using TViewService.Services;

namespace TViewService.Auth
{
    /// <summary>
    /// The sign-in endpoints. They are plain requests, not Blazor routes, because only an HTTP
    /// response can set or clear the cookie; pages reach them with a full page load.
    /// </summary>
    public static class TViewAuthenticationExtensions
    {
        private const string Scheme = CookieAuthenticationDefaults.AuthenticationScheme;

        public static IEndpointRouteBuilder MapTViewAuthEndpoints(this IEndpointRouteBuilder endpoints)
        {
            // Redeems the Login page's token: signs in with the user's name and role, then the dashboard.
            // A missing, unknown, used or expired token goes back to the sign-in page.
            endpoints.MapGet("/api/auth/login", async (HttpContext http, string? token) =>
            {
                if (!TViewAuthLogin.TryRedeem(token, out var userId, out var role))
                    return Results.Redirect("/login");
                var identity = new ClaimsIdentity(new[]
                {
                    new Claim(ClaimTypes.Name, userId),
                    new Claim(ClaimTypes.Role, role),
                }, Scheme);
                await http.SignInAsync(Scheme, new ClaimsPrincipal(identity));
                AuditLog.Instance.Record(userId, AuditLog.Action.LoginSucceeded, "Web UI", $"Role {role}");
                return Results.Redirect("/");
            });

            // Clears the cookie. ?reason=idle comes from the browser's idle timer (App.cs) and
            // returns to the sign-in page with its notice.
            endpoints.MapGet("/api/auth/logout", async (HttpContext http, string? reason) =>
            {
                bool idle = reason == "idle";
                string? userId = http.User.Identity?.IsAuthenticated == true ? http.User.Identity.Name : CookieUser(http);
                await http.SignOutAsync(Scheme);
                if (userId != null)
                    AuditLog.Instance.Record(userId, idle ? AuditLog.Action.IdleLogout : AuditLog.Action.Logout, "Web UI",
                        idle ? $"No activity for {TViewServerConfigurationSys.Instance.IdleTimeoutMinutes} min" : "");
                return Results.Redirect(idle ? "/login?reason=idle" : "/login");
            });

            // The browser's activity ping: the cookie middleware has already renewed the sliding
            // cookie when the request arrives signed in.
            endpoints.MapGet("/api/auth/keepalive", (HttpContext http) =>
                http.User.Identity?.IsAuthenticated == true ? Results.NoContent() : Results.Unauthorized());

            return endpoints;
        }

        /// <summary>
        /// The user named in the request's sign-in cookie even when it has expired: the cookie
        /// expires after the same idle time as the browser's idle timer, so an idle sign-out
        /// usually arrives just after it.
        /// </summary>
        private static string? CookieUser(HttpContext http)
        {
            var options = http.RequestServices.GetRequiredService<IOptionsMonitor<CookieAuthenticationOptions>>().Get(Scheme);
            var cookie = options.CookieManager.GetRequestCookie(http, options.Cookie.Name!);
            return cookie == null ? null : options.TicketDataFormat.Unprotect(cookie)?.Principal.Identity?.Name;
        }
    }
}
