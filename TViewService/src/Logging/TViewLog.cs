using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace TViewService.Logging;

/// <summary>
/// Static helper for using ILogger with TView where no dependency injection is available.
/// Configure a logger factory once with <see cref="Initialize"/>, then create loggers from it.
/// Until then, loggers come from <see cref="NullLoggerFactory"/>.
/// </summary>
public static class TViewLog
{
    /// <summary>
    /// Starts as the null factory, so loggers created before Initialize discard output. Those
    /// loggers keep discarding even after Initialize, because the factory is read when a logger is
    /// created.
    /// </summary>
    private static ILoggerFactory _factory = NullLoggerFactory.Instance;

    public static void Initialize(ILoggerFactory factory)
    {
        // Passing null resets to the null factory instead of leaving a null field.
        _factory = factory ?? NullLoggerFactory.Instance;
    }

    /// <summary>Creates a typed logger. Usage: TViewLog.CreateLogger&lt;MyClass&gt;()</summary>
    public static ILogger CreateLogger<T>() => _factory.CreateLogger<T>();

    /// <summary>Creates a named logger.</summary>
    public static ILogger CreateLogger(string categoryName) => _factory.CreateLogger(categoryName);
}
