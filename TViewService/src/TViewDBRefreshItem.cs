/*
 * Pairs a device with a start time and an end time, with no behaviour of its own.
 */
using System;

namespace TViewService
{
    public class TViewDBRefreshItem
    {
        public TViewDBDeviceInfo device { get; set; }
        public DateTime startTime { get; set; }
        public DateTime endTime { get; set; }

        public TViewDBRefreshItem()
        {
        }
    }
}
