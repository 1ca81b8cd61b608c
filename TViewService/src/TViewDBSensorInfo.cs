/*
 * Holds one sensor's settings, storage times, channels and recent alert text. Changing the port
 * number, name or store period stamps LastSensorConfigUpdate, which
 * TViewDBDeviceInfo.UpdateRegisteredSensors folds into the device's update time. PushAlert sorts
 * incoming alert strings into a review slot and two short per-channel histories.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TViewService;


namespace TViewService
{
    public class TViewDBSensorInfo
    {
        private int _portNumber = 0;
        private string _sensorName = "";
        private int _storePeriod = 0;

        public int PortNumber
        {
            get { return _portNumber; }
            set
            {
                // Only a real change stamps the time, so assigning the same port again leaves it
                // untouched.
                if (this._portNumber != value)
                { 
                    this.LastSensorConfigUpdate = DateTime.Now;
                    this._portNumber = value;
                }
            }
        }

        public string SerialNumber { get; set; }

        public string SensorName { 
            get { return _sensorName;  } 
            set 
            {
                if (!this._sensorName.Equals(value))
                {
                    this.LastSensorConfigUpdate = DateTime.Now;
                    this._sensorName = value;
                }
            }
        }

        public DateTime FirstStored { get; set; }
        public DateTime LastStored { get; set; }

        public int StorePeriod { 
            get { return _storePeriod; }
            set { 
                if (this._storePeriod != value)
                {
                    this.LastSensorConfigUpdate = DateTime.Now;
                    this._storePeriod = value;
                }
            }
        }
        public DateTime LastDownload { get; set; }
        public bool AlarmEnabled { get; set; }
        public int RelayDuration { get; set; }
        public string SensorConnectionStatus { get; set; }   // filled by monitor
        public List<TViewDBChannelInfo> Channels { get; set; }
        public string LatestReview { get; set; }    // nonblank means notification generated
        public List<string> Alarm0List { get; set; }
        public List<string> Alarm1List { get; set; }
        public DateTime LastSensorConfigUpdate { get; set; }
        public DateTime? RemovedAt { get; set; }

		/// <summary>
		/// All three lists are created here, so PushAlert and callers can add to them straight
		/// away.
		/// </summary>
		public TViewDBSensorInfo()
		{
            this.Channels = new List<TViewDBChannelInfo>();
            Alarm0List = new List<string>();
            Alarm1List = new List<string>();
        }

        public void PushAlert(string alert)
        {
            // Matching is by substring and in this order. An alert containing both "Review" and
            // "Channel 0" only updates LatestReview, and an alert containing none of the three
            // phrases is dropped. Text such as "Channel 10" contains "Channel 1" and so lands in
            // Alarm1List.
            if (alert.Contains("Review"))
            {
                LatestReview = alert;
            }
            else if (alert.Contains("Channel 0"))
            {
                this.Alarm0List.Add(alert);
                // Keeps only the five most recent alerts: the sixth addition removes the oldest.
                if (this.Alarm0List.Count > 5)
                    this.Alarm0List.RemoveAt(0);
            }
            else if (alert.Contains("Channel 1"))
            {
                this.Alarm1List.Add(alert);
                if (this.Alarm1List.Count > 5)
                    this.Alarm1List.RemoveAt(0);
            }
        }
    }
}
