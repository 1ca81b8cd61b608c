using System.Runtime.CompilerServices;
using Xunit.Abstractions;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
[assembly: Xunit.TestCollectionOrderer("TViewService.Tests.FirstRunFirst", "TViewService.Tests")]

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

/// <summary>
/// Runs the sign-in tests first: their first-run setup needs a user store that no other test has
/// added to yet.
/// </summary>
public class FirstRunFirst : ITestCollectionOrderer
{
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections)
        => collections.OrderBy(c => c.DisplayName.Contains(nameof(AuthTests)) ? 0 : 1).ThenBy(c => c.DisplayName);
}
