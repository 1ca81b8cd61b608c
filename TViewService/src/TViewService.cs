
/*
 * Entry points for per-device worker threads: each takes an untyped state object carrying a device
 * or refresh item plus a cancellation token, and runs a TViewDownloadThread loop for that device.
 * Cancellation becomes a shutdown log entry, and any other exception is logged as its full text,
 * so no exception leaves the thread body once the loop starts.
 */
namespace TViewService
{
    public class TViewService
    {
        public static void StartDownloadThread(object? state)
        {
            var args = (DownloadThreadArgs)state!;
            var device = args.Device;
            var token = args.Token;

            try
            {
                var downloader = new TViewDownloadThread(device);
                downloader.ProcessDownloadLoop(token);
            }
            catch (OperationCanceledException)
            {
                LogService.Instance.LogEvent(0, "Device: {0} download thread shutdown", device.SerialNumber);
            }
            catch (Exception ex)
            {
                LogService.Instance.LogEvent(0, ex.ToString());
            }
        }

        public static void StartRefreshThread(object? state)
        {
            var args = (RefreshThreadArgs)state!;
            var refreshitem = args.RefreshItem;
            var token = args.Token;
            var device = refreshitem.device!;

            try
            {
                var downloader = new TViewDownloadThread(device);
                downloader.RedownloadDownloadLoop(refreshitem.startTime, refreshitem.endTime, token);
                // Reached only when the redownload loop returns without throwing; on cancellation
                // or error the database is not told to shut the refresh thread down.
                TViewDeviceDatabase.Instance.ShutdownRefreshThread(device.SerialNumber);
            }
            catch (OperationCanceledException)
            {
                LogService.Instance.LogEvent(0, "Device: {0} refresh thread shutdown", device.SerialNumber);

            }
            catch (Exception ex)
            {
                LogService.Instance.LogEvent(0, ex.ToString());
            }
        }
    }

    /// <summary>
    /// Bundles what StartDownloadThread needs into the single state object a thread start accepts.
    /// </summary>
    public class DownloadThreadArgs
    {
        public TViewDBDeviceInfo? Device { get; set; }
        public CancellationToken Token { get; set; }
    }

    public class RefreshThreadArgs
    {
        public TViewDBRefreshItem? RefreshItem { get; set; }
        public CancellationToken Token { get; set; }
    }
}
