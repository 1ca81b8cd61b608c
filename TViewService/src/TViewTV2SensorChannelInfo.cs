/*
 * Holds one sensor channel's description, built one device line at a time by internal setters.
 * Each setter checks the line's exact space-separated shape, stores the parsed values and returns
 * true, or records ParseError with the offending line and returns false, leaving earlier values in
 * place. SetBits must run before SetMaxRange and SetMinRange, which use Bits and Signed to
 * sign-extend raw codes, and calibration points accumulate in a list created by the constructor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TViewService;

public class TViewTV2SensorChannelInfo
{
    public string ParseError { get; private set; } = null;
    public bool HasError => ParseError != null;

    public int Points { get; private set; }
    public List<TViewTV2CalibrationPoint> CalibrationPoint { get; private set; }
    public TViewDeviceChannelType ChannelType { get; private set; }
    public int Bits { get; set; }
    public bool Signed { get; set; }
    public int MaxCode { get; set; }
    public double MaxRange { get; set; }
    public int MinCode { get; set; }
    public double MinRange { get; set; }
    public string Units { get; set; }
    public string Filter { get; set; }

    public TViewTV2SensorChannelInfo()
    {
        CalibrationPoint = new List<TViewTV2CalibrationPoint>();
    }

    /// <summary>
    /// Accepts exactly "&lt;int&gt; points", such as "3 points".
    /// </summary>
    internal bool SetPoints(string tokenLine)
    {
        string tokenError = "Expected: <num> points\nFound: " + tokenLine;
        var fields = tokenLine.Split(' ');
        if (fields.Length == 2 && fields[1] == "points")
        {
            if (int.TryParse(fields[0], out var nPoints))
            {
                Points = nPoints;
                return true;
            }
        }
        ParseError = tokenError;
        return false;
    }

    internal void AddCalibrationPoint(TViewTV2CalibrationPoint calibrationPoint)
    {
        // Appends without comparing the count to Points.
        CalibrationPoint.Add(calibrationPoint);
    }

    /// <summary>
    /// Only the last character of a one- or two-character token selects the type and the first is
    /// not checked, so "2T" gives TEMPERATURE; an unmatched letter, as in "L", is still accepted as
    /// UNKNOWN.
    /// </summary>
    internal bool SetChannelType(string tokenLine)
    {
        var fields = tokenLine.Split(' ');
        string tokenError = "Expected: <num><type>\nFound " + tokenLine;

        if (fields.Length == 1)  // no unit for L and I channels
        {
            if (fields[0].Length == 1 || fields[0].Length == 2) // Expected 1 or 2 chars - could be 1 if "L"
            {
                int i = fields[0].Length - 1;
                switch (fields[0][i])
                {
                    case 'H':
                        ChannelType = TViewDeviceChannelType.HUMIDITY;
                        break;
                    case 'P':
                        ChannelType = TViewDeviceChannelType.PRESSURE;
                        break;
                    case 'T':
                        ChannelType = TViewDeviceChannelType.TEMPERATURE;
                        break;
                    default:
                        ChannelType = TViewDeviceChannelType.UNKNOWN;
                        break;
                }
                return true;
            }
        }
        ParseError = tokenError;
        return false;
    }

    /// <summary>
    /// Accepts "&lt;int&gt; bits signed" or "&lt;int&gt; bits unsigned"; "16 bits signed" sets Bits
    /// to 16 and Signed to true.
    /// </summary>
    internal bool SetBits(string tokenLine)
    {
        var fields = tokenLine.Split(' ');
        string tokenError = "Expected: <num> bits [un]signed\nFound " + tokenLine;

        if (fields.Length == 3 && fields[1] == "bits")
        {
            if (fields[2] == "signed" || fields[2] == "unsigned")
            {
                if (int.TryParse(fields[0], out var nBits))
                {
                    Bits = nBits;
                    if (fields[2] == "signed") Signed = true;
                    else Signed = false;
                    return true;
                }
            }
        }
        ParseError = tokenError;
        return false;
    }

    internal bool SetMaxRange(string tokenLine)
    {
        var fields = tokenLine.Split(' ');
        string tokenError = "Expected: <hex> <float>\nFound " + tokenLine;

        if (fields.Length == 2)   // 2 tokens
        {
            // The code token is read as hexadecimal and the range with the invariant culture.
            if (int.TryParse(fields[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int tempMaxCode)
                && double.TryParse(fields[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var maxRange))
            {
                MaxCode = tempMaxCode;
                // When Signed and the top bit of a Bits-wide code is set, subtracting 2^Bits
                // sign-extends it: with 12 bits, FFF = 4095 becomes 4095 - 4096 = -1, and 800 =
                // 2048 becomes -2048.
                if (Signed && (MaxCode & (1 << (Bits - 1))) != 0)
                {
                    MaxCode = -(1 << Bits) + MaxCode;   // 2's complement
                }
                MaxRange = maxRange;
                return true;
            }
        }
        ParseError = tokenError;
        return false;
    }

    internal bool SetMinRange(string tokenLine)
    {
        var fields = tokenLine.Split(' ');
        string tokenError = "Expected: <hex> <float>\nFound " + tokenLine;

        if (fields.Length == 2)   // 2 tokens
        {
            if (int.TryParse(fields[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int tempMinCode)
                && double.TryParse(fields[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var minRange))
            {
                MinCode = tempMinCode;
                // Same sign extension as the maximum: with 16 bits, 8000 = 32768 becomes -32768.
                if (Signed && (MinCode & (1 << (Bits - 1))) != 0)
                {
                    MinCode = -(1 << Bits) + MinCode;   // 2's complement
                }
                MinRange = minRange;
                return true;
            }
        }
        ParseError = tokenError;
        return false;
    }

    internal bool SetUnits(string tokenLine)
    {
        var fields = tokenLine.Split(' ');
        string tokenError = "Expected: <units>\nFound " + tokenLine;

        // An empty line splits to one empty field and is accepted as empty Units, while units
        // containing a space are rejected.
        if (fields.Length == 1)
        {
            Units = fields[0];  // Temperature units are raw
            return true;
        }
        ParseError = tokenError;
        return false;
    }

    internal bool SetFilter(string tokenLine)
    {
        var fields = tokenLine.Split(' ');
        string tokenError = "Expected: IIR Filter <num>% last output\nFound " + tokenLine;

        if (fields.Length == 5)
        {
            // Word 2 is not checked and the comparisons are case-sensitive, so "filter" must be
            // lowercase; the whole line is stored, not just the percentage.
            if (fields[0] == "IIR" && fields[1] == "filter" && fields[3] == "last" && fields[4] == "output")
            {
                Filter = tokenLine;
                return true;
            }
        }
        ParseError = tokenError;
        return false;
    }
}
