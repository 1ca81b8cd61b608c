/*
 * Timestamped numeric readings as comma-separated text. TViewSample.ToString writes
 * "timestamp,channel,value" with the value in invariant culture, and FromString reads that shape
 * back. The subclasses change only the number of decimals and add a FormattedSample that appends a
 * unit. TViewMissingSample derives from TViewAlarm instead and writes an "M" in the channel
 * position.
 */
using System;
using System.Globalization;

namespace TViewService {
    public class TViewSample : TViewDataElement {
        public double Sample { get; set; }
        public int Channel { get; set; }

        public TViewSample() { }

        public override string ToString() {
            return this.TViewTimeStamp.ToString() + "," + this.Channel.ToString() + "," + String.Format(CultureInfo.InvariantCulture, "{0:0.00}", Sample);
        }

        /// <summary>
        /// Returns null when there are fewer than three fields or the channel is not an integer;
        /// extra fields are ignored. The timestamp is read in the current culture, as ToString
        /// writes it, and a bad date or value throws rather than returning null. Example:
        /// "...,3,21.50" gives Channel 3 and Sample 21.5. A missing-sample line has "M" as its
        /// second field and so yields null.
        /// </summary>
        public static TViewSample FromString(string input) {
            TViewSample sample = null;
            string[] fields = input.Split(',');
            int channel;

            if (fields.Length >= 3 && int.TryParse(fields[1], out channel)) {
                sample = new TViewSample();
                sample.TViewTimeStamp = Convert.ToDateTime(fields[0]);
                sample.Channel = channel;
                sample.Sample = Convert.ToDouble(fields[2], CultureInfo.InvariantCulture);
            }

            return sample;
        }
    }

    public class TViewTempSample : TViewSample {
        public override string ToString() {
            return this.TViewTimeStamp.ToString() + "," + this.Channel.ToString() + "," + String.Format(CultureInfo.InvariantCulture, "{0:0.00}", Sample);
        }

        /// <summary>
        /// Uses the current culture, unlike ToString. Index 1 selects 'F' and any other value 'C';
        /// the number is not converted, so Sample 21.456 gives "21.46C" or "21.46F".
        /// </summary>
        public string FormattedSample(int index = 0) {
            char unit = 'C';
            if (index == 1) {
                unit = 'F';
            }
            return String.Format("{0:0.00}{1}", Sample, unit);
        }
    }

    public class TViewHumiditySample : TViewSample {

        public override string ToString() {
            return this.TViewTimeStamp.ToString() + "," + this.Channel.ToString() + "," + String.Format(CultureInfo.InvariantCulture, "{0:0}", Sample);
        }
        /// <summary>
        /// Rounds to a whole number, so 45.6 gives "46 %"; index has no effect.
        /// </summary>
        public string FormattedSample(int index = 0) {
            string unit = " %";
            return String.Format("{0:0}{1}", Sample, unit);
        }
    }

    public class TViewPressureSample : TViewSample {
        public override string ToString() {
            return this.TViewTimeStamp.ToString() + "," + this.Channel.ToString() + "," + String.Format(CultureInfo.InvariantCulture, "{0:0.000}", Sample);
        }

        /// <summary>
        /// Three decimals, so 0.1234 gives "0.123" followed by a space and a double quote.
        /// </summary>
        public string FormattedSample(int index = 0) {
            string unit = " \"";
            return String.Format("{0:0.000}{1}", Sample, unit);
        }
    }

    public class TViewMissingSample : TViewAlarm {
        public TViewMissingSample() { }

        public long SampleCode { get; set; }

        /// <summary>
        /// An "M" takes the channel field, so FromString returns null for this line.
        /// </summary>
        public override string ToString() {
            return this.TViewTimeStamp.ToString() + ",M,Missing Sample";
        }
    }
}
