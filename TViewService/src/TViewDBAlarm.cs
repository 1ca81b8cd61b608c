namespace TViewService {
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;

    /// <summary>
    /// A class representing a device, the basic structure for the alarm list
    /// </summary>
    public class TViewDBDeviceAlarmList {

        /// <summary>
        /// The serial number for the device
        /// </summary>
        public string deviceSerial { get; set; }

        /// <summary>
        /// The name of the device
        /// </summary>
        public string deviceName { get; set; }

        /// <summary>
        /// The sensors and their data
        /// </summary>
        public List<TViewDBSensorList> sensorList { get; set; }

        /// <summary>
        /// The list of alarms for the device...each one can be from a different sensor and channel
        /// </summary>
        public List<TViewDBDeviceAlarmInstance> deviceAlarmList { get; set; }

        /// <summary>
        /// Initializes a new instance of the TViewDBDeviceAlarmList class
        /// </summary>
        public TViewDBDeviceAlarmList() {
            this.sensorList = new List<TViewDBSensorList>();
            deviceAlarmList = new List<TViewDBDeviceAlarmInstance>();
        }

        // This function takes the list of alarms and returns the ones that are in the time span given
        public List<TViewDBDeviceAlarmInstance> CurateAlarms(DateTime start, DateTime end) {
            return deviceAlarmList.Where(dev => dev.alarmTime >= start && dev.alarmTime <= end).ToList();
        }

    }

    /// <summary>
    /// A class representing a sensor, also basic structure for the alarm list
    /// </summary>
    public class TViewDBSensorList {
        /// <summary>
        /// The name of the sensor
        /// </summary>
        public string sensorName { get; set; }
        /// <summary>
        /// The serial number fo the sensor
        /// </summary>
        public string sensorSerial { get; set; }

        public List<TViewDBChannelList> channelList { get; set; }

        public List<TViewDBSensorAlarmInstance> sensorAlarmList { get; set; }

        public TViewDBSensorList() {
            channelList = new List<TViewDBChannelList>();
            sensorAlarmList = new List<TViewDBSensorAlarmInstance>();
        }
        // This function takes the list of alarms and returns the ones that are in the time span given
        public List<TViewDBSensorAlarmInstance> CurateAlarms(DateTime start, DateTime end) {
            return sensorAlarmList.Where(sens => sens.alarmTime >= start && sens.alarmTime <= end).ToList();
        }

    }


    /// <summary>
    /// A class representing the channel, basic structure for the alarm list
    /// </summary>
    public class TViewDBChannelList {
        /// <summary>
        /// The channel type
        /// </summary>
        public TViewDeviceChannelType channelType { get; set; }

        /// <summary>
        /// The channel number in the sqlite db and used when uploading
        /// </summary>
        public int channelNum { get; set; }

        /// <summary>
        /// The list of alarms on the channel, could have multiple alarms on a channel
        /// </summary>
        public List<TViewDBChannelAlarmInstance> alarmList { get; set; }

        /// <summary>
        /// Initializes a new instance of the TViewDBChannelList class
        /// </summary>
        public TViewDBChannelList() {
            this.alarmList = new List<TViewDBChannelAlarmInstance>();
        }

        public List<TViewDBChannelAlarmInstance> CurateAlarms(DateTime start, DateTime end) {
            return alarmList.Where(chan => chan.alarmTime >= start && chan.alarmTime <= end).ToList();
        }

    }

    /// <summary>
    /// A class representing a generic alarm from the database, format for the alarm list, uploaded to server
    /// </summary>
    public class TViewDBAlarm : TViewDataElement {
        /// <summary>
        /// (string) a unique identifier for the alarm...generated from a guid
        /// </summary>
        public string uniqueID { get; set; }

        /// <summary>
        /// The time of the alarm
        /// </summary>
        public DateTime alarmTime { get; set; }

        /// <summary>
        /// The type of alarm
        /// </summary>
        public AlarmType alarmType { get; set; }

        /// <summary>
        /// Whether the alarm has been Acknowledged
        /// </summary>
        public bool acknowledged { get; set; }


        /// <summary>
        /// Whether the alarm was from a download
        /// </summary>
        public bool fromDownload { get; set; }

        /// <summary>
        /// If acknowledged, the Acknowledge time or MinValue if not yet ack'd
        /// </summary>
        public DateTime acknowledgedTime { get; set; }

        /// <summary>
        /// The device serial
        /// </summary>
        public string deviceSerial { get; set; }

        ///<summary>
        /// The device name
        /// </summary>
        public string deviceName { get; set; }

        ///<summary>
        /// Gets and sets hidden
        /// </summary>
        public bool hidden { get; set; }

        /// <summary>
        /// Operator-authored notes attached to the alarm. Empty string means no
        /// comment.
        /// </summary>
        public string comment { get; set; } = "";

        public DateTime lastReviewedAt { get; set; }

        public string lastReviewedBy { get; set; } = "";

        public string cycleId { get; set; }

        /// <summary>
        /// History of operator comments on this alarm — who set each
        /// comment and when. The displayed `comment` text is the latest value.
        /// </summary>
        public List<AlarmCommentHistoryEntry> commentHistory { get; set; }
            = new List<AlarmCommentHistoryEntry>();

        /// <summary>
        /// Initializes a new instance of the TViewDBAlarm class
        /// </summary>
        public TViewDBAlarm() {
            this.uniqueID = Guid.NewGuid().ToString();
            this.acknowledged = false;
            this.fromDownload = false;
            this.hidden = false;
        }
        public string ToFullString() {
            return string.Format("Type: {1}, Time: {2}\r\n Ack: {3}, Download: {4}, DevName: {5}, DevSerial: {6}",
                uniqueID.ToString(),
                alarmType.ToString(),
                alarmTime.ToString(),
                acknowledged.ToString(),
                fromDownload.ToString(),
                deviceName,
                deviceSerial);
        }
    }

    /// <summary>
    /// A class representing a device alarm instance from the database
    /// </summary>
    public class TViewDBDeviceAlarmInstance : TViewDBAlarm {
        /// <summary>
        /// Returns the description of the device alarm instance
        /// </summary>
        /// <returns>The description of the device alarm instance</returns>
        public override string ToString() {
            return string.Format("{0} fired an alarm caused by {1} at {2}.", this.deviceName,
                                AlarmTypeLongName.ToFriendlyString(alarmType),
                               this.alarmTime.ToString());

        }

        /// <summary>
        /// Returns the description of the device alarm instance
        /// </summary>
        /// <returns>The description of the device alarm instance</returns>
        public string ExportString() {
            return this.ToString();
        }

    }

    /// <summary>
    /// A class representing the sensor alarm instance from the databse
    /// </summary>
    public class TViewDBSensorAlarmInstance : TViewDBDeviceAlarmInstance {
        /// <summary>
        /// The sensor name
        /// </summary>
        public string sensorName { get; set; }
        /// <summary>
        /// The sensor serial number
        /// </summary>
        public string sensorSerial { get; set; }

        /// <summary>
        /// The port number of the sensor
        /// </summary>
        public int portNumber { get; set; }

        /// <summary>
        /// Returns a description of the sensor alarm instance
        /// </summary>
        /// <returns>The description of the sensor alarm instance </returns>
        public override string ToString() {
            return string.Format("Sensor {0} fired an alarm caused by {1} at {2}.",
                sensorName,
                AlarmTypeLongName.ToFriendlyString(alarmType),
                this.alarmTime.ToString() );
        }

        /// <summary>
        /// Get a detailed description of the sensor alarm instance
        /// </summary>
        /// <returns>The description of the sensor alarm instance (full)</returns>
        public string ToFullString() {
            return base.ToFullString() + string.Format("\r\n SensorName: {0}, SensorSerial: {1}, PortNumber {2}",
                sensorName, sensorSerial, this.portNumber.ToString());
        }

        /// <summary>
        /// Get a description of the sensor alarm instance
        /// </summary>
        /// <returns>The description of the sensor alarm instance</returns>
        public string ExportString() {
            return base.ExportString();
        }

    }


}
