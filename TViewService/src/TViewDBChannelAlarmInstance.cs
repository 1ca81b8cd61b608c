/*
 * Builds readable text for one channel alarm record by adding channel readings, alarm limits and
 * dwell times to the sensor-level alarm entry it extends. ToString gives a one-sentence account
 * and ToFullString gives a detailed listing. ExportString builds the exported line from
 * AlarmSettings and one of the two dwell methods. Every numeric value goes through the same
 * UnitConversion format string and unit label, and Fahrenheit conversion applies only to
 * TEMPERATURE channels.
 */
using System;
using System.Linq;
using TViewService;

namespace TViewService
{
	// Alarm Info data store entry for a specific channel
	public class TViewDBChannelAlarmInstance : TViewDBSensorAlarmInstance
	{
		public TViewDeviceChannelType channelType { get; set; }
		public int channelNumber { get; set; }
		public double sample { get; set; }           // Sample of Sensor data
		public double minAlarm { get; set; }
		public double maxAlarm { get; set; }
		public int minLevelDuration { get; set; }
		public int maxLevelDuration { get; set; }
		public int relayDuration { get; set; }

		// Full description including the channel values
		public string ToFullString()
		{
			string baseText = base.ToFullString();
			string message = "\r\n ChanType: {0}, Sample: {1}, MinAlarm: {2}, MaxAlarm: {3}, MinDuration: {4}, MaxDuration: {5}, Relay: {6}";
			// The values here are formatted without Fahrenheit conversion, so this listing always
			// shows the stored unit.
			object[] messageArgs =
						{
							channelType.ToString(),
							FormattedReading(),
							FormattedMinAlarm(false),
							FormattedMaxAlarm(false),
							minLevelDuration.ToString(),
							maxLevelDuration.ToString(),
							relayDuration.ToString()
						};

			return baseText + String.Format(message, messageArgs);
		}

		public string ExportString(bool convertToF = false)
		{
			// The message names the channel by its channelType, not by channelNumber.
			string message = String.Format("Channel {0} fired {1}",
				channelType.ToString(), global::TViewService.AlarmTypeShortName.ToFriendlyString(alarmType));

			// Records flagged fromDownload get only the fixed suffix; alarm limits and dwell times
			// are appended only for the other records.
			if (!fromDownload)
			{
				message = message + " " + AlarmSettings(convertToF);
				// The high-side dwell applies only when the sample reached maxAlarm and the alarm
				// type is AlarmStart0 or AlarmStart1; every other case uses the low-side dwell.
				// Example: sample 31.0, maxAlarm 30.0 and AlarmStart1 give HighDwellSettings with
				// maxLevelDuration, while the same sample with any other alarm type gives
				// LowDwellSettings.
				if ((sample >= maxAlarm) && ((alarmType == global::TViewService.AlarmType.AlarmStart0) || (alarmType == global::TViewService.AlarmType.AlarmStart1)))
				{
					message = message + " " + HighDwellSettings();
				} // if
				else
				{
					message = message + " " + LowDwellSettings();
				} // else
			}
			else
			{
				message = message + " from download.";
			}

			return message;
		}

		public string FormattedReading(bool convertToF = false)
		{
			// When convertToF is true a TEMPERATURE value is converted and the label switched to
			// match, so both must take the same flag.
			return String.Format(GetFormatting(), ConvertCurrentReadingToF(sample, convertToF)) + getDataLabel(convertToF);
		}

		public string FormattedMinAlarm(bool convertToF = false)
		{
			return String.Format(GetFormatting(), ConvertCurrentReadingToF(minAlarm, convertToF)) + getDataLabel(convertToF);
		}

		public string FormattedMaxAlarm(bool convertToF = false)
		{
			return String.Format(GetFormatting(), ConvertCurrentReadingToF(maxAlarm, convertToF)) + getDataLabel(convertToF);
		}

		public string GetFormatting()
		{
			// Passes 2 here, whereas TViewDBChannelInfo passes 1 for the same channel type;
			// ConvertCurrentReadingToF also passes 2 to CToF.
			return UnitConversion.GetChannelFormat(this.channelType, 2);
		}

		public string getDataLabel(bool convertToF)
		{
			return UnitConversion.GetChannelUnitLabel(this.channelType, convertToF);
		}

		private double ConvertCurrentReadingToF(double value, bool convertToF = false)
		{
			// Only TEMPERATURE channels are converted; every other type is returned unchanged
			// even when convertToF is true.
			if (!convertToF || this.channelType != TViewDeviceChannelType.TEMPERATURE)
				return value;
			return UnitConversion.CToF(value, 2);
		}

		public override string ToString()
		{
			string message = "At {0} device {1}'s sensor {2}:{3} fired an alarm caused by {4} with a reading of {5}.";
			object[] messageArgs =
				{
					alarmTime.ToString(),
					deviceName,
					sensorName,
					channelType.ToString(),
					global::TViewService.AlarmTypeLongName.ToFriendlyString(alarmType),
					FormattedReading()
				};

			return string.Format(message, messageArgs);
		}

		public string AlarmSettings(bool convertToF = false)
		{
			// The limits are phrased as the edges of the alarm band: below minAlarm or above
			// maxAlarm.
			string message = "Alarm levels were set to < {0} and > {1}.";

			object[] messageArgs =
			{
					FormattedMinAlarm(convertToF),
					FormattedMaxAlarm(convertToF)
				};

			return string.Format(message, messageArgs);
		}

		public string LowDwellSettings()
		{
			// Reports minLevelDuration with the same wording that HighDwellSettings uses for
			// maxLevelDuration, so only the duration source tells the two apart.
			string message = "The alarm condition persisted for {0} seconds before the start of the alarm.  The alarm was set to fire for {1} seconds.";
			object[] messageArgs =
				{
				   minLevelDuration.ToString(),
					relayDuration.ToString()
				};

			return string.Format(message, messageArgs);
		}

		public string HighDwellSettings()
		{
			string message = "The alarm condition persisted for {0} seconds before the start of the alarm.  The alarm was set to fire for {1} seconds.";
			object[] messageArgs =
				{
					maxLevelDuration.ToString(),
					relayDuration.ToString()
				};

			return string.Format(message, messageArgs);
		}
	}
}
