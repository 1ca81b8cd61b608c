/*
 * Builds a time-series chart page for one device: it reads the stored samples for the sensors
 * named in the query and converts them to display units. It turns them into SVG polyline
 * coordinates, gap bridges, alarm-limit shading, pinned limit labels and alarm event markers.
 * OnParametersSetAsync works out the time window, either a rolling duration ending at the device
 * clock or explicit start/end values, and calls LoadChartData, which builds the chart data on the
 * thread pool. OnAfterRenderAsync then passes each chart's hover points and gap ranges to a
 * JavaScript crosshair. Monitor events re-roll a rolling window and reload it when a download ends
 * or samples are stored. Every coordinate is computed from the shared plot-geometry constants.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.JSInterop;
using TViewService.Auth;
using TViewService.Logging;
using TViewService.Services;
using Microsoft.Extensions.Logging;

namespace TViewService.Components.Pages;

using Microsoft.AspNetCore.Components;

[Route("/chart/{DeviceSerial}")]
public partial class SensorChart : ComponentBase, IDisposable
{
    /// <summary>
    /// Static, so one logger serves every instance of the page.
    /// </summary>
    private static readonly ILogger _log = TViewLog.CreateLogger<SensorChart>();

    // An alarm limit can be configured past what its sensor could ever read;
    // such limits are neither drawn nor used for axis scaling, and are warned
    // about once each.
    private static readonly ConcurrentDictionary<string, byte> _warnedLimits = new();

    /// <summary>True when the alarm limit is attainable by the channel's hardware range (see
    /// <see cref="TViewDownloadThread.IsImplausibleReading"/>); warns once per device/sensor/channel/limit.</summary>
    private bool IsPlausibleLimit(TViewDBChannelInfo? chInfo, double limit, string sensorSerial, int channel)
    {
        // With no channel info there is no range to test against, so the limit counts as
        // plausible; otherwise the download thread's reading test decides.
        if (chInfo == null || !TViewDownloadThread.IsImplausibleReading(chInfo, limit))
            return true;

        // The key spans device, sensor, channel and limit value, so each distinct out-of-range
        // limit is logged once across all page instances and reloads; nothing shown removes
        // entries.
        var key = $"{DeviceSerial}/{sensorSerial}/{channel}/{limit}";
        // TryAdd succeeds only for the first caller that inserts the key, even when several loads
        // run at once, so only that call logs.
        if (_warnedLimits.TryAdd(key, 0))
            _log.LogWarning(
                "Chart {Device} sensor {Sensor} ch{Ch}: alarm limit {Limit} is outside range {Min}..{Max}; not drawn and not used for axis scaling",
                DeviceSerial, sensorSerial, channel, limit, chInfo.RangeMin, chInfo.RangeMax);
        // Every call for an implausible limit returns false, whether or not it logged.
        return false;
    }

    /// <summary>
    /// Route value from /chart/{DeviceSerial}; it is empty until the router sets it.
    /// </summary>
    [Parameter] public string DeviceSerial { get; set; } = "";
    /// <summary>
    /// Comma-separated sensor serial numbers; empty entries are dropped wherever this value is
    /// split.
    /// </summary>
    [SupplyParameterFromQuery(Name = "sensors")] public string? SensorSerials { get; set; }
    /// <summary>
    /// Rolling duration such as "6h"; when it parses, StartStr and EndStr are ignored.
    /// </summary>
    [SupplyParameterFromQuery(Name = "duration")] public string? DurationStr { get; set; }
    /// <summary>
    /// Window bounds, read with DateTime.TryParse only when no valid duration is given.
    /// </summary>
    [SupplyParameterFromQuery(Name = "start")] public string? StartStr { get; set; }
    [SupplyParameterFromQuery(Name = "end")] public string? EndStr { get; set; }

    /// <summary>
    /// The framework sets injected services before OnInitializedAsync runs, which is why they are
    /// initialised with default!.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
    /// <summary>
    /// Raises OnChange and OnSamplesStored, which this page subscribes to for live refresh; Dispose
    /// detaches both handlers.
    /// </summary>
    [Inject] private DeviceMonitorService Monitor { get; set; } = default!;
    [Inject] private DeviceManagementService DeviceMgr { get; set; } = default!;
    [Inject] private DataExportService ExportSvc { get; set; } = default!;

    /// <summary>
    /// Set in LoadChartData to the device name, or to the serial when the device manager has no
    /// such device.
    /// </summary>
    private string deviceLocation = "";
    /// <summary>
    /// Placeholder until OnInitializedAsync reads the user's unit preferences.
    /// </summary>
    private TempUnit userTempUnit = TempUnit.F;
    private PressureUnit userPressureUnit;
    /// <summary>
    /// True from the start of LoadChartData until its data is built; OnAfterRenderAsync makes no
    /// script calls while it is set.
    /// </summary>
    private bool isLoading = true;
    /// <summary>
    /// Replaced with a new list on each load instead of being mutated, so a render during loading
    /// sees an empty list rather than partial data.
    /// </summary>
    private List<ChartSensorData> chartSensors = new();
    /// <summary>
    /// Window bounds used by every X mapping; for rolling windows they are device-clock times.
    /// </summary>
    private DateTime startTime;
    private DateTime endTime;

    // Plot geometry shared by LoadChartData and the axis-tick generators so
    // changing the plot size cannot silently misplace the grid lines.
    private const int SvgWidth = 900, SvgHeight = 260;
    /// <summary>
    /// Plot area inside the SVG: X runs from 60 to 856 (796 wide) and Y from 10 to 210 (200 tall).
    /// Y grows downward, so larger values map nearer PlotTop.
    /// </summary>
    private const int PlotLeft = 60, PlotRight = 856, PlotTop = 10, PlotBottom = 210;
    private static int PlotWidth => PlotRight - PlotLeft;
    private static int PlotHeight => PlotBottom - PlotTop;

    /// <summary>
    /// Mirrors the device's ActiveDownload flag; a change from true to false in
    /// HandleSyncStateChange triggers a reload.
    /// </summary>
    private bool deviceSyncing;
    private const string BridgeOpacity = "0.18";

    /// <summary>
    /// Cascading authentication state, awaited once in OnInitializedAsync.
    /// </summary>
    [CascadingParameter]
    private Task<AuthenticationState>? AuthState { get; set; }

    protected override async Task OnInitializedAsync()
    {
        // The cast throws unless the registered provider is a TViewAuthStateProvider; that type
        // supplies the unit preferences and the user's unique id.
        var authProvider = (TViewAuthStateProvider)AuthStateProvider;
        userTempUnit = await authProvider.GetTempUnitAsync();
        userPressureUnit = await authProvider.GetPressureUnitAsync();

        var authState = await AuthState!;
        var user = authState.User;
        var isAuthenticated = user?.Identity?.IsAuthenticated ?? false;
        // Anonymous users and admins leave restrictedUid null, so no per-device visibility check
        // is made for them here or in OnParametersSetAsync.
        var isAdmin = isAuthenticated && (user?.IsInRole("Admin") ?? false);

        if (isAuthenticated && !isAdmin)
        {
            // Kept so OnParametersSetAsync can check again when the route switches to another
            // device without the component being recreated.
            restrictedUid = await authProvider.GetUniqueIdAsync();
            if (!DeviceMgr.CanUserSeeDevice(restrictedUid, false, DeviceSerial))
            {
                // Returning here skips the event subscriptions, so a refused user gets no live
                // refreshes while the navigation completes.
                Nav.NavigateTo("/", false);
                return;
            }
        }

        // Undone in Dispose; otherwise the monitor would keep calling into a page that is gone and
        // keep it reachable.
        Monitor.OnChange += HandleSyncStateChange;
        Monitor.OnSamplesStored += HandleSamplesStored;
    }

    // Reload only when the device or the query text actually changes (auto-refresh
    // re-renders with the same query values).
    private string? _lastQueryKey;
    // A signed-in non-admin's unique id; each parameter pass checks the device against it.
    private string? restrictedUid;

    protected override async Task OnParametersSetAsync()
    {
        // Nothing is loaded for a device the user may not see (after a refused check above, or
        // another device's address).
        if (restrictedUid != null && !DeviceMgr.CanUserSeeDevice(restrictedUid, false, DeviceSerial))
            return;
        // Only the route value and the four data-bearing query values make up the key. For example
        // "D1|1d|||S1,S2": a change to the from parameter alone leaves the key unchanged and
        // causes no reload.
        var key = $"{DeviceSerial}|{DurationStr}|{StartStr}|{EndStr}|{SensorSerials}";
        if (key == _lastQueryKey)
            return;
        // Set before the await, so a parameter pass with the same values that arrives during the
        // load returns early instead of starting a second load.
        _lastQueryKey = key;

        // Rolling windows are relative to the device clock: the device
        // mirror's timestamps are device-clock time, so basing the window on
        // DateTime.Now would shift it by the device's clock skew.
        rollingSpan = TryParseDuration(DurationStr);
        // For example, duration "1d" gives a 24-hour window that ends at the device's current
        // clock time.
        if (rollingSpan is { } span)
        {
            endTime = DeviceClock.Now(DeviceSerial);
            startTime = endTime - span;
        }
        else
        {
            // A missing or unparsable value sets the field to DateTime.MinValue. If both fail, the
            // window has zero width and the zero-span guards in LoadChartData and GenerateXTicks
            // apply.
            DateTime.TryParse(StartStr, out startTime);
            DateTime.TryParse(EndStr, out endTime);
        }

        // Loads with the window just computed; LoadChartData reads startTime and endTime from the
        // fields.
        await LoadChartData();
    }

    // Set when the page URL uses a rolling duration (e.g. "1d", "6h", "30m");
    // the window is re-rolled whenever new samples arrive for the device.
    private TimeSpan? rollingSpan;

    /// <summary>
    /// OnChange can fire on any thread, so all the work is marshalled onto the renderer with
    /// InvokeAsync; the returned task is discarded.
    /// </summary>
    private void HandleSyncStateChange()
    {
        _ = InvokeAsync(async () =>
        {
            var tracked = DeviceMgr.GetDevice(DeviceSerial);
            var isDownloading = tracked?.ActiveDownload == true;
            // OnChange is not tied to this device, so if this device's download state has not
            // changed there is nothing to do.
            if (isDownloading == deviceSyncing)
                return;

            // Only the downloading-to-idle edge reloads data; the idle-to-downloading edge just
            // re-renders to show the syncing state.
            var syncFinished = deviceSyncing && !isDownloading;
            deviceSyncing = isDownloading;

            StateHasChanged();
            // A window given by start and end values is only re-rendered, because finished
            // downloads cannot add samples the user asked to see rolled in.
            if (syncFinished && rollingSpan is { } span)
            {
                // New samples just hit the store; refresh bypasses the sample
                // mirror throttle, then redraw.
                lastSampleRefresh = DateTime.MinValue;
                // The window is re-rolled to the device's clock before reloading, so newly stored
                // samples fall inside it.
                endTime = DeviceClock.Now(DeviceSerial);
                startTime = endTime - span;
                await LoadChartData();
                // The earlier StateHasChanged shows the new sync state; this one draws the
                // reloaded data.
                StateHasChanged();
            }
        });
    }

    // Samples can also land while the device is not flagged as downloading,
    // so react to stored samples directly too, throttled: each refresh
    // repaints every plot, so bursts must not drive a redraw per sample.
    private DateTime lastSampleRefresh = DateTime.MinValue;
    /// <summary>
    /// After a refresh, further stored-sample events within 90 seconds are ignored.
    /// </summary>
    private static readonly TimeSpan SampleRefreshThrottle = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Reloads a rolling window when the monitor reports samples stored for this device, at most
    /// once per throttle period.
    /// </summary>
    private void HandleSamplesStored(string deviceSerial)
    {
        // The event fires for every device, so serials are compared ordinally and other devices
        // are ignored.
        if (!string.Equals(deviceSerial, DeviceSerial, StringComparison.Ordinal))
            return;
        if (rollingSpan is not { } span)
            return; // historical fixed window: nothing new is visible

        // Example: after a refresh at time t, samples stored at t+60s are ignored and samples at
        // t+91s reload. HandleSyncStateChange resets the stamp to MinValue, so the first event
        // after a finished download always gets through.
        if (DateTime.Now - lastSampleRefresh < SampleRefreshThrottle)
            return;
        // Stamped before the reload is queued, so later events in the same burst are throttled
        // even while the reload runs.
        lastSampleRefresh = DateTime.Now;

        _ = InvokeAsync(async () =>
        {
            endTime = DeviceClock.Now(DeviceSerial);
            startTime = endTime - span;
            await LoadChartData();
            StateHasChanged();
        });
    }

    /// <summary>
    /// Detaches both monitor handlers added in OnInitializedAsync.
    /// </summary>
    public void Dispose()
    {
        Monitor.OnChange -= HandleSyncStateChange;
        Monitor.OnSamplesStored -= HandleSamplesStored;
    }

    /// <summary>
    /// Rebuilds chartSensors. For each requested sensor that the device lists and that has samples
    /// in the window, one ChartSensorData is built whose channels carry polyline segments, gap
    /// bridges, Y ticks and hover points. Alarm-limit shading, pinned labels, event markers and X
    /// ticks are added for the sensor as well. The per-sensor work runs inside Task.Run. The method
    /// ends by possibly asking for an immediate download.
    /// </summary>
    private async Task LoadChartData()
    {
        isLoading = true;
        // Cleared first, so a render during the background work shows no charts from the previous
        // window.
        chartSensors = new();

        var device = DeviceMgr.GetDevice(DeviceSerial);
        deviceLocation = device?.DeviceName ?? DeviceSerial;
        // The syncing flag is refreshed from the device here too, because a load can run without a
        // preceding OnChange event.
        deviceSyncing = device?.ActiveDownload == true;

        // For example "S1,,S2" yields S1 and S2; a missing query yields no serials and so an empty
        // chart list.
        var serials = (SensorSerials ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);

        chartSensors = await Task.Run(() =>
        {
            var sensors = new List<ChartSensorData>();

            foreach (var sensorSerial in serials)
            {
                var deviceInfo = device;
                // A serial that the device does not list is skipped without a message.
                var sensorInfo = deviceInfo?.Sensors?.FirstOrDefault(s => s.SerialNumber == sensorSerial);
                if (sensorInfo == null) continue;

                // Samples for all of the sensor's channels come back together and are split per
                // channel below.
                var samples = ExportSvc.ReadSamples(DeviceSerial, sensorSerial, startTime, endTime);
                if (samples.Count == 0)
                {
                    _log.LogDebug("Chart load {Device}/{Sensor} window {Start:o}..{End:o}: 0 samples",
                        DeviceSerial, sensorSerial, startTime, endTime);
                    continue;
                }
                _log.LogDebug("Chart load {Device}/{Sensor} window {Start:o}..{End:o}: {Count} samples, first={First:o}, last={Last:o}",
                    DeviceSerial, sensorSerial, startTime, endTime, samples.Count,
                    samples.First().TViewTimeStamp, samples.Last().TViewTimeStamp);

                var data = new ChartSensorData
                {
                    SensorName = sensorInfo.SensorName,
                    PortNumber = sensorInfo.PortNumber,
                    SampleCount = samples.Count,
                    StorePeriodSeconds = sensorInfo.StorePeriod,
                    Channels = new()
                };

                // The channel number is the group key. It indexes sensorInfo.Channels, picks the
                // colour and the dash pattern, and the ordering makes the lowest channel the left
                // axis.
                var groups = samples.GroupBy(s => s.Channel).OrderBy(g => g.Key).ToList();
                // Colours cycle by channel number modulo four, so channel 5 reuses the second
                // colour.
                var colors = new[] { "#1976d2", "#388e3c", "#e64a19", "#7b1fa2" };

                foreach (var group in groups)
                {
                    var chSamplesRaw = group.OrderBy(s => s.TViewTimeStamp).ToList();
                    // A line needs at least two points; the count is checked again after range
                    // filtering.
                    if (chSamplesRaw.Count < 2) continue;

                    // chInfo is null when the sensor has no channel list or the list is shorter
                    // than this channel number. The channel then uses raw values, a "Ch n" label
                    // and two decimals.
                    var chInfo = sensorInfo.Channels != null && group.Key < sensorInfo.Channels.Count
                        ? sensorInfo.Channels[group.Key] : null;
                    // UnitConversion combines the user's preferred units with the channel info to
                    // pick the units actually shown for this channel.
                    var resolvedTempUnit = UnitConversion.ResolveTempUnit(userTempUnit, chInfo);
                    var resolvedPressureUnit = UnitConversion.ResolvePressureUnit(userPressureUnit, chInfo);
                    var chanFahrenheit = resolvedTempUnit == TempUnit.F;

                    var label = $"Ch {group.Key}";
                    if (chInfo != null)
                    {
                        // Types other than temperature, humidity and pressure are labelled with
                        // their enum name.
                        label = chInfo.ChannelType.ToString();
                        if (chInfo.ChannelType == TViewDeviceChannelType.TEMPERATURE)
                            label = chanFahrenheit ? "Temp (°F)" : "Temp (°C)";
                        else if (chInfo.ChannelType == TViewDeviceChannelType.HUMIDITY)
                            label = "Humidity (%)";
                        else if (chInfo.ChannelType == TViewDeviceChannelType.PRESSURE)
                            label = $"Pressure ({GetPressureUnitLabel(resolvedPressureUnit)})";
                    }

                    var windowStart = startTime.Ticks;
                    var windowSpan = (double)(endTime.Ticks - windowStart);
                    // Guards the X mapping below against division by zero when the window has no
                    // width.
                    if (windowSpan == 0) windowSpan = 1;

                    // Drop samples outside the channel's native range (no-link /
                    // channel-disabled codes) and non-finite values before any
                    // derived value (Y scaling, alarm clamps) is computed.
                    if (chInfo != null && chInfo.RangeMin != chInfo.RangeMax)
                    {
                        var inRange = new List<TViewSample>();
                        for (var i = 0; i < chSamplesRaw.Count; i++)
                        {
                            var native = chSamplesRaw[i].Sample;
                            // A sample is kept only if it is finite and within the channel's
                            // native range; for example, with a range of -40 to 125, a 300 or a
                            // NaN reading is dropped.
                            if (double.IsFinite(native) && native >= chInfo.RangeMin && native <= chInfo.RangeMax)
                                inRange.Add(chSamplesRaw[i]);
                        }
                        chSamplesRaw = inRange;
                    }
                    else
                    {
                        // Equal RangeMin and RangeMax is treated as no usable range, so only
                        // non-finite samples are removed.
                        chSamplesRaw = chSamplesRaw.Where(s => double.IsFinite(s.Sample)).ToList();
                    }

                    if (chSamplesRaw.Count < 2)
                        continue;

                    // Decimal places used by Plot; a null or unlisted channel type rounds to two.
                    var decimals = chInfo?.ChannelType switch
                    {
                        TViewDeviceChannelType.TEMPERATURE => 2,
                        TViewDeviceChannelType.HUMIDITY => 0,
                        TViewDeviceChannelType.PRESSURE => 3,
                        _ => 2
                    };

                    // Samples are converted to display units (Fahrenheit or the
                    // chosen pressure unit) and rounded to the channel precision.
                    double Plot(TViewSample s)
                    {
                        var v = s.Sample;
                        if (chInfo != null)
                        {
                            if (chanFahrenheit && chInfo.ChannelType == TViewDeviceChannelType.TEMPERATURE)
                                v = chInfo.CToF(v);
                            else if (chInfo.ChannelType == TViewDeviceChannelType.PRESSURE)
                                v = ConvertPressure(v, resolvedPressureUnit);
                        }
                        // Rounding is applied after unit conversion; with two decimals, a
                        // converted 70.6208 is plotted as 70.62.
                        return Math.Round(v, decimals);
                    }

                    var chSamples = chSamplesRaw.ToList();
                    // chValues is index-aligned with chSamples; the drawing loop relies on
                    // chValues[i] being the value of chSamples[i].
                    var chValues = chSamples.Select(Plot).ToList();

                    // At least two values survive filtering, so Min and Max always have input.
                    var localMin = chValues.Min();
                    var localMax = chValues.Max();

                    // Alarm limits in effect during this window; a device
                    // reconfiguration mid-window can move them several times.
                    var limits = AlarmSettingsHistoryDatabase.Instance.GetHistory(
                        DeviceSerial, sensorSerial, group.Key, startTime, endTime);

                    // These use the same bounds test as chInfo, so both flags are false whenever
                    // chInfo is null.
                    var isTemp = sensorInfo.Channels != null
                        && group.Key < sensorInfo.Channels.Count
                        && sensorInfo.Channels[group.Key].ChannelType == TViewDeviceChannelType.TEMPERATURE;
                    var isPressure = sensorInfo.Channels != null
                        && group.Key < sensorInfo.Channels.Count
                        && sensorInfo.Channels[group.Key].ChannelType == TViewDeviceChannelType.PRESSURE;

                    // Limits are stored in the channel's native units, like the
                    // samples; convert them to display units before placing them.
                    double TempToDisplay(double native) =>
                        (isTemp && chanFahrenheit) ? UnitConversion.CToFRaw(native)
                        : isPressure ? ConvertPressure(native, resolvedPressureUnit)
                        : native;

                    // Only limits near the data widen the Y axis; limits far
                    // off the plot get a pinned label instead.
                    var dataRange = localMax - localMin;
                    // Example: flat data at 20 gives dataRange = max(1, 0.001) = 1, so only limits
                    // between 19.5 and 20.5 count as near. Data spanning 10 to 20 makes limits
                    // from 5 to 25 count as near.
                    if (dataRange == 0) dataRange = Math.Max(Math.Abs(localMax) * 0.05, 0.001);
                    var nearLo = localMin - dataRange * 0.5;
                    var nearHi = localMax + dataRange * 0.5;
                    // InY uses bounds fixed before any limit widens localMin/localMax, so widening
                    // for one limit cannot pull in another.
                    bool InY(double disp) => disp >= nearLo && disp <= nearHi;

                    // Unit suffix for pinned labels only; the pressure label gets a leading space.
                    var unit = isTemp ? (chanFahrenheit ? "°F" : "°C") :
                               isPressure ? " " + GetPressureUnitLabel(resolvedPressureUnit) :
                               chInfo?.ChannelType == TViewDeviceChannelType.HUMIDITY ? "%" : "";

                    foreach (var limit in limits)
                    {
                        // Equal minimum and maximum is treated as no alarm configured, here and in
                        // the drawing loop.
                        if (limit.MinAlarm == limit.MaxAlarm) continue;
                        // Implausible limits are left out of axis scaling too.
                        var plausMin = IsPlausibleLimit(chInfo, limit.MinAlarm, sensorSerial, group.Key);
                        var plausMax = IsPlausibleLimit(chInfo, limit.MaxAlarm, sensorSerial, group.Key);
                        var dMin = TempToDisplay(limit.MinAlarm);
                        var dMax = TempToDisplay(limit.MaxAlarm);
                        // Example: data spanning 10 to 20 with a high limit of 24 stretches
                        // localMax to 24, while a limit of 30 lies outside 5..25 and is later
                        // shown as a pinned label instead.
                        if (plausMin && InY(dMin)) { localMin = Math.Min(localMin, dMin); localMax = Math.Max(localMax, dMin); }
                        if (plausMax && InY(dMax)) { localMin = Math.Min(localMin, dMax); localMax = Math.Max(localMax, dMax); }
                    }

                    var yRange = localMax - localMin;
                    // Five percent padding on each side; for example 10..24 becomes a Y axis of
                    // 9.3 to 24.7, and a flat series gets a width of 1 before padding.
                    if (yRange == 0) yRange = 1;
                    var yMin = localMin - yRange * 0.05;
                    var yMax = localMax + yRange * 0.05;

                    // Format string for values on this channel, falling back to two decimals when
                    // the sensor has no info for it.
                    var formatting = sensorInfo.Channels != null && group.Key < sensorInfo.Channels.Count
                        ? sensorInfo.Channels[group.Key].GetFormatting() : "{0:F2}";

                    var points = new List<string>();
                    var lowSideBridges = new List<string>();
                    var highSideBridges = new List<string>();
                    var sb = new StringBuilder();
                    var dataPoints = new List<DataPoint>();
                    // pendingBridgeStart holds the last plotted point before a gap until the first
                    // plotted point after it closes the bridge. pendingBridgeFrom is the index of
                    // that first sample after the gap.
                    string? pendingBridgeStart = null;
                    int pendingBridgeFrom = -1;
                    double prevPlotX = 0, prevPlotY = 0;

                    // A bridge whose post-gap sample is later than the sensor's LastDownload goes
                    // to SyncBridges, shown as "Pending sync"; all others go to GapBridges, shown
                    // as "No data".
                    var lastDownloadTicks = sensorInfo.LastDownload.Ticks;

                    var storePeriodSec = sensorInfo.StorePeriod > 0 ? sensorInfo.StorePeriod : 600;
                    // Example: a 600-second store period gives a threshold of 1500 seconds, so
                    // consecutive samples more than 25 minutes apart start a new segment. A store
                    // period that is not positive is taken as 600.
                    var gapThreshold = TimeSpan.FromSeconds(storePeriodSec * 2.5).Ticks;
                    // Hover points are thinned to roughly 500: 1200 samples give a step of 2, so
                    // every second sample plus the last, which makes 601 points. Fewer than 1000
                    // samples keep every point.
                    var sampleDecimation = Math.Max(1, chSamples.Count / 500);
                    for (var i = 0; i < chSamples.Count; i++)
                    {
                        if (i > 0)
                        {
                            var dt = chSamples[i].TViewTimeStamp.Ticks - chSamples[i - 1].TViewTimeStamp.Ticks;
                            if (dt > gapThreshold)
                            {
                                // Only a non-empty segment is flushed and opens a bridge; a new
                                // builder starts at every gap either way.
                                if (sb.Length > 0)
                                {
                                    points.Add(sb.ToString());
                                    pendingBridgeStart = $"{prevPlotX:F1},{prevPlotY:F1}";
                                    pendingBridgeFrom = i;
                                }
                                sb = new StringBuilder();
                            }
                        }

                        // Example: in a 6-hour window, a sample 3 hours in maps to 60 + 0.5 × 796
                        // = 458.
                        var timeVal = (chSamples[i].TViewTimeStamp.Ticks - windowStart) / windowSpan * PlotWidth + PlotLeft;
                        var normY = (chValues[i] - yMin) / (yMax - yMin);
                        // Y is inverted: a value at yMax maps to PlotTop (10) and one at yMin maps
                        // to PlotBottom (210).
                        var valY = PlotBottom - normY * PlotHeight;
                        // Points with non-finite coordinates are left out of both the polyline and
                        // the hover data.
                        if (double.IsFinite(timeVal) && double.IsFinite(valY))
                        {
                            if (pendingBridgeStart != null)
                            {
                                // A two-point "x,y x,y" string, the shape ParseGapRange later
                                // reads back.
                                var seg = $"{pendingBridgeStart} {timeVal:F1},{valY:F1}";
                                var bridgeStartTick = chSamples[pendingBridgeFrom].TViewTimeStamp.Ticks;
                                if (bridgeStartTick > lastDownloadTicks)
                                    highSideBridges.Add(seg);
                                else
                                    lowSideBridges.Add(seg);
                                pendingBridgeStart = null;
                            }

                            // Points in an SVG polyline are separated by spaces.
                            if (sb.Length > 0) sb.Append(' ');
                            sb.Append($"{timeVal:F1},{valY:F1}");
                            prevPlotX = timeVal;
                            prevPlotY = valY;

                            var isLast = i == chSamples.Count - 1;
                            // Thinning applies only to hover points; the polylines keep every
                            // sample.
                            if (i % sampleDecimation == 0 || isLast)
                            {
                                dataPoints.Add(new DataPoint
                                {
                                    X = Math.Round(timeVal, 1),
                                    Y = Math.Round(valY, 1),
                                    Time = chSamples[i].TViewTimeStamp.ToString("g"),
                                    Value = string.Format(formatting, chValues[i])
                                });
                            }
                        }
                    }
                    // The final run has no gap after it, so it is flushed here.
                    if (sb.Length > 0)
                        points.Add(sb.ToString());

                    // MinValue and MaxValue report the range after limit widening, so they can
                    // include a near alarm limit rather than only sample values.
                    data.Channels.Add(new ChannelLine
                    {
                        Label = label,
                        Color = colors[group.Key % colors.Length],
                        Segments = points,
                        GapBridges = lowSideBridges,
                        SyncBridges = highSideBridges,
                        MinValue = string.Format(formatting, localMin),
                        MaxValue = string.Format(formatting, localMax),
                        DataPoints = dataPoints,
                        YMin = yMin,
                        YMax = yMax,
                        ValueFormat = formatting,
                        YTicks = GenerateYTicks(yMin, yMax, formatting)
                    });

                    // Alarm lines — at each limit entry, draw to the next change or the end of the window
                    var axisMinTime = startTime;
                    // This is the same width as windowSpan but without the fallback to 1, so a
                    // window with no width, or one with end before start, draws no alarm lines.
                    var axisSpan = (double)(endTime.Ticks - axisMinTime.Ticks);
                    if (axisSpan > 0 && limits.Count > 0)
                    {
                        for (var limitIdx = 0; limitIdx < limits.Count; limitIdx++)
                        {
                            var limit = limits[limitIdx];
                            if (limit.MinAlarm == limit.MaxAlarm) continue;
                            var plausMin = IsPlausibleLimit(chInfo, limit.MinAlarm, sensorSerial, group.Key);
                            var plausMax = IsPlausibleLimit(chInfo, limit.MaxAlarm, sensorSerial, group.Key);
                            // An entry with neither end plausible draws nothing; its warnings were
                            // already logged during axis scaling.
                            if (!plausMin && !plausMax) continue;

                            // Each entry runs from its ChangedAt, clipped to the window start, up
                            // to the next entry's ChangedAt or the window end. An entry changed
                            // before the window therefore starts at the left edge.
                            var segStart = Math.Max(limit.ChangedAt.Ticks, startTime.Ticks);
                            var segEndIdx = limitIdx + 1;
                            // Extend to the end of the window if no later change
                            var segEndTicks = segEndIdx < limits.Count
                                ? Math.Min(limits[segEndIdx].ChangedAt.Ticks, endTime.Ticks)
                                : endTime.Ticks;

                            // Entries that end up with zero or negative length after clipping are
                            // skipped.
                            if (segStart >= segEndTicks) continue;

                            // Example: in a 24-hour window, a limit changed 6 hours in gives x1 =
                            // 60 + 0.25 × 796 = 259.
                            var x1 = PlotLeft + (segStart - axisMinTime.Ticks) / axisSpan * PlotWidth;
                            var x2 = PlotLeft + (segEndTicks - axisMinTime.Ticks) / axisSpan * PlotWidth;

                            var lowAlarmNative = limit.MinAlarm;
                            var highAlarmNative = limit.MaxAlarm;
                            // Native → display first, THEN clamp to the plot.
                            var highAlarmY = Math.Clamp(PlotBottom - (TempToDisplay(highAlarmNative) - yMin) / (yMax - yMin) * PlotHeight, PlotTop, PlotBottom);
                            // A limit beyond the axis is clamped to PlotTop or PlotBottom, so its
                            // line lies on the plot edge.
                            var lowAlarmY = Math.Clamp(PlotBottom - (TempToDisplay(lowAlarmNative) - yMin) / (yMax - yMin) * PlotHeight, PlotTop, PlotBottom);

                            // Pinned labels: a current limit far off the data would otherwise only show as a line clamped to the plot edge.
                            if (segEndTicks == endTime.Ticks)
                            {
                                // Only an entry that reaches the window end is current. Its
                                // far-off limits, those outside the near band, get a label pinned
                                // at x2, the right end of the segment.
                                if (plausMax && !InY(TempToDisplay(highAlarmNative)))
                                    data.LimitLabels.Add(PinnedLimitLabel("High", TempToDisplay(highAlarmNative), yMax, formatting, unit, x2, colors[group.Key % colors.Length], data.LimitLabels));
                                if (plausMin && !InY(TempToDisplay(lowAlarmNative)))
                                    data.LimitLabels.Add(PinnedLimitLabel("Low", TempToDisplay(lowAlarmNative), yMax, formatting, unit, x2, colors[group.Key % colors.Length], data.LimitLabels));
                            }

                            // Shading + lines mark only the span where this limit entry is in effect (segStart..segEndTicks).
                            var alarmColor = colors[group.Key % colors.Length];
                            // Even channels get long dashes and odd channels short ones, so limits
                            // of two channels drawn in the same area can be told apart.
                            var dashPattern = group.Key % 2 == 0 ? "6,3" : "3,3";

                            // High shading fills from the plot top down to the high line; it is
                            // skipped when the line is clamped to the top and no area would show.
                            if (plausMax && highAlarmY > PlotTop)
                                data.AlarmLines.Add(new AlarmLineSegment { X1 = $"{x1:F1}", Y1 = $"{PlotTop}", Width = $"{x2 - x1:F1}", Height = $"{highAlarmY - PlotTop:F1}", IsShading = true, Color = alarmColor });

                            // Low shading fills from the low line down to the plot bottom, and is
                            // skipped when the line is clamped to the bottom.
                            if (plausMin && lowAlarmY < PlotBottom)
                                data.AlarmLines.Add(new AlarmLineSegment { X1 = $"{x1:F1}", Y1 = $"{lowAlarmY:F1}", Width = $"{x2 - x1:F1}", Height = $"{PlotBottom - lowAlarmY:F1}", IsShading = true, Color = alarmColor });

                            // Limit lines are drawn even when clamped to an edge.
                            if (plausMax)
                                data.AlarmLines.Add(new AlarmLineSegment { X1 = $"{x1:F1}", Y1 = $"{highAlarmY:F1}", X2 = $"{x2:F1}", Y2 = $"{highAlarmY:F1}", Color = alarmColor, DashPattern = dashPattern });

                            if (plausMin)
                                data.AlarmLines.Add(new AlarmLineSegment { X1 = $"{x1:F1}", Y1 = $"{lowAlarmY:F1}", X2 = $"{x2:F1}", Y2 = $"{lowAlarmY:F1}", Color = alarmColor, DashPattern = dashPattern });
                        }
                    }
                }

                // Start/end markers for this sensor's alarm events within the window.
                var deviceAlarms = TViewAlarmDatabase.Instance.GetDevice(DeviceSerial);
                // With no alarm record for the device or for this sensor, the chart gets no event
                // markers.
                var sensorAlarms = deviceAlarms?.sensorList.FirstOrDefault(s => s.sensorSerial == sensorSerial);
                if (sensorAlarms != null)
                {
                    var eventAxisStart = startTime.Ticks;
                    var eventAxisSpan = (double)(endTime.Ticks - eventAxisStart);
                    if (eventAxisSpan > 0)
                    {
                        foreach (var chList in sensorAlarms.channelList)
                        {
                            // CurateAlarms narrows each channel's alarms to the window; markers
                            // from all channels go into one list for the sensor.
                            var chAlarms = chList.CurateAlarms(startTime, endTime);
                            foreach (var alarm in chAlarms)
                            {
                                // Both numbered start types count as starts, and SensorDisconnect
                                // counts as an end; any other alarm type is skipped.
                                bool isStart = alarm.alarmType == AlarmType.AlarmStart0 ||
                                               alarm.alarmType == AlarmType.AlarmStart1;
                                bool isEnd = alarm.alarmType == AlarmType.AlarmEnd0 ||
                                             alarm.alarmType == AlarmType.AlarmEnd1 ||
                                             alarm.alarmType == AlarmType.SensorDisconnect;
                                if (!isStart && !isEnd) continue;

                                // Mapped like the samples, so a marker lines up with data taken at
                                // the same device-clock time.
                                var alarmX = PlotLeft + (alarm.alarmTime.Ticks - eventAxisStart) / eventAxisSpan * PlotWidth;
                                var tooltip = new StringBuilder();
                                tooltip.Append(isStart ? "Alarm Start" : "Alarm End");
                                tooltip.Append(" — ").Append(alarm.alarmTime.ToString("g"));
                                tooltip.Append(" (device clock)");
                                if (!string.IsNullOrWhiteSpace(alarm.comment))
                                {
                                    tooltip.Append('\n').Append(alarm.comment.Trim());
                                    // A follow-up line is added only if at least one of these two
                                    // fields is set; a missing name is replaced by a literal word,
                                    // and the time is marked as server-clock time.
                                    var reviewer = string.IsNullOrWhiteSpace(alarm.lastReviewedBy) ? null : alarm.lastReviewedBy;
                                    var reviewedAt = alarm.lastReviewedAt > DateTime.MinValue
                                        ? alarm.lastReviewedAt.ToString("g") + " (server clock)" : null;
                                    var reviewText = reviewer != null || reviewedAt != null
                                        ? "— " + (reviewer ?? "reviewed") + (reviewedAt != null ? ", " + reviewedAt : "")
                                        : null;
                                    if (reviewText != null)
                                        tooltip.Append("\n").Append(reviewText);
                                    // The count of earlier comments is the history length minus
                                    // one; for example, a history of three adds "(2 earlier
                                    // comments …)". A null or single-entry history adds nothing.
                                    var extra = (alarm.commentHistory?.Count ?? 0) - 1;
                                    if (extra > 0)
                                        tooltip.Append($"\n({extra} earlier comment{(extra == 1 ? "" : "s")} — see the Alarms page)");
                                }
                                else if (alarm.acknowledged)
                                {
                                    tooltip.Append("\nReviewed, no comment");
                                }

                                data.AlarmEvents.Add(new AlarmEventMarker
                                {
                                    X = $"{alarmX:F1}",
                                    Color = isStart ? "#e53935" : "#2e7d32",
                                    Label = tooltip.ToString(),
                                    ShortLabel = isStart ? "Alarm" : "Cleared",
                                    IsStart = isStart,
                                });
                            }
                        }
                    }
                }

                // X ticks are built per sensor, but every sensor shares the same window.
                data.XTicks = GenerateXTicks(startTime, endTime);

                // Only the first two channels are given axes; the second channel's right-axis
                // ticks are moved onto the first channel's grid lines.
                if (data.Channels.Count > 1)
                {
                    var ch0 = data.Channels[0];
                    var ch1 = data.Channels[1];
                    var ch1Range = ch1.YMax - ch1.YMin;
                    if (ch1Range == 0) ch1Range = 1;

                    // Place ch1's right-axis ticks on ch0's grid lines, labelled with ch1's value at that height.
                    var alignedTicks = new List<AxisTick>();
                    foreach (var leftTick in ch0.YTicks)
                    {
                        // Reads back the F1 text that GenerateYTicks wrote for the tick's Y
                        // position.
                        var tickPlotY = double.Parse(leftTick.Y);
                        // Example: a left tick at Y 110, halfway up the plot, with a second
                        // channel spanning 0 to 100 gets the label 50, because (210 − 110) / 200 ×
                        // 100 = 50.
                        var ch1Value = ch1.YMin + (PlotBottom - tickPlotY) / PlotHeight * ch1Range;
                        alignedTicks.Add(new AxisTick
                        {
                            Y = leftTick.Y,
                            Label = string.Format(ch1.ValueFormat, ch1Value)
                        });
                    }
                    ch1.YTicks = alignedTicks;
                }

                sensors.Add(data);
            }

            return sensors;
        });

        isLoading = false;
        // Runs after every load, including reloads triggered by monitor events.
        MaybeHintImmediateDownload();
    }

    /// <summary>
    /// Asks the device manager for an immediate download when any active charted sensor has a
    /// LastDownload not later than the device's current clock. It logs the newest such LastDownload
    /// together with that sensor's store period.
    /// </summary>
    private void MaybeHintImmediateDownload()
    {
        var device = DeviceMgr.GetDevice(DeviceSerial);
        if (device?.Sensors == null || device.Sensors.Count == 0)
            return;

        var belongs = (SensorSerials ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);

        // LastDownload is device-clock time, so compare against DeviceClock.Now.
        var request = false;
        var newestGap = DateTime.MinValue;
        var newestPeriod = 0;
        foreach (var sensor in device.Sensors)
        {
            // Removed sensors are skipped; an empty sensors query means every sensor of the device
            // counts.
            if (sensor.RemovedAt.HasValue || (belongs.Count > 0 && !belongs.Contains(sensor.SerialNumber)))
                continue;

            // The period is used only in the log message.
            var period = sensor.StorePeriod > 0 ? sensor.StorePeriod : 600;

            var deviceTime = DeviceClock.Now(DeviceSerial);
            // A sensor whose LastDownload is ahead of the device clock is skipped.
            if (deviceTime < sensor.LastDownload)
                continue;

            request = true;
            if (sensor.LastDownload > newestGap)
            {
                newestGap = sensor.LastDownload;
                newestPeriod = period;
            }
        }

        if (request)
        {
            // One request is made per load, however many sensors qualified.
            DeviceMgr.RequestImmediateDownload(DeviceSerial);
            _log.LogDebug("Chart load {Device} requested immediate download (newest LastDownload {Last:o}, storePeriod {Period}s)",
                DeviceSerial, newestGap, newestPeriod);
        }
    }

    [SupplyParameterFromQuery(Name = "from")]
    public string? FromPage { get; set; }

    private void GoBack()
    {
        // Only "dashboard" returns to the home page; any other or missing value goes to the export
        // page.
        Nav.NavigateTo(FromPage == "dashboard" ? "/" : "/export", forceLoad: false);
    }

    private int GetCurrentDays()
    {
        var days = (endTime - startTime).TotalDays;
        // Example: a 30-hour window is 1.25 days, which rounds to 1, so the 1-day range button
        // counts as active.
        return (int)Math.Round(days);
    }

    private bool IsActiveRange(int days) => GetCurrentDays() == days;

    /// <summary>
    /// Switches to a rolling N-day window by navigation; the new duration changes the key, so
    /// OnParametersSetAsync reloads. Start and end are dropped from the URL, and from defaults to
    /// dashboard.
    /// </summary>
    private void ChangeRange(int days)
    {
        var serials = SensorSerials ?? "";
        var encodedSerials = Uri.EscapeDataString(serials);
        var fromParam = string.IsNullOrEmpty(FromPage) ? "dashboard" : FromPage;
        // The serial and the sensor list are escaped so that commas and other reserved characters
        // survive as query text.
        var url = $"/chart/{Uri.EscapeDataString(DeviceSerial)}?sensors={encodedSerials}&duration={days}d&from={fromParam}";
        Nav.NavigateTo(url, forceLoad: false);
    }

    /// <summary>
    /// Examples: "6H" gives 6 hours, "45" gives 45 days, and "0d", "-1h" or "x" give null. Any
    /// other trailing letter, such as "2w", is read as a number of days.
    /// </summary>
    private static TimeSpan? TryParseDuration(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim().ToLowerInvariant();
        // The string is known not to be blank here, so s[^1] is safe.
        var unit = s[^1];
        var magStr = char.IsLetter(unit) ? s[..^1] : s;
        if (!int.TryParse(magStr, out var magnitude) || magnitude <= 0) return null;
        return unit switch
        {
            'd' => TimeSpan.FromDays(magnitude),
            'h' => TimeSpan.FromHours(magnitude),
            'm' => TimeSpan.FromMinutes(magnitude),
            _ => TimeSpan.FromDays(magnitude) // bare number → days
        };
    }

    /// <summary>
    /// Runs after every render, not only the first, so reloaded data reaches the script. Each
    /// sensor's channels go as JSON to initChartCrosshair, together with the element id
    /// chart-{PortNumber} and the plot bounds.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!isLoading && chartSensors.Count > 0)
        {
            foreach (var sensor in chartSensors)
            {
                var chData = new
                {
                    channels = sensor.Channels.Select(ch => new
                    {
                        label = ch.Label,
                        color = ch.Color,
                        points = ch.DataPoints.Select(p => new
                        {
                            x = p.X,
                            y = p.Y,
                            time = p.Time,
                            value = p.Value
                        }),
                        gapRanges = ch.GapBridges.Select(b => ParseGapRange(b, "No data"))
                            .Concat(ch.SyncBridges.Select(b => ParseGapRange(b, "Pending sync"))).ToList()
                    })
                };

                var json = JsonSerializer.Serialize(chData);
                await JS.InvokeVoidAsync("initChartCrosshair", $"chart-{sensor.PortNumber}", json, PlotLeft, PlotRight, PlotTop, PlotBottom);
            }
        }
    }

    /// <summary>
    /// Example: "120.0,50.0 300.0,80.0" gives from 120 and to 300. Fewer than two points, or X text
    /// that does not parse, leaves the value at 0.
    /// </summary>
    private static object ParseGapRange(string bridge, string label)
    {
        // bridge is "<from>,<y> <to>,<y>" — "from" is the X of the sample
        // BEFORE the gap, "to" is the X of the sample after it.
        var parts = bridge.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        double fromX = 0, toX = 0;
        if (parts.Length >= 2)
        {
            var fromPt = parts[0].Split(','); double.TryParse(fromPt[0], out fromX);
            var toPt = parts[parts.Length - 1].Split(','); double.TryParse(toPt[0], out toX);
        }
        return new { from = fromX, to = toX, label };
    }

    /// <summary>
    /// Thin wrappers that forward to UnitConversion.
    /// </summary>
    private static double ConvertPressure(double inH2O, PressureUnit pu)
        => UnitConversion.ConvertPressure(inH2O, pu);

    private static string GetPressureUnitLabel(PressureUnit pu)
        => UnitConversion.GetPressureUnitLabel(pu);

    /// <summary>
    /// Example: yMin 9.3 and yMax 24.7 give a range of 15.4 and a rough step of 3.08, which has
    /// magnitude 1 and normalizes to 3.08, so the step is 2. The first tick is ceil(4.65) × 2 = 10,
    /// giving ticks 10, 12 … 24. An empty range gives no ticks.
    /// </summary>
    private static List<AxisTick> GenerateYTicks(double yMin, double yMax, string format)
    {
        var ticks = new List<AxisTick>();
        var range = yMax - yMin;
        if (range == 0) return ticks;

        // Aim for about five ticks on a 1/2/5 × 10^n step.
        var roughStep = range / 5;
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(roughStep)));
        var normalized = roughStep / magnitude;
        double step;
        if (normalized <= 1.5) step = 1 * magnitude;
        else if (normalized <= 3.5) step = 2 * magnitude;
        else if (normalized <= 7.5) step = 5 * magnitude;
        else step = 10 * magnitude;

        var first = Math.Ceiling(yMin / step) * step;
        var seenLabels = new HashSet<string>();
        for (var value = first; value <= yMax; value += step)
        {
            var tickLabel = string.Format(format, value);
            // When the format shows fewer digits than the step needs, neighbouring ticks can
            // format alike; only the first tick with a given label is kept.
            if (!seenLabels.Add(tickLabel)) continue;
            var y = PlotBottom - (value - yMin) / range * PlotHeight;
            ticks.Add(new AxisTick { Y = $"{y:F1}", Label = tickLabel });
        }
        return ticks;
    }

    /// <summary>
    /// The tick step depends on the span: 30 minutes up to 6 hours, 2 hours up to a day, 1 day up
    /// to a week. Beyond that it is span/8 rounded to whole days, so a 30-day window uses 4-day
    /// steps. A zero-length window gives no ticks.
    /// </summary>
    private static List<AxisTick> GenerateXTicks(DateTime start, DateTime end)
    {
        var ticks = new List<AxisTick>();
        var span = end - start;
        double startTicks = start.Ticks;
        double spanTicks = end.Ticks - start.Ticks;
        if (spanTicks == 0) return ticks;

        TimeSpan step;
        string format;
        if (span.TotalHours <= 6)
        {
            step = TimeSpan.FromMinutes(30);
            format = "HH:mm";
        }
        else if (span.TotalHours <= 24)
        {
            step = TimeSpan.FromHours(2);
            format = "HH:mm";
        }
        else if (span.TotalDays <= 7)
        {
            step = TimeSpan.FromDays(1);
            format = "MMM d";
        }
        else
        {
            step = TimeSpan.FromDays(Math.Max(1, Math.Round(span.TotalDays / 8)));
            format = "MMM d";
        }

        var stepTicks = step.Ticks;
        // Ticks fall on multiples of the step counted from DateTime's zero; integer division plus
        // one puts the first tick strictly after start. Example: a window starting at 07:15 with
        // 2-hour steps gets its first tick at 08:00.
        var tickTime = new DateTime((start.Ticks / stepTicks + 1) * stepTicks);
        while (tickTime < end)
        {
            var x = PlotLeft + (tickTime.Ticks - startTicks) / spanTicks * PlotWidth;
            ticks.Add(new AxisTick { X = $"{x:F1}", Label = tickTime.ToString(format) });
            tickTime = tickTime.Add(step);
        }
        return ticks;
    }

    /// <summary>
    /// Examples: 7200 gives "2 hr", 300 gives "5 min", 90 gives "90s", and 0 or less gives
    /// "unknown".
    /// </summary>
    private static string FormatStorePeriod(int seconds)
    {
        if (seconds <= 0) return "unknown";
        if (seconds < 60) return $"{seconds}s";
        if (seconds % 3600 == 0) return $"{seconds / 3600} hr";
        if (seconds % 60 == 0) return $"{seconds / 60} min";
        return $"{seconds}s";
    }

    /// <summary>
    /// Chart data for one sensor. LeftChannel and RightChannel expose the first two channels, the
    /// pair whose Y ticks LoadChartData aligns.
    /// </summary>
    private class ChartSensorData
    {
        public string SensorName { get; set; } = "";
        public int PortNumber { get; set; }
        public int SampleCount { get; set; }
        public int StorePeriodSeconds { get; set; }
        public List<ChannelLine> Channels { get; set; } = new();
        public ChannelLine? LeftChannel => Channels.Count > 0 ? Channels[0] : null;
        public ChannelLine? RightChannel => Channels.Count > 1 ? Channels[1] : null;
        public List<AxisTick> XTicks { get; set; } = new();
        public List<AlarmLineSegment> AlarmLines { get; set; } = new();
        public List<LimitLabel> LimitLabels { get; set; } = new();
        public List<AlarmEventMarker> AlarmEvents { get; set; } = new();
    }

    /// <summary>
    /// One plotted channel: Segments holds SVG point lists, one per run of samples without a gap.
    /// GapBridges and SyncBridges hold two-point strings spanning the gaps. YMin and YMax are the
    /// padded axis bounds.
    /// </summary>
    private class ChannelLine
    {
        public string Label { get; set; } = "";
        public string Color { get; set; } = "";
        public List<string> Segments { get; set; } = new();
        public List<string> GapBridges { get; set; } = new();
        public List<string> SyncBridges { get; set; } = new();
        public string MinValue { get; set; } = "";
        public string MaxValue { get; set; } = "";
        public List<DataPoint> DataPoints { get; set; } = new();
        public double YMin { get; set; }
        public double YMax { get; set; }
        public string ValueFormat { get; set; } = "{0:F2}";
        public List<AxisTick> YTicks { get; set; } = new();
    }

    /// <summary>
    /// A hover point: SVG coordinates rounded to 0.1, plus display-ready time and value text for
    /// the crosshair.
    /// </summary>
    private class DataPoint
    {
        public double X { get; set; }
        public double Y { get; set; }
        public string Time { get; set; } = "";
        public string Value { get; set; } = "";
    }

    /// <summary>
    /// X is set for time ticks and Y for value ticks; the other one stays empty. Positions are kept
    /// as formatted text.
    /// </summary>
    private class AxisTick
    {
        public string X { get; set; } = "";
        public string Y { get; set; } = "";
        public string Label { get; set; } = "";
    }

    private class LimitLabel
    {
        public bool Above { get; set; }
        public string BoxX { get; set; } = "";
        public string BoxY { get; set; } = "";
        public string BoxWidth { get; set; } = "";
        public string X { get; set; } = "";
        public string Y { get; set; } = "";
        public string Text { get; set; } = "";
        public string Color { get; set; } = "";
    }

    /// <summary>
    /// A label counts as above when the value exceeds the Y axis top, and as below otherwise.
    /// Labels on the same side stack in rows: above at 21, 33, 45 and so on, below at 206, 194 and
    /// so on. Example: "High limit 30.00°F ↑" has 20 characters, which gives a 126-pixel box.
    /// </summary>
    private static LimitLabel PinnedLimitLabel(string which, double value, double axisMax, string format, string unit, double x, string color, List<LimitLabel> existing)
    {
        var above = value > axisMax;
        var rowIdx = existing.Count(l => l.Above == above);
        var text = $"{which} limit {string.Format(format, value)}{unit} {(above ? "↑" : "↓")}";
        // Text is right-aligned just left of the segment end; rows stack away from the plot edge.
        var textX = x - 4;
        var textY = above ? 21 + 12 * rowIdx : 206 - 12 * rowIdx;
        // ~5.9px per character at font-size 10, plus an 8px margin.
        var boxWidth = text.Length * 5.9 + 8;
        return new LimitLabel { Above = above, X = $"{textX:F1}", Y = $"{textY}", Text = text, Color = color, BoxX = $"{textX - boxWidth + 4:F1}", BoxY = $"{textY - 9}", BoxWidth = $"{boxWidth:F1}" };
    }

    /// <summary>
    /// With IsShading set, X1, Y1, Width and Height describe a rectangle; otherwise X1/Y1 to X2/Y2
    /// is a dashed line.
    /// </summary>
    private class AlarmLineSegment
    {
        public string X1 { get; set; } = "";
        public string Y1 { get; set; } = "";
        public string X2 { get; set; } = "";
        public string Y2 { get; set; } = "";
        public string Width { get; set; } = "";
        public string Height { get; set; } = "";
        public bool IsShading { get; set; }
        public string Color { get; set; } = "#e53935";
        public string DashPattern { get; set; } = "4,2";
    }

    /// <summary>
    /// Label is the full multi-line tooltip and ShortLabel is the one-word caption. Starts are
    /// drawn in red and ends in green.
    /// </summary>
    private class AlarmEventMarker
    {
        public string X { get; set; } = "";
        public string Color { get; set; } = "";
        public string Label { get; set; } = "";
        public string ShortLabel { get; set; } = "";
        public bool IsStart { get; set; }
    }
}
