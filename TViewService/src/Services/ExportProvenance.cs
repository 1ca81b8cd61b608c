using System.Text.Json.Serialization;

namespace TViewService.Services;

/// <summary>Who exported what, when, and from which device, over which range.</summary>
public class ExportProvenance
{
    public string? ExportId { get; set; }
    public string? ExportedByLogin { get; set; }
    public string? ExportedByName { get; set; }
    public DateTimeOffset ExportedAt { get; set; }
    public string? DeviceName { get; set; }
    public string? DeviceSerial { get; set; }
    public string? DeviceLocation { get; set; }
    public DateTime RangeStart { get; set; }
    public DateTime RangeEnd { get; set; }
    public TimeSpan? DeviceClockOffset { get; set; }
    public string? TempUnit { get; set; }      // shown unit at export time
    public string? PressureUnit { get; set; }

    /// <summary>
    /// The id is "EXP-", the server's local date as yyyyMMdd, and the first six hex digits of a new
    /// GUID in upper case, e.g. "EXP-20250301-3F9A0C". Six hex digits give about 16.7 million
    /// values per day, so two exports on one day can still share an id.
    /// </summary>
    public static string NewExportId() =>
        $"EXP-{DateTime.Now:yyyyMMdd}-{Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant()}";

}

/// <summary>A sensor's export request from the batch UI.</summary>
public class SensorExportRequest
{
    public string SensorSerial { get; set; }
    public string SensorName { get; set; }
    public int PortNumber { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
}
