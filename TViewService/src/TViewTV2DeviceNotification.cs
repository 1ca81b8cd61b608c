/*
 * Keeps each contact's notification preferences for one device as a tree that runs from the device
 * to its contacts, from each contact to its sensors and from each sensor to its channels. On every
 * level the property setters raise PropertyChanged for data binding and set a hasChanged flag. The
 * device-level HasChanged walks down the tree reading those flags, and ChangeAccepted clears them,
 * so the next check reports only later edits. Assigning a notification mode on a contact cascades
 * through sensor setters into channel setters, so one assignment can raise many events and mark
 * flags at every level.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

using TViewService;

namespace TViewService
{
    // Holds the current notification info for a specific TV2
    public class TViewTV2DeviceNotification
    {
        /// <summary>
        /// One settings entry per contact for the device identified by serialNumber.
        /// </summary>
        public List<TV2ContactNotificationSettings> contactList;

        /// <summary>
        /// Identifies the device these contacts belong to; the constructor sets it to empty and
        /// callers assign it.
        /// </summary>
        public string serialNumber;

        /// <summary>
        /// Starts with no contacts, so HasChanged returns false and ChangeAccepted does nothing
        /// until entries are added.
        /// </summary>
        public TViewTV2DeviceNotification()
        {
            this.contactList = new List<TV2ContactNotificationSettings>();
            this.serialNumber = "";
        }

        /// <summary>
        /// True if any contact, or any of its sensors or their channels, reports a change.
        /// </summary>
        public bool HasChanged()
        {
            // Returns at the first contact that reports a change, so later contacts are not
            // inspected.
            foreach (var item in this.contactList)
            {
                if (item.HasChanged())
                    return true;
            }
            // Reached only when every contact reported no change; an empty list also ends here.
            return false;
        }

        /// <summary>
        /// Clears the flags HasChanged reads.
        /// </summary>
        public void ChangeAccepted()
        {  
            // Each contact clears its own flag and those of its sensors and channels, so after
            // this loop HasChanged returns false until a setter runs again.
            foreach (var item in this.contactList)
            {
                item.ChangeAccepted();
            }
        }
    }

    // notification for each contact for a specific TV2.
    public class TV2ContactNotificationSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// Per-sensor settings for this contact; mode changes cascade into each entry.
        /// </summary>
        public List<SensorNotificationSettings> sensorNofificationList;
        /// <summary>
        /// Assigned only by the constructor from its uniqueID argument, with no notification or
        /// change flag.
        /// </summary>
        public string contactSerialNumber;


        // local variables for device state notifications
        bool hasChanged = false;
        /// <summary>
        /// The cover and review flags start off, while AC flags start on and the mode starts as
        /// Default, so a new contact already matches what the Default branch would write, without
        /// hasChanged being set.
        /// </summary>
        bool _doorOpen = false;
        bool _doorClosed = false;
        bool _review = false;

        // local variables for user checkup receipt
        private string _contactName = "";
        /// <summary>
        /// Contact details start empty rather than null, so the inequality checks in their setters
        /// compare against a string.
        /// </summary>
        private string _contactPhone = "";
        private string _contactEmail = "";

        // local variables for aggregate notification receipt for the device 
        NotificationMode _notificationMode = NotificationMode.Default;
        /// <summary>
        /// AC notices default to on, which is also the value both the All and Default branches
        /// write.
        /// </summary>
        private bool _ACOn = true;
        private bool _ACOff = true;

        /// <summary>
        /// Fields are written directly here, not through setters, so a fresh contact reports no
        /// change.
        /// </summary>
        public TV2ContactNotificationSettings(string uniqueID)
        {
            this.contactSerialNumber = uniqueID;
            this.sensorNofificationList = new List<SensorNotificationSettings>();
        }

        /// <summary>
        /// Reads the sensor and channel flags directly.
        /// </summary>
        public bool HasChanged()
        {
            // Set by NotifyPropertyChanged whenever any setter on this contact runs.
            if (this.hasChanged == true)
                return true;

            foreach (var item in this.sensorNofificationList)
            {
                // Reads the sensor's public flag and then each channel's flag. For example,
                // setting AlertLow on one channel makes this true even if no contact or sensor
                // property was touched.
                if (item.hasChanged == true || item.channelNofificationList.Exists(c => c.hasChanged))
                {
                    return true;
                }
            }

            // Reached only when the contact flag, every sensor flag and every channel flag are
            // clear; a contact with no sensors therefore depends on its own flag alone.
            return false;
        }

        /// <summary>
        /// Resets the contact, sensor and channel flags.
        /// </summary>
        public void ChangeAccepted()
        {
            // Clearing writes fields directly, so no PropertyChanged event is raised and bound
            // views are not notified.
            this.hasChanged = false;

            foreach (var item in this.sensorNofificationList)
            {
                item.hasChanged = false;
                // Channel flags are cleared through the public field, matching how HasChanged
                // reads them.
                item.channelNofificationList.ForEach(c => c.hasChanged = false);
            }
        }

        // fullname
        [Category("Contact Info")]
        [Description("The name of the person to be contacted.")]
        [DisplayName("Name")]
        public string ContactName
        {
            get
            {
                return _contactName;
            }
            set
            {
                // NotifyPropertyChanged runs even when the value is unchanged, so any assignment
                // marks the contact as changed.
                if (_contactName != value)
                {
                    _contactName = value;
                }
                NotifyPropertyChanged();
            }
        }


        // phone number for text aletr/warning
        [Category("Contact Info")]
        [Description("The phone number to be texted.")]
        [DisplayName("Phone")]
        public string ContactPhone
        {
            get
            {
                return _contactPhone;
            }
            set
            {
                // The comparison only decides whether to store; the notification below runs either
                // way.
                if (_contactPhone != value)
                {
                    _contactPhone = value;
                }
                // Because this runs for equal values too, re-entering an identical phone number
                // still makes HasChanged return true.
                NotifyPropertyChanged();
            }
        }

        // email address for email alert/warning
        [Category("Contact Info")]
        [Description("The email address to be contacted")]
        [DisplayName("Email")]
        public string ContactEmail
        {
            get
            {
                return _contactEmail;
            }
            set
            {
                if (_contactEmail != value)
                {
                    _contactEmail = value;
                }
                // Same unconditional notification as name and phone.
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Category, Description and DisplayName are System.ComponentModel attributes that property
        /// grids read for grouping, help text and labels.
        /// </summary>
        [Category("Full Device")]
        [Description("Select device notification settings")]
        [DisplayName("Notification Mode")]
        public NotificationMode NotificationModeSetting
        {
            get { return _notificationMode; }
            // The mode is stored before the switch, so any handler running during the cascade
            // already reads the new mode from the getter.
            set
            {
                // Sets the device flags through their properties, each raising its own
                // notification, then cascades the mode to every sensor, which in turn cascades to
                // its channels. Any other mode value changes nothing besides the mode.
                _notificationMode = value;

                switch (_notificationMode)
                {
                    case NotificationMode.All:
                        {
                            // Worked count: with two sensors of three channels each, setting All
                            // raises five device events here, then per sensor one disconnect
                            // event, six events per channel and one sensor mode event, then the
                            // contact mode event, giving 6 contact, 4 sensor and 36 channel
                            // events.
                            ACOn = true;
                            ACOff = true;
                            DoorClosed = true;
                            DoorOpen = true;
                            Review = true;

                            foreach (var item in this.sensorNofificationList)
                            {
                                item.SensorDisconnect = true;
                                // The sensor setter changes each channel through its alert and
                                // alarm properties, not through the channel's own mode property,
                                // so each channel's stored mode keeps its previous value.
                                item.SensorNotificationModeSetting = NotificationMode.All;
                            }
                            break;
                        }
                    // Default keeps AC notices and sensor disconnect on but silences cover and
                    // review notices.
                    case NotificationMode.Default:
                        {
                            ACOn = true;
                            ACOff = true;
                            DoorClosed = false;
                            DoorOpen = false;
                            Review = false;

                            foreach (var item in this.sensorNofificationList)
                            {
                                // Set before the mode; the sensor mode setter assigns the
                                // disconnect flag again to the same value.
                                item.SensorDisconnect = true;
                                // The sensor's Default branch turns channel alerts off and alarms
                                // on.
                                item.SensorNotificationModeSetting = NotificationMode.Default;
                            }
                            break;
                        }
                    case NotificationMode.Off:
                        {
                            // Off clears every device flag, unlike Default, which leaves AC
                            // notices on.
                            ACOn = false;
                            ACOff = false;
                            DoorClosed = false;
                            DoorOpen = false;
                            Review = false;

                            foreach (var item in this.sensorNofificationList)
                            {
                                // The sensor's Off branch writes its disconnect field as false
                                // again directly, so only this assignment raises a disconnect
                                // event.
                                item.SensorDisconnect = false;
                                item.SensorNotificationModeSetting = NotificationMode.Off;
                            }
                            break;
                        }
                }
                // Raised after all cascaded events, so a listener for this property sees the
                // sensors and channels already updated.
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Unlike the contact details, these flag setters store and notify with no comparison at
        /// all.
        /// </summary>
        [Category("Full Device")]
        [Description("Nofify when AC is connected")]
        [DisplayName("AC On")]
        public bool ACOn
        {
            get
            {
                return _ACOn;
            }
            set
            {
                _ACOn = value;
                NotifyPropertyChanged();
            }
        }

        [Category("Full Device")]
        [Description("Nofify when AC is disconnected")]
        [DisplayName("AC Off")]
        public bool ACOff
        {
            get
            {
                return _ACOff;
            }
            set
            {
                _ACOff = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// The grid label calls this flag Cover Removed; the code name DoorOpen and the label refer
        /// to the same value.
        /// </summary>
        [Category("Full Device")]
        [Description("Nofify when cover removed")]
        [DisplayName("Cover Removed")]
        public bool DoorOpen
        {
            get
            {
                return _doorOpen;
            }
            set
            {
                _doorOpen = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Labelled Cover Replaced in the grid; both the All and Off branches write it, and Default
        /// sets it false.
        /// </summary>
        [Category("Full Device")]
        [Description("Nofify when cover is closed")]
        [DisplayName("Cover Replaced")]
        public bool DoorClosed
        {
            get
            {
                return _doorClosed;
            }
            set
            {
                _doorClosed = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Turned on only by the All mode; Default and Off both set it false.
        /// </summary>
        [Category("Full Device")]
        [Description("Nofify when TV2 is reviewed")]
        [DisplayName("Last Review")]
        public bool Review
        {
            get
            {
                return _review;
            }
            set
            {
                _review = value;
                NotifyPropertyChanged();
            }
        }

        // standard notify routine for data grid
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Every property change marks the contact changed, even when the new value equals the old.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            // The flag is set before the event fires, so a handler that calls HasChanged already
            // sees true.
            this.hasChanged = true;
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }


    // holds the notification settings for a specific sensor for a specific Technician
    public class SensorNotificationSettings : INotifyPropertyChanged
    {
        // objects stored about the sensor itself
        public int PortNum;
        /// <summary>
        /// SerialNumber and PortNum are plain fields, so assigning them neither raises
        /// PropertyChanged nor sets hasChanged.
        /// </summary>
        public string SerialNumber;
        /// <summary>
        /// Public so the owning contact can read and clear it directly in HasChanged and
        /// ChangeAccepted.
        /// </summary>
        public bool hasChanged = false;
        private string _sensorName = "";

        // local variables for sensor variables.
        NotificationMode _notificationMode = NotificationMode.Default;
        /// <summary>
        /// Starts on, matching the value that both the Default and All branches write.
        /// </summary>
        bool _sensorDisconnect = true;
        public List<ChannelNotificationSettings> channelNofificationList;

        /// <summary>
        /// Starts with no channels, so mode changes until channels are added affect only the
        /// disconnect field and the mode event.
        /// </summary>
        public SensorNotificationSettings()
        {
            this.channelNofificationList = new List<ChannelNotificationSettings>();
        }

        [Category("")]
        [Description("Select notification settings")]
        [DisplayName("Sensor Name/Type")]
        public string SensorName
        {

            get
            {
                return _sensorName;
            }

            set
            {
                if (_sensorName != value)
                {
                    _sensorName = value;
                }
                NotifyPropertyChanged();
            }
        }


        [Category("")]
        [Description("Select notification settings")]
        [DisplayName("Notification Mode")]
        public NotificationMode SensorNotificationModeSetting
        {
            get { return _notificationMode; }
            set
            {
                _notificationMode = value;
                // Unlike the contact, this setter writes the disconnect backing field directly, so
                // a disconnect change made here raises no SensorDisconnect event and only the
                // final mode event reports it.
                switch (_notificationMode)
                {
                    case NotificationMode.Default:
                        {
                            // turn off all of the alert/warnings
                            // turn on all of the alarm function.
                            this._sensorDisconnect = true;
                            // Channels are set through their properties, so each one raises its
                            // own notification and sets its changed flag.
                            foreach (var channel in channelNofificationList)
                            {
                                // Each assignment goes through a channel property, giving six
                                // events and a set channel flag per channel even when the value is
                                // unchanged.
                                channel.AlertLow = false;
                                channel.AlertHigh = false;
                                channel.AlarmLowStart = true;
                                channel.AlarmLowStop = true;
                                channel.AlarmHighStart = true;
                                channel.AlarmHighStop = true;
                            }
                            break;
                        }
                    case NotificationMode.All:
                        {
                            // turn everything on.
                            foreach (var channel in channelNofificationList)
                            {
                                channel.AlertLow = true;
                                channel.AlertHigh = true;
                                channel.AlarmLowStart = true;
                                channel.AlarmLowStop = true;
                                channel.AlarmHighStart = true;
                                channel.AlarmHighStop = true;
                            }
                            // Written after the channel loop; the order does not matter because
                            // the field is independent of the channels.
                            this._sensorDisconnect = true;
                            break;
                        };
                    case NotificationMode.Off:
                        {
                            // turn everything off!
                            foreach (var channel in channelNofificationList)
                            {
                                channel.AlertLow = false;
                                channel.AlertHigh = false;
                                channel.AlarmLowStart = false;
                                channel.AlarmLowStop = false;
                                channel.AlarmHighStart = false;
                                channel.AlarmHighStop = false;
                            }
                            // Off is the only branch that clears disconnect notices.
                            this._sensorDisconnect = false;
                            break;
                        }
                }
                // One mode event for the sensor, raised after all channel events.
                NotifyPropertyChanged();
            }
        }


        [Category("")]
        [Description("Nofify if the sensor is disconnected")]
        [DisplayName("Sensor Disconnect")]
        public bool SensorDisconnect
        {
            get
            {
                return _sensorDisconnect;
            }
            set
            {
                // Stores and notifies even when the value is unchanged, so the contact cascade
                // always marks the sensor changed.
                _sensorDisconnect = value;
                NotifyPropertyChanged();
            }
        }

        // standard notify routine for data grid
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            // Any setter call marks the sensor changed, including assigning the same value.
            this.hasChanged = true;
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    // This holds the notification preferences for a specific channel
    // for a specific TV2 and a specific Technician.
    public class ChannelNotificationSettings : INotifyPropertyChanged
    {
        // local variables for channel variables
        NotificationMode _notificationMode = NotificationMode.Default;
        /// <summary>
        /// Defaults match the channel's Default branch: alerts off and every alarm start and stop
        /// on.
        /// </summary>
        bool _alertLow = false;
        bool _alertHigh = false;
        bool _alarmLowStart = true;
        bool _alarmLowStop = true;
        bool _alarmHighStart = true;
        bool _alarmHighStop = true;

        // constant variables for channels
        public bool hasChanged = false;
        public TViewDeviceChannelType channelType;

        [Category("")]
        [Description("Select notification settings")]
        [DisplayName("Notification Mode")]
        public NotificationMode SensorNotificationModeSetting
        {
            get { return _notificationMode; }
            set
            {
                // This setter writes backing fields directly, so only one event, named for the
                // mode, is raised, unlike the sensor cascade, which raises six per channel.
                _notificationMode = value;
                switch (_notificationMode)
                {
                    case NotificationMode.Default:
                        {
                            this._alertLow = false;
                            this._alertHigh = false;
                            this._alarmLowStart = true;
                            this._alarmLowStop = true;
                            this._alarmHighStart = true;
                            this._alarmHighStop = true;
                            break;
                        }
                    case NotificationMode.All:
                        {
                            // All turns on the immediate low and high alerts as well as every
                            // alarm notice.
                            this._alertLow = true;
                            this._alertHigh = true;
                            this._alarmLowStart = true;
                            this._alarmLowStop = true;
                            this._alarmHighStart = true;
                            this._alarmHighStop = true;
                            break;
                        };
                    // Off silences alarms as well as alerts.
                    case NotificationMode.Off:
                        {
                            // turn everything off!
                            this._alertLow = false;
                            this._alertHigh = false;
                            // Alarm start and stop flags are cleared here, which Default never
                            // does.
                            this._alarmLowStart = false;
                            this._alarmLowStop = false;
                            this._alarmHighStart = false;
                            this._alarmHighStop = false;
                            break;
                        }
                }
                NotifyPropertyChanged();
            }
        }

        [Category("Alerts")]
        [Description("Nofify immediately when reading is low")]
        [DisplayName("Low Alert")]
        public bool AlertLow
        {
            get
            {
                return _alertLow;
            }
            set
            {
                _alertLow = value;
                // Name passed explicitly; it equals the caller name, so the result matches the
                // other setters.
                NotifyPropertyChanged("AlertLow");
            }
        }

        [Category("Alerts")]
        [Description("Nofify immediately when reading is high")]
        [DisplayName("High Alert")]
        public bool AlertHigh
        {
            get
            {
                return _alertHigh;
            }
            set
            {
                _alertHigh = value;
                // An explicit name that equals the property name, like the AlertLow setter.
                NotifyPropertyChanged("AlertHigh");
            }
        }

        [Category("Low/Alarms")]
        [Description("Nofify when low alarm condition is met")]
        [DisplayName("Low Alarm Start")]
        public bool AlarmLowStart
        {
            get
            {
                return _alarmLowStart;
            }
            set
            {
                _alarmLowStart = value;
                // The caller name fills in the property name automatically.
                NotifyPropertyChanged();
            }
        }

        [Category("Low/Alarms")]
        [Description("Nofify when low alarm condition ends")]
        [DisplayName("Low Alarm Stop")]
        public bool AlarmLowStop
        {
            get
            {
                return _alarmLowStop;
            }
            set
            {
                _alarmLowStop = value;
                NotifyPropertyChanged();
            }
        }

        [Category("High/Alarms")]
        [Description("Nofify when high alarm condition is met")]
        [DisplayName("High Alarm Start")]
        public bool AlarmHighStart
        {
            get
            {
                return _alarmHighStart;
            }
            set
            {
                _alarmHighStart = value;
                NotifyPropertyChanged();
            }
        }

        [Category("High/Alarms")]
        [Description("Nofify when high alarm condition ends")]
        [DisplayName("High Alarm Stop")]
        public bool AlarmHighStop
        {
            get
            {
                return _alarmHighStop;
            }
            set
            {
                _alarmHighStop = value;
                NotifyPropertyChanged();
            }
        }

        // standard notify routine for data grid
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            // Marks the channel changed; the contact's HasChanged reads it and ChangeAccepted clears it.
            this.hasChanged = true;
            // Handlers run only when subscribed; the change flag is set either way.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
