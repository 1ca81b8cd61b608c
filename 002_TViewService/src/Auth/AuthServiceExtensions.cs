using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Components.Authorization;

namespace TViewService.Auth
{
    public static class AuthServiceExtensions
    {
        /// <summary>
        /// Cookie sign-in whose sliding expiry is the idle timeout (the browser's keepalive renews
        /// it while someone works), authorization, the cascading authentication state, and
        /// TViewAuthStateProvider as the circuit's AuthenticationStateProvider (registered after
        /// Blazor's own, so it is the one resolved).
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
                });
            services.AddAuthorization();
            services.AddCascadingAuthenticationState();
            services.AddScoped<AuthenticationStateProvider, TViewAuthStateProvider>();
            return services;
        }
    }
}
