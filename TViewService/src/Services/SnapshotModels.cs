/*
 * Holds the data handed to the Monitor UI: DeviceStatus for the sidebar list, and DeviceSnapshot
 * with its ChannelSnapshot entries, all filled in by DeviceMonitorService. Each ChannelSnapshot
 * carries raw values and limits plus Celsius and Fahrenheit strings formatted at build time. The
 * Get* methods choose among those strings using the user's unit preference and the channel's
 * DisplayUnitSuffix, while pressure values are formatted afresh from the raw numbers. Nothing here
 * reads the database, so a snapshot stays fixed until a new one is built.
 */
namespace TViewService.Services
{
    /// <summary>
    /// SensorsWithoutAlarms counts non-removed sensors with at least one connected channel and no
    /// usable alarm limits, as computed in BuildStatuses.
    /// </summary>
    public record DeviceStatus(string SerialNumber, string DeviceName, bool IsOnline, int SensorsWithoutAlarms);

    public class DeviceSnapshot
    {
        public string SerialNumber { get; set; }
        public string DeviceName { get; set; }
        public string Location { get; set; }
        public string DeviceType { get; set; }
        public string Firmware { get; set; }
        public string IPAddress { get; set; }
        public int IPPort { get; set; }
        public bool ActiveDownload { get; set; }
        public bool IsOnline { get; set; }
        public bool NeedsReboot { get; set; }
        public DateTime DeviceTime { get; set; }
        /// <summary>
        /// Channels of all the device's sensors in one list; ChannelNumber restarts at 0 for each
        /// sensor, so ChannelNumber alone does not identify a channel within the device.
        /// </summary>
        public List<ChannelSnapshot> Channels { get; set; }
    }

    public class ChannelSnapshot
    {
        public string DeviceSerial { get; set; }
        public string DeviceLocation { get; set; }
        public string SensorName { get; set; }
        public string SensorSerial { get; set; }
        public int PortNumber { get; set; }
        public int ChannelNumber { get; set; }
        public TViewDeviceChannelType ChannelType { get; set; }
        public bool IsConnected { get; set; }

        // Display unit suffix the device sent with this channel's reading; used to
        // resolve the temperature and pressure units shown for the channel.
        public string DisplayUnitSuffix { get; set; } = "";
        /// <summary>
        /// Taken from the device record at build time; GetAlarmStatus and AlarmStatusText turn it
        /// into text.
        /// </summary>
        public ChannelAlarmState AlarmState { get; set; }
        public bool AlarmEnabled { get; set; }
        /// <summary>
        /// True only when alarms are enabled on the sensor and MinAlarm differs from MaxAlarm.
        /// </summary>
        public bool AlarmsConfigured { get; set; }
        // True when neither alarm limit is an implausible reading for the channel
        // (see TViewDownloadThread.IsImplausibleReading).
        public bool AlarmsPlottable { get; set; }

        /// <summary>
        /// Raw value; GetReading formats pressure channels from it directly, and negative infinity
        /// here means IsConnected was false at build time.
        /// </summary>
        public double LastReading { get; set; }
        public double MinAlarm { get; set; }
        public double MaxAlarm { get; set; }
        public int MinLevelDuration { get; set; }
        public int MaxLevelDuration { get; set; }
        public double FiveMinMax { get; set; }
        public double FiveMinMin { get; set; }
        public double MinMeasurement { get; set; }
        public double MaxMeasurement { get; set; }
        /// <summary>
        /// New lists made at build time, so later changes to the channel do not show here;
        /// DataTimeLabel derives its label from the count alone.
        /// </summary>
        public List<double> RecentReadings { get; set; }
        public List<DateTime> RecentReadingTimes { get; set; }
        public TimeSpan TimeInState { get; set; }
        // Populated by DeviceMonitorService at snapshot build time
        // (FiveMinMax is flagged when above max; FiveMinMin when below min).
        public ChannelAlarmState FiveMinMaxColor { get; set; }
        /// <summary>
        /// Both colours are Nominal whenever AlarmsConfigured is false.
        /// </summary>
        public ChannelAlarmState FiveMinMinColor { get; set; }
        /// <summary>
        /// Uses the stored Celsius or Fahrenheit strings without consulting DisplayUnitSuffix or
        /// converting pressure; GetAlarmStatus does both.
        /// </summary>
        public string AlarmStatusText => GetAlarmStatusText(false);
        public string AlarmStatusTextF => GetAlarmStatusText(true);

        /// <summary>
        /// Holds "Disconnected" instead of a value when IsConnected was false; the limit and
        /// extreme strings are formatted regardless.
        /// </summary>
        public string FormattedReading { get; set; }
        public string FormattedReadingF { get; set; }
        public string FormattedMinAlarm { get; set; }
        public string FormattedMaxAlarm { get; set; }
        public string FormattedFiveMinMax { get; set; }
        public string FormattedFiveMinMin { get; set; }
        public string FormattedMinMeasurement { get; set; }
        public string FormattedMaxMeasurement { get; set; }
        public string FormattedMinAlarmF { get; set; }
        public string FormattedMaxAlarmF { get; set; }
        public string FormattedFiveMinMaxF { get; set; }
        public string FormattedFiveMinMinF { get; set; }
        public string FormattedMinMeasurementF { get; set; }
        public string FormattedMaxMeasurementF { get; set; }

        /// <summary>Resolves the temperature unit to show from the user's preference and
        /// the channel's DisplayUnitSuffix.</summary>
        private TempUnit ResolveTemp(TempUnit userPref) =>
            UnitConversion.ResolveTempUnit(userPref, DisplayUnitSuffix);
        /// <summary>
        /// The unit shown is decided by UnitConversion from both the preference and
        /// DisplayUnitSuffix, not by the preference alone.
        /// </summary>
        private PressureUnit ResolvePressure(PressureUnit userPref) =>
            UnitConversion.ResolvePressureUnit(userPref, DisplayUnitSuffix);

        /// <summary>
        /// Returns the formatted reading for a channel with unit conversion.
        /// Temperature channels can be shown in °C or °F.
        /// Pressure channels are converted to the chosen pressure unit.
        /// </summary>
        public string GetReading(TempUnit tu, PressureUnit pu)
        {
            // Only GetReading and the status methods check IsConnected; the other Get* methods
            // return their values for a disconnected channel too.
            if (!IsConnected) return "Disconnected";
            if (ChannelType == TViewDeviceChannelType.TEMPERATURE)
                return ResolveTemp(tu) == TempUnit.F ? FormattedReadingF : FormattedReading;
            // Pressure is reformatted from the raw value, so the stored Formatted strings are not
            // used for pressure channels.
            if (ChannelType == TViewDeviceChannelType.PRESSURE)
                return FormatPressure(LastReading, ResolvePressure(pu));
            return FormattedReading; // other channel types are not unit-convertible
        }

        /// <summary>
        /// Same choice as GetReading for the minimum limit: stored Celsius or Fahrenheit string,
        /// pressure formatted from MinAlarm, otherwise the stored string.
        /// </summary>
        public string GetMinAlarm(TempUnit tu, PressureUnit pu)
        {
            if (ChannelType == TViewDeviceChannelType.TEMPERATURE)
                return ResolveTemp(tu) == TempUnit.F ? FormattedMinAlarmF : FormattedMinAlarm;
            if (ChannelType == TViewDeviceChannelType.PRESSURE)
                return FormatPressure(MinAlarm, ResolvePressure(pu));
            return FormattedMinAlarm;
        }

        public string GetMaxAlarm(TempUnit tu, PressureUnit pu)
        {
            if (ChannelType == TViewDeviceChannelType.TEMPERATURE)
                return ResolveTemp(tu) == TempUnit.F ? FormattedMaxAlarmF : FormattedMaxAlarm;
            if (ChannelType == TViewDeviceChannelType.PRESSURE)
                return FormatPressure(MaxAlarm, ResolvePressure(pu));
            return FormattedMaxAlarm;
        }

        public string GetFiveMinMax(TempUnit tu, PressureUnit pu)
        {
            if (ChannelType == TViewDeviceChannelType.TEMPERATURE)
                return ResolveTemp(tu) == TempUnit.F ? FormattedFiveMinMaxF : FormattedFiveMinMax;
            if (ChannelType == TViewDeviceChannelType.PRESSURE)
                return FormatPressure(FiveMinMax, ResolvePressure(pu));
            return FormattedFiveMinMax;
        }

        public string GetFiveMinMin(TempUnit tu, PressureUnit pu)
        {
            if (ChannelType == TViewDeviceChannelType.TEMPERATURE)
                return ResolveTemp(tu) == TempUnit.F ? FormattedFiveMinMinF : FormattedFiveMinMin;
            if (ChannelType == TViewDeviceChannelType.PRESSURE)
                return FormatPressure(FiveMinMin, ResolvePressure(pu));
            return FormattedFiveMinMin;
        }

        public string GetMaxMeasurement(TempUnit tu, PressureUnit pu)
        {
            if (ChannelType == TViewDeviceChannelType.TEMPERATURE)
                return ResolveTemp(tu) == TempUnit.F ? FormattedMaxMeasurementF : FormattedMaxMeasurement;
            if (ChannelType == TViewDeviceChannelType.PRESSURE)
                return FormatPressure(MaxMeasurement, ResolvePressure(pu));
            return FormattedMaxMeasurement;
        }

        /// <summary>
        /// Same three-way choice as the other getters, drawn from MinMeasurement.
        /// </summary>
        public string GetMinMeasurement(TempUnit tu, PressureUnit pu)
        {
            if (ChannelType == TViewDeviceChannelType.TEMPERATURE)
                return ResolveTemp(tu) == TempUnit.F ? FormattedMinMeasurementF : FormattedMinMeasurement;
            if (ChannelType == TViewDeviceChannelType.PRESSURE)
                return FormatPressure(MinMeasurement, ResolvePressure(pu));
            return FormattedMinMeasurement;
        }

        /// <summary>
        /// Human-readable text for the current ChannelAlarmState, using the alarm limits
        /// already converted to the chosen display unit.
        /// </summary>
        public string GetAlarmStatus(TempUnit tu, PressureUnit pu)
        {
            // Disconnection is checked first, so a disconnected channel never reports "Alarms not
            // configured".
            if (!IsConnected) return "Disconnected";
            if (!AlarmsConfigured) return "Alarms not configured";

            // Limits come through the unit-aware getters, so a pressure channel's status text
            // shows its limit in the chosen pressure unit.
            string max = GetMaxAlarm(tu, pu);
            string min = GetMinAlarm(tu, pu);

            // Any state not listed falls back to its enum name.
            return AlarmState switch
            {
                ChannelAlarmState.Nominal => "Nominal",
                ChannelAlarmState.HighAlert => $"Warning > {max}",
                ChannelAlarmState.LowAlert => $"Warning < {min}",
                ChannelAlarmState.HighAlarm => $"ALARM > {max}",
                ChannelAlarmState.LowAlarm => $"ALARM < {min}",
                ChannelAlarmState.Initializing => "Initializing...",
                ChannelAlarmState.NoAlarmSet => "No alarms set",
                _ => AlarmState.ToString()
            };
        }

        /// <summary>
        /// Backs AlarmStatusText and AlarmStatusTextF; same rules as GetAlarmStatus, but the limit
        /// strings are chosen by the flag alone.
        /// </summary>
        private string GetAlarmStatusText(bool fahrenheit)
        {
            if (!IsConnected) return "Disconnected";
            if (!AlarmsConfigured) return "Alarms not configured";

            string max = fahrenheit ? FormattedMaxAlarmF : FormattedMaxAlarm;
            string min = fahrenheit ? FormattedMinAlarmF : FormattedMinAlarm;

            return AlarmState switch
            {
                ChannelAlarmState.Nominal => "Nominal",
                ChannelAlarmState.HighAlert => $"Warning > {max}",
                ChannelAlarmState.LowAlert => $"Warning < {min}",
                ChannelAlarmState.HighAlarm => $"ALARM > {max}",
                ChannelAlarmState.LowAlarm => $"ALARM < {min}",
                ChannelAlarmState.Initializing => "Initializing...",
                ChannelAlarmState.NoAlarmSet => "No alarms set",
                _ => AlarmState.ToString()
            };
        }

        private static string FormatPressure(double inH2O, PressureUnit pu)
        {
            // Conversion, format string and unit label are all looked up for the same
            // PressureUnit.
            double value = UnitConversion.ConvertPressure(inH2O, pu);
            string fmt = UnitConversion.GetPressureFormatString(pu);
            // Add space before the hPa symbol ("5.230 hPa")
            string space = pu == PressureUnit.hPa ? " " : "";
            return string.Format(fmt, value) + space + UnitConversion.GetPressureUnitLabel(pu);
        }

        public string DataTimeLabel
        {
            get
            {
                // Each index = 5 seconds of history
                int bars = RecentReadings?.Count ?? 0;
                // Empty string when there is no history, including when the list is null.
                if (bars == 0) return "";
                // Minutes use integer division: 11 readings give 55 s and "55s", 12 give "1 min",
                // and 30 give 150 s, shown as "2 min".
                int seconds = bars * 5;
                if (seconds >= 60) return $"{seconds / 60} min";
                return $"{seconds}s";
            }
        }
    }
}
