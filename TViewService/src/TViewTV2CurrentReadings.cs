/*
 * Parses one comma-separated current-readings record into a timestamp and string tables indexed
 * [sensor, channel], keeping each value as raw token text. Token 0 is the timestamp, then come
 * blocks of 8 tokens (4 sensors × 2 channels) in the order Readings, Alarm, Max, Min, then 4 Conn
 * tokens, AC and Battery, 39 tokens in all. An 18-token record instead ends with Battery right
 * after Alarm. Parsing stops at the first problem with ParseError set, and blocks filled before it
 * stay set.
 */
using System;
using System.Collections.Generic;

namespace TViewService;

public class TViewTV2CurrentReadings
{
    public string ParseError { get; private set; } = null;
    public bool HasError => ParseError != null;

    public DateTime RecordTime { get; set; }
    public string[,] Readings { get; set; } // [4][2]
    public string[,] Alarm { get; set; } // [4][2]
    public string[,] Min { get; set; } // [4][2] - optional, may be null
    public string[,] Max { get; set; } // [4][2] - optional, may be null
    public string[] Conn { get; set; } // [4]
    public string AC { get; set; }
    public string Battery { get; set; }

    /// <summary>
    /// Readings is null until the readings block has been parsed, and this indexes it directly.
    /// </summary>
    public List<string> ReadingList(int sensorIndex) => new List<string> { Readings[sensorIndex, 0], Readings[sensorIndex, 1] };

    public TViewTV2CurrentReadings()
    {
    }
    public TViewTV2CurrentReadings(string stream)
    {
        if (string.IsNullOrEmpty(stream))
        {
            ParseError = "Current readings: empty stream";
            return;
        }
        string[] tokens = stream.Split(',');
        int tokenIndex = 0;

        if (tokens.Length == 0 || tokens[tokenIndex].Length < 13)
        {
            ParseError = "Current readings: timestamp too short";
            return;
        }
        // Character 0 is skipped; characters 1 to 12 hold two-digit year, month, day, hour, minute
        // and second, and the year is taken as 2000 plus its two digits.
        string year = tokens[tokenIndex].Substring(1, 2);
        string month = tokens[tokenIndex].Substring(3, 2);
        string day = tokens[tokenIndex].Substring(5, 2);
        string hour = tokens[tokenIndex].Substring(7, 2);
        string min = tokens[tokenIndex].Substring(9, 2);
        string sec = tokens[tokenIndex].Substring(11, 2);

        if (!int.TryParse(year, out var y) || !int.TryParse(month, out var mo) || !int.TryParse(day, out var d)
            || !int.TryParse(hour, out var h) || !int.TryParse(min, out var mi) || !int.TryParse(sec, out var s))
        {
            ParseError = "Current readings: invalid timestamp values";
            return;
        }
        y += 2000;
        // The DateTime constructor throws on impossible values such as month 13 or day 31 in a
        // 30-day month; the catch turns that into ParseError.
        try
        { RecordTime = new DateTime(y, mo, d, h, mi, s); }
        catch
        {
            ParseError = $"Current readings: invalid date {y}-{mo}-{d} {h}:{mi}:{s}";
            return;
        }

        // Readings array
        if (tokenIndex + 8 >= tokens.Length)
        {
            ParseError = "Current readings: not enough data for Readings array";
            return;
        }
        // Each block check needs an index beyond tokenIndex + 8: with tokenIndex 0 that means at
        // least 9 tokens, and the pre-increments read tokens 1 to 8.
        Readings = new string[4, 2];
        for (int sensor = 0; sensor < 4; sensor++)
            for (int ch = 0; ch < 2; ch++)
                Readings[sensor, ch] = tokens[++tokenIndex];

        // Alarm array
        if (tokenIndex + 8 >= tokens.Length)
        {
            ParseError = "Current readings: not enough data for Alarm array";
            return;
        }
        Alarm = new string[4, 2];
        for (int sensor = 0; sensor < 4; sensor++)
            for (int ch = 0; ch < 2; ch++)
                Alarm[sensor, ch] = tokens[++tokenIndex];

        // Battery may follow alarm for legacy format
        if (tokens.Length == tokenIndex + 2)
        {
            // Exactly two tokens beyond the last alarm index (tokenIndex 16, length 18) selects
            // the short layout; Battery is token 17, and Max, Min, Conn and AC stay null.
            Battery = tokens[++tokenIndex];
            return;
        }

        // Max array (optional - only in sufficient tokens)
        if (tokenIndex + 8 >= tokens.Length)
        {
            ParseError = "Current readings: not enough data for Max array";
            return;
        }
        // Outside the 18-token shape this block is required: fewer than 25 tokens sets ParseError
        // and leaves Max null. Max is read before Min, so tokens 17 to 24 are maxima.
        Max = new string[4, 2];
        for (int sensor = 0; sensor < 4; sensor++)
            for (int ch = 0; ch < 2; ch++)
                Max[sensor, ch] = tokens[++tokenIndex];

        // Min array (optional)
        if (tokenIndex + 8 >= tokens.Length)
        {
            ParseError = "Current readings: not enough data for Min array";
            return;
        }
        Min = new string[4, 2];
        for (int sensor = 0; sensor < 4; sensor++)
            for (int ch = 0; ch < 2; ch++)
                Min[sensor, ch] = tokens[++tokenIndex];

        // Conn, AC, Battery
        if (tokenIndex + 6 >= tokens.Length)
        {
            ParseError = "Current readings: not enough data for Conn/AC/Battery";
            return;
        }
        // Needs 32 + 6 < length, i.e. 39 tokens: Conn takes tokens 33 to 36, AC 37 and Battery 38;
        // any later tokens are ignored.
        Conn = new string[4];
        for (int port = 0; port < 4; port++)
            Conn[port] = tokens[++tokenIndex];
        AC = tokens[++tokenIndex];
        Battery = tokens[++tokenIndex];
    }
}
