/*
 * Holds one calibration pair read from two device lines, "Measured <float>" and "Actual <float>".
 * Each setter accepts exactly two space-separated fields, stores the value and returns true, or
 * records ParseError with the offending line and returns false.
 */
using System;
using System.Globalization;

namespace TViewService;

public class TViewTV2CalibrationPoint
{
    public string ParseError { get; private set; } = null;
    public bool HasError => ParseError != null;

    public double Measured { get; private set; }
    public double Actual { get; private set; }

    public TViewTV2CalibrationPoint()
    {
    }
    internal bool SetMeasured(string tokenLine)
    {
        string tokenError = "Expected: Measured <float>\nFound: " + tokenLine;
        // Splitting on single spaces means a doubled space yields an empty field, so "Measured
        // 1.5" has three fields and is rejected.
        var fields = tokenLine.Split(' ');
        if (fields.Length == 2 && fields[0] == "Measured")
        {
            // The device writes a period decimal point, whatever the service's culture.
            if (double.TryParse(fields[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var dblMeas))
            {
                Measured = dblMeas;
                return true;
            }
        }
        ParseError = tokenError;
        return false;
    }
    internal bool SetActual(string tokenLine)
    {
        string tokenError = "Expected: Actual <float>\nFound: " + tokenLine;
        var fields = tokenLine.Split(' ');
        if (fields.Length == 2 && fields[0] == "Actual")
        {
            // Parsed like Measured, with the invariant culture.
            if (double.TryParse(fields[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var dblActual))
            {
                Actual = dblActual;
                return true;
            }
        }
        ParseError = tokenError;
        return false;
    }
}
