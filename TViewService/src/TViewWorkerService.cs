/*
 * Hosted background service that starts all device download threads once and then returns at once,
 * leaving the work on those threads. A callback on the stopping token shuts the threads down and
 * releases the sleep block when the host stops.
 */
using TViewService.Services;

namespace TViewService;

public class TViewWorkerService(ILogger<TViewWorkerService> logger) : BackgroundService
{
    private readonly ILogger<TViewWorkerService> _logger = logger;

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("TViewWorkerService starting");

        try
        {
            LogService.Instance.LogEvent(0, "Activating device download threads");
            TViewDeviceDatabase.Instance.ActivateDownloadThreads();

            // Keep the host from idle-sleeping while devices are registered.
            SystemSleepBlocker.Refresh(TViewDeviceDatabase.Instance.GetRegisteredTV2s().Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start TViewWorkerService");
            LogService.Instance.LogEvent(0, "Service startup failed: {0}", ex.ToString());
            // On startup failure the stop callback below is never registered, so host shutdown
            // will not call ShutdownAllThreads.
            return Task.CompletedTask;
        }

        // Runs on the host's stop request, since ExecuteAsync itself returns at once.
        stoppingToken.Register(() =>
        {
            _logger.LogInformation("TViewWorkerService stopping");
            LogService.Instance.LogEvent(0, "TViewService shutdown requested");

            TViewDeviceDatabase.Instance.ShutdownAllThreads();

            // No device thread remains; release the idle-sleep block.
            SystemSleepBlocker.ReleaseAll();

            LogService.Instance.LogEvent(0, "TViewService Stopped");
        });

        return Task.CompletedTask;
    }
}
