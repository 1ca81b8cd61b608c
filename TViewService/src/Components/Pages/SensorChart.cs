/*
 * Renders the chart page for one device as hand-built SVG. When the query changes, the component
 * works out a time window: either a rolling span ending at the device clock, or a fixed start and
 * end. LoadChartData then reads each requested sensor's samples on a background thread and turns
 * them into ChartSensorData objects holding polyline strings, ticks, alarm-limit segments, pinned
 * limit readouts and grouped alarm markers. BuildRenderTree draws only what those objects hold,
 * and after each render the per-channel points and gaps go to the initChartCrosshair script as
 * JSON. Monitor-service events slide a rolling window when samples are stored or a download
 * catch-up ends, and Dispose removes them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using TViewService.Auth;
using TViewService.Logging;
using TViewService.Services;

namespace TViewService.Components.Pages;

/// <summary>Per-device-clock sensor chart with paired left/right Y-axes.</summary>
[Route("/chart/{DeviceSerial}")]
public class SensorChart : ComponentBase, IDisposable
{
    /// <summary>
    /// Plot geometry in SVG user units. The viewBox is 900 by 260 and the plot rectangle runs from
    /// x 60 to 856 and y 10 to 210, so PlotWidth is 796 and PlotHeight is 200. The left 60 units
    /// hold left-axis labels and the right 44 hold right-axis labels. The 50 units below the plot
    /// hold the time labels at y 226 and the axis title at y 256. Every x and y mapping on the page
    /// uses these values, and the same bounds are passed to the crosshair script.
    /// </summary>
    private const int SvgWidth = 900;
    private const int SvgHeight = 260;
    private const int PlotLeft = 60;
    private const int PlotRight = 856;
    private const int PlotTop = 10;
    private const int PlotBottom = 210;
    /// <summary>
    /// Stroke opacity shared by both kinds of bridge, so gap and pending-sync joins differ only by
    /// their dash pattern.
    /// </summary>
    private const string BridgeOpacity = "0.18";
    /// <summary>
    /// Alarm events closer than this fraction of the plot width chain into one group. 796 × 0.005
    /// gives about 3.98 units, which is roughly 50 minutes of device time over a 7-day window and
    /// about 7 minutes over a 1-day window.
    /// </summary>
    private const double AlarmGroupFraction = 0.005;
    /// <summary>
    /// A group whose first and last events lie at least this many units apart also gets a
    /// translucent band; narrower groups draw only a thick line.
    /// </summary>
    private const double AlarmBandMinWidth = 3;
    /// <summary>
    /// Number of member events listed in a group marker's tooltip before the rest are summed up as
    /// a count.
    /// </summary>
    private const int AlarmGroupHoverMax = 5;
    /// <summary>
    /// Estimated caption width per character at font size 9, used only to decide whether
    /// neighbouring captions in a row would overlap.
    /// </summary>
    private const double CaptionCharWidth = 5;
    /// <summary>
    /// Marker colors: red for a lone start or a group with a channel still in alarm at its end,
    /// green for a lone clear or a group that ended cleared.
    /// </summary>
    private const string AlarmColor = "#e53935";
    private const string ClearedColor = "#2e7d32";

    private static int PlotWidth => PlotRight - PlotLeft;
    private static int PlotHeight => PlotBottom - PlotTop;

    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
    [Inject] private DeviceMonitorService Monitor { get; set; } = default!;
    [Inject] private DeviceManagementService DeviceMgr { get; set; } = default!;
    [Inject] private DataExportService ExportSvc { get; set; } = default!;

    [Parameter] public string DeviceSerial { get; set; } = "";
    /// <summary>
    /// Comma-separated sensor serials. Empty entries are dropped when split, and serials not found
    /// on the device are skipped during loading.
    /// </summary>
    [SupplyParameterFromQuery(Name = "sensors")] public string SensorSerials { get; set; } = "";
    /// <summary>
    /// A rolling span such as 7d, 12h or 30m. When it parses, start and end are ignored.
    /// </summary>
    [SupplyParameterFromQuery(Name = "duration")] public string? DurationStr { get; set; }
    /// <summary>
    /// Fixed window bounds, used only when duration is absent or does not parse.
    /// </summary>
    [SupplyParameterFromQuery(Name = "start")] public string? StartStr { get; set; }
    [SupplyParameterFromQuery(Name = "end")] public string? EndStr { get; set; }

    [CascadingParameter] private Task<AuthenticationState>? AuthState { get; set; }
    /// <summary>
    /// Set once in OnInitializedAsync and used only to show the axis-range editor; the save and
    /// clear handlers read the role again on their own.
    /// </summary>
    private bool isAdmin;

    private static readonly ILogger _log = TViewLog.CreateLogger<SensorChart>();
    /// <summary>
    /// Static, so its keys are shared by every instance of the page in the process. A given
    /// device/sensor/channel/limit value warns once until the process restarts, however often
    /// charts reload. Only the keys matter; the byte values are never read.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> _warnedLimits = new();
    private string deviceLocation = "";
    /// <summary>
    /// Mirrors the device's ActiveDownload flag. It drives the Syncing badge, and
    /// HandleSyncStateChange compares against it to spot a catch-up ending.
    /// </summary>
    private bool deviceSyncing;
    private TempUnit userTempUnit = TempUnit.F;
    /// <summary>
    /// True while LoadChartData runs. The render stops after the header while it is set, and
    /// OnAfterRenderAsync sends nothing to the script.
    /// </summary>
    private bool isLoading = true;
    private List<ChartSensorData> chartSensors = [];
    /// <summary>
    /// Window bounds in device-clock time. Every x position is PlotLeft plus (timestamp −
    /// startTime) / (endTime − startTime) × PlotWidth.
    /// </summary>
    private DateTime startTime;
    private DateTime endTime;
    /// <summary>
    /// Non-null only for a rolling chart; the stored-sample and sync handlers slide the window only
    /// when it has a value.
    /// </summary>
    private TimeSpan? rollingSpan;
    private PressureUnit userPressureUnit;
    /// <summary>
    /// Device, duration, start, end and sensors from the last load joined into one string, so a
    /// parameter set with the same query does not reload.
    /// </summary>
    private string? _lastQueryKey;
    /// <summary>A signed-in non-admin's unique id; each parameter pass checks the device against it.</summary>
    private string? restrictedUid;

    // Admin axis-range editing ("back to auto" when the range is cleared)
    private string? axisEditKey;
    /// <summary>
    /// Text of the min and max inputs in the channel's displayed unit, bound on change and parsed
    /// only when saving.
    /// </summary>
    private string axisEditMin = "";
    private string axisEditMax = "";
    /// <summary>
    /// Message shown in the open editor after a failed save or clear; null hides it.
    /// </summary>
    private string? axisEditError;

    /// <summary>
    /// Draws the page from the state LoadChartData left behind; no data is computed here. The
    /// header always shows, and the body stops at a loading note while isLoading is set. Each
    /// sensor becomes a panel whose SVG elements are emitted in paint order: grid and axes, alarm
    /// shading and limit lines, alarm markers, faded and dashed bridges, data lines, then pinned
    /// limit readouts so those sit on top. The range buttons come last and appear once loading
    /// ends, even when no sensor has data.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "TView — Chart")));
        builder.CloseComponent();
        // Turns off the main layout's ::before decoration for this page only.
        builder.AddMarkupContent(3, "<style>.main-content::before { display: none; }</style>");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page-header");
        builder.OpenElement(6, "h1");
        // The device name, or the serial when the device is not found, as set by LoadChartData.
        builder.AddContent(7, deviceLocation);
        if (deviceSyncing)
        {
            builder.AddMarkupContent(8, "<span class=\"device-status-syncing\" title=\"Catching up on stored samples from the device; chart will fill in as samples arrive\"><span class=\"device-status-syncing-glyph\">⟳</span>\r\n                Syncing\r\n            </span>");
        }
        builder.CloseElement();
        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "class", "btn-secondary");
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        builder.AddContent(12, "Back");
        builder.CloseElement();
        builder.CloseElement();

        if (isLoading)
        {
            builder.AddMarkupContent(13, "<p>Loading chart data...</p>");
            return;
        }
        // An empty list means every requested sensor was missing from the device or had no samples
        // in the window. A sensor with samples but no drawable channel still gets a panel, just
        // without an SVG.
        if (chartSensors.Count == 0)
        {
            builder.AddMarkupContent(14, "<div class=\"empty-state\"><h2>No data</h2>\r\n            <p>No samples found for the selected range.</p></div>");
        }

        foreach (var chart in chartSensors)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "chart-panel");
            builder.OpenElement(17, "h3");
            builder.AddContent(18, "Port ");
            builder.AddContent(19, chart.PortNumber);
            builder.AddContent(20, ": ");
            builder.AddContent(21, chart.SensorName);
            builder.CloseElement();
            builder.OpenElement(22, "p");
            builder.AddAttribute(23, "class", "chart-range");
            // The range line shows the whole window, not the first and last sample. The count
            // covers every sample read for the sensor across all its channels, before any
            // filtering.
            builder.AddContent(24, startTime.ToString("g"));
            builder.AddContent(25, " to ");
            builder.AddContent(26, endTime.ToString("g"));
            builder.AddMarkupContent(27, "\r\n                &mdash; ");
            builder.AddContent(28, chart.SampleCount);
            builder.AddMarkupContent(29, " samples\r\n                &middot; stored every ");
            builder.AddContent(30, FormatStorePeriod(chart.StorePeriodSeconds));
            builder.AddMarkupContent(31, "\r\n                &middot; source: mirror of TV2 internal storage\r\n            ");
            builder.CloseElement();

            // Only a sensor with at least one drawable channel gets an SVG. The container id
            // chart-{port} is what OnAfterRenderAsync hands to the crosshair script. The per-port
            // clip path keeps polylines inside the plot rectangle when a manual axis range cuts
            // off data.
            if (chart.Channels.Count > 0)
            {
                builder.OpenElement(32, "div");
                builder.AddAttribute(33, "class", "chart-container");
                builder.AddAttribute(34, "id", $"chart-{chart.PortNumber}");
                builder.OpenElement(35, "svg");
                builder.AddAttribute(36, "viewBox", $"0 0 {SvgWidth} {SvgHeight}");
                builder.AddAttribute(37, "class", "chart-svg");
                builder.OpenElement(38, "defs");
                builder.OpenElement(39, "clipPath");
                builder.AddAttribute(40, "id", $"plot-clip-{chart.PortNumber}");
                builder.OpenElement(41, "rect");
                builder.AddAttribute(42, "x", PlotLeft);
                builder.AddAttribute(43, "y", PlotTop);
                builder.AddAttribute(44, "width", PlotWidth);
                builder.AddAttribute(45, "height", PlotHeight);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // Y axis
                builder.OpenElement(46, "line");
                builder.AddAttribute(47, "x1", PlotLeft);
                builder.AddAttribute(48, "y1", PlotTop);
                builder.AddAttribute(49, "x2", PlotLeft);
                builder.AddAttribute(50, "y2", PlotBottom);
                builder.AddAttribute(51, "stroke", "#999");
                builder.AddAttribute(52, "stroke-width", "1");
                builder.CloseElement();
                // Each left tick draws a short outside mark, a light grid line across the plot and
                // a label. The label y is the tick's y plus 4, so 11-unit text sits centred on the
                // line. Grid lines come only from the left axis; right-axis ticks reuse the same y
                // positions, so they need none of their own.
                if (chart.LeftChannel is { } left)
                {
                    foreach (var tick in left.YTicks)
                    {
                        builder.OpenElement(53, "line");
                        builder.AddAttribute(54, "x1", PlotLeft - 4);
                        builder.AddAttribute(55, "y1", tick.Y);
                        builder.AddAttribute(56, "x2", PlotLeft);
                        builder.AddAttribute(57, "y2", tick.Y);
                        builder.AddAttribute(58, "stroke", "#999");
                        builder.AddAttribute(59, "stroke-width", "1");
                        builder.CloseElement();
                        builder.OpenElement(60, "line");
                        builder.AddAttribute(61, "x1", PlotLeft);
                        builder.AddAttribute(62, "y1", tick.Y);
                        builder.AddAttribute(63, "x2", PlotRight);
                        builder.AddAttribute(64, "y2", tick.Y);
                        builder.AddAttribute(65, "stroke", "#e0e0e0");
                        builder.AddAttribute(66, "stroke-width", "0.5");
                        builder.CloseElement();
                        builder.AddContent(67, (MarkupString)$"<text x=\"{PlotLeft - 6}\" y=\"{double.Parse(tick.Y) + 4:F1}\" text-anchor=\"end\" font-size=\"11\" fill=\"{left.Color}\">{tick.Label}</text>");
                    }
                }
                // The right axis line and its ticks appear only when the sensor has a second
                // drawable channel.
                if (chart.RightChannel is { } right)
                {
                    builder.OpenElement(68, "line");
                    builder.AddAttribute(69, "x1", PlotRight);
                    builder.AddAttribute(70, "y1", PlotTop);
                    builder.AddAttribute(71, "x2", PlotRight);
                    builder.AddAttribute(72, "y2", PlotBottom);
                    builder.AddAttribute(73, "stroke", "#999");
                    builder.AddAttribute(74, "stroke-width", "1");
                    builder.CloseElement();
                    foreach (var tick in right.YTicks)
                    {
                        builder.OpenElement(75, "line");
                        builder.AddAttribute(76, "x1", PlotRight);
                        builder.AddAttribute(77, "y1", tick.Y);
                        builder.AddAttribute(78, "x2", PlotRight + 4);
                        builder.AddAttribute(79, "y2", tick.Y);
                        builder.AddAttribute(80, "stroke", "#999");
                        builder.AddAttribute(81, "stroke-width", "1");
                        builder.CloseElement();
                        builder.AddContent(82, (MarkupString)$"<text x=\"{PlotRight + 6}\" y=\"{double.Parse(tick.Y) + 4:F1}\" text-anchor=\"start\" font-size=\"11\" fill=\"{right.Color}\">{tick.Label}</text>");
                    }
                }

                // X axis
                builder.OpenElement(83, "line");
                builder.AddAttribute(84, "x1", PlotLeft);
                builder.AddAttribute(85, "y1", PlotBottom);
                builder.AddAttribute(86, "x2", PlotRight);
                builder.AddAttribute(87, "y2", PlotBottom);
                builder.AddAttribute(88, "stroke", "#999");
                builder.AddAttribute(89, "stroke-width", "1");
                builder.CloseElement();
                // Each time tick draws an outside mark below the plot, a vertical grid line and a
                // centred label at y 226.
                foreach (var tick in chart.XTicks)
                {
                    builder.OpenElement(90, "line");
                    builder.AddAttribute(91, "x1", tick.X);
                    builder.AddAttribute(92, "y1", PlotBottom);
                    builder.AddAttribute(93, "x2", tick.X);
                    builder.AddAttribute(94, "y2", PlotBottom + 4);
                    builder.AddAttribute(95, "stroke", "#999");
                    builder.AddAttribute(96, "stroke-width", "1");
                    builder.CloseElement();
                    builder.OpenElement(97, "line");
                    builder.AddAttribute(98, "x1", tick.X);
                    builder.AddAttribute(99, "y1", PlotTop);
                    builder.AddAttribute(100, "x2", tick.X);
                    builder.AddAttribute(101, "y2", PlotBottom);
                    builder.AddAttribute(102, "stroke", "#e0e0e0");
                    builder.AddAttribute(103, "stroke-width", "0.5");
                    builder.CloseElement();
                    builder.AddContent(104, (MarkupString)$"<text x=\"{tick.X}\" y=\"{PlotBottom + 16}\" text-anchor=\"middle\" font-size=\"11\" fill=\"#666\">{tick.Label}</text>");
                }
                // Axis titles are rotated to run along the axes: −90 degrees at x 12 on the left,
                // +90 degrees at x 888 on the right, both centred on the plot's vertical middle.
                if (chart.LeftChannel is { } leftAxis)
                {
                    builder.AddContent(105, (MarkupString)$"<text x=\"12\" y=\"{(PlotTop + PlotBottom) / 2}\" text-anchor=\"middle\" font-size=\"12\" fill=\"{leftAxis.Color}\" transform=\"rotate(-90, 12, {(PlotTop + PlotBottom) / 2})\">{leftAxis.Label}</text>");
                }
                if (chart.RightChannel is { } rightAxis)
                {
                    builder.AddContent(106, (MarkupString)$"<text x=\"{SvgWidth - 12}\" y=\"{(PlotTop + PlotBottom) / 2}\" text-anchor=\"middle\" font-size=\"12\" fill=\"{rightAxis.Color}\" transform=\"rotate(90, {SvgWidth - 12}, {(PlotTop + PlotBottom) / 2})\">{rightAxis.Label}</text>");
                }
                builder.AddContent(107, (MarkupString)$"<text x=\"{(PlotLeft + PlotRight) / 2}\" y=\"{SvgHeight - 4}\" text-anchor=\"middle\" font-size=\"12\" fill=\"#555\">Time (device clock)</text>");

                // Alarm lines and shading
                foreach (var seg in chart.AlarmLines)
                {
                    // Shading segments are rectangles using X1, Y1, Width and Height. Limit
                    // segments are lines using X1, Y1, X2, Y2 and the channel's dash pattern. Both
                    // come from one list, in the order LoadChartData added them.
                    if (seg.IsShading)
                    {
                        builder.OpenElement(108, "rect");
                        builder.AddAttribute(109, "x", seg.X1);
                        builder.AddAttribute(110, "y", seg.Y1);
                        builder.AddAttribute(111, "width", seg.Width);
                        builder.AddAttribute(112, "height", seg.Height);
                        builder.AddAttribute(113, "fill", seg.Color);
                        builder.AddAttribute(114, "fill-opacity", "0.08");
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(115, "line");
                        builder.AddAttribute(116, "x1", seg.X1);
                        builder.AddAttribute(117, "y1", seg.Y1);
                        builder.AddAttribute(118, "x2", seg.X2);
                        builder.AddAttribute(119, "y2", seg.Y2);
                        builder.AddAttribute(120, "stroke", seg.Color);
                        builder.AddAttribute(121, "stroke-width", "1.5");
                        builder.AddAttribute(122, "stroke-dasharray", seg.DashPattern);
                        builder.CloseElement();
                    }
                }

                // Alarm event markers: a lone event is a line with its caption above
                // the plot, a group is a band over its span; hover for the details.
                foreach (var evt in chart.AlarmEvents)
                {
                    // Captions use one of two rows. The row at y 7 is for starts and groups still
                    // in alarm; the row at y 20 is for clears, just inside the plot's top edge.
                    // This way a start and a nearby clear can both be captioned.
                    int y = evt.TopRow ? 7 : 20;
                    // A non-null BandWidth marks a group wide enough for a band, drawn with edge
                    // lines at its first and last event. Otherwise a single vertical line is
                    // drawn: 4 units wide for a narrow group, 2 for a lone event, and dashed for a
                    // lone clear.
                    if (evt.BandWidth is not null)
                    {
                        builder.OpenElement(123, "rect");
                        builder.AddAttribute(124, "x", evt.BandX);
                        builder.AddAttribute(125, "y", PlotTop);
                        builder.AddAttribute(126, "width", evt.BandWidth);
                        builder.AddAttribute(127, "height", PlotHeight);
                        builder.AddAttribute(128, "fill", evt.Color);
                        builder.AddAttribute(129, "fill-opacity", "0.15");
                        builder.CloseElement();
                        builder.OpenElement(130, "line");
                        builder.AddAttribute(131, "x1", evt.BandX);
                        builder.AddAttribute(132, "y1", PlotTop);
                        builder.AddAttribute(133, "x2", evt.BandX);
                        builder.AddAttribute(134, "y2", PlotBottom);
                        builder.AddAttribute(135, "stroke", evt.Color);
                        builder.AddAttribute(136, "stroke-width", "1");
                        builder.AddAttribute(137, "stroke-opacity", "0.6");
                        builder.CloseElement();
                        builder.OpenElement(138, "line");
                        builder.AddAttribute(139, "x1", evt.BandRight);
                        builder.AddAttribute(140, "y1", PlotTop);
                        builder.AddAttribute(141, "x2", evt.BandRight);
                        builder.AddAttribute(142, "y2", PlotBottom);
                        builder.AddAttribute(143, "stroke", evt.Color);
                        builder.AddAttribute(144, "stroke-width", "1");
                        builder.AddAttribute(145, "stroke-opacity", "0.6");
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(146, "line");
                        builder.AddAttribute(147, "x1", evt.X);
                        builder.AddAttribute(148, "y1", PlotTop);
                        builder.AddAttribute(149, "x2", evt.X);
                        builder.AddAttribute(150, "y2", PlotBottom);
                        builder.AddAttribute(151, "stroke", evt.Color);
                        builder.AddAttribute(152, "stroke-width", evt.IsGroup ? "4" : "2");
                        builder.AddAttribute(153, "stroke-opacity", "0.6");
                        builder.AddAttribute(154, "stroke-dasharray", evt.Dashed ? "6,3" : "none");
                        builder.CloseElement();
                    }
                    if (evt.ShowCaption)
                    {
                        builder.AddContent(155, (MarkupString)$"<text x=\"{evt.X}\" y=\"{y}\" text-anchor=\"middle\" font-size=\"9\" font-weight=\"{(evt.IsGroup ? "bold" : "normal")}\" fill=\"{evt.Color}\">{evt.ShortLabel}</text>");
                    }
                    // An invisible wide line carries the hover tooltip. It starts at y −2 so the
                    // caption rows respond too. Its width is HitWidth: 11, or a group's span plus
                    // 6. The SVG title child supplies the browser's native tooltip text, which is
                    // the full Label, not the caption.
                    builder.OpenElement(156, "line");
                    builder.AddAttribute(157, "x1", evt.X);
                    builder.AddAttribute(158, "y1", -2);
                    builder.AddAttribute(159, "x2", evt.X);
                    builder.AddAttribute(160, "y2", PlotBottom);
                    builder.AddAttribute(161, "stroke", "transparent");
                    builder.AddAttribute(162, "stroke-width", evt.HitWidth);
                    builder.AddAttribute(163, "style", "cursor:help;");
                    builder.OpenElement(164, "title");
                    builder.AddContent(165, evt.Label);
                    builder.CloseElement();
                    builder.CloseElement();
                }

                // Gap bridges (faded: sensor was off) and pending-sync bridges
                // (dashed), clipped to the plot
                foreach (var ch in chart.Channels)
                {
                    // Bridges are emitted before the data lines, so where a bridge and a data line
                    // cross, the data line is painted over it.
                    foreach (var pts in ch.GapBridges)
                    {
                        builder.OpenElement(166, "polyline");
                        builder.AddAttribute(167, "clip-path", $"url(#plot-clip-{chart.PortNumber})");
                        builder.AddAttribute(168, "fill", "none");
                        builder.AddAttribute(169, "stroke", ch.Color);
                        builder.AddAttribute(170, "stroke-width", "1.5");
                        builder.AddAttribute(171, "stroke-opacity", BridgeOpacity);
                        builder.AddAttribute(172, "points", pts);
                        builder.CloseElement();
                    }
                }
                foreach (var ch in chart.Channels)
                {
                    foreach (var pts in ch.SyncBridges)
                    {
                        builder.OpenElement(173, "polyline");
                        builder.AddAttribute(174, "clip-path", $"url(#plot-clip-{chart.PortNumber})");
                        builder.AddAttribute(175, "fill", "none");
                        builder.AddAttribute(176, "stroke", ch.Color);
                        builder.AddAttribute(177, "stroke-width", "1.5");
                        builder.AddAttribute(178, "stroke-opacity", BridgeOpacity);
                        builder.AddAttribute(179, "stroke-dasharray", "6,4");
                        builder.AddAttribute(180, "points", pts);
                        builder.CloseElement();
                    }
                }

                // Data lines
                foreach (var ch in chart.Channels)
                {
                    // Each segment string is one gap-free run. Because runs are separate
                    // polylines, the line stops at every gap and only the bridges drawn earlier
                    // span it.
                    foreach (var pts in ch.Segments)
                    {
                        builder.OpenElement(181, "polyline");
                        builder.AddAttribute(182, "clip-path", $"url(#plot-clip-{chart.PortNumber})");
                        builder.AddAttribute(183, "fill", "none");
                        builder.AddAttribute(184, "stroke", ch.Color);
                        builder.AddAttribute(185, "stroke-width", "1.5");
                        builder.AddAttribute(186, "points", pts);
                        builder.CloseElement();
                    }
                }

                // Pinned readouts for off-plot limits, drawn last so they stay readable
                foreach (var lbl in chart.LimitLabels)
                {
                    // A white, mostly opaque box 12 units high sits behind each readout so it
                    // stays legible over lines. The text is right-anchored at X and HTML-encoded
                    // before it is inserted.
                    builder.OpenElement(187, "rect");
                    builder.AddAttribute(188, "x", lbl.BoxX);
                    builder.AddAttribute(189, "y", lbl.BoxY);
                    builder.AddAttribute(190, "width", lbl.BoxWidth);
                    builder.AddAttribute(191, "height", "12");
                    builder.AddAttribute(192, "rx", "2");
                    builder.AddAttribute(193, "fill", "#ffffff");
                    builder.AddAttribute(194, "fill-opacity", "0.8");
                    builder.CloseElement();
                    builder.AddContent(195, (MarkupString)$"<text x=\"{lbl.X}\" y=\"{lbl.Y}\" text-anchor=\"end\" font-size=\"10\" fill=\"{lbl.Color}\">{System.Net.WebUtility.HtmlEncode(lbl.Text)}</text>");
                }
                builder.CloseElement();

                // The legend shows each channel's min and max in its value format. Under an auto
                // range those figures include near alarm limits folded into the range, so they are
                // not always the sample extremes.
                builder.OpenElement(196, "div");
                builder.AddAttribute(197, "class", "chart-legend");
                foreach (var ch in chart.Channels)
                {
                    builder.OpenElement(198, "span");
                    builder.AddAttribute(199, "class", "legend-item");
                    builder.OpenElement(200, "span");
                    builder.AddAttribute(201, "class", "legend-swatch");
                    builder.AddAttribute(202, "style", "background:" + ch.Color);
                    builder.CloseElement();
                    builder.AddContent(203, ch.Label);
                    builder.AddContent(204, ": ");
                    builder.AddContent(205, ch.MinValue);
                    builder.AddMarkupContent(206, " — ");
                    builder.AddContent(207, ch.MaxValue);
                    if (ch.IsManualRange)
                    {
                        builder.OpenElement(208, "span");
                        builder.AddAttribute(209, "class", "legend-axis-note");
                        builder.AddAttribute(210, "title", "An admin set this axis range by hand");
                        builder.AddContent(211, "· axis set by admin" + OffScaleText(ch));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                // The offline and pending-sync legend entries appear only when some channel of
                // this sensor has at least one bridge of that kind.
                if (chart.Channels.Any(ch => ch.GapBridges.Count > 0))
                {
                    builder.AddMarkupContent(212, "<span class=\"legend-item legend-gap\"><span class=\"legend-swatch legend-swatch-faded\"></span>\r\n                                No data (sensor offline)\r\n                            </span>");
                }
                if (chart.Channels.Any(ch => ch.SyncBridges.Count > 0))
                {
                    builder.AddMarkupContent(213, "<span class=\"legend-item legend-gap\"><span class=\"legend-swatch legend-swatch-dashed\"></span>\r\n                                Pending sync\r\n                            </span>");
                }
                builder.CloseElement();

                // Only one channel across all panels can be in edit mode at a time, matched by its
                // sensor-serial/channel-index key. Every other channel shows a toggle button with
                // its manual range or the word auto.
                if (isAdmin)
                {
                    // Admins set each channel's axis range by hand
                    builder.OpenElement(214, "div");
                    builder.AddAttribute(215, "class", "axis-range-bar");
                    foreach (var ch in chart.Channels)
                    {
                        var key = AxisEditKey(ch);
                        if (axisEditKey == key)
                        {
                            builder.OpenElement(216, "span");
                            builder.AddAttribute(217, "class", "axis-range-edit");
                            builder.OpenElement(218, "span");
                            builder.AddAttribute(219, "class", "axis-range-label");
                            builder.AddContent(220, ch.Label);
                            builder.AddContent(221, " axis:");
                            builder.CloseElement();
                            builder.OpenElement(222, "input");
                            builder.AddAttribute(223, "class", "form-input axis-range-input");
                            builder.AddAttribute(224, "placeholder", "min");
                            builder.AddAttribute(225, "aria-label", ch.Label + " axis minimum");
                            builder.AddAttribute(226, "value", BindConverter.FormatValue(axisEditMin, null));
                            // The inputs write their fields on change, not on each keystroke, and
                            // the values stay text until SaveAxisRange parses them.
                            builder.AddAttribute(227, "onchange", EventCallback.Factory.CreateBinder(this, value => axisEditMin = value!, axisEditMin, null));
                            builder.SetUpdatesAttributeName("value");
                            builder.CloseElement();
                            builder.AddMarkupContent(228, "<span>to</span>");
                            builder.OpenElement(229, "input");
                            builder.AddAttribute(230, "class", "form-input axis-range-input");
                            builder.AddAttribute(231, "placeholder", "max");
                            builder.AddAttribute(232, "aria-label", ch.Label + " axis maximum");
                            builder.AddAttribute(233, "value", BindConverter.FormatValue(axisEditMax, null));
                            builder.AddAttribute(234, "onchange", EventCallback.Factory.CreateBinder(this, value => axisEditMax = value!, axisEditMax, null));
                            builder.SetUpdatesAttributeName("value");
                            builder.CloseElement();
                            builder.OpenElement(235, "button");
                            builder.AddAttribute(236, "type", "button");
                            builder.AddAttribute(237, "class", "btn-primary btn-compact");
                            builder.AddAttribute(238, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SaveAxisRange(chart, ch)));
                            builder.AddContent(239, "Save");
                            builder.CloseElement();
                            // The button to go back to auto is offered only when a manual range is
                            // stored for the channel.
                            if (ch.IsManualRange)
                            {
                                builder.OpenElement(240, "button");
                                builder.AddAttribute(241, "type", "button");
                                builder.AddAttribute(242, "class", "btn-secondary btn-compact");
                                builder.AddAttribute(243, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ClearAxisRange(chart, ch)));
                                builder.AddContent(244, "Back to auto");
                                builder.CloseElement();
                            }
                            builder.OpenElement(245, "button");
                            builder.AddAttribute(246, "type", "button");
                            builder.AddAttribute(247, "class", "btn-link");
                            builder.AddAttribute(248, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAxisEdit));
                            builder.AddContent(249, "Cancel");
                            builder.CloseElement();
                            if (axisEditError is not null)
                            {
                                builder.OpenElement(250, "span");
                                builder.AddAttribute(251, "class", "axis-range-error");
                                builder.AddContent(252, axisEditError);
                                builder.CloseElement();
                            }
                            builder.CloseElement();
                        }
                        else
                        {
                            builder.OpenElement(253, "button");
                            builder.AddAttribute(254, "type", "button");
                            builder.AddAttribute(255, "class", "btn-link axis-range-toggle");
                            builder.AddAttribute(256, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartAxisEdit(ch)));
                            builder.AddContent(257, ch.Label);
                            builder.AddContent(258, " axis: ");
                            // The toggle shows the range the axis actually uses, in displayed
                            // units. For a manual range this is the stored native value converted
                            // back, trimmed to three decimals.
                            builder.AddContent(259, ch.IsManualRange ? $"{FormatAxis(ch.YMin)} to {FormatAxis(ch.YMax)}{ch.UnitLabel}" : "auto");
                            builder.CloseElement();
                        }
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Range buttons: rolling span back from the device clock
        builder.OpenElement(260, "div");
        builder.AddAttribute(261, "class", "chart-range-bar");
        // Each button navigates to a rolling window of that many days, and the click lambda
        // captures days. A button is highlighted when the current window rounds to its day count, so
        // a fixed range of the same length highlights it too.
        foreach (var days in new[] { 1, 7, 30 })
        {
            builder.OpenElement(262, "button");
            builder.AddAttribute(263, "class", "range-btn " + (IsActiveRange(days) ? "range-active" : ""));
            builder.AddAttribute(264, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeRange(days)));
            builder.AddContent(265, days);
            builder.AddContent(266, "-Day");
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// An alarm limit outside the channel's plausible range is neither drawn nor used
    /// for axis scaling; it is logged once per device/sensor/channel/value.
    /// </summary>
    private bool IsPlausibleLimit(TViewDBChannelInfo? chInfo, double limit, string sensorSerial, int channel)
    {
        // A missing channel description makes every limit count as plausible; otherwise the device
        // thread's implausible-reading test decides. The warning key includes the limit value, so
        // a changed limit on the same channel logs again. TryAdd returning false suppresses
        // repeats across reloads and page instances.
        if (chInfo is null || !TViewDownloadThread.IsImplausibleReading(chInfo, limit))
            return true;
        if (_warnedLimits.TryAdd($"{DeviceSerial}/{sensorSerial}/{channel}/{limit}", 0))
        {
            _log.LogWarning("Chart {Device} sensor {Sensor} ch{Ch}: alarm limit {Limit} is outside range {Min}..{Max}; not drawn and not used for axis scaling",
                DeviceSerial, sensorSerial, channel, limit, chInfo.RangeMin, chInfo.RangeMax);
        }
        return false;
    }

    /// <summary>
    /// Reads the user's unit preferences and role. A signed-in non-admin who may not see this
    /// device is sent to the home page before any event is hooked. A user who is not authenticated
    /// skips the device check. The monitor events are hooked only after the check passes, and
    /// Dispose removes them.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // The cast requires the registered provider to be TViewAuthStateProvider; the unit
        // preferences and the unique id all come from it.
        var provider = (TViewAuthStateProvider)AuthStateProvider;
        userTempUnit = await provider.GetTempUnitAsync();
        userPressureUnit = await provider.GetPressureUnitAsync();

        // AuthState is the cascaded authentication task, awaited here and again by
        // AdminNameOrNull.
        AuthenticationState state = await AuthState!;
        isAdmin = state.User?.Identity?.IsAuthenticated == true && state.User.IsInRole("Admin");
        // The chart URL can be typed directly, so the device access check applies
        // here too. Admins are never restricted.
        if (state.User?.Identity?.IsAuthenticated == true && !isAdmin)
        {
            restrictedUid = await provider.GetUniqueIdAsync();
            if (!DeviceMgr.CanUserSeeDevice(restrictedUid, false, DeviceSerial))
            {
                Nav.NavigateTo("/");
                return;
            }
        }

        Monitor.OnChange += HandleSyncStateChange;
        Monitor.OnSamplesStored += HandleSamplesStored;
    }

    // The query parameters arrive after OnInitializedAsync; reload only when they change.
    protected override async Task OnParametersSetAsync()
    {
        // This pass also follows a refused check above, and runs for another device's address:
        // nothing is loaded for a device the user may not see.
        if (restrictedUid != null && !DeviceMgr.CanUserSeeDevice(restrictedUid, false, DeviceSerial))
            return;
        // The key covers every query value that shapes the data, so a render-triggered parameter
        // pass with an unchanged URL keeps the loaded charts.
        string key = $"{DeviceSerial}|{DurationStr}|{StartStr}|{EndStr}|{SensorSerials}";
        if (key == _lastQueryKey)
            return;
        _lastQueryKey = key;

        // A parsed duration anchors the window at the device's own clock, so the newest samples,
        // stamped in device time, land at the right edge.
        rollingSpan = TryParseDuration(DurationStr);
        if (rollingSpan.HasValue)
        {
            endTime = DeviceClock.Now(DeviceSerial); // device clock, not web server's
            startTime = endTime - rollingSpan.Value;
        }
        else
        {
            // When parsing fails, TryParse leaves the bound at DateTime.MinValue. The x mappings
            // later guard a zero-length window.
            DateTime.TryParse(StartStr, out startTime);
            DateTime.TryParse(EndStr, out endTime);
        }
        await LoadChartData();
    }

    // A download catch-up starting or finishing flips the syncing badge; when it
    // finishes, a rolling chart reloads at once instead of waiting for the next
    // sample save.
    private void HandleSyncStateChange()
    {
        // Monitor events arrive on other threads, so the work is queued through InvokeAsync onto
        // the component's dispatcher and not awaited. Every OnChange rereads the device, and
        // nothing happens unless ActiveDownload differs from the last value seen.
        _ = InvokeAsync(async () =>
        {
            TViewDBDeviceInfo? device = DeviceMgr.GetDevice(DeviceSerial);
            bool syncing = device?.ActiveDownload ?? false;
            if (syncing != deviceSyncing)
            {
                // A finish is a change from syncing to not syncing. The first StateHasChanged
                // updates the badge before the reload. Resetting lastSampleRefresh clears the
                // throttle, so the next stored-sample event can redraw at once.
                bool syncFinished = deviceSyncing && !syncing;
                deviceSyncing = syncing;
                StateHasChanged();
                if (syncFinished && rollingSpan.HasValue)
                {
                    lastSampleRefresh = DateTime.MinValue;
                    endTime = DeviceClock.Now(DeviceSerial);
                    startTime = endTime - rollingSpan.Value;
                    await LoadChartData();
                    StateHasChanged();
                }
            }
        });
    }

    // A new sample set was saved for this device — redraw the rolling window, but
    // at most once per SampleRefreshThrottle.
    private DateTime lastSampleRefresh = DateTime.MinValue;
    /// <summary>
    /// The throttle is timed with the web server's DateTime.Now. With 90 s, events at 0 s, 30 s and
    /// 100 s redraw at 0 s and 100 s only. lastSampleRefresh is set before the reload is queued, so
    /// events arriving while a load runs are also dropped.
    /// </summary>
    private static readonly TimeSpan SampleRefreshThrottle = TimeSpan.FromSeconds(90);

    private void HandleSamplesStored(string deviceSerial)
    {
        // The event carries a device serial and this page hears it for every device, so other
        // devices are ignored with an ordinal compare.
        if (!string.Equals(deviceSerial, DeviceSerial, StringComparison.Ordinal))
            return;
        if (!rollingSpan.HasValue)
            return; // a fixed-range chart doesn't slide
        if (DateTime.Now - lastSampleRefresh < SampleRefreshThrottle)
            return;
        lastSampleRefresh = DateTime.Now;
        // Queued onto the dispatcher because the event fires off the render thread; the window is
        // recomputed when the work runs, not when the event arrived.
        _ = InvokeAsync(async () =>
        {
            // Slide the rolling window so new samples scroll in at the right
            endTime = DeviceClock.Now(DeviceSerial);
            startTime = endTime - rollingSpan!.Value;
            await LoadChartData();
            StateHasChanged();
        });
    }

    /// <summary>
    /// Unhooking both events stops the monitor service from calling into this page after it is
    /// gone. Without this, each visit would leave handlers behind that keep queueing reloads.
    /// </summary>
    public void Dispose()
    {
        Monitor.OnChange -= HandleSyncStateChange;
        Monitor.OnSamplesStored -= HandleSamplesStored;
    }

    /// <summary>
    /// Rebuilds chartSensors for the current window. It sets isLoading, empties the list, and
    /// refreshes the device name and sync state. A background task then builds one ChartSensorData
    /// per found sensor that has samples, and afterwards an immediate download may be requested.
    /// The callers render afterwards: the event handlers call StateHasChanged, and Blazor renders
    /// after lifecycle methods and UI callbacks.
    /// </summary>
    private async Task LoadChartData()
    {
        isLoading = true;
        chartSensors = [];

        TViewDBDeviceInfo? device = DeviceMgr.GetDevice(DeviceSerial);
        deviceLocation = device?.DeviceName ?? DeviceSerial;
        // Each reload refreshes the syncing badge from the device record, so HandleSyncStateChange
        // compares against current state.
        deviceSyncing = device?.ActiveDownload ?? false;

        var serials = (SensorSerials ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);

        // Read samples on a background thread - file I/O can block
        chartSensors = await Task.Run(() =>
        {
            var result = new List<ChartSensorData>();

            foreach (var sensorSerial in serials)
            {
                // A serial not listed among the device's sensors is skipped with no panel and no
                // log line.
                TViewDBSensorInfo? sensor = device?.Sensors?.FirstOrDefault(s => s.SerialNumber == sensorSerial);
                if (sensor is null) continue;

                // One list holds the samples of all the sensor's channels for the window; the
                // grouping by channel comes after.
                List<TViewSample> samples = ExportSvc.ReadSamples(DeviceSerial, sensorSerial, startTime, endTime);
                if (samples.Count == 0)
                {
                    _log.LogDebug("Chart load {Device}/{Sensor} window {Start:o}..{End:o}: 0 samples",
                        DeviceSerial, sensorSerial, startTime, endTime);
                    continue;
                }
                _log.LogDebug("Chart load {Device}/{Sensor} window {Start:o}..{End:o}: {Count} samples, first={First:o}, last={Last:o}",
                    DeviceSerial, sensorSerial, startTime, endTime,
                    samples.Count, samples.First().TViewTimeStamp, samples.Last().TViewTimeStamp);

                // StorePeriod is in seconds and is shown through FormatStorePeriod.
                var chartData = new ChartSensorData
                {
                    SensorName = sensor.SensorName,
                    PortNumber = sensor.PortNumber,
                    SampleCount = samples.Count,
                    StorePeriodSeconds = sensor.StorePeriod,
                    Channels = []
                };

                // A known-bad sample (out of the channel's operational range) belongs
                // to no curve.
                var badTimes = new HashSet<DateTime>(
                    samples.Where(s => sensor.Channels != null
                        && s.Channel < sensor.Channels.Count
                        && TViewDownloadThread.IsOutOfRange(sensor.Channels[s.Channel], s.Sample))
                    .Select(s => s.TViewTimeStamp));

                // Group by channel (1 or 2 channels per sensor)
                var byChannel = samples.GroupBy(s => s.Channel).OrderBy(g => g.Key);
                // Fallback palette by channel index, used when the channel has no description or
                // MeasurementColors gives no color for its type. An index of 5 wraps to the second
                // color.
                string[] colors = ["#1976d2", "#388e3c", "#e64a19", "#7b1fa2"];

                foreach (var group in byChannel)
                {
                    // Points are sorted by timestamp because gap detection, run building and the x
                    // mapping below assume time order. A channel with fewer than two points draws
                    // no line and gets no entry.
                    var pts = group.OrderBy(s => s.TViewTimeStamp).ToList();
                    if (pts.Count < 2) continue;

                    // chInfo is null when the sensor has no channel list or the sample's channel
                    // index lies beyond it; the conversions and range checks below then do
                    // nothing.
                    var chInfo = sensor.Channels != null && group.Key < sensor.Channels.Count
                        ? sensor.Channels[group.Key] : null;
                    string color = (chInfo != null ? MeasurementColors.For(chInfo.ChannelType) : null) ?? colors[group.Key % colors.Length];

                    // Temperature and pressure units come from the user's preference resolved
                    // against the channel. chanFahrenheit drives both the label and the
                    // conversion.
                    var tempUnit = UnitConversion.ResolveTempUnit(userTempUnit, chInfo);
                    var resolvedPressureUnit = UnitConversion.ResolvePressureUnit(userPressureUnit, chInfo);
                    bool chanFahrenheit = tempUnit == TempUnit.F;

                    // The label falls back to "Ch n" without a channel description, and to the
                    // channel type's name for types other than the three named below.
                    string label = $"Ch {group.Key}";
                    if (chInfo != null)
                    {
                        label = chInfo.ChannelType.ToString();
                        if (chInfo.ChannelType == TViewDeviceChannelType.TEMPERATURE)
                            label = chanFahrenheit ? "Temp (°F)" : "Temp (°C)";
                        else if (chInfo.ChannelType == TViewDeviceChannelType.HUMIDITY)
                            label = "Humidity (%)";
                        else if (chInfo.ChannelType == TViewDeviceChannelType.PRESSURE)
                            label = $"Pressure ({GetPressureUnitLabel(resolvedPressureUnit)})";
                    }

                    // A zero-length window is set to one tick, so the x division below yields
                    // finite numbers.
                    double timeSpanTicks = endTime.Ticks - startTime.Ticks;
                    if (timeSpanTicks == 0) timeSpanTicks = 1;

                    // With a channel description, a point is dropped when its own value is out of
                    // range or when any sample of the sensor at the same timestamp was. A bad
                    // reading on one channel therefore also removes the other channel's point at
                    // that moment. Without a description only non-finite values are dropped.
                    if (chInfo != null)
                        pts = pts
                            .Where(s => !badTimes.Contains(s.TViewTimeStamp)
                                && !TViewDownloadThread.IsOutOfRange(chInfo, s.Sample))
                            .ToList();
                    else
                        pts = pts.Where(s => double.IsFinite(s.Sample)).ToList();
                    if (pts.Count < 2) continue;

                    // Values are rounded to this many places in the displayed unit before min, max
                    // and plotting. For example, 71.236 °F becomes 71.24 and 45.6 % becomes 46.
                    int decimals = chInfo?.ChannelType switch
                    {
                        TViewDeviceChannelType.TEMPERATURE => 2,
                        TViewDeviceChannelType.HUMIDITY => 0,
                        TViewDeviceChannelType.PRESSURE => 3,
                        _ => 2
                    };
                    // vals stays index-aligned with pts because Select keeps order; the point loop
                    // reads vals[i] alongside pts[i].
                    var vals = pts.Select(s =>
                    {
                        double val = s.Sample;
                        if (chInfo != null)
                        {
                            if (chanFahrenheit && chInfo.ChannelType == TViewDeviceChannelType.TEMPERATURE)
                                val = chInfo.CToF(val);
                            else if (chInfo.ChannelType == TViewDeviceChannelType.PRESSURE)
                                val = ConvertPressure(val, resolvedPressureUnit);
                        }
                        return Math.Round(val, decimals);
                    }).ToList();
                    var vMin = vals.Min();
                    var vMax = vals.Max();

                    // Fetch alarm settings history for this channel in the chart window
                    var alarmHistory = AlarmSettingsHistoryDatabase.Instance
                        .GetHistory(DeviceSerial, sensorSerial, group.Key, startTime, endTime);

                    // isTemp and isPressure choose the conversions in NativeToDisp and ToNative
                    // and the unit label.
                    bool isTemp = sensor.Channels is not null
                        && group.Key < sensor.Channels.Count
                        && sensor.Channels[group.Key].ChannelType == TViewDeviceChannelType.TEMPERATURE;
                    bool isPressure = sensor.Channels is not null
                        && group.Key < sensor.Channels.Count
                        && sensor.Channels[group.Key].ChannelType == TViewDeviceChannelType.PRESSURE;

                    // "Near the plot range", in the displayed unit: a limit within half
                    // the data span of the curves is taken into the plot range.
                    double span = vMax - vMin;
                    // A flat curve gets a span of 5% of its magnitude, at least 0.001, so a
                    // constant 20.0 gives a near band from 19.5 to 20.5. With data from 20 to 30
                    // the span is 10, and limits from 15 to 35 count as near.
                    if (span == 0) span = Math.Max(Math.Abs(vMax) * 0.05, 0.001);
                    double nearLo = vMin - span * 0.5;
                    double nearHi = vMax + span * 0.5;

                    // The pressure unit label gets a leading space, while °F, °C and % attach
                    // directly. The label is appended to pinned readouts, the axis toggle and the
                    // admin log text.
                    string yUnitLabel = isTemp ? (chanFahrenheit ? "°F" : "°C")
                        : isPressure ? $" {GetPressureUnitLabel(resolvedPressureUnit)}"
                        : chInfo?.ChannelType == TViewDeviceChannelType.HUMIDITY ? "%" : "";

                    // The plot range grows to take in near alarm limits (a limit far
                    // outside it is pinned to the edge instead)
                    foreach (var alarm in alarmHistory)
                    {
                        // min == max means no limit
                        if (alarm.MinAlarm == alarm.MaxAlarm)
                            continue;
                        // Limits are stored in native units and converted with NativeToDisp before
                        // comparing. nearLo and nearHi come from the data alone, fixed before this
                        // loop, so widening from one limit never makes a farther limit count as
                        // near. With data 20–30 and limits 18 and 40, 18 widens vMin to 18, while
                        // 40 stays out and is later pinned.
                        bool minPlausible = IsPlausibleLimit(chInfo, alarm.MinAlarm, sensorSerial, group.Key);
                        bool maxPlausible = IsPlausibleLimit(chInfo, alarm.MaxAlarm, sensorSerial, group.Key);
                        double minDisp = NativeToDisp(alarm.MinAlarm);
                        double maxDisp = NativeToDisp(alarm.MaxAlarm);
                        // An implausible limit, or one far off the curves, takes no
                        // part in the plot range.
                        if (minPlausible && NearPlotRange(minDisp)) { vMin = Math.Min(vMin, minDisp); vMax = Math.Max(vMax, minDisp); }
                        if (maxPlausible && NearPlotRange(maxDisp)) { vMin = Math.Min(vMin, maxDisp); vMax = Math.Max(vMax, maxDisp); }
                    }

                    // An admin-set axis range overrides the computed bounds
                    ChartAxisRangeStore.AxisRange? manualRange = ChartAxisRangeStore.Instance.Get(DeviceSerial, sensorSerial, group.Key);
                    double yMin, yMax;
                    if (manualRange is not null)
                    {
                        yMin = NativeToDisp(manualRange.Min);
                        yMax = NativeToDisp(manualRange.Max);
                    }
                    else
                    {
                        // Adds 5% padding on each side. Data from 15 to 33 gives an axis from 14.1
                        // to 33.9. A flat range with no near limits uses a span of 1, so a
                        // constant 20 gives an axis from 19.95 to 20.05.
                        double spanY = vMax - vMin;
                        if (spanY == 0) spanY = 1;
                        double yPad = spanY * 0.05;
                        yMin = vMin - yPad;
                        yMax = vMax + yPad;
                    }
                    double yRange = yMax - yMin;
                    // How much of the data the admin's range cuts off (shown as a note)
                    int aboveRange = manualRange is not null ? vals.Count(v => v > yMax) : 0;
                    int belowRange = manualRange is not null ? vals.Count(v => v < yMin) : 0;

                    // A composite format string with one placeholder, used for legend values,
                    // crosshair readouts, tick labels and pinned limits; "{0:F2}" when the channel
                    // has no description.
                    string channelFormat = sensor.Channels is not null && group.Key < sensor.Channels.Count
                        ? sensor.Channels[group.Key].GetFormatting() : "{0:F2}";

                    // Build the polyline segments as strings: every gap-free run of
                    // points is one polyline, so a gap in the log draws no line
                    // across it.
                    var segments = new List<string>();
                    // The runs on either side of a gap are joined by a bridge: dashed
                    // (pending sync) when the gap starts after the sensor's last
                    // download, faded (sensor offline) otherwise.
                    var gapBridges = new List<string>();
                    var syncBridges = new List<string>();
                    var dataPoints = new List<DataPoint>();

                    // The run being built, and the end of the previous run waiting to
                    // be bridged to the next drawn point.
                    var run = new System.Text.StringBuilder();
                    // pendingJoin holds the "x,y" of the last point before a gap until the next
                    // finite point is placed. gapEndIndex is the index of the first sample after
                    // that gap, whose timestamp picks the bridge kind.
                    string? pendingJoin = null;
                    int gapEndIndex = -1;
                    double lastX = 0, lastY = 0;

                    // The sensor's last download time, in ticks, compared against the sample that
                    // ends each gap.
                    double lastTicks = sensor.LastDownload.Ticks;
                    // A gap is any step between consecutive samples longer than 2.5 store periods,
                    // with 600 s assumed when the period is unknown. At a 300 s period the limit
                    // is 750 s, so samples at 10:00 and 10:12 stay joined while 10:00 and 10:15
                    // split the line.
                    int storePeriodSeconds = sensor.StorePeriod > 0 ? sensor.StorePeriod : 600;
                    double timeIntTicks = TimeSpan.FromSeconds(storePeriodSeconds * 2.5).Ticks;
                    // Only the crosshair points are thinned; the drawn line keeps every sample.
                    // Below 1,000 points the step is 1. With 1,200 points it is 2, so every second
                    // point plus the last goes to the script, 601 in all.
                    int dsStep = Math.Max(1, pts.Count / 500); // downsample to ~500 points

                    for (int i = 0; i < pts.Count; i++)
                    {
                        // Gap break
                        if (i > 0 && (pts[i].TViewTimeStamp.Ticks - pts[i - 1].TViewTimeStamp.Ticks) > timeIntTicks)
                        {
                            // The run is closed and a bridge queued only if the run holds points;
                            // otherwise the line simply restarts with no bridge.
                            if (run.Length > 0)
                            {
                                segments.Add(run.ToString());
                                pendingJoin = $"{lastX:F1},{lastY:F1}";
                                gapEndIndex = i;
                            }
                            run = new System.Text.StringBuilder();
                        }

                        // With a 1-day window, a sample 12 hours in maps to x = 60 + 0.5 × 796 =
                        // 458. With yMin 60 and yMax 80, a value of 70 maps to y = 210 − 0.5 × 200
                        // = 110. Values outside a manual range get a y beyond the plot and are
                        // left for the clip path.
                        double x = PlotLeft + (pts[i].TViewTimeStamp.Ticks - startTime.Ticks) / timeSpanTicks * PlotWidth;
                        double y = PlotBottom - (vals[i] - yMin) / yRange * PlotHeight;

                        // Non-finite coordinates are skipped without breaking the run, so the line
                        // joins the points on either side.
                        if (!double.IsFinite(x) || !double.IsFinite(y))
                            continue;

                        // The first drawn point after a gap completes the queued bridge. The
                        // bridge is pending-sync when the first sample after the gap is newer than
                        // the sensor's last download, and sensor-offline otherwise.
                        if (pendingJoin != null)
                        {
                            string bridge = $"{pendingJoin} {x:F1},{y:F1}";
                            if (pts[gapEndIndex].TViewTimeStamp.Ticks > lastTicks)
                                syncBridges.Add(bridge);
                            else
                                gapBridges.Add(bridge);
                            pendingJoin = null;
                        }

                        if (run.Length > 0) run.Append(' ');
                        run.Append($"{x:F1},{y:F1}");
                        lastX = x; lastY = y;

                        bool isLast = i == pts.Count - 1;
                        // The DataPoint y is clamped to the plot, so the crosshair marker stays
                        // inside it even when a manual range cuts the value off. Its value text is
                        // still the unclamped reading.
                        if (i % dsStep == 0 || isLast)
                        {
                            dataPoints.Add(new DataPoint
                            {
                                X = Math.Round(x, 1),
                                Y = Math.Round(Math.Clamp(y, PlotTop, PlotBottom), 1),
                                Time = pts[i].TViewTimeStamp.ToString("g"),
                                Value = string.Format(channelFormat, vals[i])
                            });
                        }
                    }
                    // The last open run is flushed here, since only a gap closes a run inside the
                    // loop.
                    if (run.Length > 0) segments.Add(run.ToString());

                    chartData.Channels.Add(new ChannelLine
                    {
                        Label = label,
                        Color = color,
                        Segments = segments,
                        GapBridges = gapBridges,
                        SyncBridges = syncBridges,
                        MinValue = string.Format(channelFormat, vMin),
                        MaxValue = string.Format(channelFormat, vMax),
                        DataPoints = dataPoints,
                        YMin = yMin,
                        YMax = yMax,
                        ValueFormat = channelFormat,
                        YTicks = GenerateYTicks(yMin, yMax, channelFormat),
                        SensorSerial = sensorSerial,
                        ChannelIndex = group.Key,
                        IsManualRange = manualRange is not null,
                        AboveRange = aboveRange,
                        BelowRange = belowRange,
                        UnitLabel = yUnitLabel,
                        // The displayed unit -> native (stored) units
                        ToNative = isTemp && chanFahrenheit
                            ? (double v) => (v - 32) * 5 / 9
                            : isPressure && resolvedPressureUnit == PressureUnit.hPa
                                ? (double v) => v / 2.49089
                                : (double v) => v
                    });

                    // Native limit value -> the displayed unit
                    double NativeToDisp(double v) => isTemp && chanFahrenheit
                        ? UnitConversion.CToFRaw(v)
                        : isPressure ? ConvertPressure(v, resolvedPressureUnit)
                        : v;
                    // nearLo and nearHi are fixed from the data before any widening, so
                    // NearPlotRange answers the same after vMin and vMax have moved. NativeToDisp
                    // is already called by the widening loop above, which local functions allow.
                    bool NearPlotRange(double disp) => disp >= nearLo && disp <= nearHi;
                    // Whether a limit lies on the plot: inside the admin's range when
                    // one is set, else near the data range.
                    bool OnPlot(double disp) => manualRange is not null
                        ? disp >= yMin && disp <= yMax
                        : NearPlotRange(disp);

                    // Alarm limit lines (clamped to the plot rectangle)
                    double rangeStart = startTime.Ticks;
                    double rangeTicks = endTime.Ticks - rangeStart;
                    // Limit lines are drawn only for a positive window. Each history entry is in
                    // force from its ChangedAt until the next entry's ChangedAt, so the list is
                    // read as ordered by change time. An entry from before the window starts at
                    // the window's left edge.
                    if (rangeTicks > 0 && alarmHistory.Count > 0)
                    {
                        for (int i = 0; i < alarmHistory.Count; i++)
                        {
                            var alarm = alarmHistory[i];
                            if (alarm.MinAlarm == alarm.MaxAlarm) continue; // no limit
                            bool minPlausible = IsPlausibleLimit(chInfo, alarm.MinAlarm, sensorSerial, group.Key);
                            bool maxPlausible = IsPlausibleLimit(chInfo, alarm.MaxAlarm, sensorSerial, group.Key);
                            // An entry with neither limit plausible draws nothing, not even
                            // shading.
                            if (!minPlausible && !maxPlausible) continue;

                            // Segment spans the config's validity period — until the
                            // next change or the end of the view, whichever is first
                            double segStart = Math.Max(alarm.ChangedAt.Ticks, startTime.Ticks);
                            double segEnd = i + 1 < alarmHistory.Count
                                ? Math.Min(alarmHistory[i + 1].ChangedAt.Ticks, endTime.Ticks)
                                : endTime.Ticks;
                            // A change at or after the window end, or an entry replaced before the
                            // window starts, gives an empty segment and is skipped.
                            if (segStart >= segEnd) continue;

                            double lineX1 = PlotLeft + (segStart - rangeStart) / rangeTicks * PlotWidth;
                            double lineX2 = PlotLeft + (segEnd - rangeStart) / rangeTicks * PlotWidth;

                            // A limit in the channel's own unit (native storage),
                            // converted to the displayed unit
                            double minNative = alarm.MinAlarm;
                            double maxNative = alarm.MaxAlarm;
                            double maxDisp = NativeToDisp(maxNative);
                            // Limit y values are clamped to the plot, so an off-plot limit runs
                            // along the top or bottom edge and its shading collapses to nothing. A
                            // high limit at or above yMax gives maxY = 10 and no shading above it.
                            double maxY = Math.Clamp(PlotBottom - (maxDisp - yMin) / yRange * PlotHeight, PlotTop, PlotBottom);
                            double minDisp = NativeToDisp(minNative);
                            double minY = Math.Clamp(PlotBottom - (minDisp - yMin) / yRange * PlotHeight, PlotTop, PlotBottom);

                            // Limits still in force at the end of the view that lie
                            // off the plot get a pinned readout with their exact value
                            if (segEnd == endTime.Ticks)
                            {
                                if (maxPlausible && !OnPlot(maxDisp))
                                    chartData.LimitLabels.Add(PinnedLimitLabel("High", maxDisp, yMax, channelFormat,
                                        yUnitLabel, lineX2, color, chartData.LimitLabels));
                                if (minPlausible && !OnPlot(minDisp))
                                    chartData.LimitLabels.Add(PinnedLimitLabel("Low", minDisp, yMax, channelFormat,
                                        yUnitLabel, lineX2, color, chartData.LimitLabels));
                            }
                            // Limit lines take the channel's line color. The dash pattern tells
                            // even channels (6,3) from odd ones (3,3) where two channels share the
                            // plot.
                            string dashPattern = group.Key % 2 == 0 ? "6,3" : "3,3";

                            // Shaded alarm area above high limit
                            if (maxPlausible && maxY > PlotTop)
                            {
                                // High-limit shading spans from the plot top down to the limit
                                // line, and low-limit shading from the line to the plot bottom.
                                // Both are painted at 8% opacity by BuildRenderTree.
                                chartData.AlarmLines.Add(new AlarmLineSegment
                                {
                                    X1 = $"{lineX1:F1}", Y1 = $"{PlotTop}",
                                    Width = $"{lineX2 - lineX1:F1}", Height = $"{maxY - PlotTop:F1}",
                                    IsShading = true, Color = color
                                });
                            }

                            // Shaded alarm area below low limit
                            if (minPlausible && minY < PlotBottom)
                            {
                                chartData.AlarmLines.Add(new AlarmLineSegment
                                {
                                    X1 = $"{lineX1:F1}", Y1 = $"{minY:F1}",
                                    Width = $"{lineX2 - lineX1:F1}", Height = $"{PlotBottom - minY:F1}",
                                    IsShading = true, Color = color
                                });
                            }

                            // High limit line
                            if (maxPlausible)
                            {
                                chartData.AlarmLines.Add(new AlarmLineSegment
                                {
                                    X1 = $"{lineX1:F1}", Y1 = $"{maxY:F1}",
                                    X2 = $"{lineX2:F1}", Y2 = $"{maxY:F1}",
                                    Color = color, DashPattern = dashPattern
                                });
                            }

                            // Low limit line
                            if (minPlausible)
                            {
                                chartData.AlarmLines.Add(new AlarmLineSegment
                                {
                                    X1 = $"{lineX1:F1}", Y1 = $"{minY:F1}",
                                    X2 = $"{lineX2:F1}", Y2 = $"{minY:F1}",
                                    Color = color, DashPattern = dashPattern
                                });
                            }
                        }
                    }
                }

                // Alarm event markers: the sensor's alarm starts and ends within the
                // visible window, anchored by time, with their comments on hover.
                var devAlarms = TViewAlarmDatabase.Instance.GetDevice(DeviceSerial);
                // Events come from the alarm database by sensor serial; a device or sensor with no
                // entry there simply gets no markers.
                var alarmSensor = devAlarms?.sensorList.FirstOrDefault(s => s.sensorSerial == sensorSerial);
                if (alarmSensor is not null)
                {
                    double rangeStart = startTime.Ticks;
                    double rangeTicks = endTime.Ticks - rangeStart;
                    if (rangeTicks > 0)
                    {
                        var raw = new List<RawAlarmEvent>();
                        // chIdx counts the alarm database's channel lists in order. It is what
                        // BuildAlarmMarkers groups by to tell whether a channel is still in alarm.
                        int chIdx = -1;
                        foreach (var chList in alarmSensor.channelList)
                        {
                            chIdx++;
                            var channelAlarms = chList.CurateAlarms(startTime, endTime);
                            foreach (var alarm in channelAlarms)
                            {
                                // High/low trips start an alarm; their clears and a
                                // lost sensor end it
                                bool isStart = alarm.alarmType == AlarmType.AlarmStart0
                                    || alarm.alarmType == AlarmType.AlarmStart1;
                                bool isEnd = alarm.alarmType == AlarmType.AlarmEnd0
                                    || alarm.alarmType == AlarmType.AlarmEnd1
                                    || alarm.alarmType == AlarmType.SensorDisconnect;
                                // Every other alarm type is left off the chart.
                                if (!isStart && !isEnd) continue;

                                // Anchored by time. Show the reviewer and their
                                // comment (if any) on hover.
                                double eventX = PlotLeft + (alarm.alarmTime.Ticks - rangeStart) / rangeTicks * PlotWidth;
                                var anno = new System.Text.StringBuilder();
                                anno.Append(isStart ? "Alarm Start" : "Alarm End");
                                anno.Append(" — ").Append(alarm.alarmTime.ToString("g")).Append(" (device clock)");
                                // The tooltip grows in lines. First the event time, then the
                                // trimmed comment with the lastReviewedBy name and lastReviewedAt
                                // time (server clock, unlike the event), then a count of earlier
                                // comments. Without a comment, an acknowledged alarm gets a
                                // one-line note instead.
                                if (!string.IsNullOrWhiteSpace(alarm.comment))
                                {
                                    anno.Append('\n').Append(alarm.comment.Trim());
                                    string? reviewer = string.IsNullOrWhiteSpace(alarm.lastReviewedBy) ? null : alarm.lastReviewedBy;
                                    string? revWhen = alarm.lastReviewedAt > DateTime.MinValue
                                        ? alarm.lastReviewedAt.ToString("g") + " (server clock)" : null;
                                    if (reviewer is not null || revWhen is not null)
                                        anno.Append("\n— ").Append(reviewer ?? "reviewed")
                                            .Append(revWhen is not null ? ", " + revWhen : "");
                                    // A history of 3 entries adds "2 earlier comments"; 0 or 1
                                    // entries add nothing.
                                    int earlier = (alarm.commentHistory?.Count ?? 0) - 1;
                                    if (earlier > 0)
                                        anno.Append($"\n({earlier} earlier comment{(earlier == 1 ? "" : "s")} — see the Alarms page)");
                                }
                                else if (alarm.acknowledged)
                                {
                                    anno.Append("\nReviewed, no comment");
                                }

                                raw.Add(new RawAlarmEvent(eventX, alarm.alarmTime, isStart, chIdx, anno.ToString()));
                            }
                        }
                        // When no event survives the type filter, the marker list stays empty and
                        // BuildAlarmMarkers returns at once.
                        chartData.AlarmEvents = BuildAlarmMarkers(raw);
                    }
                }

                chartData.XTicks = GenerateXTicks(startTime, endTime);

                // If there are 2 channels, regenerate Y ticks for right axis
                // aligned to the left axis positions so correct values appear
                if (chartData.Channels.Count > 1)
                {
                    // The right axis reuses the left axis's tick y positions so both share grid
                    // lines, with labels recomputed from the right channel's bounds. A left tick
                    // at y 110 over a right axis from 40 to 60 reads 40 + 100/200 × 20 = 50. Right
                    // labels are therefore generally not round numbers.
                    var left = chartData.Channels[0];
                    var right = chartData.Channels[1];

                    // Use the right channel's actual range (with padding) for tick spacing
                    double rYRange = right.YMax - right.YMin;
                    if (rYRange == 0) rYRange = 1;

                    var rightTicks = new List<AxisTick>();
                    foreach (var lt in left.YTicks)
                    {
                        double ySvg = double.Parse(lt.Y);
                        double rVal = right.YMin + (PlotBottom - ySvg) / PlotHeight * rYRange;
                        rightTicks.Add(new AxisTick { Y = lt.Y, Label = string.Format(right.ValueFormat, rVal) });
                    }
                    right.YTicks = rightTicks;
                }

                result.Add(chartData);
            }

            return result;
        });

        // The flag is cleared before the download hint so a failure there cannot leave the page
        // stuck on the loading note.
        isLoading = false;

        // Ask the monitor for an immediate download instead of waiting for the next
        // download cycle.
        MaybeHintImmediateDownload();
    }

    /// <summary>
    /// Walks the device's current sensors, limited to those shown when the query names any. It asks
    /// the device manager for an immediate download when one of them meets the stale test. The
    /// newest LastDownload among those sensors and its store period feed only the debug log.
    /// </summary>
    private void MaybeHintImmediateDownload()
    {
        var device = DeviceMgr.GetDevice(DeviceSerial);
        // Returns without a request when the device or its sensor list is missing or empty.
        if (device?.Sensors is not { Count: > 0 }) return;
        // An empty sensors query leaves the set empty, which means every current sensor is
        // considered.
        var showing = new HashSet<string>((SensorSerials ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
        bool stale = false;
        DateTime newest = DateTime.MinValue;
        int storePeriod = 0;
        foreach (var s in device.Sensors)
        {
            // Sensors marked as removed are never considered.
            if (s.RemovedAt is not null) continue;
            if (showing.Count > 0 && !showing.Contains(s.SerialNumber)) continue;
            int period = s.StorePeriod > 0 ? s.StorePeriod : 600;
            if (DeviceClock.Now(DeviceSerial) >= s.LastDownload)
            {
                stale = true;
                if (s.LastDownload > newest) { newest = s.LastDownload; storePeriod = period; }
            }
        }
        if (stale)
        {
            DeviceMgr.RequestImmediateDownload(DeviceSerial);
            _log.LogDebug("Chart load {Device} requested immediate download (newest LastDownload {Last:o}, storePeriod {Period}s)",
                DeviceSerial, newest, storePeriod);
        }
    }

    /// <summary>
    /// Records where the user came from; GoBack uses it, and ChangeRange carries it into the new
    /// URL.
    /// </summary>
    [SupplyParameterFromQuery(Name = "from")] public string? FromPage { get; set; }

    /// <summary>
    /// "dashboard" returns to the home page; any other value, including none, goes to the export
    /// page.
    /// </summary>
    private void GoBack() => Nav.NavigateTo(FromPage == "dashboard" ? "/" : "/export");

    private int GetCurrentDays()
    {
        // Rounded to whole days with .NET's default round-half-to-even, so a 36-hour window gives
        // 2 and a 60-hour window also gives 2.
        return (int)Math.Round((endTime - startTime).TotalDays);
    }

    private bool IsActiveRange(int days) => GetCurrentDays() == days;

    private void ChangeRange(int days)
    {
        var sensors = Uri.EscapeDataString(SensorSerials ?? "");
        var from = string.IsNullOrEmpty(FromPage) ? "dashboard" : FromPage;
        // Switching range always produces a rolling-duration URL. The page reloads through
        // OnParametersSetAsync because the query key changes, and a missing origin defaults to the
        // dashboard.
        Nav.NavigateTo($"/chart/{Uri.EscapeDataString(DeviceSerial)}?sensors={sensors}&duration={days}d&from={from}");
    }

    private static TimeSpan? TryParseDuration(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim().ToLowerInvariant();
        // The last character is the unit when it is a letter: "7d" is 7 days, "12h" is 12 hours,
        // "30m" is 30 minutes. A bare number and any other letter fall back to days, so "5" and
        // "2w" mean 5 and 2 days. Zero, negatives and non-numbers return null, and the page then
        // uses start and end.
        char unit = s[^1];
        string num = char.IsLetter(unit) ? s[..^1] : s;
        if (!int.TryParse(num, out int n) || n <= 0) return null;
        return unit switch
        {
            'd' => TimeSpan.FromDays(n),
            'h' => TimeSpan.FromHours(n),
            'm' => TimeSpan.FromMinutes(n),
            _ => TimeSpan.FromDays(n)
        };
    }

    /// <summary>
    /// Runs after every render, not just the first, so the crosshair script is set up again with
    /// the current data each time, including after a reload. Each panel is addressed by its
    /// chart-{port} container id.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!isLoading && chartSensors.Count > 0)
        {
            foreach (var chart in chartSensors)
            {
                // Serialize data for crosshair JS
                var jsData = new
                {
                    channels = chart.Channels.Select(ch => new
                    {
                        label = ch.Label,
                        color = ch.Color,
                        points = ch.DataPoints.Select(p => new { x = p.X, y = p.Y, time = p.Time, value = p.Value }),
                        gaps = ch.GapBridges.Select(b => ParseGapRange(b, "No data"))
                            .Concat(ch.SyncBridges.Select(b => ParseGapRange(b, "Pending sync"))).ToList()
                    })
                };
                // Gaps reduce each bridge to its x extent plus a label, offline bridges first and
                // then pending-sync ones. The script also receives the plot bounds for mapping
                // pointer positions.
                var json = System.Text.Json.JsonSerializer.Serialize(jsData);

                await JS.InvokeVoidAsync("initChartCrosshair",
                    $"chart-{chart.PortNumber}", json,
                    PlotLeft, PlotRight, PlotTop, PlotBottom);
            }
        }
    }

    /// <summary>
    /// A bridge string is "x1,y1 x2,y2", and only the x of its first and last point is kept. A
    /// string with fewer than two parts gives 0 and 0, and a value that does not parse is left at
    /// 0.
    /// </summary>
    private static object ParseGapRange(string bridge, string label)
    {
        // Extract first and last x,y from "x1,y1 x2,y2"
        var parts = bridge.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        double x1 = 0, x2 = 0;
        if (parts.Length >= 2)
        {
            double.TryParse(parts[0].Split(',')[0], out x1);
            double.TryParse(parts[^1].Split(',')[0], out x2);
        }
        return new { x1, x2, label };
    }

    // Pressure conversions - delegate to UnitConversion for consistency
    private static double ConvertPressure(double inH2O, PressureUnit pu)
        => UnitConversion.ConvertPressure(inH2O, pu);

    private static string GetPressureUnitLabel(PressureUnit pu)
        => UnitConversion.GetPressureUnitLabel(pu);

    // --- Axis generation ---

    private static List<AxisTick> GenerateYTicks(double yMin, double yMax, string format)
    {
        var ticks = new List<AxisTick>();
        double range = yMax - yMin;
        if (range == 0) return ticks;

        // Picks a round step near a fifth of the range. A range of 20 gives raw step 4, magnitude
        // 1 and normalized 4, so step 5; for 60–80 the ticks are 60, 65, 70, 75 and 80 at y 210,
        // 160, 110, 60 and 10. A range of 0.3 gives raw 0.06, magnitude 0.01 and normalized 6, so
        // step 0.05.
        double rawStep = range / 5;
        double magnitude = Math.Pow(10, Math.Floor(Math.Log10(rawStep)));
        double normalized = rawStep / magnitude;

        double step;
        if (normalized <= 1.5) step = 1 * magnitude;
        else if (normalized <= 3.5) step = 2 * magnitude;
        else if (normalized <= 7.5) step = 5 * magnitude;
        else step = 10 * magnitude;

        double firstTick = Math.Ceiling(yMin / step) * step;
        // Dedupe on the rendered label: sub-unit steps can format several ticks to
        // the same number, drawing overlapping labels.
        var seen = new HashSet<string>();
        for (double val = firstTick; val <= yMax; val += step)
        {
            string label = string.Format(format, val);
            if (!seen.Add(label)) continue;
            double yPos = PlotBottom - (val - yMin) / range * PlotHeight;
            ticks.Add(new AxisTick { Y = $"{yPos:F1}", Label = label });
        }

        return ticks;
    }

    private static List<AxisTick> GenerateXTicks(DateTime start, DateTime end)
    {
        var ticks = new List<AxisTick>();
        TimeSpan range = end - start;
        var startTicks = start.Ticks;
        var endTicks = end.Ticks;
        double totalTicks = endTicks - startTicks;
        if (totalTicks == 0) return ticks;

        TimeSpan interval;
        string format;
        // The interval depends on window length. Up to 6 hours, ticks are every 30 minutes; up to
        // 24 hours, every 2 hours, both labelled HH:mm. Up to 7 days they are daily. Longer
        // windows aim at about 8 ticks, so 30 days gives round(3.75) = 4-day steps, labelled MMM
        // d.
        if (range.TotalHours <= 6)
        {
            interval = TimeSpan.FromMinutes(30);
            format = "HH:mm";
        }
        else if (range.TotalHours <= 24)
        {
            interval = TimeSpan.FromHours(2);
            format = "HH:mm";
        }
        else if (range.TotalDays <= 7)
        {
            interval = TimeSpan.FromDays(1);
            format = "MMM d";
        }
        else
        {
            interval = TimeSpan.FromDays(Math.Max(1, Math.Round(range.TotalDays / 8)));
            format = "MMM d";
        }

        var intervalTicks = interval.Ticks;
        // The first tick is the next whole multiple of the interval counted from
        // DateTime.MinValue, and it is always strictly after start. Daily ticks fall on midnights
        // and 2-hour ticks on even hours; a start already on a boundary skips to the next one.
        // Ticks stop before end.
        var firstTick = (start.Ticks / intervalTicks + 1) * intervalTicks;
        var tick = new DateTime(firstTick);

        while (tick < end)
        {
            double xPos = PlotLeft + (tick.Ticks - startTicks) / totalTicks * PlotWidth;
            ticks.Add(new AxisTick { X = $"{xPos:F1}", Label = tick.ToString(format) });
            tick = tick.Add(interval);
        }

        return ticks;
    }

    private static string FormatStorePeriod(int seconds)
    {
        // Whole hours are checked before whole minutes: 45 gives "45s", 3600 gives "1 hr", 7200
        // gives "2 hr", 300 gives "5 min" and 90 gives "90s". Zero or negative means the period is
        // not known.
        if (seconds <= 0)
            return "unknown";
        if (seconds < 60)
            return $"{seconds}s";
        if (seconds % 3600 == 0)
            return $"{seconds / 3600} hr";
        if (seconds % 60 == 0)
            return $"{seconds / 60} min";
        return $"{seconds}s";
    }
    // --- Admin axis-range editing (values in the channel's displayed unit) ---

    private static string AxisEditKey(ChannelLine ch) => $"{ch.SensorSerial}/{ch.ChannelIndex}";

    /// <summary>
    /// Up to three decimals with trailing zeros dropped: 14.1 stays "14.1", 5 becomes "5" and
    /// 19.9567 becomes "19.957".
    /// </summary>
    private static string FormatAxis(double v) => v.ToString("0.###");

    /// <summary>For the legend note: the axis setting hid this much of the data.</summary>
    private static string OffScaleText(ChannelLine ch)
    {
        // One reading above and three below give " · 1 reading above it, 3 readings below it (not
        // shown)"; with neither, nothing is added to the legend note.
        var parts = new List<string>();
        if (ch.AboveRange > 0) parts.Add($"{ch.AboveRange} reading{(ch.AboveRange == 1 ? "" : "s")} above it");
        if (ch.BelowRange > 0) parts.Add($"{ch.BelowRange} reading{(ch.BelowRange == 1 ? "" : "s")} below it");
        return parts.Count == 0 ? "" : " · " + string.Join(", ", parts) + " (not shown)";
    }

    private void StartAxisEdit(ChannelLine ch)
    {
        // Opening the editor fills both inputs with the axis as currently drawn, which under an
        // auto range is the padded computed range. Opening another channel replaces this one,
        // since only one key is held.
        axisEditKey = AxisEditKey(ch);
        axisEditMin = FormatAxis(ch.YMin);
        axisEditMax = FormatAxis(ch.YMax);
        axisEditError = null;
    }

    private void CancelAxisEdit()
    {
        // Closing the editor drops the error, but the typed values stay in the fields until the
        // next StartAxisEdit overwrites them.
        axisEditKey = null;
        axisEditError = null;
    }

    /// <summary>The signed-in user's name when they're an admin (else null).</summary>
    private async Task<string?> AdminNameOrNull()
    {
        // The role is read again from the authentication state at call time rather than from the
        // isAdmin field. An admin without a name yields an empty string, which still counts as
        // allowed.
        AuthenticationState state = await AuthState!;
        return state.User?.Identity?.IsAuthenticated == true && state.User.IsInRole("Admin")
            ? (state.User.Identity!.Name ?? "")
            : null;
    }

    private async Task SaveAxisRange(ChartSensorData chart, ChannelLine ch)
    {
        string? who = await AdminNameOrNull();
        if (who is null) { axisEditError = "Only an admin can change the axis range."; return; }
        // Parsing follows the current culture. Both values must parse and be finite, and min must
        // be strictly below max; otherwise the editor stays open with a message and nothing is
        // stored.
        if (!double.TryParse(axisEditMin, out double min) || !double.TryParse(axisEditMax, out double max)
            || !double.IsFinite(min) || !double.IsFinite(max))
        { axisEditError = "Enter a number for both the minimum and the maximum."; return; }
        if (min >= max) { axisEditError = "The minimum must be below the maximum."; return; }

        // Captured before the save so the admin log can say what the range was before.
        string previous = ch.IsManualRange
            ? $"{FormatAxis(ch.YMin)} to {FormatAxis(ch.YMax)}{ch.UnitLabel}" : "auto";
        try
        {
            // Both bounds are converted back to native units through the channel's ToNative before
            // storing, so the stored range does not depend on the saving admin's unit preference.
            // On a store failure the editor stays open with a message and no admin event is
            // recorded.
            ChartAxisRangeStore.Instance.Set(DeviceSerial, ch.SensorSerial, ch.ChannelIndex,
                ch.ToNative(min), ch.ToNative(max), who);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Saving chart axis range failed for {Device}/{Sensor} ch {Channel}",
                DeviceSerial, ch.SensorSerial, ch.ChannelIndex);
            axisEditError = "The axis range couldn't be saved. Try again.";
            return;
        }
        AdminEventLog.Instance.Record("chart_settings", "info",
            $"{who} set the {ch.Label} chart axis for {chart.SensorName} ({ch.SensorSerial}) on {deviceLocation} ({DeviceSerial}) " +
            $"to {FormatAxis(min)} to {FormatAxis(max)}{ch.UnitLabel} (was {previous}).");
        axisEditKey = null;
        axisEditError = null;
        // Reloading rebuilds every panel, so the channel is drawn with its new range; Blazor
        // re-renders when the click handler completes.
        await LoadChartData();
    }

    private async Task ClearAxisRange(ChartSensorData chart, ChannelLine ch)
    {
        string? who = await AdminNameOrNull();
        if (who is null) { axisEditError = "Only an admin can change the axis range."; return; }
        // The reset button is rendered only for a manual range, so this text is the stored range
        // in displayed units.
        string previous = FormatAxis(ch.YMin) + " to " + FormatAxis(ch.YMax) + ch.UnitLabel;
        try
        {
            ChartAxisRangeStore.Instance.Clear(DeviceSerial, ch.SensorSerial, ch.ChannelIndex);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Clearing chart axis range failed for {Device}/{Sensor} ch {Channel}",
                DeviceSerial, ch.SensorSerial, ch.ChannelIndex);
            axisEditError = "The axis range couldn't be reset. Try again.";
            return;
        }
        AdminEventLog.Instance.Record("chart_settings", "info",
            $"{who} set the {ch.Label} chart axis for {chart.SensorName} ({ch.SensorSerial}) on {deviceLocation} ({DeviceSerial}) " +
            $"back to auto (was {previous}).");
        axisEditKey = null;
        axisEditError = null;
        await LoadChartData();
    }


    /// <summary>
    /// The readout for a limit beyond the plot range: its exact value pinned at the
    /// right edge, above the plot when the limit lies above the axis maximum and
    /// below it otherwise, stacked under or over the readouts already on that side.
    /// </summary>
    private static LimitLabel PinnedLimitLabel(string which, double value, double axisMax,
        string format, string unit, double x, string color, List<LimitLabel> existing)
    {
        // The side is chosen against the axis maximum for both high and low limits, so any limit
        // not above yMax is pinned below. existing is the sensor's whole list, so readouts of both
        // channels stack together. Each earlier readout on the same side shifts the new one 12
        // units inward: y 21, 33, 45 above and 206, 194, 182 below.
        bool above = value > axisMax;
        int stacked = existing.Count(l => l.Above == above);
        string text = $"{which} limit {string.Format(format, value)}{unit} {(above ? "↑" : "↓")}";
        double textX = x - 4;
        int textY = above ? 21 + 12 * stacked : 206 - 12 * stacked;
        // A 20-character text gets 20 × 5.9 + 8 = 126 units of width, and the box ends 4 units
        // right of the text anchor.
        double width = text.Length * 5.9 + 8;
        return new LimitLabel { Above = above, X = $"{textX:F1}", Y = $"{textY}", Text = text, Color = color,
            BoxX = $"{textX - width + 4:F1}", BoxY = $"{textY - 9}", BoxWidth = $"{width:F1}" };
    }

    /// <summary>
    /// Collapse the raw alarm events into chart markers: a lone event stays a marker
    /// ("Alarm" above the plot, "Cleared" below it); a run of events whose
    /// consecutive gaps stay within AlarmGroupFraction of the plot width collapses
    /// into one group marker with a combined caption, a band over its span when it
    /// is wide enough, and a tooltip listing the first few events.
    /// </summary>
    private static List<AlarmEventMarker> BuildAlarmMarkers(List<RawAlarmEvent> events)
    {
        var markers = new List<AlarmEventMarker>();
        if (events.Count == 0) return markers;

        // Computed from the plot width alone, so grouping depends on how close events look on
        // screen, not on elapsed time.
        double threshold = PlotWidth * AlarmGroupFraction;

        // Chain events whose consecutive gaps stay within the threshold
        var ordered = events.OrderBy(e => e.Time).ToList();
        // Chaining compares each event with the last member of the current group, so a group can
        // stretch well past the threshold as long as no single step exceeds it. Events at x 100,
        // 103 and 106 form one group spanning 6 units.
        var groups = new List<List<RawAlarmEvent>> { new() { ordered[0] } };
        for (int i = 1; i < ordered.Count; i++)
        {
            var current = groups[^1];
            if (ordered[i].X - current[^1].X <= threshold)
                current.Add(ordered[i]);
            else
                groups.Add([ordered[i]]);
        }

        foreach (var members in groups)
        {
            // A lone start becomes a solid red line captioned Alarm on the top row; a lone clear
            // becomes a dashed green line captioned Cleared on the lower row.
            if (members.Count == 1)
            {
                var e = members[0];
                markers.Add(new AlarmEventMarker
                {
                    X = $"{e.X:F1}", XValue = e.X, Color = e.IsStart ? AlarmColor : ClearedColor,
                    Label = e.Label, ShortLabel = e.IsStart ? "Alarm" : "Cleared",
                    TopRow = e.IsStart, Dashed = !e.IsStart
                });
                continue;
            }

            int alarmCount = members.Count(e => e.IsStart);
            int clearedCount = members.Count - alarmCount;
            // For each channel, the group counts as still in alarm if that channel's latest member
            // is a start; members are in time order, so Last is the latest. One channel left in
            // alarm colors the whole group red and puts its caption on the top row.
            bool hasStillIn = members.GroupBy(e => e.Channel).Any(c => c.Last().IsStart);
            double minX = members[0].X;
            double maxX = members[^1].X;
            double span = maxX - minX;
            // The group's line and caption sit at the midpoint between its first and last events.
            double mid = (minX + maxX) / 2;

            var anno = new System.Text.StringBuilder();
            anno.Append(alarmCount).Append(alarmCount == 1 ? " alarm start, " : " alarm starts, ");
            anno.Append(clearedCount).Append(" cleared");
            anno.Append('\n').Append(members[0].Time.ToString("g")).Append(" to ")
                .Append(members[^1].Time.ToString("g")).Append(" (device clock)");
            if (hasStillIn)
                anno.Append("\nStill in alarm after the last event");

            // The tooltip lists the first few members' captions; the Alarms page
            // carries the full list.
            foreach (var m in members.Take(AlarmGroupHoverMax))
                anno.Append("\n\n").Append(m.Label);
            if (members.Count > AlarmGroupHoverMax)
                anno.Append("\n\n…and ").Append(members.Count - AlarmGroupHoverMax).Append(" more — see the Alarms page");

            // A band is drawn only when the group's span is wide enough to see
            bool bracket = span >= AlarmBandMinWidth;
            markers.Add(new AlarmEventMarker
            {
                X = $"{mid:F1}", XValue = mid,
                Color = hasStillIn ? AlarmColor : ClearedColor,
                Label = anno.ToString(),
                ShortLabel = alarmCount > 0 ? $"{alarmCount} alarm{(alarmCount == 1 ? "" : "s")}" : $"{clearedCount} cleared",
                TopRow = hasStillIn,
                IsGroup = true,
                BandX = bracket ? $"{minX:F1}" : null,
                BandRight = bracket ? $"{maxX:F1}" : null,
                BandWidth = bracket ? $"{span:F1}" : null,
                HitWidth = $"{Math.Max(11, span + 6):F1}"
            });
        }

        // Captions per row: a caption that would overlap the previous one shown in
        // its row is hidden.
        double topRowHigh = double.MinValue;
        // Markers are in time order, so each row is scanned left to right, keeping the right edge
        // of the last shown caption. A caption shows when its left edge is at least 2 units past
        // that edge. An Alarm caption (half width 12.5) at x 100 ends at 112.5, so the next
        // top-row Alarm shows at x 130 but not at x 120. Hidden captions keep their lines and
        // tooltips.
        double bottomRowHigh = double.MinValue;
        foreach (var e in markers)
        {
            double half = e.ShortLabel.Length * CaptionCharWidth / 2;
            double rowHigh = e.TopRow ? topRowHigh : bottomRowHigh;
            e.ShowCaption = (e.XValue - half) >= rowHigh + 2;
            if (e.ShowCaption)
            {
                if (e.TopRow) topRowHigh = e.XValue + half;
                else bottomRowHigh = e.XValue + half;
            }
        }

        return markers;
    }

    // ── Chart classes ──

    private class ChartSensorData
    {
        public string SensorName { get; set; } = "";
        public int PortNumber { get; set; }
        public int SampleCount { get; set; }
        public int StorePeriodSeconds { get; set; }
        public List<ChannelLine> Channels { get; set; } = [];
        /// <summary>
        /// Channels[0] owns the left axis and Channels[1] the right one; further channels are drawn
        /// but get no axis of their own.
        /// </summary>
        public ChannelLine? LeftChannel => Channels.Count > 0 ? Channels[0] : null;
        public ChannelLine? RightChannel => Channels.Count > 1 ? Channels[1] : null;
        public List<AxisTick> XTicks { get; set; } = [];
        /// <summary>
        /// Limit segments, pinned readouts and event markers belong to the sensor and are collected
        /// across all its channels.
        /// </summary>
        public List<AlarmLineSegment> AlarmLines { get; set; } = [];
        public List<LimitLabel> LimitLabels { get; set; } = [];
        public List<AlarmEventMarker> AlarmEvents { get; set; } = [];
    }

    private class ChannelLine
    {
        public string Label { get; set; } = "";
        public string Color { get; set; } = "#333";
        /// <summary>
        /// Each string is an SVG points list, "x,y x,y …", for one gap-free run, with coordinates
        /// at one decimal.
        /// </summary>
        public List<string> Segments { get; set; } = [];
        /// <summary>Gap-bridging polylines (faded): where the sensor was offline
        /// between two gap-free runs.</summary>
        public List<string> GapBridges { get; set; } = [];
        /// <summary>Sync-bridging polylines (dashed): gaps that start after the
        /// sensor's last download and are still waiting to be synced.</summary>
        public List<string> SyncBridges { get; set; } = [];
        public string MinValue { get; set; } = "";
        public string MaxValue { get; set; } = "";
        /// <summary>
        /// Axis bounds in displayed units as drawn: padded computed bounds, or the manual range
        /// converted from native units.
        /// </summary>
        public double YMin { get; set; }
        public double YMax { get; set; }
        public List<DataPoint> DataPoints { get; set; } = [];
        public string ValueFormat { get; set; } = "{0:F2}";
        /// <summary>
        /// For the second channel, these are replaced after the load by ticks placed at the first
        /// channel's positions.
        /// </summary>
        public List<AxisTick> YTicks { get; set; } = [];
        /// <summary>
        /// Together with ChannelIndex, identifies the channel in the axis-range store and forms the
        /// editor key.
        /// </summary>
        public string SensorSerial { get; set; } = "";
        public int ChannelIndex { get; set; }
        public bool IsManualRange { get; set; }
        /// <summary>Samples cut off above the axis (only ever nonzero on a manual range).</summary>
        public int AboveRange { get; set; }
        /// <summary>Samples cut off below the axis (only ever nonzero on a manual range).</summary>
        public int BelowRange { get; set; }
        /// <summary>Display unit shown on the axis label (°F/°C/% …).</summary>
        public string UnitLabel { get; set; } = "";
        /// <summary>Converts an axis value (displayed unit) to native units.</summary>
        public Func<double, double> ToNative { get; set; } = v => v;
    }

    private class DataPoint
    {
        /// <summary>
        /// One crosshair sample: SVG coordinates plus preformatted time and value text, sent to the
        /// script as they are.
        /// </summary>
        public double X { get; set; }
        public double Y { get; set; }
        public string Time { get; set; } = "";
        public string Value { get; set; } = "";
    }

    private class AxisTick
    {
        /// <summary>
        /// X ticks fill X and Y ticks fill Y. Coordinates are preformatted with one decimal, and
        /// the render parses Y back to offset the labels.
        /// </summary>
        public string X { get; set; } = "";
        public string Y { get; set; } = "";
        public string Label { get; set; } = "";
    }

    private class LimitLabel
    {
        /// <summary>
        /// The side of the plot the readout is pinned to, used to stack later readouts on the same
        /// side.
        /// </summary>
        public bool Above { get; set; }
        public string BoxX { get; set; } = "";
        public string BoxY { get; set; } = "";
        public string BoxWidth { get; set; } = "";
        public string X { get; set; } = "";
        public string Y { get; set; } = "";
        public string Text { get; set; } = "";
        public string Color { get; set; } = "";
    }

    private class AlarmLineSegment
    {
        /// <summary>
        /// Coordinates are preformatted with one decimal. Width and Height are set only on shading
        /// segments; X2, Y2 and DashPattern matter only for lines.
        /// </summary>
        public string X1 { get; set; } = "";
        public string Y1 { get; set; } = "";
        public string X2 { get; set; } = "";
        public string Y2 { get; set; } = "";
        public string Color { get; set; } = AlarmColor;
        public string DashPattern { get; set; } = "4,2";
        public string? Width { get; set; }
        public string? Height { get; set; }
        public bool IsShading { get; set; }
    }

    /// <summary>
    /// X is the event's plot x, Channel is its position among the alarm database's channel lists,
    /// and Label is the full tooltip text.
    /// </summary>
    private record RawAlarmEvent(double X, DateTime Time, bool IsStart, int Channel, string Label);

    private class AlarmEventMarker
    {
        public string X { get; set; } = "";
        /// <summary>
        /// The numeric x used for the caption overlap test; X holds the same value as preformatted
        /// text.
        /// </summary>
        public double XValue { get; set; }
        public string Color { get; set; } = "";
        public string Label { get; set; } = "";
        /// <summary>Caption text: "Alarm" / "Cleared" for a lone event,
        /// "n alarms" / "m cleared" for a group.</summary>
        public string ShortLabel { get; set; } = "";
        /// <summary>Whether the caption is drawn — an overlapping caption is dropped.</summary>
        public bool ShowCaption { get; set; } = true;
        /// <summary>Hover-hit width: 11 for a lone event, a group's span plus a margin.</summary>
        public string HitWidth { get; set; } = "11";
        /// <summary>Caption row: true = top row (still in alarm),
        /// false = lower row (cleared).</summary>
        public bool TopRow { get; set; }
        /// <summary>Lone-event marker only: dashed style for a clear.</summary>
        public bool Dashed { get; set; }
        /// <summary>True for a collapsed multi-event group; its marker is drawn
        /// thicker and its caption bold.</summary>
        public bool IsGroup { get; set; }
        /// <summary>Group only: when its span is at least AlarmBandMinWidth, the
        /// translucent band from the earliest to the latest enclosed event.</summary>
        public string? BandX { get; set; }
        public string? BandRight { get; set; }
        public string? BandWidth { get; set; }
    }
}
