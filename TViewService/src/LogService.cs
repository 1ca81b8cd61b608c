using Microsoft.Extensions.Logging;
using TViewService.Logging;

namespace TViewService
{
    /// <summary>
    /// The service's event log: one line per event in Logs/TViewService-yyyyMMdd.log under the
    /// configuration root, also passed to the host's logger.
    /// </summary>
    public class LogService
    {
        private static readonly ILogger _log = TViewLog.CreateLogger<LogService>();
        private static LogService _instance;
        private readonly object _lock = new();

        public static LogService Instance => _instance ??= new LogService();

        /// <summary>
        /// The text is formatted only when arguments are given, so raw text (an exception's
        /// ToString, say) may hold braces.
        /// </summary>
        public void LogEvent(int eventId, string format, params object[] args)
        {
            string text = args is { Length: > 0 } ? string.Format(format, args) : format;
            _log.LogInformation("{Text}", text);
            try
            {
                string dir = Path.Combine(TViewServerConfigurationSys.GetConfigRoot(), "Logs");
                lock (_lock)
                {
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, $"TViewService-{DateTime.Now:yyyyMMdd}.log"),
                        $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{eventId}] {text}{Environment.NewLine}");
                }
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Could not write the service log");
            }
        }
    }

    /// <summary>Appends lines to plain text files, such as a sensor's DownloadAlarms.txt.</summary>
    public class DataLogService
    {
        private static DataLogService _instance;
        private readonly object _lock = new();

        public static DataLogService Instance => _instance ??= new DataLogService();

        public void LogData(string filePath, string line)
        {
            lock (_lock)
                File.AppendAllText(filePath, line + Environment.NewLine);
        }
    }
}
