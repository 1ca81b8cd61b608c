using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Components.Authorization;

namespace TViewService.Auth
{
    public static class AuthServiceExtensions
    {
        /// <summary>
        /// Cookie sign-in whose sliding expiry is the idle timeout (the browser's keepalive renews
        /// it while someone works) and which each request checks against the user store,
        /// authorization, the cascading authentication state, and TViewAuthStateProvider as the
        /// circuit's AuthenticationStateProvider (registered after Blazor's own, so it is the one
        /// resolved).
        /// </summary>
        public static IServiceCollection AddTViewAuth(this IServiceCollection services)
        {
            int idleMinutes = TViewServerConfigurationSys.Instance.IdleTimeoutMinutes;
            services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
                .AddCookie(options =>
                {
                    options.LoginPath = "/login";
                    options.SlidingExpiration = true;
                    // With the idle timeout off, the cookie keeps the framework's long default (14 days).
                    if (idleMinutes > 0)
                        options.ExpireTimeSpan = TimeSpan.FromMinutes(idleMinutes);
                    // ViewOnly accounts have no idle sign-out, so their cookie keeps that default too.
                    options.Events.OnSigningIn = context =>
                    {
                        if (context.Principal!.IsInRole("ViewOnly"))
                            context.Properties.ExpiresUtc = context.Properties.IssuedUtc + TimeSpan.FromDays(14);
                        return Task.CompletedTask;
                    };
                    // Each request's cookie is checked against the user store: a deleted user, or one
                    // whose role an admin changed, is signed out and signs in again.
                    options.Events.OnValidatePrincipal = async context =>
                    {
                        var user = TViewUserDatabase.Instance.GetUserByUserId(context.Principal!.Identity?.Name);
                        if (user == null || !context.Principal.IsInRole(user.Role ?? "User"))
                        {
                            context.RejectPrincipal();
                            await context.HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
                        }
                    };
                });
            services.AddAuthorization();
            services.AddCascadingAuthenticationState();
            services.AddScoped<AuthenticationStateProvider, TViewAuthStateProvider>();
            return services;
        }
    }
}
