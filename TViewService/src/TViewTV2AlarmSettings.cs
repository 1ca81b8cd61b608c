namespace TViewService;

/// <summary>
/// Parses the alarm-settings reply: an AC line, then per port either a "Disabled"/"No data" line or
/// a header line followed by channel 0 low/high lines and optional channel 1 lines.
/// </summary>
public class TViewTV2AlarmSettings
{
    public string ParseError { get; private set; } = null;
    public bool HasError => ParseError != null;
    public System.Collections.Generic.List<string> ParseWarnings { get; } = new System.Collections.Generic.List<string>();

    public bool AC_Enabled { get; set; }
    public bool[] SensorAlarmEnabled { get; set; }
    public int[] RelayDuration { get; set; }   // [4]
    public double[,] MinLevel { get; set; }    // [4,2]
    public double[,] MaxLevel { get; set; }    // [4,2]
    public int[,] MinLevelDuration { get; set; }   // [4,2]
    public int[,] MaxLevelDuration { get; set; }   // [4,2]

    private TViewTV2AlarmSettings()
    {
    }
    /// <summary>
    /// Consumes the caller's list: every parsed line is removed with RemoveAt, so the list is
    /// changed when this returns.
    /// </summary>
    public TViewTV2AlarmSettings(System.Collections.Generic.List<string> lines)
    {
        //Ensure the presence of the alarm array elements
        SensorAlarmEnabled = new bool[4];
        RelayDuration = new int[4];
        MinLevel = new double[4, 2];
        MaxLevel = new double[4, 2];
        MinLevelDuration = new int[4, 2];
        MaxLevelDuration = new int[4, 2];

        // Fewer than 5 lines leaves every port disabled with zero levels and sets no ParseError.
        if (lines == null || lines.Count < 5) /* Must contain at least one set of ports details (5 lines) */
            return;  // no check on array sizes if formatting error

        // Any first line containing "enabled" turns AC on; the match is case-sensitive.
        if (lines[0].Contains("enabled"))
        {
            AC_Enabled = true;
        }
        else
        {
            AC_Enabled = false;
        }

        lines.RemoveAt(0);

        for (int port = 0; port < 4; port++)
        {
            //Some devices have less than 4 ports, so return early
            if (lines.Count == 0)
                return;

            // A "Disabled" or "No data" line stands for the whole port and is consumed as one
            // line.
            if (!lines[0].Contains("Disabled") && !lines[0].Contains("No data"))
            {
                SensorAlarmEnabled[port] = true;
                // The first line looks like:
                //	Port 2 ( 30 s)
                // so if data missing it will look like:
                //  Channel 1 ( No data)
                System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(lines[0], @"-?[0-9]*\.?[0-9]+").NextMatch();// remove the first N
                    
                // Parsed as long first so values above int range can be told apart from
                // non-numeric text.
                if (!match.Success || !long.TryParse(match.Value, out long relayDur))
                {
                    // This port's header is malformed. The raw string shape we
                    // expect is "Port <digit> ( <n> s)". If the device/firmware
                    // changes, we need to know about it rather than silently
                    // absorbing the next several raw lines into our default state.
                    //
                    // Disable the port for now (no data to trust), then skip
                    // forward past junk lines until the next "Disabled", "No
                    // data", or "Port " line so the parser's outer loop can
                    // resync. Skipped lines are surfaced via ParseWarnings so
                    // the caller can log them.
                    SensorAlarmEnabled[port] = false;
                    System.Collections.Generic.List<string> skipped = new System.Collections.Generic.List<string> { lines[0] };
                    lines.RemoveAt(0);
                    while (lines.Count > 0
                        && !lines[0].Contains("Disabled")
                        && !lines[0].Contains("No data")
                        && !lines[0].StartsWith("Port "))
                    {
                        skipped.Add(lines[0]);
                        lines.RemoveAt(0);
                    }
                    ParseWarnings.Add($"Sensor {port}: could not parse port header, skipped lines: [{string.Join(" | ", skipped)}]");
                }
                else
                {
                    // A duration that does not fit in int disables the port, but its threshold
                    // lines are still consumed below to keep the line position in step.
                    if (relayDur > System.Int32.MaxValue)
                    {
                        SensorAlarmEnabled[port] = false;
                        RelayDuration[port] = 0;
                    }
                    else
                    {
                        RelayDuration[port] = (int)relayDur;
                    }
                    lines.RemoveAt(0);  // The next line should be channel stuff

                    if (lines.Count == 0)
                    {
                        ParseError = $"Alarm settings: unexpected end at sensor {port} channel 0 low";
                        return;
                    }
                    // The low line's first number is skipped as with the header, leaving the level
                    // then the duration; a missing or unparsable number leaves the value at 0.
                    match = System.Text.RegularExpressions.Regex.Match(lines[0], @"-?[0-9]*\.?[0-9]+").NextMatch();
                    System.Text.RegularExpressions.Match lowDurationMatch = match.NextMatch();

                    if (match.Success)
                    {
                        double.TryParse(match.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out MinLevel[port, 0]);
                    }
                    if (lowDurationMatch.Success)
                    {
                        int.TryParse(lowDurationMatch.Value, out MinLevelDuration[port, 0]);
                    }
                    lines.RemoveAt(0);  // next line
                    if (lines.Count == 0)
                    {
                        ParseError = $"Alarm settings: unexpected end at sensor {port} channel 0 high";
                        return;
                    }
                    // Unlike the low line, the high line starts at the first number, so its level
                    // is the first match and its duration the second.
                    System.Text.RegularExpressions.Match highLevelMatch = System.Text.RegularExpressions.Regex.Match(lines[0], @"-?[0-9]*\.?[0-9]+");
                    System.Text.RegularExpressions.Match highDurationMatch = highLevelMatch.NextMatch();

                    if (highLevelMatch.Success)
                    {
                        double.TryParse(highLevelMatch.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out MaxLevel[port, 0]);
                    }
                    if (highDurationMatch.Success)
                    {
                        int.TryParse(highDurationMatch.Value, out MaxLevelDuration[port, 0]);
                    }
                    lines.RemoveAt(0);  // next line
                    // Running out of lines after channel 0 is treated as a normal end with no
                    // error.
                    if (lines.Count == 0)
                        return;

                    // A second channel is only parsed when the next line mentions "Channel";
                    // otherwise channel 1 keeps zero thresholds.
                    if (lines[0].Contains("Channel"))
                    {
                        match = System.Text.RegularExpressions.Regex.Match(lines[0], @"-?[0-9]*\.?[0-9]+").NextMatch();
                        lowDurationMatch = match.NextMatch();
                        if (match.Success)
                        {
                            double.TryParse(match.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out MinLevel[port, 1]);
                        }
                        if (lowDurationMatch.Success)
                        {
                            int.TryParse(lowDurationMatch.Value, out MinLevelDuration[port, 1]);
                        }
                        lines.RemoveAt(0);  // next line
                        if (lines.Count == 0)
                        {
                            ParseError = $"Alarm settings: unexpected end at sensor {port} channel 1 high";
                            return;
                        }
                        highLevelMatch = System.Text.RegularExpressions.Regex.Match(lines[0], @"-?[0-9]*\.?[0-9]+");
                        highDurationMatch = highLevelMatch.NextMatch();
                        if (highLevelMatch.Success)
                        {
                            double.TryParse(highLevelMatch.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out MaxLevel[port, 1]);
                        }
                        if (highDurationMatch.Success)
                        {
                            int.TryParse(highDurationMatch.Value, out MaxLevelDuration[port, 1]);
                        }
                        lines.RemoveAt(0);
                    }

                    // Tolerate trailing garbage lines belonging to the previous
                    // port — record them in ParseWarnings. Same rationale as the
                    // header recovery path above: silent absorption hides firmware
                    // formatting changes.
                    while (lines.Count > 0
                        && !lines[0].Contains("Disabled")
                        && !lines[0].Contains("No data")
                        && !lines[0].StartsWith("Port "))
                    {
                        ParseWarnings.Add($"Sensor {port}: skipped trailing line: [{lines[0]}]");
                        lines.RemoveAt(0);
                    }
                }
            }
            else
            {
                SensorAlarmEnabled[port] = false;
                lines.RemoveAt(0);
            }
        }
    }
}
