/*
 * Holds one monitored device's identity, connection state and sensors, and tracks when its
 * configuration last changed. The name, location and IP address setters, together with
 * UpdateRegisteredSensors, move LastConfigUpdate forward only when something actually differs.
 * This lets other code detect configuration changes by comparing timestamps. CheckFirmwareVersion
 * compares the device's dotted firmware string with a required version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TViewService;


namespace TViewService
{
    public class TViewDBDeviceInfo
    {
        private string _deviceName = "";
        private string _location = "";
        private string _IPAddress = "";
        public string SerialNumber { get; set; }
        public string DeviceName
        {
            get { return _deviceName; }
            set
            {
                // Comparing before storing leaves LastConfigUpdate alone when the same value is
                // assigned again. The comparison calls Equals on the current field, so that field
                // has to be non-null.
                if (!_deviceName.Equals(value))
                {
                    LastConfigUpdate = DateTime.Now;
                    _deviceName = value;
                }
            }
        }
        public string Location
        {
            get { return _location; }
            set
            {
                if (!_location.Equals(value))
                {
                    LastConfigUpdate = DateTime.Now;
                    _location = value;
                }
            }
        }
        public string DeviceType { get; set; }
        public string Firmware { get; set; }
        public string IPAddress
        {
            get { return _IPAddress; }
            set
            {
                if (!_IPAddress.Equals(value))
                {
                    LastConfigUpdate = DateTime.Now;
                    _IPAddress = value;
                }
            }
        }
        public int IPPort { get; set; }
        public char AC { get; set; }                 // must be '1' for AC present, '0' if on battery
        public char Battery { get; set; }            // '1' if battery fully charged, '0' if battery low.
        public DateTime LastConnection { get; set; }
        public DateTime LastConfigUpdate { get; set; }
        public DateTime? RegisteredAt { get; set; }
        public bool ActiveDownload { get; set; }     // true if currently downloading data
        public bool IsOnline { get; set; }   // true if currently connected to service
        public bool NeedsReboot { get; set; }   // true if needs to be rebooted.
        public bool ImmediateDownloadRequested { get; set; }   // true if deivce touched and needs download
        public int DisplayOrder { get; set; }   // if diplay order is < 100, is at top of list of devices
        public string CustomEmailNote { get; set; } = "";
        /// <summary>
        /// The constructor does not create AlertEmails, so it stays null until it is assigned.
        /// </summary>
        public List<string> AlertEmails { get; set; }
        public List<string> RegisteredSensors { get; set; } // polled sensors
        public List<TViewDBSensorInfo> Sensors { get; set; }

        public TViewDBDeviceInfo() : base()
        {
            // These assignments match the "" initial values, so they do not stamp
            // LastConfigUpdate; a new device keeps the default DateTime there.
            this.DeviceName = "";
            this.Location = "";
            this.IPAddress = "";
            this.RegisteredSensors = new List<string>();
            this.Sensors = new List<TViewDBSensorInfo>();
        }


        /// <summary>
        /// Parses each dot-separated part as hexadecimal in en-US culture and compares the parts in
        /// order, major part first. The device passes when its version is equal or higher. Example:
        /// "1.10.0" against "1.9.5" reads the middle parts as 0x10 = 16 and 9, so the method
        /// returns true at the second part. Any part that fails to parse gives false.
        /// </summary>
        public bool CheckFirmwareVersion(String requiredFirmware)
        {
            string[] versions = this.Firmware.Split('.');
            string[] required = requiredFirmware.Split('.');

            int val, reqVal;
            var providor = new System.Globalization.CultureInfo("en-US");

            if (int.TryParse(versions[0], System.Globalization.NumberStyles.HexNumber, providor, out val) &&
                int.TryParse(required[0], System.Globalization.NumberStyles.HexNumber, providor, out reqVal))
            {
                if (val < reqVal)
                    return false;
                if (val > reqVal)
                    return true;

                if (int.TryParse(versions[1], System.Globalization.NumberStyles.HexNumber, providor, out val) &&
                    int.TryParse(required[1], System.Globalization.NumberStyles.HexNumber, providor, out reqVal))
                {
                    if (val < reqVal)
                        return false;
                    if (val > reqVal)
                        return true;

                    // The third part is reached only when the first two are equal. At that point
                    // both strings need at least three parts, because the arrays are indexed
                    // directly.
                    if (int.TryParse(versions[2], System.Globalization.NumberStyles.HexNumber, providor, out val) &&
                        int.TryParse(required[2], System.Globalization.NumberStyles.HexNumber, providor, out reqVal))
                    {
                        if (val < reqVal)
                            return false;

                        // Equal third parts count as meeting the requirement.
                        return true; // meets firmware requirment
                    }
                }
            }
            return false; // unable to parse device versions string. must be wrong format
        }

        /// <summary>
        /// Finds the newest configuration time across the device and its sensors, without changing
        /// RegisteredSensors. The time moves to now when a sensor's serial is missing from
        /// RegisteredSensors or when the counts differ. It moves to a sensor's own
        /// LastSensorConfigUpdate when that time is later. Example: with A and B registered but
        /// only sensor A present, no serial is unknown, but the counts 1 and 2 differ, so the time
        /// becomes now.
        /// </summary>
        public void UpdateRegisteredSensors()
        {
            DateTime latestUpdate = this.LastConfigUpdate;
            var sensorSerials = new List<string>();
            foreach (var sensor in Sensors)
            {
                sensorSerials.Add(sensor.SerialNumber);
                if (!RegisteredSensors.Contains(sensor.SerialNumber))
                    latestUpdate = DateTime.Now;
                if (latestUpdate < sensor.LastSensorConfigUpdate)
                    latestUpdate = sensor.LastSensorConfigUpdate;
            }
            if (sensorSerials.Count() != RegisteredSensors.Count())
                latestUpdate = DateTime.Now;

            if (latestUpdate != this.LastConfigUpdate)
                this.LastConfigUpdate = latestUpdate;
        }
    }
}
