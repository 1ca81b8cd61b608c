/*
 * Renders the export page at /export by building its render tree by hand, and lets a user pull one
 * device's sensor data into an Excel workbook or open the same selection in a chart. On start it
 * loads the devices the user may see. Picking a device rebuilds the sensor checkboxes and resets
 * the time range to the last day on that device's own clock. The form fields are bound straight to
 * private fields, which the export and chart handlers read when a button is clicked. An export
 * builds one request per ticked sensor plus a provenance record, creates the workbook off the
 * render context, sends it to the browser and writes an audit entry.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using TViewService.Auth;
using TViewService.Services;

namespace TViewService.Components.Pages;

[Route("/export")]
public class DataExport : ComponentBase
{
    /// <summary>
    /// Used both to format the datetime-local value and to parse it back, with the invariant
    /// culture, so the text round-trips the same whatever the server culture is. It carries seconds
    /// but no fractional part.
    /// </summary>
    private const string DateTimeInputFormat = "yyyy-MM-ddTHH:mm:ss";

    [Inject]
    private NavigationManager NavigationManager { get; set; } = default!;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    [Inject]
    private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;

    [Inject]
    private DeviceManagementService DeviceMgr { get; set; } = default!;

    [Inject]
    private DataExportService ExportSvc { get; set; } = default!;

    /// <summary>
    /// Must be cascaded by an enclosing authentication state component, because both
    /// OnInitializedAsync and ExportExcel await it with the null-forgiving operator.
    /// </summary>
    [CascadingParameter]
    private Task<AuthenticationState>? AuthState { get; set; }

    /// <summary>
    /// Holds only the devices this user may see, and OnDeviceChanged refuses any serial that is not
    /// in it.
    /// </summary>
    private List<TViewDBDeviceInfo> devices = new List<TViewDBDeviceInfo>();
    /// <summary>
    /// While null, only the device picker is rendered, so every handler below it may assume a
    /// device is chosen.
    /// </summary>
    private TViewDBDeviceInfo? selectedDevice;
    /// <summary>
    /// Starts on the server clock; SetRange(1) replaces both ends with device-clock values once a
    /// device with a sensor list is picked.
    /// </summary>
    private DateTime startTime = DateTime.Now.AddDays(-1);
    private DateTime endTime = DateTime.Now;
    private TempUnit exportTempUnit = TempUnit.Follow;
    private PressureUnit exportPressureUnit = PressureUnit.Follow;
    private bool includeDeviceEvents = true;
    /// <summary>
    /// Rebuilt from scratch on each device change; the checkboxes flip Selected in place.
    /// </summary>
    private List<SensorOption> sensorOptions = new List<SensorOption>();
    /// <summary>
    /// True while a workbook is being built; it disables both action buttons and changes the export
    /// button's label.
    /// </summary>
    private bool isExporting;
    private string? error;

    /// <summary>
    /// Sequence numbers are fixed literals tied to each call's place in the code, not to loop
    /// passes, so the renderer can diff rebuilt trees. Keep them unique and increasing when adding
    /// elements.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "TView — Data Export")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.AddMarkupContent(4, "<h1>Data Export</h1>\n\n");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "form-card");

        // Device picker
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "form-group");
        builder.AddMarkupContent(9, "<label>Device</label>\n        ");
        builder.OpenElement(10, "select");
        builder.AddAttribute(11, "class", "form-input");
        // The select has no bound value attribute, so the browser keeps its own displayed choice
        // and only the change event reaches the component.
        builder.AddAttribute(12, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnDeviceChanged));
        builder.OpenElement(13, "option");
        // The empty value makes OnDeviceChanged clear the selection.
        builder.AddAttribute(14, "value");
        builder.AddContent(15, "Select a device...");
        builder.CloseElement();
        foreach (var device in devices)
        {
            builder.OpenElement(16, "option");
            builder.AddAttribute(17, "value", device.SerialNumber);
            builder.AddContent(18, device.DeviceName);
            builder.AddContent(19, " (");
            builder.AddContent(20, device.SerialNumber);
            builder.AddContent(21, ")");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        if (selectedDevice != null)
        {
            // Range inputs
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "form-row");

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "form-group");
            builder.AddMarkupContent(26, "<label>Start (device clock)</label>\n                ");
            builder.OpenElement(27, "input");
            builder.AddAttribute(28, "type", "datetime-local");
            builder.AddAttribute(29, "class", "form-input");
            builder.AddAttribute(30, "value", BindConverter.FormatValue(startTime, DateTimeInputFormat, CultureInfo.InvariantCulture));
            // The binder parses the input's text with the same format and culture used to write it
            // and assigns the result to startTime.
            builder.AddAttribute(31, "onchange", EventCallback.Factory.CreateBinder(this,
                value => startTime = value, startTime, DateTimeInputFormat, CultureInfo.InvariantCulture));
            // Marks the onchange binder as the updater of "value", so the renderer treats the
            // browser's new text as the current value during diffing.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(32, "\n            ");

            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "form-group");
            builder.AddMarkupContent(35, "<label>End (device clock)</label>\n                ");
            builder.OpenElement(36, "input");
            builder.AddAttribute(37, "type", "datetime-local");
            builder.AddAttribute(38, "class", "form-input");
            builder.AddAttribute(39, "value", BindConverter.FormatValue(endTime, DateTimeInputFormat, CultureInfo.InvariantCulture));
            builder.AddAttribute(40, "onchange", EventCallback.Factory.CreateBinder(this,
                value => endTime = value, endTime, DateTimeInputFormat, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(41, "span");
            builder.AddAttribute(42, "class", "form-hint");
            builder.AddContent(43, DeviceClockHint());
            builder.CloseElement();

            // Quick range buttons
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "quick-buttons");
            builder.OpenElement(46, "button");
            builder.AddAttribute(47, "class", "btn-secondary");
            // Only this button works in hours; the others go through SetRange in whole days.
            builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetRangeHours(1)));
            builder.AddContent(49, "Last Hour");
            builder.CloseElement();
            builder.AddMarkupContent(50, "\n            ");
            builder.OpenElement(51, "button");
            builder.AddAttribute(52, "class", "btn-secondary");
            builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetRange(1)));
            builder.AddContent(54, "Last Day");
            builder.CloseElement();
            builder.AddMarkupContent(55, "\n            ");
            builder.OpenElement(56, "button");
            builder.AddAttribute(57, "class", "btn-secondary");
            builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetRange(7)));
            builder.AddContent(59, "Last 7 Days");
            builder.CloseElement();
            builder.AddMarkupContent(60, "\n            ");
            builder.OpenElement(61, "button");
            builder.AddAttribute(62, "class", "btn-secondary");
            builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetRange(30)));
            builder.AddContent(64, "Last 30 Days");
            builder.CloseElement();
            builder.CloseElement();

            // Sensor checkboxes
            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", "form-group");
            builder.AddMarkupContent(67, "<label>Sensors</label>");
            foreach (var sensor in sensorOptions)
            {
                builder.OpenElement(68, "label");
                builder.AddAttribute(69, "class", "checkbox-label");
                builder.OpenElement(70, "input");
                builder.AddAttribute(71, "type", "checkbox");
                builder.AddAttribute(72, "checked", BindConverter.FormatValue(sensor.Selected, (CultureInfo?)null));
                // In C# each foreach pass gets a new sensor variable, so each checkbox's lambda
                // writes to its own option.
                builder.AddAttribute(73, "onchange", EventCallback.Factory.CreateBinder(this,
                    value => sensor.Selected = value, sensor.Selected, (CultureInfo?)null));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.AddMarkupContent(74, "\n                    Port ");
                builder.AddContent(75, sensor.PortNumber);
                builder.AddContent(76, " - ");
                builder.AddContent(77, sensor.SensorName);
                builder.AddContent(78, " (");
                builder.AddContent(79, sensor.SensorSerial);
                builder.AddMarkupContent(80, ")\n");
                foreach (var channelType in sensor.ChannelTypes)
                {
                    builder.OpenElement(81, "span");
                    builder.AddAttribute(82, "class", "channel-badge");
                    builder.AddContent(83, channelType);
                    builder.CloseElement();
                }
                // Removed sensors are still listed and are ticked by default like the rest; only
                // this note sets them apart.
                if (sensor.RemovedAt.HasValue)
                {
                    builder.OpenElement(84, "span");
                    builder.AddAttribute(85, "style", "color:#777; font-style:italic; margin-left:0.5em;");
                    builder.AddMarkupContent(86, "\n                            removed ");
                    // The month abbreviation follows the current culture.
                    builder.AddContent(87, sensor.RemovedAt.Value.ToString("MMM d, yyyy HH:mm"));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();

            // Device events option
            builder.OpenElement(88, "div");
            builder.AddAttribute(89, "class", "form-group");
            builder.OpenElement(90, "label");
            builder.AddAttribute(91, "class", "checkbox-label");
            builder.OpenElement(92, "input");
            builder.AddAttribute(93, "type", "checkbox");
            builder.AddAttribute(94, "checked", BindConverter.FormatValue(includeDeviceEvents, (CultureInfo?)null));
            builder.AddAttribute(95, "onchange", EventCallback.Factory.CreateBinder(this,
                value => includeDeviceEvents = value, includeDeviceEvents, (CultureInfo?)null));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(96, "\n                Include Device Events sheet (alarm history for the selected range)\n            ");
            builder.CloseElement();
            builder.CloseElement();

            // Unit choices
            builder.OpenElement(97, "div");
            builder.AddAttribute(98, "class", "form-row");

            builder.OpenElement(99, "div");
            builder.AddAttribute(100, "class", "form-group");
            builder.AddAttribute(101, "style", "flex:1;");
            builder.AddMarkupContent(102, "<label>Temperature unit</label>\n                ");
            builder.OpenElement(103, "select");
            builder.AddAttribute(104, "class", "form-input");
            builder.AddAttribute(105, "value", BindConverter.FormatValue(exportTempUnit, (CultureInfo?)null));
            // The binder parses the chosen option's value into TempUnit by member name, so these
            // option values must match the enum names.
            builder.AddAttribute(106, "onchange", EventCallback.Factory.CreateBinder<TempUnit>(this,
                value => exportTempUnit = value, exportTempUnit, (CultureInfo?)null));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(107, "option");
            builder.AddAttribute(108, "value", "Follow");
            builder.AddContent(109, "Follow device");
            builder.CloseElement();
            builder.AddMarkupContent(110, "\n                    ");
            builder.OpenElement(111, "option");
            builder.AddAttribute(112, "value", "F");
            builder.AddContent(113, "°F");
            builder.CloseElement();
            builder.AddMarkupContent(114, "\n                    ");
            builder.OpenElement(115, "option");
            builder.AddAttribute(116, "value", "C");
            builder.AddContent(117, "°C");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(118, "\n            ");

            builder.OpenElement(119, "div");
            builder.AddAttribute(120, "class", "form-group");
            builder.AddAttribute(121, "style", "flex:1;");
            builder.AddMarkupContent(122, "<label>Pressure unit</label>\n                ");
            builder.OpenElement(123, "select");
            builder.AddAttribute(124, "class", "form-input");
            builder.AddAttribute(125, "value", BindConverter.FormatValue(exportPressureUnit, (CultureInfo?)null));
            // Same by-name parsing as the temperature select, this time into PressureUnit.
            builder.AddAttribute(126, "onchange", EventCallback.Factory.CreateBinder<PressureUnit>(this,
                value => exportPressureUnit = value, exportPressureUnit, (CultureInfo?)null));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(127, "option");
            builder.AddAttribute(128, "value", "Follow");
            builder.AddContent(129, "Follow device");
            builder.CloseElement();
            builder.AddMarkupContent(130, "\n                    ");
            builder.OpenElement(131, "option");
            builder.AddAttribute(132, "value", "inH2O");
            builder.AddContent(133, "inH2O");
            builder.CloseElement();
            builder.AddMarkupContent(134, "\n                    ");
            builder.OpenElement(135, "option");
            builder.AddAttribute(136, "value", "hPa");
            builder.AddContent(137, "hPa");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            // Errors appear only while a device is selected, since this block sits inside the
            // selectedDevice check.
            if (!string.IsNullOrEmpty(error))
            {
                builder.OpenElement(138, "div");
                builder.AddAttribute(139, "class", "login-error");
                builder.AddContent(140, error);
                builder.CloseElement();
            }

            // Actions
            builder.OpenElement(141, "div");
            builder.AddAttribute(142, "class", "form-actions");
            builder.OpenElement(143, "button");
            builder.AddAttribute(144, "class", "btn-primary btn-sm");
            builder.AddAttribute(145, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportExcel));
            // Disabling the button while exporting stops a second click from starting another
            // export over the first.
            builder.AddAttribute(146, "disabled", isExporting);
            builder.AddContent(147, isExporting ? "Generating..." : "Download Excel");
            builder.CloseElement();
            builder.AddMarkupContent(148, "\n            ");
            builder.OpenElement(149, "button");
            builder.AddAttribute(150, "class", "btn-secondary");
            builder.AddAttribute(151, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ViewChart));
            builder.AddAttribute(152, "disabled", isExporting);
            builder.AddMarkupContent(153, "\n                View Chart\n            ");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Loads the device list once when the component starts; nothing reloads it later.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        var auth = await AuthState!;
        // A missing user gives null, and the "== true" comparison turns that into non-admin.
        var isAdmin = auth.User?.IsInRole("Admin") == true;

        // Non-admins see only their assigned devices. Admins see everything.
        var allDevices = DeviceMgr.GetAllDevices();
        if (isAdmin)
        {
            devices = allDevices;
        }
        else
        {
            // This cast assumes the registered provider is TViewAuthStateProvider; any other
            // provider throws InvalidCastException here.
            var authProvider = (TViewAuthStateProvider)AuthStateProvider;
            var userId = await authProvider.GetUniqueIdAsync();
            var scope = DeviceMgr.GetVisibleDeviceScope(userId, isAdmin: false);
            // A null scope means no restriction, so the user gets every device; otherwise only
            // devices whose serial is in the scope remain.
            devices = scope == null ? allDevices
                : allDevices.Where(d => scope.Contains(d.SerialNumber)).ToList();
        }
    }

    /// <summary>
    /// Handles a device pick: checks it, loads the device, builds the sensor choices and sets the
    /// default range.
    /// </summary>
    private void OnDeviceChanged(ChangeEventArgs e)
    {
        var serial = e.Value?.ToString();
        // The serial is first checked against the user's own list, so a value injected into the
        // select cannot pick a hidden device. The device itself is then fetched again from
        // DeviceMgr instead of taken from the list.
        selectedDevice = string.IsNullOrEmpty(serial) || !devices.Any(d => d.SerialNumber == serial)
            ? null
            : DeviceMgr.GetDevice(serial);

        // Cleared even when the selection becomes null, so no stale sensors from the previous
        // device survive.
        sensorOptions.Clear();
        // When the device has no sensor list, the range keeps its previous values, because
        // SetRange runs only inside this block.
        if (selectedDevice?.Sensors != null)
        {
            foreach (var sensor in selectedDevice.Sensors)
            {
                // Every sensor starts ticked. A null channel list becomes an empty badge list.
                sensorOptions.Add(new SensorOption
                {
                    SensorSerial = sensor.SerialNumber,
                    SensorName = sensor.SensorName,
                    PortNumber = sensor.PortNumber,
                    ChannelTypes = sensor.Channels?.Select(c => c.ChannelType.ToString()).ToList() ?? new List<string>(),
                    RemovedAt = sensor.RemovedAt,
                    Selected = true
                });
            }

            SetRange(1); // default range: last day, in the device's own clock.
        }
    }

    /// <summary>The device's current clock - the clock its records are stamped in. Not the server's,
    /// since a device clock can drift by hours.</summary>
    private DateTime DeviceNow() =>
        DeviceClock.Now(selectedDevice?.SerialNumber);

    /// <summary>
    /// Sets the range in whole days, ending at the device's current time. If the device clock reads
    /// 14:00, SetRange(7) gives an end of 14:00 and a start of 14:00 seven days earlier.
    /// </summary>
    private void SetRange(int days)
    {
        endTime = DeviceNow();
        startTime = endTime.AddDays(-days);
    }

    /// <summary>
    /// Same as SetRange but counts back in hours; SetRangeHours(1) with a device clock at 14:00
    /// gives 13:00 to 14:00.
    /// </summary>
    private void SetRangeHours(int hours)
    {
        endTime = DeviceNow();
        startTime = endTime.AddHours(-hours);
    }

    /// <summary>Says outright that these are device-clock times and where that clock currently
    /// stands - operators otherwise assume they're looking at their own clock.</summary>
    private string DeviceClockHint()
    {
        // A null offset means no offset is known for this device, and the generic sentence is
        // used.
        var offset = DeviceClock.Offset(selectedDevice?.SerialNumber);
        if (offset == null)
        {
            return "Times are in this device's own clock.";
        }

        // Duration drops the sign, so a device ahead or behind by under a minute is reported as
        // matching.
        var skew = offset.Value.Duration();
        if (skew < TimeSpan.FromMinutes(1))
        {
            return "Times are in this device's own clock, which matches this server's.";
        }

        // Hours are truncated from the total, so a skew longer than a day shows as, say, 26 h;
        // minutes are the 0–59 part. An offset of -2:05 gives "2 h 5 min" and "behind", while
        // +0:45 gives "45 min" and "ahead of".
        var offBy = skew.TotalHours >= 1
            ? $"{(int)skew.TotalHours} h {skew.Minutes} min"
            : $"{skew.Minutes} min";
        // The ":t" format prints the device's current time in the current culture's short time
        // pattern.
        return $"Times are in this device's own clock, which reads {DeviceNow():t}, " +
            $"{offBy} {(offset.Value < TimeSpan.Zero ? "behind" : "ahead of")} this server.";
    }

    /// <summary>
    /// Checks the sensor choice, builds the requests and provenance, creates the workbook and
    /// downloads it. Every failure ends up in the error field.
    /// </summary>
    private async Task ExportExcel()
    {
        error = null;
        var selectedSensors = sensorOptions.Where(s => s.Selected).ToList();

        if (selectedSensors.Count == 0)
        {
            error = "Select at least one sensor.";
            return;
        }

        // StateHasChanged renders the disabled "Generating..." button now, before the first await
        // gives control back.
        isExporting = true;
        StateHasChanged();

        // The picker stays live while the workbook is built, so the device and range are taken now.
        var device = selectedDevice!;
        var (start, end) = (startTime, endTime);
        try
        {
            // One request per ticked sensor, all sharing the start and end taken above.
            var requests = selectedSensors.Select(s => new SensorExportRequest
            {
                SensorSerial = s.SensorSerial,
                SensorName = s.SensorName,
                PortNumber = s.PortNumber,
                StartTime = start,
                EndTime = end
            }).ToList();

            var authState = await AuthState!;
            var login = authState.User?.Identity?.Name;
            // The display name is null when no user record matches the login; the provenance
            // stores it as is.
            var exporterName = TViewUserDatabase.Instance.GetUserByUserId(login)?.Name;

            // The same ExportId goes into the workbook's provenance and into the audit entry
            // below, so a file can be traced to its log line.
            var provenance = new ExportProvenance
            {
                ExportId = ExportProvenance.NewExportId(),
                ExportedByLogin = login,
                ExportedByName = exporterName,
                ExportedAt = DateTimeOffset.Now,
                DeviceName = device.DeviceName,
                DeviceSerial = device.SerialNumber,
                DeviceLocation = device.Location,
                RangeStart = start,
                RangeEnd = end,
                DeviceClockOffset = DeviceClock.Offset(device.SerialNumber),
                TempUnit = UnitLabel(exportTempUnit.ToString()),
                PressureUnit = UnitLabel(exportPressureUnit.ToString()),
            };

            // Task.Run moves workbook generation off the component's synchronization context so
            // the circuit stays responsive; the result is awaited back here.
            var excel = await Task.Run(() => ExportSvc.GenerateExcel(
                device.SerialNumber,
                device.DeviceName,
                requests,
                exportTempUnit,
                exportPressureUnit,
                includeDeviceEvents,
                start,
                end,
                provenance));

            // An empty byte array means no data in range; no file is sent and no audit entry is
            // written.
            if (excel.Length > 0)
            {
                // Dates use day-month-two-digit-year from the snapshot range, so two exports of
                // the same device and days get the same file name.
                var fileName = $"{device.DeviceName} {start:dd-MM-yy} to {end:dd-MM-yy}.xlsx";
                await DownloadFile(fileName, excel,
                    "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");

                // Written only after the browser download call returns without throwing.
                AuditLog.Instance.Record(login, "export.excel",
                    $"{device.DeviceName} ({device.SerialNumber})",
                    $"{provenance.ExportId}; {start:yyyy-MM-dd HH:mm} to {end:yyyy-MM-dd HH:mm} (device clock); {requests.Count} sensor(s){(includeDeviceEvents ? " + Device Events" : "")}");
            }
            else
            {
                error = "No data found for the selected range.";
            }
        }
        catch (Exception ex)
        {
            // Any exception, from generation, interop or auditing, becomes a message on the form
            // instead of breaking the circuit.
            error = "Export failed: " + ex.Message;
        }

        // This line runs after both the success and the catch path, so the buttons come back. The
        // event callback re-renders once this task ends.
        isExporting = false;
    }

    /// <summary>The report's unit choice as it should read off a third party's spreadsheet: either
    /// the actual main-unit setting, or - when "Follow device" is chosen - a note that says so.</summary>
    private static string UnitLabel(string unit) => unit == "Follow" ? "Follow device" : unit;

    /// <summary>
    /// Sends the current selection to the chart page instead of building a file; it does not check
    /// or change isExporting.
    /// </summary>
    private void ViewChart()
    {
        error = null;
        var selectedSensors = sensorOptions.Where(s => s.Selected).ToList();

        if (selectedSensors.Count == 0)
        {
            error = "Select at least one sensor.";
            return;
        }

        var serial = selectedDevice!.SerialNumber;
        // Sensor serials are joined with commas and are not escaped, unlike the times.
        var sensorParam = string.Join(",", selectedSensors.Select(s => s.SensorSerial));
        // The "o" format writes an offset only for Local or Utc kinds, so the chart receives the
        // device-clock times exactly as the form holds them. Escaped, since a query decodes an
        // offset's "+" as a space.
        var url = $"/chart/{serial}?sensors={sensorParam}&start={Uri.EscapeDataString(startTime.ToString("o"))}&end={Uri.EscapeDataString(endTime.ToString("o"))}&from=export";

        // The query's "from=export" parameter is passed to the chart page along with the sensors
        // and range.
        NavigationManager.NavigateTo(url);
    }

    /// <summary>
    /// Converts the bytes to a base64 string, since they cross JS interop as text, and hands them
    /// to the JavaScript function named "downloadFile" with the name and content type.
    /// </summary>
    private async Task DownloadFile(string fileName, byte[] data, string contentType)
    {
        var base64 = Convert.ToBase64String(data);
        await JS.InvokeVoidAsync("downloadFile", fileName, base64, contentType);
    }

    /// <summary>
    /// Per-sensor form state shown as a checkbox row; built in OnDeviceChanged and read by both
    /// action handlers.
    /// </summary>
    private class SensorOption
    {
        public string SensorSerial { get; set; }
        public string SensorName { get; set; }
        public int PortNumber { get; set; }
        public DateTime? RemovedAt { get; set; }
        /// <summary>
        /// Starts true for every sensor when a device is picked, and each checkbox changes it.
        /// </summary>
        public bool Selected { get; set; }
        public List<string> ChannelTypes { get; set; }
    }
}
