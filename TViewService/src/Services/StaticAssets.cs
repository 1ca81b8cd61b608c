using System.Reflection;

namespace TViewService.Services
{
    /// <summary>The ?v= suffix of the linked assets: the build's informational version, URL-escaped.</summary>
    public static class StaticAssets
    {
        public static string Version { get; } = Uri.EscapeDataString(
            typeof(StaticAssets).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? typeof(StaticAssets).Assembly.GetName().Version?.ToString() ?? "0");
    }
}
