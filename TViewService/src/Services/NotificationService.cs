/*
 * Thin layer over TViewDeviceNotificationDatabase for a device's contact notification settings.
 * Only AddContact does work of its own, filling the contact's per-sensor and per-channel settings
 * from the device record before storing it.
 */
using Microsoft.Extensions.Logging;
using TViewService.Logging;

namespace TViewService.Services
{
    public class NotificationService
    {
        private static readonly ILogger _log = TViewLog.CreateLogger<NotificationService>();
        public TViewTV2DeviceNotification? GetDeviceNotifications(string deviceSerial)
        {
            return TViewDeviceNotificationDatabase.Instance.GetEntryBySerial(deviceSerial);
        }

        /// <summary>
        /// Mutates the passed contact: any sensor entries it carried are discarded and replaced
        /// with one entry per sensor in the device record, each holding one channel entry per
        /// channel with only channelType set. If the device is not found, the contact is stored
        /// with its list as given.
        /// </summary>
        public bool AddContact(string deviceSerial, TV2ContactNotificationSettings contact)
        {
            // Pre-build the sensor/channel notification skeleton from the TV2's discovered sensors
            var tv2Info = TViewDeviceDatabase.Instance.RetrieveDeviceInfoBySerial(deviceSerial);
            if (tv2Info is not null)
            {
                contact.sensorNofificationList.Clear();
                foreach (var s in tv2Info.Sensors)
                {
                    var sensorNotif = new SensorNotificationSettings
                    {
                        PortNum = s.PortNumber,
                        SerialNumber = s.SerialNumber,
                        SensorName = s.SensorName
                    };
                    foreach (var ch in s.Channels)
                    {
                        sensorNotif.channelNofificationList.Add(new ChannelNotificationSettings { channelType = ch.ChannelType });
                    }
                    contact.sensorNofificationList.Add(sensorNotif);
                }
            }

            return TViewDeviceNotificationDatabase.Instance.AddContact(deviceSerial, contact);
        }

        /// <summary>
        /// Stores the contact as supplied; unlike AddContact, its sensor and channel lists are not
        /// rebuilt from the device record.
        /// </summary>
        public bool EditContact(string deviceSerial, TV2ContactNotificationSettings contact)
        {
            return TViewDeviceNotificationDatabase.Instance.EditContact(deviceSerial, contact);
        }

        public bool DeleteContact(string deviceSerial, string contactSerial)
        {
            return TViewDeviceNotificationDatabase.Instance.DeleteContact(deviceSerial, contactSerial);
        }
    }
}
