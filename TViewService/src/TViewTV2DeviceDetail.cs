/*
 * Turns a flat list of device tokens into one TViewTV2SensorInformation per sensor, walking the
 * list with a single index and handing each token to a setter on the sensor or on a
 * TViewTV2SensorChannelInfo. A segment is port and serial, then, unless the sensor reports NoData,
 * channel count, sample and store periods, two-token last and first stored times, six tokens per
 * channel and a name. The first missing or rejected token stops parsing: ParseError gets a short
 * message and ParseDiagnostics a context snapshot built from the sensor-tracking fields, while
 * Sensors keeps the sensors completed so far.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace TViewService;

public class TViewTV2DeviceDetail
{
    public string ParseError { get; private set; } = null;
    public string ParseDiagnostics { get; private set; } = null;
    public bool HasError => ParseError != null;

    /// <summary>
    /// Filled only by the list constructor; stays null on objects made with the parameterless one.
    /// </summary>
    public List<TViewTV2SensorInformation> Sensors;

    // Set as the parser walks each sensor segment. Used to build diagnostic
    // context on a parse error. Not exposed publicly.
    private int sensorOrdinal = 0;          // 1-based count of sensors started
    /// <summary>
    /// Reset to "?" at the start of each segment and set once the port or serial token is accepted,
    /// so diagnostics show "?" for a value not yet read.
    /// </summary>
    private string currentPort = "?";
    private string currentSerial = "?";

    public TViewTV2DeviceDetail() { }    // For Unit tests and getting an object to fill

    public TViewTV2DeviceDetail(List<string> tokenLines)
    {
        // Each sensor segment in tokenLines is, in order:
        //   port, serial
        //   if (!NoData):
        //       channels, samplePeriod, storePeriod,
        //       lastStored (2 tokens: date, time),
        //       firstStored (2 tokens: date, time),
        //       channel type, model, bits, maxCode+maxRange, minCode+minRange, units (6 tokens per channel),
        //       sensorName

        Sensors = new List<TViewTV2SensorInformation>();

        // A null or empty list fails at once, whereas a list that ends cleanly after a full
        // segment leaves ParseError null.
        if (tokenLines == null || tokenLines.Count == 0)
        {
            ParseError = "DEVICE DETAIL error: no data";
            ParseDiagnostics = "token list was " + (tokenLines == null ? "null" : "empty");
            return;
        }

        int lineIdx = 0;
        // Each pass consumes one whole sensor segment; leftover tokens after a complete segment
        // are parsed as the start of another segment.
        while (lineIdx < tokenLines.Count)
        {
            TViewTV2SensorInformation sensorInfo = new TViewTV2SensorInformation();

            // Incremented before any token is read, so a failure on a segment's first token
            // reports that segment's 1-based number.
            sensorOrdinal++;
            currentPort = "?";
            currentSerial = "?";

            if (lineIdx >= tokenLines.Count)
            {
                SetEndError(tokenLines, lineIdx, expected: "port");
                return;
            }
            if (!sensorInfo.SetPortNumber(tokenLines[lineIdx]))
            {
                SetFieldError(tokenLines, lineIdx, "port", sensorInfo.ParseError);
                return;
            }
            // The raw token is kept rather than a parsed port, so diagnostics show the text
            // exactly as received.
            currentPort = tokenLines[lineIdx];
            lineIdx++;

            if (lineIdx >= tokenLines.Count)
            {
                SetEndError(tokenLines, lineIdx, expected: "serial");
                return;
            }
            if (!sensorInfo.SetSerialNumber(tokenLines[lineIdx]))
            {
                SetFieldError(tokenLines, lineIdx, "serial", sensorInfo.ParseError);
                return;
            }
            currentSerial = tokenLines[lineIdx];
            lineIdx++;

            // A NoData sensor consumes only its port and serial tokens and is not added to
            // Sensors, so Sensors can hold fewer entries than there were segments.
            if (sensorInfo.NoData)
            {
                // skip over the data-block for this sensor
            }
            else
            {
                if (lineIdx >= tokenLines.Count)
                {
                    SetEndError(tokenLines, lineIdx, expected: "channels");
                    return;
                }
                // Channels must be accepted here because the channel loop below runs
                // sensorInfo.Channels times; a data sensor with 2 channels spans 2 + 3 + 4 + 12 +
                // 1 = 22 tokens.
                if (!sensorInfo.SetChannels(tokenLines[lineIdx]))
                {
                    SetFieldError(tokenLines, lineIdx, "channels", sensorInfo.ParseError);
                    return;
                }
                lineIdx++;

                if (lineIdx >= tokenLines.Count)
                {
                    SetEndError(tokenLines, lineIdx, expected: "samplePeriod");
                    return;
                }
                if (!sensorInfo.SetSamplePeriod(tokenLines[lineIdx]))
                {
                    SetFieldError(tokenLines, lineIdx, "samplePeriod", sensorInfo.ParseError);
                    return;
                }
                lineIdx++;

                if (lineIdx >= tokenLines.Count)
                {
                    SetEndError(tokenLines, lineIdx, expected: "storePeriod");
                    return;
                }
                if (!sensorInfo.SetStorePeriod(tokenLines[lineIdx]))
                {
                    SetFieldError(tokenLines, lineIdx, "storePeriod", sensorInfo.ParseError);
                    return;
                }
                lineIdx++;

                // Both tokens must exist, hence lineIdx + 1; they are joined with a space and
                // parsed as one value, and an error index points at the first of the two.
                if (lineIdx + 1 >= tokenLines.Count)
                {
                    SetEndError(tokenLines, lineIdx, expected: "lastStored (2 tokens)");
                    return;
                }
                if (!sensorInfo.SetLastStored($"{tokenLines[lineIdx]} {tokenLines[lineIdx + 1]}"))
                {
                    SetFieldError(tokenLines, lineIdx, "lastStored", sensorInfo.ParseError);
                    return;
                }
                lineIdx += 2;

                if (lineIdx + 1 >= tokenLines.Count)
                {
                    SetEndError(tokenLines, lineIdx, expected: "firstStored (2 tokens)");
                    return;
                }
                if (!sensorInfo.SetFirstStored($"{tokenLines[lineIdx]} {tokenLines[lineIdx + 1]}"))
                {
                    SetFieldError(tokenLines, lineIdx, "firstStored", sensorInfo.ParseError);
                    return;
                }
                lineIdx += 2;

                // Now that we know the channel count, loop to set the channels data
                for (int channel = 0; channel < sensorInfo.Channels; channel++)
                {
                    // A fresh channel object per pass; it reaches the sensor only through
                    // AddChannelInfo after all six tokens succeed, so a failed channel is never
                    // attached.
                    TViewTV2SensorChannelInfo channelInfo = new TViewTV2SensorChannelInfo();

                    string chLabel = $"ch{channel}/{sensorInfo.Channels} ";

                    if (lineIdx >= tokenLines.Count)
                    {
                        SetEndError(tokenLines, lineIdx, expected: chLabel + "type");
                        return;
                    }
                    if (!channelInfo.SetChannelType(tokenLines[lineIdx]))
                    {
                        SetFieldError(tokenLines, lineIdx, chLabel + "type", channelInfo.ParseError);
                        return;
                    }
                    lineIdx++;

                    if (lineIdx >= tokenLines.Count)
                    {
                        SetEndError(tokenLines, lineIdx, expected: chLabel + "model");
                        return;
                    }
                    // The model token goes to the sensor rather than to channelInfo, once for
                    // every channel.
                    if (!sensorInfo.SetModel(tokenLines[lineIdx]))           // fields exist not object. This is a special case
                    {
                        SetFieldError(tokenLines, lineIdx, chLabel + "model", sensorInfo.ParseError);
                        return;
                    }
                    lineIdx++;

                    if (lineIdx >= tokenLines.Count)
                    {
                        SetEndError(tokenLines, lineIdx, expected: chLabel + "bits");
                        return;
                    }
                    // Bits must be parsed before the range tokens, because SetMaxRange and
                    // SetMinRange read Bits and Signed to sign-extend their hex codes.
                    if (!channelInfo.SetBits(tokenLines[lineIdx]))
                    {
                        SetFieldError(tokenLines, lineIdx, chLabel + "bits", channelInfo.ParseError);
                        return;
                    }
                    lineIdx++;

                    if (lineIdx >= tokenLines.Count)
                    {
                        SetEndError(tokenLines, lineIdx, expected: chLabel + "maxRange");
                        return;
                    }
                    if (!channelInfo.SetMaxRange(tokenLines[lineIdx]))
                    {
                        SetFieldError(tokenLines, lineIdx, chLabel + "maxRange", channelInfo.ParseError);
                        return;
                    }
                    lineIdx++;

                    if (lineIdx >= tokenLines.Count)
                    {
                        SetEndError(tokenLines, lineIdx, expected: chLabel + "minRange");
                        return;
                    }
                    if (!channelInfo.SetMinRange(tokenLines[lineIdx]))
                    {
                        SetFieldError(tokenLines, lineIdx, chLabel + "minRange", channelInfo.ParseError);
                        return;
                    }
                    lineIdx++;

                    if (lineIdx >= tokenLines.Count)
                    {
                        SetEndError(tokenLines, lineIdx, expected: chLabel + "units");
                        return;
                    }
                    if (!channelInfo.SetUnits(tokenLines[lineIdx]))
                    {
                        SetFieldError(tokenLines, lineIdx, chLabel + "units", channelInfo.ParseError);
                        return;
                    }
                    lineIdx++;

                    sensorInfo.AddChannelInfo(channelInfo);
                }

                if (lineIdx >= tokenLines.Count)
                {
                    SetEndError(tokenLines, lineIdx, expected: "sensorName");
                    return;
                }
                if (!sensorInfo.SetSensorName(tokenLines[lineIdx]))
                {
                    SetFieldError(tokenLines, lineIdx, "sensorName", sensorInfo.ParseError);
                    return;
                }
                lineIdx++;

                // A sensor is added only after its name is accepted, so a failure at any earlier
                // point leaves the half-built sensor out of Sensors.
                Sensors.Add(sensorInfo);
            }
        }
    }

    // -----------------------------------------------------------------
    // Diagnostic helpers
    // -----------------------------------------------------------------

    private void SetEndError(List<string> tokenLines, int lineIdx, string expected)
    {
        // Used when the list runs out: lineIdx equals the count, or for the two-token fields may
        // be the count minus one, and there is no inner field error to report.
        ParseError = $"DEVICE DETAIL error: unexpected end at index {lineIdx}";
        ParseDiagnostics = BuildDiagnostics(tokenLines, lineIdx, expected, innerError: null);
    }

    private void SetFieldError(List<string> tokenLines, int lineIdx, string expected, string innerError)
    {
        // Used when a token is present but its setter rejected it; innerError is that setter's
        // ParseError and lineIdx is the rejected token.
        ParseError = $"DEVICE DETAIL error at index {lineIdx} of {tokenLines.Count}: {innerError}";
        ParseDiagnostics = BuildDiagnostics(tokenLines, lineIdx, expected, innerError);
    }

    /// <summary>
    /// Produces a one-string snapshot of the parser state at failure time:
    /// which sensor we were inside, what the top-level parser expected to
    /// pull from tokenLines next, and a window of surrounding tokens.
    ///
    /// Token strings come from the device stream and could in principle
    /// contain anything (including control characters) — escaping is left to
    /// the log consumer.
    /// </summary>
    private string BuildDiagnostics(List<string> tokenLines, int lineIdx, string expected, string innerError)
    {
        // sensorOrdinal, currentPort and currentSerial hold whatever the constructor last set, so
        // this reports the segment in progress at the failure.
        StringBuilder sb = new StringBuilder();
        sb.Append($"sensor #{sensorOrdinal} (port={currentPort} serial={currentSerial}); ");
        sb.Append($"expected {expected} at token {lineIdx} of {tokenLines.Count}");
        if (innerError != null)
        {
            sb.Append($"; field error: {innerError}");
        }
        sb.Append("; context: ");
        sb.Append(TokenWindow(tokenLines, lineIdx));

        return sb.ToString();
    }

    private static string TokenWindow(List<string> tokenLines, int lineIdx, int radius = 3)
    {
        // Clamps a window of radius tokens on each side to the list bounds; with 10 tokens and
        // lineIdx 5 it covers tokens 2 to 8, with "..." before and after since tokens lie outside
        // it.
        int start = Math.Max(0, lineIdx - radius);
        int end = Math.Min(tokenLines.Count - 1, lineIdx + radius);

        StringBuilder sb = new StringBuilder();

        if (start > 0)
            sb.Append("... ");

        for (int i = start; i <= end; i++)
        {
            if (i > start)
                sb.Append(' ');
            // The failing index is bracketed so it stands out from its neighbours.
            if (i == lineIdx)
                sb.Append($"[{i}]=\"{tokenLines[i]}\"");
            else
                sb.Append($"{i}=\"{tokenLines[i]}\"");
        }

        // At end of input lineIdx is past the last real token, so a [lineIdx]=<END> marker is
        // appended instead; with 10 tokens and lineIdx 10 the output is tokens 7, 8 and 9 then
        // [10]=<END>. For an empty list end is -1, so no leading space is written.
        if (lineIdx >= tokenLines.Count)
        {
            if (end >= start)
                sb.Append(' ');
            sb.Append($"[{lineIdx}]=<END>");
        }
        else if (end < tokenLines.Count - 1)
            sb.Append(" ...");

        return sb.ToString();
    }
}
