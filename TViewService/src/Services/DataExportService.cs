using ClosedXML.Excel;

namespace TViewService.Services;

public class DataExportService
{
    private static readonly Microsoft.Extensions.Logging.ILogger _log = global::TViewService.Logging.TViewLog.CreateLogger<DataExportService>();

    public List<TViewSample> ReadSamples(string deviceSerial, string sensorSerial,
        DateTime startTime, DateTime endTime)
    {
        return SampleStore.Instance.Read(deviceSerial, sensorSerial, startTime, endTime);
    }

    private static string SanitizeSheetName(string name)
    {
        var sb = new System.Text.StringBuilder(name.Length);
        foreach (var c in name)
            sb.Append("\\/?*[]:".IndexOf(c) >= 0 ? '-' : c);
        var clean = sb.ToString();
        // 31 characters is Excel's limit for a sheet name. Truncating before trimming can leave
        // trailing spaces or quotes, which the trim then removes.
        if (clean.Length > 31) clean = clean.Substring(0, 31);
        // Leading and trailing apostrophes are stripped because Excel does not accept them at
        // either end of a sheet name.
        clean = clean.Trim().Trim('\'');
        // If nothing is left after cleaning, the name falls back to "Sheet". AllocateSheetName
        // then adds a suffix if "Sheet" is already taken.
        return clean.Length > 0 ? clean : "Sheet";
    }

    /// <summary>
    /// Human-readable span between two instants, coarse-grained: seconds under a
    /// minute, minutes under an hour, else hours/days. Used in the Device Events
    /// export to say how long an alarm cycle ran.
    /// </summary>
    private static string FormatCycleDuration(DateTime start, DateTime end)
    {
        var span = end - start;
        // Values are truncated, not rounded: 59.9 s shows "59s", 90 min shows "1h 30m", and 49 h
        // shows "2d 1h". A negative span shows as negative seconds.
        if (span.TotalSeconds < 60) return $"{(int)span.TotalSeconds}s";
        if (span.TotalMinutes < 60) return $"{(int)span.TotalMinutes}m";
        if (span.TotalHours < 24) return $"{(int)span.TotalHours}h {span.Minutes}m";
        return $"{(int)span.TotalDays}d {span.Hours}h";
    }

    /// <summary>
    /// Sheet names must be unique within a workbook; sanitizing "A/B" and "A:B"
    /// both yields "A-B", and ClosedXML throws on the second. Append " (2)" etc.
    /// until unique, keeping the result ≤31 chars.
    /// </summary>
    private static string AllocateSheetName(HashSet<string> used, string desiredName)
    {
        var baseName = SanitizeSheetName(desiredName);
        // The name set ignores case, which matches Excel: "Port A" and "port a" collide.
        if (used.Add(baseName)) return baseName;
        for (var n = 2; n < 1000; n++)
        {
            var suffix = $" ({n})";
            var room = 31 - suffix.Length;
            // The head is cut so that head plus suffix fits in 31 characters. For example, " (12)"
            // is 5 characters, leaving 26 for the head.
            var head = baseName.Length > room ? baseName.Substring(0, room) : baseName;
            var candidate = head.TrimEnd() + suffix;
            if (used.Add(candidate)) return candidate;
        }
        // Pathological fallback
        var guessed = (baseName.Length > 24 ? baseName.Substring(0, 24) : baseName) + " " +
                      System.Guid.NewGuid().ToString("N").Substring(0, 6);
        used.Add(guessed);
        return guessed;
    }

    public byte[] GenerateExcel(string deviceSerial, string location,
        List<SensorExportRequest> sensors, TempUnit userTempUnit,
        PressureUnit userPressureUnit, bool includeDeviceEvents = false,
        DateTime? eventsStart = null, DateTime? eventsEnd = null,
        ExportProvenance? provenance = null)
    {
        using var wb = new XLWorkbook();
        var usedSheetNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The info sheet is created before the sensor sheets so it is first in the workbook and
        // owns the name "Export Info". It is filled in last, once every sheet name and reading
        // count is known.
        IXLWorksheet? infoSheet = provenance != null ? wb.Worksheets.Add(AllocateSheetName(usedSheetNames, "Export Info")) : null;
        var sensorSheets = new List<(SensorExportRequest Req, string SheetName, int Count)>();

        foreach (var req in sensors)
        {
            var samples = ReadSamples(deviceSerial, req.SensorSerial, req.StartTime, req.EndTime);
            var portLabel = $"Port {req.PortNumber} - {req.SensorName} ({req.SensorSerial})";
            var ws = wb.Worksheets.Add(AllocateSheetName(usedSheetNames, portLabel));

            ws.Cell(1, 1).Value = $"{location} — {req.SensorName}";
            ws.Cell(1, 1).Style.Font.Bold = true;
            ws.Cell(2, 1).Value = $"{req.StartTime:MM-dd-yyyy HH:mm} to {req.EndTime:MM-dd-yyyy HH:mm}";
            ws.Cell(4, 1).Value = "Time (device clock)";
            ws.Cell(4, 1).Style.Font.Bold = true;
            ws.Column(1).Width = 22;

            // Determine columns: one per channel in sample data
            var channelCols = new Dictionary<int, string>();
            foreach (var s in samples)
            {
                if (!channelCols.ContainsKey(s.Channel))
                    channelCols[s.Channel] = $"Ch {s.Channel}";
            }

            // Look up channel types for column headers
            var device = TViewDeviceDatabase.Instance.RetrieveDeviceInfoBySerial(deviceSerial);
            var sensorInfo = device?.Sensors?.FirstOrDefault(s => s.SerialNumber == req.SensorSerial);
            if (sensorInfo?.Channels != null)
            {
                for (int i = 0; i < sensorInfo.Channels.Count; i++)
                {
                    var ch = sensorInfo.Channels[i];
                    var resolvedUnit = UnitConversion.ResolveTempUnit(userTempUnit, ch);
                    var header = ch.ChannelType.ToString();
                    if (ch.ChannelType == TViewDeviceChannelType.TEMPERATURE)
                        header = resolvedUnit == TempUnit.F ? "Temperature (F)" : "Temperature (C)";
                    else if (ch.ChannelType == TViewDeviceChannelType.HUMIDITY)
                        header = "Humidity (%)";
                    else if (ch.ChannelType == TViewDeviceChannelType.PRESSURE)
                        header = UnitConversion.ResolvePressureUnit(userPressureUnit, ch) == PressureUnit.hPa ? "Pressure (hPa)" : "Pressure (inH2O)";
                    // Metadata headers are keyed by list index and overwrite the "Ch n" defaults
                    // for the same index. An index with no samples still gets a column.
                    channelCols[i] = header;
                }
            }

            // Write headers
            int col = 2;
            // Headers go out in ascending key order, starting at column 2. Data cells use column 2
            // + Channel, so the two line up only when channel keys run 0, 1, 2… with no gaps.
            foreach (var kv in channelCols.OrderBy(k => k.Key))
            {
                ws.Cell(4, col).Value = kv.Value;
                ws.Cell(4, col).Style.Font.Bold = true;
                ws.Column(col).Width = 14;
                col++;
            }

            // Write data rows
            int row = 5;
            foreach (var s in samples)
            {
                // The timestamp is written as text, so Excel will not sort or compute on it as a
                // date.
                ws.Cell(row, 1).Value = s.TViewTimeStamp.ToString("MM-dd-yyyy HH:mm:ss");

                // Apply unit conversion
                var rawValue = s.Sample;
                // A sample whose channel index is outside the sensor's channel list gets no type.
                // It falls through to 2 decimals and no unit conversion.
                var ch = sensorInfo?.Channels != null && s.Channel < sensorInfo.Channels.Count
                    ? sensorInfo.Channels[s.Channel] : null;
                var channelType = ch?.ChannelType ?? TViewDeviceChannelType.UNKNOWN;
                if (channelType == TViewDeviceChannelType.TEMPERATURE)
                {
                    var resolvedUnit = UnitConversion.ResolveTempUnit(userTempUnit, ch);
                    if (resolvedUnit == TempUnit.F && ch != null)
                        rawValue = ch.CToF(rawValue);
                }
                else if (channelType == TViewDeviceChannelType.PRESSURE)
                    rawValue = UnitConversion.ConvertPressure(rawValue, UnitConversion.ResolvePressureUnit(userPressureUnit, ch));

                int decimals = channelType switch
                {
                    TViewDeviceChannelType.TEMPERATURE => 2,
                    TViewDeviceChannelType.HUMIDITY => 0,
                    TViewDeviceChannelType.PRESSURE => 3,
                    _ => 2,
                };
                // Rounding happens after conversion, so for example 37.0 °C becomes 98.6 °F at 2
                // decimals. Humidity is rounded to whole percent.
                rawValue = Math.Round(rawValue, decimals);

                ws.Cell(row, 2 + s.Channel).Value = rawValue;
                row++;
            }

            sensorSheets.Add((req, ws.Name, samples.Count));
        }

        // Device events sheet (optional)
        if (includeDeviceEvents)
        {
            // When no explicit event window is given, it spans all sensor requests, from the
            // earliest start to the latest end; with no sensors, every event.
            var tStart = eventsStart ?? sensors.Select(s => s.StartTime).DefaultIfEmpty(DateTime.MinValue).Min();
            var tEnd = eventsEnd ?? sensors.Select(s => s.EndTime).DefaultIfEmpty(DateTime.MaxValue).Max();
            WriteDeviceEventsSheet(wb, usedSheetNames, deviceSerial, location, tStart, tEnd, userTempUnit, userPressureUnit);
        }

        if (infoSheet != null)
            WriteExportInfoSheet(infoSheet, provenance!, sensorSheets, includeDeviceEvents);

        // Protect every sheet, with no password, so the export is read-only.
        foreach (var sheet in wb.Worksheets)
        {
            // The sheets are protected with no password. SelectUnlockedCells, InsertHyperlinks and
            // DeleteColumns are the only elements left allowed.
            sheet.Protect(XLProtectionAlgorithm.Algorithm.SimpleHash)
                .AllowElement(XLSheetProtectionElements.SelectUnlockedCells)
                .AllowElement(XLSheetProtectionElements.InsertHyperlinks)
                .AllowElement(XLSheetProtectionElements.DeleteColumns);
        }

        using var ms = new MemoryStream();
        wb.SaveAs(ms);
        return ms.ToArray();
    }

    private static void WriteExportInfoSheet(IXLWorksheet ws, ExportProvenance p,
        List<(SensorExportRequest Req, string SheetName, int Count)> sensorSheets, bool includeDeviceEvents)
    {
        ws.Column(1).Width = 30;
        ws.Column(2).Width = 60;

        ws.Cell(1, 1).Value = "TView Data Export";
        ws.Cell(1, 1).Style.Font.Bold = true;
        ws.Cell(1, 1).Style.Font.FontSize = 14;

        int r = 3;
        void Line(string label, string value)
        {
            ws.Cell(r, 1).Value = label;
            ws.Cell(r, 1).Style.Font.Bold = true;
            ws.Cell(r, 2).Value = value ?? "";
            ws.Cell(r, 2).Style.Alignment.WrapText = true;
            r++;
        }

        // The login alone is shown when the display name is blank or identical to it, which avoids
        // output like "bob (bob)".
        var who = string.IsNullOrWhiteSpace(p.ExportedByName) || p.ExportedByName == p.ExportedByLogin
            ? p.ExportedByLogin : $"{p.ExportedByName} ({p.ExportedByLogin})";
        var deviceLabel = string.IsNullOrWhiteSpace(p.DeviceLocation)
            ? $"{p.DeviceName} ({p.DeviceSerial})"
            : $"{p.DeviceName} ({p.DeviceSerial}), {p.DeviceLocation}";

        Line("Export ID", p.ExportId);
        Line("Exported by", who);
        Line("Exported at (server clock)", p.ExportedAt.ToString("yyyy-MM-dd HH:mm:ss zzz"));
        Line("Device", deviceLabel);
        Line("Range (device clock)", $"{p.RangeStart:yyyy-MM-dd HH:mm} to {p.RangeEnd:yyyy-MM-dd HH:mm}");
        Line("Device clock at export", DescribeClockOffset(p.DeviceClockOffset));
        Line("Units", "Temperature: " + p.TempUnit + "; Pressure: " + p.PressureUnit);
        Line("TView Server version", ServiceVersion());
        r++;
        ws.Cell(r, 1).Value = "Sheets";
        ws.Cell(r, 1).Style.Font.Bold = true;
        r++;
        foreach (var (req, sheetName, count) in sensorSheets)
            Line(sheetName, $"Port {req.PortNumber} - {req.SensorName} ({req.SensorSerial}): {count} readings");
        if (includeDeviceEvents)
            Line("Device Events", "Alarms and events in the range, with review history");
        r++;
        ws.Cell(r, 1).Value = "Reading and alarm times are the device's own clock; export and review " +
            "times are this server's clock. The sheets are read-only to prevent accidental edits. " +
            "This export is recorded in TView's Audit Trail under the Export ID above.";
        ws.Range(r, 1, r, 2).Merge();
        ws.Cell(r, 1).Style.Alignment.WrapText = true;
        ws.Row(r).Height = 45;
    }

    /// <summary>
    /// Human phrasing for the device's clock offset.
    /// </summary>
    internal static string DescribeClockOffset(TimeSpan? offset)
    {
        if (offset == null) return "Not known (no live reading from the device since the server started)";
        var magnitude = offset.Value.Duration();
        // Duration() makes the offset's sign irrelevant here. The sign is used only to choose
        // between "behind" and "ahead of".
        if (magnitude < TimeSpan.FromMinutes(1)) return "Within a minute of the server clock";
        // Whole hours plus the leftover minutes, for example 90 min gives "1 h 30 min". Seconds
        // are dropped.
        var what = magnitude.TotalHours >= 1
            ? $"{(int)magnitude.TotalHours} h {magnitude.Minutes} min"
            : $"{magnitude.Minutes} min";
        return what + " " + (offset.Value < TimeSpan.Zero ? "behind" : "ahead of") + " the server clock";
    }

    internal static string ServiceVersion() =>
        typeof(DataExportService).Assembly
            .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .Cast<System.Reflection.AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()?.InformationalVersion ?? "";

    // ── Device Events sheet ───────────────────────────────────────────────────

    /// <summary>
    /// "Name (login)" when the login id resolves to a user with a different name,
    /// the login id alone when it doesn't, "" when there is none.
    /// </summary>
    private static string PersonLabel(string? loginId, Dictionary<string, string> cache)
    {
        if (string.IsNullOrWhiteSpace(loginId)) return "";
        // The cache is shared by all rows and history rows, so each login is looked up at most
        // once per export. Its keys ignore case, so "Bob" and "bob" share one entry.
        if (cache.TryGetValue(loginId, out var cached)) return cached;
        var name = TViewUserDatabase.Instance.GetUserByUserId(loginId)?.Name;
        string label = string.IsNullOrWhiteSpace(name) || name == loginId ? loginId : $"{name} ({loginId})";
        cache[loginId] = label;
        return label;
    }

    private void WriteDeviceEventsSheet(XLWorkbook wb, HashSet<string> usedSheetNames,
        string deviceSerial, string location, DateTime startTime, DateTime endTime,
        TempUnit userTempUnit, PressureUnit userPressureUnit)
    {
        // For formatting channel readings (temps etc.) with unit conversion
        var liveDevice = TViewDeviceDatabase.Instance.RetrieveDeviceInfoBySerial(deviceSerial);

        // Whether this user sees the channel's readings in Fahrenheit.
        bool ShowsFahrenheit(string? sensorSerial, int channelNumber)
        {
            var ch = liveDevice?.Sensors?.FirstOrDefault(s => s.SerialNumber == sensorSerial)?.Channels?.ElementAtOrDefault(channelNumber);
            // A channel that isn't found passes a null unit suffix to ResolveTempUnit. The user's
            // own unit choice then decides.
            return UnitConversion.ResolveTempUnit(userTempUnit, ch?.DisplayUnitSuffix) == TempUnit.F;
        }

        var ws = wb.Worksheets.Add(AllocateSheetName(usedSheetNames, "Device Events"));

        ws.Cell(1, 1).Value = $"{location} — Device Events";
        ws.Cell(1, 1).Style.Font.Bold = true;
        ws.Cell(2, 1).Value = $"{startTime:MM-dd-yyyy HH:mm} to {endTime:MM-dd-yyyy HH:mm}";

        // Column layout: widen the time columns enough that a reader never has to
        // resize a column to see a timestamp.
        int evCol = 1;
        ws.Cell(4, evCol).Value = "Start (device clock)"; evCol++;
        ws.Cell(4, evCol).Value = "End (device clock)"; evCol++;
        ws.Cell(4, evCol).Value = "Duration"; evCol++;
        ws.Cell(4, evCol).Value = "Type"; evCol++;
        ws.Cell(4, evCol).Value = "Sensor"; evCol++;
        ws.Cell(4, evCol).Value = "Port"; evCol++;
        ws.Cell(4, evCol).Value = "Channel"; evCol++;
        ws.Cell(4, evCol).Value = "Reading"; evCol++;
        ws.Cell(4, evCol).Value = "Reviewed"; evCol++;
        ws.Cell(4, evCol).Value = "Hidden"; evCol++;
        ws.Cell(4, evCol).Value = "Reviewer"; evCol++;
        ws.Cell(4, evCol).Value = "Note"; evCol++;
        ws.Cell(4, evCol).Value = "Reviewed (server clock)"; // when the review happened, not when the alarm did
        for (int c = 1; c <= evCol; c++)
        {
            ws.Cell(4, c).Style.Font.Bold = true;
        }
        ws.Column(1).Width = 20;  // start
        ws.Column(2).Width = 20;  // end / ack time + " (TV2 ack)"
        ws.Column(3).Width = 12;  // duration
        ws.Column(4).Width = 22;  // type
        ws.Column(5).Width = 22;  // sensor
        ws.Column(8).Width = 14;  // reading ("98.54 °F")
        ws.Column(11).Width = 16; // reviewer — login id or "Name (login)"
        ws.Column(12).Width = 32; // note
        ws.Column(13).Width = 20; // reviewed at, server timestamp

        var devAlarms = TViewAlarmDatabase.Instance.GetDevice(deviceSerial);
        // When the device has no alarm record, the sheet keeps just its title and headers, and no
        // filter is added.
        if (devAlarms == null) return;

        // Build a unified list of all alarms in the time range.
        var allAlarms = new List<(DateTime Time, string AlarmLabel, string SensorName, int Port, string ChannelType, string Reading, TViewDBAlarm Alarm)>();

        foreach (var a in devAlarms.deviceAlarmList)
        {
            // Both ends of the range are inclusive. The same bounds are applied to device-level,
            // sensor-level and channel-level alarms.
            if (a.alarmTime < startTime || a.alarmTime > endTime) continue;
            allAlarms.Add((a.alarmTime, AlarmTypeShortName.ToFriendlyString(a.alarmType) ?? a.alarmType.ToString(), "", -1, "", "", a));
        }
        foreach (var sl in devAlarms.sensorList)
        {
            foreach (var a in sl.sensorAlarmList)
            {
                if (a.alarmTime < startTime || a.alarmTime > endTime) continue;
                allAlarms.Add((a.alarmTime, AlarmTypeShortName.ToFriendlyString(a.alarmType) ?? a.alarmType.ToString(), a.sensorName ?? "", a.portNumber, "", "", a));
            }
            foreach (var cl in sl.channelList)
            {
                foreach (var a in cl.alarmList)
                {
                    if (a.alarmTime < startTime || a.alarmTime > endTime) continue;
                    allAlarms.Add((a.alarmTime, AlarmTypeShortName.ToFriendlyString(a.alarmType) ?? a.alarmType.ToString(), a.sensorName ?? "", a.portNumber,
                        a.channelType.ToString(), a.FormattedReading(ShowsFahrenheit(a.sensorSerial, a.channelNumber)), a));
                }
            }
        }

        // Sorting by time is required: the pairing below assumes each TV1 is seen before the TV2
        // that ends it. OrderBy is stable, so alarms with equal times keep the order they were
        // collected in.
        var sortedEvents = allAlarms.OrderBy(x => x.Time).ToList();

        // Pair each TV1 (alarm active) with the TV2 that ended it. Rows carrying a
        // cycleId pair by that id; older rows without one pair by sensor and channel
        // in time order. A paired TV2 is folded into its TV1's row.
        // ackAtByUniqueId: TV1 uniqueID → (TV2 time, the TV2 alarm's type).
        var ackAtByUniqueId = new Dictionary<string, (DateTime, AlarmType)>();

        // TV1s that ended without a recorded TV2: superseded on their channel by a
        // later TV1, or their channel is no longer alarming.
        var endedUnknownIds = new HashSet<string>();

        // Rows not written on their own: paired TV2s, and TV1s repeating a cycleId
        // already seen.
        var claimedIds = new HashSet<string>();

        // cycleId → uniqueID of the first TV1 carrying it.
        var tv1CyclesById = new Dictionary<string, string>();
        // First pass over all events, in time order: the earliest TV1 carrying a given cycleId
        // owns it. Any later TV1 with the same cycleId goes into claimedIds, so it gets no row of
        // its own.
        foreach (var t in sortedEvents)
        {
            bool isTV1 = t.Alarm.alarmType == AlarmType.AlarmStart0 || t.Alarm.alarmType == AlarmType.AlarmStart1;
            if (isTV1 && t.Alarm is TViewDBChannelAlarmInstance tClaim &&
                !string.IsNullOrEmpty(tClaim.cycleId))
            {
                if (tv1CyclesById.ContainsKey(tClaim.cycleId))
                    claimedIds.Add(t.Alarm.uniqueID); // duplicate cycle id: tie-break
                else
                    tv1CyclesById[tClaim.cycleId] = t.Alarm.uniqueID;
            }
        }

        var unmatchedTV1ByChannel = new Dictionary<(string SensorSerial, int Channel), string>();
        foreach (var t in sortedEvents)
        {
            var alarm = t.Alarm;
            // Only channel alarms take part in pairing. Device-level and sensor-level rows are
            // always written on their own.
            if (!(alarm is TViewDBChannelAlarmInstance ch)) continue;
            var isTV1 = alarm.alarmType == AlarmType.AlarmStart0 || alarm.alarmType == AlarmType.AlarmStart1;
            var isTV2 = alarm.alarmType == AlarmType.AlarmEnd0 || alarm.alarmType == AlarmType.AlarmEnd1 || alarm.alarmType == AlarmType.UserEndedAlarm;
            if (!isTV1 && !isTV2) continue;

            if (!string.IsNullOrEmpty(ch.cycleId))
            {
                // A TV1 with a cycleId is already recorded in tv1CyclesById, so it needs no
                // channel slot. Keeping it out of unmatchedTV1ByChannel means it can never be
                // marked ended-unknown by the live-state check below.
                if (isTV1) continue; // paired when its TV2 arrives
                // A TV2 whose cycleId matches no TV1 in the range keeps its own row, for example
                // when its TV1 falls before startTime.
                if (tv1CyclesById.TryGetValue(ch.cycleId, out var parentId))
                {
                    // If two TV2s share a cycleId, the later one overwrites the end time here, but
                    // both are claimed. Only the last end time is shown.
                    ackAtByUniqueId[parentId] = (t.Time, alarm.alarmType);
                    claimedIds.Add(alarm.uniqueID);
                }
                continue;
            }

            // Legacy pair without a cycleId.
            var key = (ch.sensorSerial ?? "", ch.channelNumber);
            if (isTV1)
            {
                // A second TV1 on the same channel before any TV2 strands the first one. It is
                // marked ended with an unknown end, and the newer TV1 takes the slot.
                if (unmatchedTV1ByChannel.TryGetValue(key, out var stranded))
                    endedUnknownIds.Add(stranded);
                unmatchedTV1ByChannel[key] = alarm.uniqueID;
            }
            else
            {
                // A TV2 with no open TV1 on its channel, such as one whose TV1 is outside the
                // range, stays unclaimed and is written as its own row.
                if (!unmatchedTV1ByChannel.TryGetValue(key, out var tv1Id)) continue;
                unmatchedTV1ByChannel.Remove(key);
                ackAtByUniqueId[tv1Id] = (t.Time, alarm.alarmType);
                claimedIds.Add(alarm.uniqueID);
            }
        }

        // An unpaired TV1 whose channel is no longer in alarm or warning has ended;
        // it just has no recorded end.
        var dev = TViewDeviceDatabase.Instance.RetrieveDeviceInfoBySerial(deviceSerial);
        // Only TV1s still open after the whole range is scanned reach this point. If the device or
        // its sensor list can't be read, none of them is marked ended, so they show as "(in
        // progress)".
        if (dev?.Sensors != null)
        {
            foreach (var (channelKey, id) in unmatchedTV1ByChannel)
            {
                var (sen, chNum) = channelKey;
                var sensorState = dev.Sensors.FirstOrDefault(s => s.SerialNumber == sen)
                                             ?.Channels?.ElementAtOrDefault(chNum)?.channelAlarmState;
                // 4 = LowAlarm, 3 = HighAlarm
                if (sensorState != ChannelAlarmState.LowAlarm && sensorState != ChannelAlarmState.HighAlarm)
                    endedUnknownIds.Add(id);
            }
        }

        var displayNameByUserId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int evRow = 5;
        void WriteEvent((DateTime Time, string AlarmLabel, string SensorName, int Port, string ChannelType, string Reading, TViewDBAlarm Alarm) t)
        {
            // When a TV1 has a paired end, that end takes precedence over ended-unknown. A TV1 can
            // be in both sets when a later TV2 paired it after it was stranded.
            var (ackAt, ackAlarmType) = ackAtByUniqueId.TryGetValue(t.Alarm.uniqueID, out var a) ? ((DateTime?)a.Item1, (AlarmType?)a.Item2) : (null, null);
            bool endedUnknown = endedUnknownIds.Contains(t.Alarm.uniqueID);
            bool isTV1 = t.Alarm.alarmType == AlarmType.AlarmStart0 || t.Alarm.alarmType == AlarmType.AlarmStart1;

            int col = 1;
            ws.Cell(evRow, col).Value = t.Time.ToString("MM-dd-yyyy HH:mm:ss"); col++;
            // Every branch writes exactly two cells, End and Duration, so the columns from Type
            // onward stay aligned with the headers.
            if (ackAt != null)
            {
                var isTV2Clear = ackAlarmType == AlarmType.UserEndedAlarm;
                // The " (TV2 ack)" suffix is added only when the end came from a UserEndedAlarm. Ends
                // from AlarmEnd0 or AlarmEnd1 show just the time.
                ws.Cell(evRow, col).Value = ackAt.Value.ToString("MM-dd-yyyy HH:mm:ss") + (isTV2Clear ? " (TV2 ack)" : ""); col++;
                ws.Cell(evRow, col).Value = FormatCycleDuration(t.Time, ackAt.Value); col++;
            }
            else if (isTV1 && endedUnknown)
            {
                // The alarm is over, but no record says when it ended.
                ws.Cell(evRow, col).Value = "(ended, unknown)"; col++;
                ws.Cell(evRow, col).Value = ""; col++;
            }
            else if (isTV1)
            {
                ws.Cell(evRow, col).Value = "(in progress)"; col++;
                ws.Cell(evRow, col).Value = ""; col++;
            }
            else
            {
                ws.Cell(evRow, col).Value = ""; col++;
                ws.Cell(evRow, col).Value = ""; col++;
            }
            ws.Cell(evRow, col).Value = t.AlarmLabel; col++;
            ws.Cell(evRow, col).Value = t.SensorName; col++;
            // A Port of -1 marks a device-level alarm, which has no port, so the cell is left
            // blank instead of showing -1.
            if (t.Port >= 0) ws.Cell(evRow, col).Value = t.Port; else ws.Cell(evRow, col).Value = ""; col++;
            ws.Cell(evRow, col).Value = t.ChannelType; col++;
            ws.Cell(evRow, col).Value = t.Reading; col++;
            ws.Cell(evRow, col).Value = t.Alarm.acknowledged ? "Yes" : "No"; col++;
            ws.Cell(evRow, col).Value = t.Alarm.hidden ? "Yes" : "No"; col++;
            ws.Cell(evRow, col).Value = PersonLabel(t.Alarm.lastReviewedBy, displayNameByUserId); col++;
            ws.Cell(evRow, col).Value = t.Alarm.comment ?? ""; col++;
            // DateTime.MinValue stands for "never reviewed", so the cell is left blank.
            ws.Cell(evRow, col).Value = t.Alarm.lastReviewedAt > DateTime.MinValue ? t.Alarm.lastReviewedAt.ToString("MM-dd-yyyy HH:mm:ss") : "";
            evRow++;

            // Off the main row: the prior notes this row's comment replaced.
            if (t.Alarm.commentHistory != null && t.Alarm.commentHistory.Count > 1)
            {
                // The newest entry is skipped because it is taken to be the note already on the
                // main row. The older notes follow, newest first, one row each, filling only
                // columns 11 to 13.
                foreach (var rev in t.Alarm.commentHistory.OrderByDescending(x => x.setAt).Skip(1))
                {
                    ws.Cell(evRow, 11).Value = PersonLabel(rev.setBy, displayNameByUserId);
                    ws.Cell(evRow, 12).Value = rev.comment ?? "";
                    ws.Cell(evRow, 13).Value = rev.setAt.ToString("MM-dd-yyyy HH:mm:ss");
                    evRow++;
                }
            }
        }

        // Every row carries the opening timestamp and precomputed duration, so no sort
        // order is "correct" for the whole sheet — the AutoFilter below is what lets a
        // reader re-sort by reviewer, sensor, or duration.
        foreach (var t in sortedEvents)
        {
            if (claimedIds.Contains(t.Alarm.uniqueID)) continue; // folded into its TV1's row
            WriteEvent(t);
        }

        // The filter is added only when at least one row was written. Its range includes history
        // rows, so filtering can separate them from their parent row.
        if (evRow > 5)
            ws.Range(4, 1, evRow - 1, evCol).SetAutoFilter();
    }
}
