using System.Security.Claims;
using Bunit;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;
using TViewService.Auth;
using TViewService.Services;

namespace TViewService.Tests;

/// <summary>
/// A bUnit context with the services the program registers (AddTViewServices) and its own
/// authentication state provider, signed in as the given user, or anonymous.
/// </summary>
internal static class Ui
{
    public static BunitContext Context(TViewUserEntry? user = null)
    {
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddTViewServices();
        var identity = user == null
            ? new ClaimsIdentity()
            : new ClaimsIdentity([new Claim(ClaimTypes.Name, user.UserId!), new Claim(ClaimTypes.Role, user.Role)], "test");
        var auth = new TViewAuthStateProvider();
        auth.SetAuthenticationState(Task.FromResult(new AuthenticationState(new ClaimsPrincipal(identity))));
        ctx.Services.AddSingleton<AuthenticationStateProvider>(auth);
        ctx.Services.AddCascadingAuthenticationState();
        ctx.Services.AddAuthorizationCore();
        return ctx;
    }

    /// <summary>Adds a user with the given role to the user store and returns it.</summary>
    public static TViewUserEntry User(string userId, string role)
    {
        var user = TViewUserDatabase.Instance.GetUserByUserId(userId);
        if (user != null) return user;
        user = new TViewUserEntry { UserId = userId, Name = userId, Role = role, Email = userId + "@example.test" };
        Assert.True(TViewUserDatabase.Instance.AddUser(user, userId + "-password"));
        return user;
    }
}
