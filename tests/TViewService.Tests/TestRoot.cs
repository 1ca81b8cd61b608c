using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TViewService.Tests;

/// <summary>
/// Points the service's configuration root at a fresh folder before any test runs; the
/// service's stores are process-wide singletons, so the tests share it and run one at a time.
/// </summary>
internal static class TestRoot
{
    public static string Path { get; private set; } = "";

    [ModuleInitializer]
    internal static void Init()
    {
        Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tview-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path);
        TViewServerConfigurationSys.ConfigRoot = Path;
    }
}
