/*
 * Holds the fields of one sensor's information record, parsed from text one line per setter. Each
 * internal Set method splits its line on single spaces, checks a fixed shape, then either stores
 * the value and returns true or writes an "Expected/Found" message to ParseError and returns
 * false. Dates use month/day/year order; the stored-data dates add 2000 to a two-digit year and
 * the calibration date does not. NoData is written by both SetModel and SetSerialNumber, so its
 * final value depends on which of them ran last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace TViewService {
    public class TViewTV2SensorInformation {
        /// <summary>
        /// Keeps only the most recent failure message; a later successful setter does not clear it,
        /// so HasError stays true once any setter has failed.
        /// </summary>
        public string ParseError { get; private set; }
        public bool HasError => ParseError != null;

        public int PortNumber { get; private set; }

        public string Model { get; private set; }

        public string SerialNumber { get; private set; }

        public int Channels { get; private set; }

        /// <summary>
        /// Nullable: null until set, and reset to null by SetCalibrated when every date and time
        /// part is zero.
        /// </summary>
        public DateTime? Calibrated { get; private set; }

        public List<TViewTV2SensorChannelInfo> ChannelInfo { get; private set; }

        public int SamplePeriod { get; private set; }

        public int StorePeriod { get; private set; }

        public DateTime LastStored { get; private set; }

        public DateTime FirstStored { get; private set; }

        public string SensorName { get; private set; }

        public bool NoData { get; private set; }

        public TViewTV2SensorInformation() {
            ChannelInfo = new List<TViewTV2SensorChannelInfo>();
        }

        /// <summary>
        /// Accepts only a single integer token: "3" gives 3, while "3 A" or a line with a doubled
        /// space fails.
        /// </summary>
        internal bool SetPortNumber(string tokenLine) {
            string[] tokens = tokenLine.Split(' ');
            string parserError = "Expected: <port number>\nFound: " + tokenLine;

            if (tokens.Length == 1) {
                if (int.TryParse(tokens[0], out int portNumber)) {
                    PortNumber = portNumber;
                    return true;
                }
            }

            ParseError = parserError;
            return false;
        }

        /// <summary>
        /// The first token must be exactly "Model"; the remaining tokens are rejoined with single
        /// spaces, so "Model TV 2 X" gives "TV 2 X". A successful call clears NoData.
        /// </summary>
        internal bool SetModel(string tokenLine) {
            string parserError = "Expected: Model <string>\nFound: " + tokenLine;

            string[] tokens = tokenLine.Split(' ');

            if (tokens.Length >= 2) {
                if (tokens[0] == "Model") {
                    NoData = false;
                    Model = tokens[1];
                    for (int i = 2; i < tokens.Length; i++) {
                        Model += " " + tokens[i];
                    }
                    return true;
                }
            }

            ParseError = parserError;
            return false;
        }

        /// <summary>
        /// Needs exactly two tokens. "No data" clears Model and sets NoData; "Serial 1234" stores
        /// "1234" as text and leaves NoData as it was.
        /// </summary>
        internal bool SetSerialNumber(string tokenLine) {
            string parserError = "Expected: No data or Serial <num>\nFound: " + tokenLine;

            string[] tokens = tokenLine.Split(' ');

            if (tokens.Length == 2) {
                if (tokens[0] == "No" && tokens[1] == "data") {
                    Model = "";
                    NoData = true;
                    return true;
                } else if (tokens[0] == "Serial") {
                    SerialNumber = tokens[1];
                    return true;
                }
            }

            ParseError = parserError;
            return false;
        }

        /// <summary>
        /// The second token must be lowercase "channels": "4 channels" gives 4, while "4 Channels"
        /// fails.
        /// </summary>
        internal bool SetChannels(string tokenLine) {
            string parserError = "Expected: <num> Channels\nFound: " + tokenLine;

            string[] tokens = tokenLine.Split(' ');

            if (tokens.Length == 2) {
                if (tokens[1] == "channels") {
                    if (int.TryParse(tokens[0], out int channels)) {
                        Channels = channels;
                        return true;
                    }
                }
            }

            ParseError = parserError;
            return false;
        }

        /// <summary>
        /// Expects "Calibrated MM/DD/YYYY hh:mm:ss", e.g. "Calibrated 03/15/2021 10:20:30". The
        /// year is used as written, with no offset. Any non-integer part, or the wrong number of
        /// parts, fails.
        /// </summary>
        internal bool SetCalibrated(string tokenLine) {
            string parserError = "Expected: Calibrated <date> <time>\nFound: " + tokenLine;

            string[] tokens = tokenLine.Split(' ');

            if (tokens.Length == 3) {
                if (tokens[0] == "Calibrated") {
                    string[] dateTokens = tokens[1].Split('/');
                    string[] timeTokens = tokens[2].Split(':');
                    if (dateTokens.GetLength(0) == 3 && timeTokens.GetLength(0) == 3) {
                        if (int.TryParse(dateTokens[2], out int year) &&
                            int.TryParse(dateTokens[0], out int month) &&
                            int.TryParse(dateTokens[1], out int day) &&
                            int.TryParse(timeTokens[0], out int hour) &&
                            int.TryParse(timeTokens[1], out int minute) &&
                            int.TryParse(timeTokens[2], out int second)) {
                            // All-zero parts, as in "00/00/0000 00:00:00", mean no calibration
                            // date: Calibrated becomes null and the call still returns true.
                            if (year > 0 || month > 0 || day > 0 || hour > 0 || minute > 0 || second > 0) {
                                try {
                                    Calibrated = new DateTime(year, month, day, hour, minute, second);
                                } catch {
                                    // Integer parts that form no valid date, such as month 13,
                                    // make the constructor throw. The fixed date 1111-01-01
                                    // 01:01:01 is stored instead and the call still succeeds.
                                    Calibrated = new DateTime(1111, 1, 1, 1, 1, 1);
                                }

                            } else {
                                Calibrated = null;
                            }
                            return true;
                        }
                    }
                }
            }
            ParseError = parserError;
            return false;
        }

        /// <summary>
        /// Appends in call order with no check for duplicates or against Channels.
        /// </summary>
        internal void AddChannelInfo(TViewTV2SensorChannelInfo channelInfo) {
            ChannelInfo.Add(channelInfo);
        }

        /// <summary>
        /// "Sampled every 60 seconds" gives 60; all four words must match exactly.
        /// </summary>
        internal bool SetSamplePeriod(string tokenLine) {
            string parserError = "Expected: Sampled every <num> seconds\nFound: " + tokenLine;

            string[] tokens = tokenLine.Split(' ');

            if (tokens.Length == 4) {
                if (tokens[0] == "Sampled" && tokens[1] == "every" && tokens[3] == "seconds") {
                    if (int.TryParse(tokens[2], out int seconds)) {
                        SamplePeriod = seconds;
                        return true;
                    }
                }
            }

            ParseError = parserError;
            return false;
        }

        /// <summary>
        /// Same shape as the sample period, with "Stored" as the first word.
        /// </summary>
        internal bool SetStorePeriod(string tokenLine) {
            string parserError = "Expected: Stored every <num> seconds\nFound: " + tokenLine;

            string[] tokens = tokenLine.Split(' ');

            if (tokens.Length == 4) {
                if (tokens[0] == "Stored" && tokens[1] == "every" && tokens[3] == "seconds") {
                    if (int.TryParse(tokens[2], out int seconds)) {
                        StorePeriod = seconds;
                        return true;
                    }
                }
            }

            ParseError = parserError;
            return false;
        }

        /// <summary>
        /// Two tokens, a date and a time, with a two-digit year: "03/15/21 10:20:30" becomes
        /// 2021-03-15 10:20:30. An invalid combination stores 1111-01-01 01:01:01 and still returns
        /// true.
        /// </summary>
        internal bool SetLastStored(string tokenLine) {
            string[] tokens = tokenLine.Split(' ');

            string expectedError = "Expected: <date>\\n<time>\n<Found: " + tokenLine;

            if (tokens.Length == 2) {
                string[] dateTokens = tokens[0].Split('/');
                if (dateTokens.Length == 3) {
                    string[] timeTokens = tokens[1].Split(':');
                    if (timeTokens.Length == 3) {
                        if (int.TryParse(dateTokens[2], out int year) &&
                            int.TryParse(dateTokens[0], out int month) &&
                            int.TryParse(dateTokens[1], out int day) &&
                            int.TryParse(timeTokens[0], out int hour) &&
                            int.TryParse(timeTokens[1], out int minute) &&
                            int.TryParse(timeTokens[2], out int second)) {
                            int fullYear = year + 2000;
                            try {
                                LastStored = new DateTime(fullYear, month, day, hour, minute, second);
                            } catch {
                                LastStored = new DateTime(1111, 1, 1, 1, 1, 1);
                            }
                            return true;
                        }
                    }
                }
            }

            ParseError = expectedError;
            return false;
        }

        /// <summary>
        /// Same parsing and fallback as SetLastStored, writing FirstStored instead.
        /// </summary>
        internal bool SetFirstStored(string tokenLine) {
            string[] tokens = tokenLine.Split(' ');

            string expectedError = "Expected: <date>\\n<time>\nFound: " + tokenLine;

            if (tokens.Length == 2) {
                string[] dateTokens = tokens[0].Split('/');
                if (dateTokens.Length == 3) {
                    string[] timeTokens = tokens[1].Split(':');
                    if (timeTokens.Length == 3) {
                        if (int.TryParse(dateTokens[2], out int year) &&
                            int.TryParse(dateTokens[0], out int month) &&
                            int.TryParse(dateTokens[1], out int day) &&
                            int.TryParse(timeTokens[0], out int hour) &&
                            int.TryParse(timeTokens[1], out int minute) &&
                            int.TryParse(timeTokens[2], out int second)) {
                            int fullYear = year + 2000;
                            try {
                                FirstStored = new DateTime(fullYear, month, day, hour, minute, second);
                            } catch {
                                FirstStored = new DateTime(1111, 1, 1, 1, 1, 1);
                            }
                            return true;
                        }
                    }
                }
            }

            ParseError = expectedError;
            return false;
        }

        /// <summary>
        /// Split always yields at least one token, so every line is accepted. A line starting with
        /// the words "Default name" gives an empty name. Otherwise the tokens are rejoined with
        /// single spaces, which restores the line, and each "&amp;sp" becomes a space, so
        /// "Freezer&amp;spA" gives "Freezer A".
        /// </summary>
        internal bool SetSensorName(string tokenLine) {
            string[] tokens = tokenLine.Split(' ');

            if (tokens.Length >= 1) {
                if (tokens.Length >= 2) {
                    if (tokens[0] == "Default" && tokens[1] == "name") {
                        SensorName = "";
                    } else {
                        SensorName = String.Join(" ", tokens).Replace("&sp", " ");
                    }
                } else {
                    SensorName = String.Join(" ", tokens).Replace("&sp", " ");
                }


                return true;
            }

            ParseError = "Expected: sensor name\nFound " + tokenLine;
            return false;
        }

        /// <summary>
        /// Sets the name directly, with no "Default name" or "&amp;sp" handling.
        /// </summary>
        public void SetSensorNameValue(string name) {
            SensorName = name;
        }
    }


}
