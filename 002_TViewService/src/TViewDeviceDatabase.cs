namespace TViewService
{
    /// <summary>
    /// SHIM: a throw-away stand-in for the device database, which is written on another branch.
    /// It holds only what the user database reads (the registered devices and their sensors) and
    /// is dropped at merge.
    /// </summary>
    public class TViewDeviceDatabase
    {
        public static TViewDeviceDatabase Instance { get; } = new TViewDeviceDatabase();

        /// <summary>The registered devices; empty unless a caller fills it.</summary>
        public static List<TViewDBDeviceInfo> Devices = new List<TViewDBDeviceInfo>();

        public List<TViewDBDeviceInfo> GetRegisteredTV2sFullInfo() => Devices;
    }
}
