namespace TViewService.Services
{
    /// <summary>
    /// Lightweight result from a probe during scan - just enough to identify the device.
    /// </summary>
    public class ScanResult
    {
        public string? IPAddress { get; set; }
        public string? SerialNumber { get; set; }
        public string? DeviceType { get; set; }
        public string? Firmware { get; set; }
        /// <summary>
        /// True when the serial is already in the device database; the scan still reports the
        /// device.
        /// </summary>
        public bool AlreadyRegistered { get; set; }
    }
}
