namespace TViewService.Services
{
    /// <summary>
    /// Result of probing a single IP address for a T-View device.
    /// Contains both connection success/failure and device metadata.
    /// </summary>
    public class ProbeResult
    {
        /// <summary>
        /// When Success is false, Error describes the failure and Device may be null.
        /// </summary>
        public bool Success { get; set; }
        public string? Error { get; set; }
        public TViewDBDeviceInfo? Device { get; set; }
    }
}
