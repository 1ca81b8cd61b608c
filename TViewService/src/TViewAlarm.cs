/*
 * Maps AlarmType values to display text and defines small alarm records. AlarmTypeLongName gives a
 * phrase that reads after "caused by" in the descriptions built by TViewDBDeviceAlarmInstance and
 * TViewDBSensorAlarmInstance, and AlarmTypeShortName gives a short label for the same values.
 * AlarmCommentHistoryEntry records one comment change, and AlarmEditItem carries one operator edit
 * of an alarm located by device, sensor, channel and alarmID.
 */
using System;
using System.Security.Cryptography;

namespace TViewService {
    public class TViewAlarm : TViewDataElement {
        public double lastSample { get; set; }
        /// <summary>
        /// Held as an int rather than as AlarmType, so it has to be cast before it can be passed to
        /// the ToFriendlyString helpers.
        /// </summary>
        public int alarmType;
        public TViewAlarm() {

        }
    }

    public static class AlarmTypeLongName {
        /// <summary>
        /// Both start codes share one phrase, as do both end codes. Any value without a case
        /// returns null, which string.Format renders as an empty string inside the alarm
        /// descriptions.
        /// </summary>
        public static string ToFriendlyString(AlarmType alarmType) {
            switch (alarmType) {
                case AlarmType.AlarmStart0:
                case AlarmType.AlarmStart1:
                    return "an Alarm Start";
                case AlarmType.AlarmEnd0:
                case AlarmType.AlarmEnd1:
                    return "an Alarm End";
                case AlarmType.SensorDisconnect:
                    return "Sensor Disconnected";
                case AlarmType.LastReview:
                    return "the device being reviewed.";
                case AlarmType.ACOn:
                    return "the AC being connected";
                case AlarmType.ACOff:
                    return "the AC being disconnected";
                case AlarmType.MissingSample:
                    return "Missing sample";
                case AlarmType.AlertLow:
                    return "a reading below the low alarm level";
                case AlarmType.AlertHigh:
                    return "a reading above the high alarm level";
                case AlarmType.UserEndedAlarm:
                    return "the alarm ending after being acknowledged at the device";
            }

            // Reached for any AlarmType without a case, including an int cast to AlarmType that
            // matches no member.
            return null;
        }

    }

    public static class AlarmTypeShortName {
        /// <summary>
        /// Same cases as the long-name table, but as title-style labels; MissingSample has the same
        /// text in both tables.
        /// </summary>
        public static string ToFriendlyString(AlarmType alarmType) {
            switch (alarmType) {
                case AlarmType.AlarmStart0:
                case AlarmType.AlarmStart1:
                    return "Alarm";
                case AlarmType.AlarmEnd0:
                case AlarmType.AlarmEnd1:
                    return "Alarm End";
                case AlarmType.SensorDisconnect:
                    return "Sensor Disconnect";
                case AlarmType.LastReview:
                    return "Device Review";
                case AlarmType.ACOn:
                    return "AC Connected";
                case AlarmType.ACOff:
                    return "AC Disconnected";
                case AlarmType.MissingSample:
                    return "Missing sample";
                case AlarmType.AlertLow:
                    return "Low Alert";
                case AlarmType.AlertHigh:
                    return "High Alert";
                case AlarmType.UserEndedAlarm:
                    return "Alarm Acknowledged";
            }

            // Null for any AlarmType without a case, as in the long-name table.
            return null;
        }
    }

    /// <summary>
    /// One historical operator comment on an alarm: the comment text, when it
    /// was set and by whom.
    /// </summary>
    public class AlarmCommentHistoryEntry {
        public DateTime setAt { get; set; }
        /// <summary>
        /// Empty-string defaults mean a new entry never holds null text for comment or setBy.
        /// </summary>
        public string comment { get; set; } = "";
        public string setBy { get; set; } = "";
    }

    /// <summary>
    /// Plain data holder with public fields. The acknowledge, hide and unhide booleans are separate
    /// flags rather than one state value, so more than one can be set on the same item.
    /// </summary>
    public class AlarmEditItem {
        public string deviceSerial;
        public string sensorSerial;
        /// <summary>
        /// Channel number within the sensor the alarm was edited for.
        /// Defaults to 2.
        /// </summary>
        public int channelNum = 2;
        public string alarmID;
        public bool acknowledge;
        public bool hide;
        public bool unhide;
        /// <summary>
        /// An unassigned DateTime field holds DateTime.MinValue.
        /// </summary>
        public DateTime ackTime;
        public bool commentChanged;
        public string comment;
        /// <summary>
        /// Username of the operator who made this edit.
        /// </summary>
        public string reviewedBy;
    }
}
