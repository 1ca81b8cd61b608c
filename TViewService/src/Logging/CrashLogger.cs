using System.Reflection;

namespace TViewService.Logging;

/// <summary>
/// Writes crash reports to a log file.
/// Uses only System.* APIs.
/// </summary>
public static class CrashLogger
{
    /// <summary>
    /// Null until Initialize is called, and until then LogCrash writes nothing.
    /// </summary>
    private static string? _crashLogPath;

    /// <summary>
    /// Set the crash log output path (directory + filename) and create its directory.
    /// </summary>
    public static void Initialize(string crashLogPath)
    {
        // The path is stored before the directory is created, so if CreateDirectory throws, the
        // path is still set and later writes fail inside LogCrash's catch.
        _crashLogPath = crashLogPath;
        // Ensure the log directory exists
        var dir = Path.GetDirectoryName(crashLogPath);
        // A bare filename has an empty directory part, and the file then goes to the current
        // working directory.
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);
    }

    /// <summary>Call from a global exception handler to write crash info to disk.</summary>
    public static void LogCrash(Exception ex, string source)
    {
        // Returns quietly when no path is set, so it is safe to call before Initialize.
        if (string.IsNullOrEmpty(_crashLogPath)) return;

        try
        {
            var logEntry =
                $"=== CRASH REPORT ==={Environment.NewLine}" +
                $"Time:    {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} UTC{Environment.NewLine}" +
                $"Source:  {source}{Environment.NewLine}" +
                $"App:     {AppDomain.CurrentDomain.FriendlyName}{Environment.NewLine}" +
                $"Version: {Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown"}{Environment.NewLine}" +
                $"OS:      {Environment.OSVersion}{Environment.NewLine}" +
                $"Type:    {ex.GetType().FullName}{Environment.NewLine}" +
                $"Message: {ex.Message}{Environment.NewLine}" +
                $"Stack:{Environment.NewLine}" +
                $"{ex}{Environment.NewLine}" +
                $"=== END CRASH REPORT ==={Environment.NewLine}" +
                $"{Environment.NewLine}";

            // Appends, so reports accumulate in one file. Concurrent crashes may interleave or
            // fail, and any failure is swallowed below.
            File.AppendAllText(_crashLogPath, logEntry);
        }
        catch
        {
            // Swallow exceptions to ensure nothing is thrown within the exception handler itself
        }
    }
}
