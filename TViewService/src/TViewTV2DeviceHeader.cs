using System;
using System.Collections.Generic;

namespace TViewService;

/// <summary>
/// Parses the fixed first five header lines; later fields are filled through the setters or
/// properties.
/// </summary>
public class TViewTV2DeviceHeader
{
    public string ParseError { get; private set; } = null;
    public bool HasError => ParseError != null;

    public string DeviceType { get; set; }
    public string Firmware { get; set; }
    public string SerialNumber { get; set; }
    public int Ports { get; set; }
    public int Channels { get; set; }
    public int Memory { get; set; }
    public string Location { get; set; }
    public List<string> AlertEmails { get; set; }
    public DateTime? LastDownload { get; set; }
    public string IPAddress { get; set; }
    public int IPPort { get; set; }   // Connection port - default is 3000
    public bool ActiveDownload { get; set; }

    private TViewTV2DeviceHeader() { }
    public TViewTV2DeviceHeader(List<string> tokenLines)
    {
        // Lines format:
        // Line 0: TV2 v2.2
        // Line 1: Serial 12345
        // Line 2: 2 ports
        // Line 3: 24 channels
        // Line 4: 32768 bytes memory
        // Line 5: Location/description [may be empty]
        // Line 6: Alert&Email;config [name;email;phone or empty]
        // Line 7: Last download time [may be empty here]
        // Line 8: IP address [may be empty here]
        // Line 9: Communication port [may be empty here]
        // Line 10: Active download [may be empty here]

        AlertEmails = new List<string>();

        // Only five lines are required; lines beyond index 4 are not read by this constructor.
        if (tokenLines == null || tokenLines.Count < 5)
        {
            ParseError = "Response format error on device header: insufficient data";
            return;
        }

        int n = 0; // Line index
        string[] fields;

        // Line 0: TV2 v2.2
        fields = tokenLines[n].Split(' ');
        // Splitting is on single spaces, so extra spaces create empty fields and can shift the
        // checked positions.
        if (fields.Length < 2)
        {
            ParseError = "Response format error on device header.\nExpected: <type> <firmware>";
            return;
        }
        DeviceType = fields[0];
        Firmware = fields[1];
        n++;

        // Line 1: Serial 12345
        fields = tokenLines[n].Split(' ');
        if (fields.Length < 2 || fields[0] != "Serial")
        {
            ParseError = "Response format error on device header.\nExpected: Serial <s>";
            return;
        }
        SerialNumber = fields[1];
        n++;

        // Line 2: 2 ports
        fields = tokenLines[n].Split(' ');
        // The word check comes before the number parse so a wrong line shape reports the expected
        // layout, not a number error.
        if (fields.Length < 2 || fields[1] != "ports")
        {
            ParseError = "Response format error on device header.\nExpected: <n> ports";
            return;
        }
        if (!int.TryParse(fields[0], out int nPorts))
        {
            ParseError = "Response format error on device header.\nExpected numeric port count, found: " + fields[0];
            return;
        }
        Ports = nPorts;
        n++;

        // Line 3: 24 channels
        fields = tokenLines[n].Split(' ');
        if (fields.Length < 2 || fields[1] != "channels")
        {
            ParseError = "Response format error on device header.\nExpected: <n> channels";
            return;
        }
        if (!int.TryParse(fields[0], out int nChannels))
        {
            ParseError = "Response format error on device header.\nExpected numeric channel count, found: " + fields[0];
            return;
        }
        Channels = nChannels;
        n++;

        // Line 4: 32768 bytes memory
        fields = tokenLines[n].Split(' ');
        if (fields.Length < 3 || fields[1] != "bytes" || fields[2] != "memory")
        {
            ParseError = "Response format error on device header.\nExpected: <n> bytes memory";
            return;
        }
        if (!int.TryParse(fields[0], out int nMemory))
        {
            ParseError = "Response format error on device header.\nExpected numeric memory, found: " + fields[0];
            return;
        }
        Memory = nMemory;
        n++;

        // Remaining lines are optional and may be empty or contain data
        // Line 5: Location/description
        // Line 6: Alert&Email;config
        // Line 7: Last download time
        // Line 8: IP address
        // Line 9: Communication port
        // Line 10: Active download
    }

    /// <summary>
    /// Sets the location value.
    /// </summary>
    /// <param name="location">The location string (may be embedded if &amp;c not yet replaced).</param>
    public void SetLocationValue(string location)
    {
        Location = location;
    }

    /// <summary>
    /// Sets the alert email addresses from a semicolon-delimited string.
    /// </summary>
    /// <param name="emails">The email string (semicolon-delimited).</param>
    public void SetAlertEmails(string emails)
    {
        AlertEmails.Clear();
        string[] addresses = emails.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (string addr in addresses)
        {
            AlertEmails.Add(addr);
        }
    }
}
