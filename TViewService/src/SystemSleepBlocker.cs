/*
 * Asks Windows to keep the machine awake while any device is registered, through the Win32
 * SetThreadExecutionState call. On other systems both methods return at once.
 */
using System.Runtime.InteropServices;

namespace TViewService
{
    /// <summary>
    /// Keeps a Windows host from idle-sleeping while devices are registered. Elsewhere it does
    /// nothing.
    /// </summary>
    public static class SystemSleepBlocker
    {
        private const uint ES_CONTINUOUS = 0x80000000;
        private const uint ES_SYSTEM_REQUIRED = 0x00000001;

        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint esFlags);

        public static void Refresh(int registeredDeviceCount)
        {
            if (!OperatingSystem.IsWindows()) return;
            // ES_CONTINUOUS keeps the request in force until the next call. Together with
            // ES_SYSTEM_REQUIRED it blocks idle sleep; on its own it clears that block again.
            SetThreadExecutionState(registeredDeviceCount > 0 ? ES_CONTINUOUS | ES_SYSTEM_REQUIRED : ES_CONTINUOUS);
        }

        public static void ReleaseAll()
        {
            if (!OperatingSystem.IsWindows()) return;
            SetThreadExecutionState(ES_CONTINUOUS);
        }
    }
}
