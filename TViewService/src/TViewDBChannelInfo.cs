/*
 * Holds the live state of one sensor channel: scaling and alarm settings, the latest reading, and
 * a rolling window of recent readings from which running minimum and maximum values are kept. Each
 * assignment to LastReading updates the window and recomputes FiveMinMax and FiveMinMin, so
 * callers only ever set the reading. The Formatted methods turn any of these values into display
 * text using one per-channel format and unit label, converting to Fahrenheit only for TEMPERATURE
 * channels. The value -999.0 marks the running extremes as not yet set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TViewService;


namespace TViewService
{
    public class TViewDBChannelInfo
    {
        /// <summary>
        /// Backing field for LastReading; reading it has no side effects, but every assignment
        /// through the property is recorded in the window.
        /// </summary>
        private double _lastReading = 0.0;
        public TViewDeviceChannelType ChannelType { get; set; }
        public int Bits { get; set; }
        public bool Signed { get; set; }
        public int MaxCode { get; set; }
        public double MaxMeasurement { get; set; }
        public int MinCode { get; set; }
        public double MinMeasurement { get; set; }
        public double RangeMin { get; set; }
        public double RangeMax { get; set; }
        public double LastReading { 
            get 
            { 
                return _lastReading; 
            }
            set
            {
                _lastReading = value;
                this.recentReadings.Add(_lastReading);
                // Each reading is stamped with the time it was set, and this list stays
                // index-aligned with recentReadings.
                this.recentReadingTimes.Add(DateTime.Now);   // measurement time vs current time
                // The window is bounded by count, not by age: it holds at most 96 entries, and the
                // oldest entry is dropped from both lists together so their indices stay aligned.
                // The setter never reads the times.
                if (this.recentReadings.Count > 96)
                {
                    this.recentReadings.RemoveAt(0);
                    this.recentReadingTimes.RemoveAt(0);
                }
                // The first reading replaces the sentinel directly. Later readings recompute over
                // the window: readings 20, 22 and 18 give FiveMinMax 22 and FiveMinMin 18, and
                // once 22 falls out of the window the maximum drops with it.
                if (this.FiveMinMax == -999.0)
                {
                    this.FiveMinMax = _lastReading;
                    this.FiveMinMin = _lastReading;
                }
                else
                {
                    this.FiveMinMax = recentReadings.Max();
                    this.FiveMinMin = recentReadings.Min();
                }
            }
        }

        public double OldReading { get; set; }
        public double MinAlarm { get; set; }
        public double MaxAlarm { get; set; }
        public int MinLevelDuration { get; set; }
        public int MaxLevelDuration { get; set; }
        public char AlarmCode { get; set; }
        public ChannelAlarmState channelAlarmState { get; set; } = ChannelAlarmState.Initializing;
        public TimeSpan timeInState { get; set; } = TimeSpan.Zero;  // time since last state change.
        /// <summary>
        /// This sentinel is what FormattedFiveMinMin and FormattedFiveMinMax show as "--", and what
        /// the LastReading setter checks before seeding both values.
        /// </summary>
        public double FiveMinMax { get; set; } = 
            -999.0;

        public double FiveMinMin { get; set; } =
            -999.0;

        // Recent readings are used to calculate 5 minute min and max values...
        public List<double> recentReadings { get; set; }

        // Recent readings times are required to check that the recent readings are valid.
        public List<DateTime> recentReadingTimes { get; set; }

        public string DisplayUnitSuffix { get; set; } = "";
        /// <summary>
        /// Both lists must exist before the first LastReading assignment, because the setter adds
        /// to them without checking.
        /// </summary>
        public TViewDBChannelInfo() : base()
        {
            recentReadings = new List<double>();
            recentReadingTimes = new List<DateTime>();
        }

        public void ClearRecentReadings()
        {
            // Clear 5 min readings.
            recentReadings.Clear();
            // FiveMinMax and FiveMinMin are left unchanged here. The next reading then recomputes
            // them from a one-element window, so both become equal to that reading.
            recentReadingTimes.Clear();
        }

        /// <summary>
        /// isFarenheit converts TEMPERATURE values only but is also passed to getDataLabel, so the
        /// unit label follows the same flag.
        /// </summary>
        public string FormattedReading(bool isFarenheit = false)
        {
            double value = this.LastReading;
            if (isFarenheit && this.ChannelType == TViewDeviceChannelType.TEMPERATURE) // convert to farenheit if requested
                value = this.CToF(this.LastReading);


            return String.Format(GetFormatting(), value) + getDataLabel(isFarenheit);
        }

        public string FormattedMinAlarm(bool isFarenheit = false)
        {
            double value = this.MinAlarm;
            if (isFarenheit && this.ChannelType == TViewDeviceChannelType.TEMPERATURE) // convert to farenheit if requested
                value = this.CToF(this.MinAlarm);

            return String.Format(GetFormatting(), value) + getDataLabel(isFarenheit);
        }

        public string FormattedMaxAlarm(bool isFarenheit = false)
        {
            double value = this.MaxAlarm;
            if (isFarenheit && this.ChannelType == TViewDeviceChannelType.TEMPERATURE) // convert to farenheit if requested
                value = this.CToF(this.MaxAlarm);

            return String.Format(GetFormatting(), value) + getDataLabel(isFarenheit);
        }

        public string FormattedFiveMinMin(bool isFarenheit = false)
        {
            // Shows "--" until the first reading moves the value away from the -999.0 sentinel.
            if (this.FiveMinMin == -999.0)
                return "--";

            double value = this.FiveMinMin;
            if (isFarenheit && this.ChannelType == TViewDeviceChannelType.TEMPERATURE) // convert to farenheit if requested
                value = this.CToF(this.FiveMinMin);

            return String.Format(GetFormatting(), value) + getDataLabel(isFarenheit);
        }

        public string FormattedFiveMinMax(bool isFarenheit = false)
        {

            if (this.FiveMinMax == -999.0)
                return "--";

            double value = this.FiveMinMax;
            if (isFarenheit && this.ChannelType == TViewDeviceChannelType.TEMPERATURE) // convert to farenheit if requested
                value = this.CToF(this.FiveMinMax);

            return String.Format(GetFormatting(), value) + getDataLabel(isFarenheit);
        }

        public string FormattedMinMeasurement(bool isFarenheit = false)
        {
            double value = this.MinMeasurement;
            if (isFarenheit && this.ChannelType == TViewDeviceChannelType.TEMPERATURE) // convert to farenheit if requested
                value = this.CToF(this.MinMeasurement);

            return String.Format(GetFormatting(), value) + getDataLabel(isFarenheit);
        }

        public string FormattedMaxMeasurement(bool isFarenheit = false)
        {
            double value = this.MaxMeasurement;
            if (isFarenheit && this.ChannelType == TViewDeviceChannelType.TEMPERATURE) // convert to farenheit if requested
                value = this.CToF(this.MaxMeasurement);

            return String.Format(GetFormatting(), value) + getDataLabel(isFarenheit);
        }

        public string GetFormatting()
        {
            // Every Formatted method uses this single format string, so all values of a channel
            // share the same layout. The 1 passed here matches the 1 that CToF below passes for
            // conversion.
            return UnitConversion.GetChannelFormat(this.ChannelType, 1);
        }

        public string getDataLabel(bool isFarenheit = false)
        {
            return UnitConversion.GetChannelUnitLabel(this.ChannelType, isFarenheit);
        }

        public double CToF(double value)
        {
            return UnitConversion.CToF(value, 1);
        }
    }
}
