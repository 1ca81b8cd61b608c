/*
 * Renders one dashboard card directly into a RenderTreeBuilder, along one of two paths: a
 * single-channel card when Channel2 is null, or a combined card that pairs a temperature channel
 * with a humidity channel. Both paths emit a header with the current reading, an alarm bar, an
 * optional SVG sparkline and history-chart links, and the single path also shows the five-minute
 * max and min. Sparkline geometry is first computed into private records by GetSparklineData or
 * GetComboSparklineData. These lean on FitToReadings, LimitY and LimitLabel for the vertical scale
 * and limit lines, and on GetSparkAlarmMarkersInPlot for alarm markers read from the shared alarm
 * database. Small switch helpers turn a channel's connection and alarm state into CSS classes and
 * stroke colors. Nothing is cached between renders, so every render recomputes everything from the
 * current parameters and the clock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using TViewService.Services;

namespace TViewService.Components.Shared
{
    public class ChannelCard : ComponentBase
    {
        /// <summary>
        /// Primary channel, required and read by every render. On the combined card it is the
        /// temperature series, and it alone supplies the sensor name, the history links and the
        /// time-window label.
        /// </summary>
        [Parameter, EditorRequired]
        public ChannelSnapshot Channel { get; set; } = default!;

        /// <summary>
        /// When set, BuildRenderTree switches to the combined card and treats this as the humidity
        /// series. Its sparkline labels are printed as whole numbers and are never unit-converted.
        /// </summary>
        [Parameter]
        public ChannelSnapshot? Channel2 { get; set; }

        /// <summary>
        /// Display unit for temperatures, Fahrenheit by default. It goes to the snapshot's
        /// formatting methods, and it is resolved against the channel's unit suffix before
        /// sparkline labels are converted.
        /// </summary>
        [Parameter]
        public TempUnit TempUnit { get; set; } = TempUnit.F;

        /// <summary>
        /// Display unit for pressure channels, passed to the snapshot's formatters and resolved
        /// through UnitConversion when sparkline labels are built.
        /// </summary>
        [Parameter]
        public PressureUnit PressureUnit { get; set; }

        // ── Sparkline data types & helpers ──────────────────────

        private record SparklineData(
            string Points,
            string MinLabel,
            string MaxLabel,
            List<SparklineGridline> Gridlines,
            bool Flat = false,
            double? AlarmHighY = null,
            double? AlarmLowY = null,
            string? AlarmHighLabel = null,
            string? AlarmLowLabel = null);

        /// <summary>
        /// A horizontal guide at an SVG y coordinate. Each sparkline gets three, at a quarter, half
        /// and three quarters of the plotted band.
        /// </summary>
        private record SparklineGridline(double Y);

        /// <summary>
        /// Vertical alarm marker whose X is preformatted to one decimal. IsStart true draws a solid
        /// line (alarm starts), and false draws a dashed one (alarm ends).
        /// </summary>
        private record SparkAlarmMarker(string X, string Color, bool IsStart);

        /// <summary>
        /// Geometry for the combined card. Each series carries its own points, labels and limit
        /// positions because temperature and humidity are scaled independently, while gridlines and
        /// markers are shared. An empty points string means that series had fewer than two readings
        /// and is not drawn.
        /// </summary>
        private record ComboSparklineData(
            string TempPoints, string TempMinLabel, string TempMaxLabel,
            string RhPoints, string RhMinLabel, string RhMaxLabel,
            List<SparklineGridline> Gridlines,
            List<SparkAlarmMarker> Markers,
            double? TempAlarmHighY, double? TempAlarmLowY,
            string? TempAlarmHighLabel, string? TempAlarmLowLabel,
            double? RhAlarmHighY, double? RhAlarmLowY,
            string? RhAlarmHighLabel, string? RhAlarmLowLabel);

        /// <summary>
        /// Series colors for the combined card. The same two values are also written literally into
        /// inline styles in BuildRenderTree, so a change here must be matched there.
        /// </summary>
        private const string TempColor = "#4caf50";
        private const string RhColor = "#1976d2";
        private const string AlertColor = "#ff9800";   // amber
        /// <summary>
        /// Besides acting as a status stroke in LineColor, this red fills the shaded bands and
        /// dashed limit lines on the single-channel sparkline and colors minimum-alarm markers.
        /// </summary>
        private const string AlarmColor = "#e53935";   // red
        private const string DisconnectedColor = "#9e9e9e";

        // Plot band of the combined temperature/humidity sparkline
        private const double ComboPlotLeft = 25.0;
        /// <summary>
        /// Coordinates are in units of the 240 by 56 viewBox. Lines span x 25 to 215, and readings
        /// land between y 6 and 46 because the point mapping keeps 2 units inside each edge of the
        /// 4 to 48 band.
        /// </summary>
        private const double ComboPlotRight = 215.0;
        private const double ComboPlotTop = 4.0;
        private const double ComboPlotBottom = 48.0;

        /// <summary>
        /// Sequence numbers are fixed per source position so the renderer can diff one frame
        /// against the next. Loops reuse the same numbers for every item, and a new element needs
        /// its own unused numbers. The single-channel branch returns early, so everything after it
        /// runs only when Channel2 is set.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (Channel2 == null)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "channel-card " + GetCardClass(Channel));

                // Header: reading, sensor name and 5-minute max/min
                builder.OpenElement(2, "div");
                // The header holds two children: the reading area, and the max/min block, which
                // appears only while connected.
                builder.AddAttribute(3, "class", "card-header");
                builder.OpenElement(4, "div");
                builder.AddAttribute(5, "class", "card-reading-area");
                // A disconnected channel shows a fixed label instead of its reading. Further down,
                // the max/min block and the time-window label are hidden too, leaving the sensor
                // name, alarm bar, sparkline and links.
                if (Channel.IsConnected)
                {
                    builder.OpenElement(6, "span");
                    builder.AddAttribute(7, "class", "card-reading " + GetReadingClass(Channel));
                    builder.AddContent(8, Channel.GetReading(TempUnit, PressureUnit));
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(9, "<span class=\"card-reading disconnected\">Disconnected</span>");
                }
                builder.OpenElement(10, "span");
                builder.AddAttribute(11, "class", "card-sensor-name");
                builder.AddContent(12, Channel.SensorName);
                builder.CloseElement();
                builder.CloseElement();
                if (Channel.IsConnected)
                {
                    builder.OpenElement(13, "div");
                    builder.AddAttribute(14, "class", "card-minmax");
                    builder.AddMarkupContent(15, "<span class=\"card-minmax-label\">Max / Min</span> ");
                    builder.OpenElement(16, "span");
                    builder.AddAttribute(17, "class", "card-minmax-vals");
                    builder.OpenElement(18, "span");
                    // The class comes from the snapshot's five-minute color state: HighAlert gives
                    // stat-high, LowAlert gives stat-low, and anything else gives no class.
                    builder.AddAttribute(19, "class", GetFiveMinClass(Channel.FiveMinMaxColor));
                    builder.AddContent(20, Channel.GetFiveMinMax(TempUnit, PressureUnit));
                    builder.CloseElement();
                    builder.AddMarkupContent(21, " <span class=\"card-minmax-sep\">/</span> ");
                    builder.OpenElement(22, "span");
                    builder.AddAttribute(23, "class", GetFiveMinClass(Channel.FiveMinMinColor));
                    builder.AddContent(24, Channel.GetFiveMinMin(TempUnit, PressureUnit));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();

                // Alarm bar
                builder.OpenElement(25, "div");
                // The bar's class tracks the same severity buckets as the card border, with
                // disconnection taking precedence over any alarm state.
                builder.AddAttribute(26, "class", "card-alarm-bar " + GetAlarmBarClass(Channel));
                // Without configured alarms the indicator becomes a fixed placeholder, but the
                // status text that follows is still taken from the snapshot.
                if (Channel.AlarmsConfigured)
                {
                    builder.OpenElement(27, "span");
                    builder.AddAttribute(28, "class", "alarm-indicator " + GetAlarmIndicatorClass(Channel));
                    builder.AddContent(29, GetAlarmIndicator(Channel));
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(30, "<span class=\"alarm-indicator none\">--</span>");
                }
                builder.OpenElement(31, "span");
                builder.AddAttribute(32, "class", "alarm-text");
                builder.AddContent(33, Channel.GetAlarmStatus(TempUnit, PressureUnit));
                builder.CloseElement();
                builder.CloseElement();

                // Sparkline
                if (Channel.RecentReadings?.Count > 1)
                {
                    // A line needs at least two points. A null list makes the null-conditional
                    // comparison above false, so the sparkline block is skipped instead of
                    // throwing.
                    var spark = GetSparklineData(Channel);
                    builder.OpenElement(34, "div");
                    // The reading class goes on the wrapper as well, so the polyline, which
                    // strokes with currentColor, can take its color from it. SparkStyle may add an
                    // inline color on top.
                    builder.AddAttribute(35, "class", "card-sparkline " + GetReadingClass(Channel));
                    builder.AddAttribute(36, "style", SparkStyle(Channel));
                    builder.OpenElement(37, "svg");
                    // The box is stretched to the container without keeping proportions. That is
                    // why the axis labels below can be placed by a plain percentage of the 56-unit
                    // height.
                    builder.AddAttribute(38, "viewBox", "0 0 240 56");
                    builder.AddAttribute(39, "preserveAspectRatio", "none");

                    // Shaded bands beyond the high and low limits
                    if (spark.AlarmHighY.HasValue)
                    {
                        // AlarmHighY and AlarmLowY are always set together in GetSparklineData, so
                        // checking only the high value covers the null-forgiving read of the low
                        // one. The top band runs from y 0 down to the high line, and the bottom
                        // band from the low line to the box edge at 56.
                        builder.OpenElement(40, "rect");
                        builder.AddAttribute(41, "x", "30");
                        builder.AddAttribute(42, "y", "0");
                        builder.AddAttribute(43, "width", "200");
                        builder.AddAttribute(44, "height", spark.AlarmHighY.Value.ToString("F1"));
                        builder.AddAttribute(45, "fill", AlarmColor);
                        builder.AddAttribute(46, "fill-opacity", "0.10");
                        builder.CloseElement();
                        builder.OpenElement(47, "rect");
                        builder.AddAttribute(48, "x", "30");
                        builder.AddAttribute(49, "y", spark.AlarmLowY!.Value.ToString("F1"));
                        builder.AddAttribute(50, "width", "200");
                        builder.AddAttribute(51, "height", (56.0 - spark.AlarmLowY.Value).ToString("F1"));
                        builder.AddAttribute(52, "fill", AlarmColor);
                        builder.AddAttribute(53, "fill-opacity", "0.10");
                        builder.CloseElement();
                    }

                    // For a flat series the gridline list is empty, so only the centered line, the
                    // limits and the markers are drawn.
                    foreach (var gridline in spark.Gridlines)
                    {
                        builder.OpenElement(54, "line");
                        builder.AddAttribute(55, "x1", "30");
                        builder.AddAttribute(56, "y1", gridline.Y.ToString("F1"));
                        builder.AddAttribute(57, "x2", "230");
                        builder.AddAttribute(58, "y2", gridline.Y.ToString("F1"));
                        builder.AddAttribute(59, "stroke", "#ddd");
                        builder.AddAttribute(60, "stroke-width", "0.5");
                        builder.CloseElement();
                    }

                    // Dashed limit lines
                    if (spark.AlarmHighY.HasValue)
                    {
                        builder.OpenElement(61, "line");
                        builder.AddAttribute(62, "x1", "30");
                        builder.AddAttribute(63, "y1", spark.AlarmHighY.Value.ToString("F1"));
                        builder.AddAttribute(64, "x2", "230");
                        builder.AddAttribute(65, "y2", spark.AlarmHighY.Value.ToString("F1"));
                        builder.AddAttribute(66, "stroke", AlarmColor);
                        builder.AddAttribute(67, "stroke-width", "1");
                        builder.AddAttribute(68, "stroke-dasharray", "3,2");
                        builder.CloseElement();
                        builder.OpenElement(69, "line");
                        builder.AddAttribute(70, "x1", "30");
                        builder.AddAttribute(71, "y1", spark.AlarmLowY!.Value.ToString("F1"));
                        builder.AddAttribute(72, "x2", "230");
                        builder.AddAttribute(73, "y2", spark.AlarmLowY.Value.ToString("F1"));
                        builder.AddAttribute(74, "stroke", AlarmColor);
                        builder.AddAttribute(75, "stroke-width", "1");
                        builder.AddAttribute(76, "stroke-dasharray", "3,2");
                        builder.CloseElement();
                    }

                    // Markers run from y 4 to 48, the full plot band, and use the same 30 to 230 x
                    // range as the readings, so a marker lines up with the point at the same
                    // moment.
                    foreach (var marker in GetSparkAlarmMarkers(Channel))
                    {
                        builder.OpenElement(77, "line");
                        builder.AddAttribute(78, "x1", marker.X);
                        builder.AddAttribute(79, "y1", "4");
                        builder.AddAttribute(80, "x2", marker.X);
                        builder.AddAttribute(81, "y2", "48");
                        builder.AddAttribute(82, "stroke", marker.Color);
                        builder.AddAttribute(83, "stroke-width", "1.5");
                        builder.AddAttribute(84, "stroke-opacity", "0.6");
                        builder.AddAttribute(85, "stroke-dasharray", marker.IsStart ? "none" : "4,2");
                        builder.CloseElement();
                    }

                    // SVG paints in document order, so emitting the polyline last keeps the
                    // reading line above the bands, gridlines, limit lines and markers.
                    builder.OpenElement(86, "polyline");
                    builder.AddAttribute(87, "fill", "none");
                    builder.AddAttribute(88, "stroke", "currentColor");
                    builder.AddAttribute(89, "stroke-width", "1.5");
                    builder.AddAttribute(90, "points", spark.Points);
                    builder.CloseElement();
                    builder.CloseElement();

                    // Y axis: limit labels when limits are plotted, else data range
                    if (spark.AlarmHighLabel != null)
                    {
                        // AlarmHighLabel is non-null exactly when the channel's limits are
                        // plottable. In that case the axis shows the two limit values in place of
                        // the data max and min.
                        builder.OpenElement(91, "div");
                        builder.AddAttribute(92, "class", "sparkline-y-axis alarm-y-axis");
                        builder.OpenElement(93, "span");
                        builder.AddAttribute(94, "class", "alarm-threshold-label");
                        // Each label's top is its line's y as a percentage of the 56-unit height.
                        // For example, a high line at y 16 gives top:28.6%. Invariant culture
                        // keeps a dot as the decimal separator inside the CSS value.
                        builder.AddAttribute(95, "style", "top:" +
                            (spark.AlarmHighY!.Value / 56.0 * 100.0).ToString("F1", CultureInfo.InvariantCulture) + "%");
                        builder.AddContent(96, spark.AlarmHighLabel);
                        builder.CloseElement();
                        builder.AddMarkupContent(97, " ");
                        builder.OpenElement(98, "span");
                        builder.AddAttribute(99, "class", "alarm-threshold-label");
                        builder.AddAttribute(100, "style", "top:" +
                            (spark.AlarmLowY!.Value / 56.0 * 100.0).ToString("F1", CultureInfo.InvariantCulture) + "%");
                        builder.AddContent(101, spark.AlarmLowLabel);
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(102, "div");
                        builder.AddAttribute(103, "class", "sparkline-y-axis");
                        // A flat series has no max label, so its single label is centered
                        // vertically beside the line, which is drawn at y 26.
                        builder.AddAttribute(104, "style", spark.Flat ? "justify-content:center;" : "");
                        if (!string.IsNullOrEmpty(spark.MaxLabel))
                        {
                            builder.OpenElement(105, "span");
                            builder.AddContent(106, spark.MaxLabel);
                            builder.CloseElement();
                        }
                        builder.OpenElement(107, "span");
                        builder.AddContent(108, spark.MinLabel);
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }

                // History links
                builder.OpenElement(109, "div");
                // The links always use the primary channel's device and sensor serials. The
                // durations 1, 7 and 30 become duration=1d, 7d and 30d in the chart URL.
                builder.AddAttribute(110, "class", "card-history-links");
                builder.AddMarkupContent(111, "<span class=\"history-label\">Most recent:</span> ");
                builder.OpenElement(112, "a");
                builder.AddAttribute(113, "href", GetChartUrl(Channel, 1));
                builder.AddAttribute(114, "class", "history-btn");
                builder.AddContent(115, "1-Day");
                builder.CloseElement();
                builder.AddMarkupContent(116, " ");
                builder.OpenElement(117, "a");
                builder.AddAttribute(118, "href", GetChartUrl(Channel, 7));
                builder.AddAttribute(119, "class", "history-btn");
                builder.AddContent(120, "7-Day");
                builder.CloseElement();
                builder.AddMarkupContent(121, " ");
                builder.OpenElement(122, "a");
                builder.AddAttribute(123, "href", GetChartUrl(Channel, 30));
                builder.AddAttribute(124, "class", "history-btn");
                builder.AddContent(125, "30-Day");
                builder.CloseElement();
                // The window label is text supplied by the snapshot and is shown only while the
                // channel is connected.
                if (Channel.IsConnected)
                {
                    builder.OpenElement(126, "span");
                    builder.AddAttribute(127, "class", "card-spark-window");
                    builder.AddContent(128, "past ");
                    builder.AddContent(129, Channel.DataTimeLabel);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                return;
            }

            // ── Combined temperature / humidity card ──
            var worst = WorseState(Channel.AlarmState, Channel2.AlarmState);
            // The card border follows the worse of the two alarm states. If either channel is
            // disconnected, the disconnected class overrides the alarm state.
            builder.OpenElement(130, "div");
            builder.AddAttribute(131, "class", "channel-card " +
                GetCardClassFromState(worst, Channel.IsConnected && Channel2.IsConnected));

            builder.OpenElement(132, "div");
            builder.AddAttribute(133, "class", "card-header combo-header");
            builder.OpenElement(134, "div");
            builder.AddAttribute(135, "class", "combo-reading-area");
            builder.OpenElement(136, "div");
            builder.AddAttribute(137, "class", "combo-readings-row");
            builder.OpenElement(138, "div");
            builder.AddAttribute(139, "class", "combo-reading-cell");
            builder.AddAttribute(140, "style", "color:#4caf50;");
            builder.OpenElement(141, "span");
            // Each cell keeps its own reading class, so one channel can look alarmed while the
            // other stays nominal. A disconnected channel shows a dash instead of its value.
            builder.AddAttribute(142, "class", "card-reading combo-reading-value " + GetReadingClass(Channel));
            builder.AddContent(143, Channel.IsConnected ? Channel.GetReading(TempUnit, PressureUnit) : "—");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(144, " ");
            builder.OpenElement(145, "div");
            builder.AddAttribute(146, "class", "combo-reading-cell");
            builder.AddAttribute(147, "style", "color:#1976d2;");
            builder.OpenElement(148, "span");
            builder.AddAttribute(149, "class", "card-reading combo-reading-value " + GetReadingClass(Channel2));
            builder.AddContent(150, Channel2.IsConnected ? Channel2.GetReading(TempUnit, PressureUnit) : "—");
            builder.CloseElement();
            builder.AddMarkupContent(151, " <span class=\"combo-reading-label\">RH</span>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(152, " ");
            builder.OpenElement(153, "span");
            builder.AddAttribute(154, "class", "card-sensor-name");
            // The combined header shows only the temperature channel's sensor name.
            builder.AddContent(155, Channel.SensorName);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Alarm bar takes the class of the worse channel
            builder.OpenElement(156, "div");
            // WorseState keeps its first argument on equal scores, so the temperature channel
            // supplies the bar class unless humidity is strictly worse. Unlike the single card,
            // there is no indicator glyph here; the bar holds both status texts around a divider.
            builder.AddAttribute(157, "class", "card-alarm-bar combo-alarm-bar " +
                GetAlarmBarClass(worst == Channel.AlarmState ? Channel : Channel2));
            builder.OpenElement(158, "span");
            builder.AddAttribute(159, "class", "alarm-text");
            builder.AddAttribute(160, "style", "width:100%;");
            builder.OpenElement(161, "span");
            builder.AddAttribute(162, "style", "color:#4caf50; font-weight:600;");
            builder.AddContent(163, "T:");
            builder.CloseElement();
            builder.AddContent(164, " ");
            builder.AddContent(165, Channel.GetAlarmStatus(TempUnit, PressureUnit));
            builder.AddMarkupContent(166, " <span style=\"opacity:0.4; margin:0 0.5rem;\">|</span> ");
            builder.OpenElement(167, "span");
            builder.AddAttribute(168, "style", "color:#1976d2; font-weight:600;");
            builder.AddContent(169, "RH:");
            builder.CloseElement();
            builder.AddContent(170, " ");
            builder.AddContent(171, Channel2.GetAlarmStatus(TempUnit, PressureUnit));
            builder.CloseElement();
            builder.CloseElement();

            // Null means neither channel has two readings, and then the whole sparkline block is
            // omitted. A single short series only loses its polyline and shows an empty axis
            // label.
            var combo = GetComboSparklineData();
            if (combo != null)
            {
                builder.OpenElement(172, "div");
                builder.AddAttribute(173, "class", "card-sparkline combo-sparkline");
                builder.OpenElement(174, "svg");
                builder.AddAttribute(175, "viewBox", "0 0 240 56");
                builder.AddAttribute(176, "preserveAspectRatio", "none");

                // One set of gridlines serves both series, since they sit at fixed fractions of
                // the band whatever either series' scale is.
                foreach (var gridline in combo.Gridlines)
                {
                    builder.OpenElement(177, "line");
                    builder.AddAttribute(178, "x1", ComboPlotLeft);
                    builder.AddAttribute(179, "y1", gridline.Y.ToString("F1"));
                    builder.AddAttribute(180, "x2", ComboPlotRight);
                    builder.AddAttribute(181, "y2", gridline.Y.ToString("F1"));
                    builder.AddAttribute(182, "stroke", "#ddd");
                    builder.AddAttribute(183, "stroke-width", "0.5");
                    builder.CloseElement();
                }

                // Limit lines take the series color at reduced opacity so the two channels' limits
                // can be told apart. This card draws no shaded bands.
                if (combo.TempAlarmHighY.HasValue)
                {
                    builder.OpenElement(184, "line");
                    builder.AddAttribute(185, "x1", ComboPlotLeft);
                    builder.AddAttribute(186, "y1", combo.TempAlarmHighY.Value.ToString("F1"));
                    builder.AddAttribute(187, "x2", ComboPlotRight);
                    builder.AddAttribute(188, "y2", combo.TempAlarmHighY.Value.ToString("F1"));
                    builder.AddAttribute(189, "stroke", TempColor);
                    builder.AddAttribute(190, "stroke-width", "1");
                    builder.AddAttribute(191, "stroke-dasharray", "3,2");
                    builder.AddAttribute(192, "stroke-opacity", "0.7");
                    builder.CloseElement();
                    builder.OpenElement(193, "line");
                    builder.AddAttribute(194, "x1", ComboPlotLeft);
                    builder.AddAttribute(195, "y1", combo.TempAlarmLowY!.Value.ToString("F1"));
                    builder.AddAttribute(196, "x2", ComboPlotRight);
                    builder.AddAttribute(197, "y2", combo.TempAlarmLowY.Value.ToString("F1"));
                    builder.AddAttribute(198, "stroke", TempColor);
                    builder.AddAttribute(199, "stroke-width", "1");
                    builder.AddAttribute(200, "stroke-dasharray", "3,2");
                    builder.AddAttribute(201, "stroke-opacity", "0.7");
                    builder.CloseElement();
                }

                if (combo.RhAlarmHighY.HasValue)
                {
                    builder.OpenElement(202, "line");
                    builder.AddAttribute(203, "x1", ComboPlotLeft);
                    builder.AddAttribute(204, "y1", combo.RhAlarmHighY.Value.ToString("F1"));
                    builder.AddAttribute(205, "x2", ComboPlotRight);
                    builder.AddAttribute(206, "y2", combo.RhAlarmHighY.Value.ToString("F1"));
                    builder.AddAttribute(207, "stroke", RhColor);
                    builder.AddAttribute(208, "stroke-width", "1");
                    builder.AddAttribute(209, "stroke-dasharray", "3,2");
                    builder.AddAttribute(210, "stroke-opacity", "0.7");
                    builder.CloseElement();
                    builder.OpenElement(211, "line");
                    builder.AddAttribute(212, "x1", ComboPlotLeft);
                    builder.AddAttribute(213, "y1", combo.RhAlarmLowY!.Value.ToString("F1"));
                    builder.AddAttribute(214, "x2", ComboPlotRight);
                    builder.AddAttribute(215, "y2", combo.RhAlarmLowY.Value.ToString("F1"));
                    builder.AddAttribute(216, "stroke", RhColor);
                    builder.AddAttribute(217, "stroke-width", "1");
                    builder.AddAttribute(218, "stroke-dasharray", "3,2");
                    builder.AddAttribute(219, "stroke-opacity", "0.7");
                    builder.CloseElement();
                }

                // Markers from both channels come in one list and are colored by alarm kind, not
                // by series.
                foreach (var marker in combo.Markers)
                {
                    builder.OpenElement(220, "line");
                    builder.AddAttribute(221, "x1", marker.X);
                    builder.AddAttribute(222, "y1", "4");
                    builder.AddAttribute(223, "x2", marker.X);
                    builder.AddAttribute(224, "y2", "48");
                    builder.AddAttribute(225, "stroke", marker.Color);
                    builder.AddAttribute(226, "stroke-width", "1.5");
                    builder.AddAttribute(227, "stroke-opacity", "0.6");
                    builder.AddAttribute(228, "stroke-dasharray", marker.IsStart ? "none" : "4,2");
                    builder.CloseElement();
                }

                // The stroke is set explicitly here because the combined wrapper carries no
                // reading class. LineColor substitutes the status color when a channel leaves
                // nominal.
                if (!string.IsNullOrEmpty(combo.TempPoints))
                {
                    builder.OpenElement(229, "polyline");
                    builder.AddAttribute(230, "fill", "none");
                    builder.AddAttribute(231, "stroke", LineColor(Channel, TempColor));
                    builder.AddAttribute(232, "stroke-width", "1.5");
                    builder.AddAttribute(233, "points", combo.TempPoints);
                    builder.CloseElement();
                }
                if (!string.IsNullOrEmpty(combo.RhPoints))
                {
                    builder.OpenElement(234, "polyline");
                    builder.AddAttribute(235, "fill", "none");
                    builder.AddAttribute(236, "stroke", LineColor(Channel2, RhColor));
                    builder.AddAttribute(237, "stroke-width", "1.5");
                    builder.AddAttribute(238, "points", combo.RhPoints);
                    builder.CloseElement();
                }
                builder.CloseElement();

                // Left axis: temperature
                if (combo.TempAlarmHighY.HasValue)
                {
                    // The left axis follows the single-card rule: it shows the limit values when
                    // temperature limits are plotted, and otherwise the fitted min and max in the
                    // temperature display unit.
                    builder.OpenElement(239, "div");
                    builder.AddAttribute(240, "class", "sparkline-y-axis combo-y-axis-left alarm-y-axis");
                    builder.AddAttribute(241, "style", "color:#4caf50;");
                    builder.OpenElement(242, "span");
                    builder.AddAttribute(243, "class", "alarm-threshold-label");
                    builder.AddAttribute(244, "style", "color:#4caf50; top:" +
                        (combo.TempAlarmHighY.Value / 56.0 * 100.0).ToString("F1", CultureInfo.InvariantCulture) + "%");
                    builder.AddContent(245, combo.TempAlarmHighLabel);
                    builder.CloseElement();
                    builder.AddMarkupContent(246, " ");
                    builder.OpenElement(247, "span");
                    builder.AddAttribute(248, "class", "alarm-threshold-label");
                    builder.AddAttribute(249, "style", "color:#4caf50; top:" +
                        (combo.TempAlarmLowY!.Value / 56.0 * 100.0).ToString("F1", CultureInfo.InvariantCulture) + "%");
                    builder.AddContent(250, combo.TempAlarmLowLabel);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(251, "div");
                    builder.AddAttribute(252, "class", "sparkline-y-axis combo-y-axis-left");
                    builder.AddAttribute(253, "style", "color:#4caf50;");
                    if (!string.IsNullOrEmpty(combo.TempMaxLabel))
                    {
                        builder.OpenElement(254, "span");
                        builder.AddContent(255, combo.TempMaxLabel);
                        builder.CloseElement();
                    }
                    builder.OpenElement(256, "span");
                    builder.AddContent(257, combo.TempMinLabel);
                    builder.CloseElement();
                    builder.CloseElement();
                }

                // Right axis: humidity
                if (combo.RhAlarmHighY.HasValue)
                {
                    // The right axis applies the same rule to humidity, and its limit labels carry
                    // an extra class for the right side.
                    builder.OpenElement(258, "div");
                    builder.AddAttribute(259, "class", "sparkline-y-axis combo-y-axis-right alarm-y-axis");
                    builder.AddAttribute(260, "style", "color:#1976d2;");
                    builder.OpenElement(261, "span");
                    builder.AddAttribute(262, "class", "alarm-threshold-label combo-threshold-right");
                    builder.AddAttribute(263, "style", "color:#1976d2; top:" +
                        (combo.RhAlarmHighY.Value / 56.0 * 100.0).ToString("F1", CultureInfo.InvariantCulture) + "%");
                    builder.AddContent(264, combo.RhAlarmHighLabel);
                    builder.CloseElement();
                    builder.AddMarkupContent(265, " ");
                    builder.OpenElement(266, "span");
                    builder.AddAttribute(267, "class", "alarm-threshold-label combo-threshold-right");
                    builder.AddAttribute(268, "style", "color:#1976d2; top:" +
                        (combo.RhAlarmLowY!.Value / 56.0 * 100.0).ToString("F1", CultureInfo.InvariantCulture) + "%");
                    builder.AddContent(269, combo.RhAlarmLowLabel);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(270, "div");
                    builder.AddAttribute(271, "class", "sparkline-y-axis combo-y-axis-right");
                    builder.AddAttribute(272, "style", "color:#1976d2;");
                    if (!string.IsNullOrEmpty(combo.RhMaxLabel))
                    {
                        builder.OpenElement(273, "span");
                        builder.AddContent(274, combo.RhMaxLabel);
                        builder.CloseElement();
                    }
                    builder.OpenElement(275, "span");
                    builder.AddContent(276, combo.RhMinLabel);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // History links
            builder.OpenElement(277, "div");
            // On the combined card the history links point only at the temperature channel's
            // sensor.
            builder.AddAttribute(278, "class", "card-history-links");
            builder.AddMarkupContent(279, "<span class=\"history-label\">Most recent:</span> ");
            builder.OpenElement(280, "a");
            builder.AddAttribute(281, "href", GetChartUrl(Channel, 1));
            builder.AddAttribute(282, "class", "history-btn");
            builder.AddContent(283, "1-Day");
            builder.CloseElement();
            builder.AddMarkupContent(284, " ");
            builder.OpenElement(285, "a");
            builder.AddAttribute(286, "href", GetChartUrl(Channel, 7));
            builder.AddAttribute(287, "class", "history-btn");
            builder.AddContent(288, "7-Day");
            builder.CloseElement();
            builder.AddMarkupContent(289, " ");
            builder.OpenElement(290, "a");
            builder.AddAttribute(291, "href", GetChartUrl(Channel, 30));
            builder.AddAttribute(292, "class", "history-btn");
            builder.AddContent(293, "30-Day");
            builder.CloseElement();
            if (Channel.IsConnected)
            {
                builder.OpenElement(294, "span");
                builder.AddAttribute(295, "class", "card-spark-window");
                builder.AddContent(296, "past ");
                builder.AddContent(297, Channel.DataTimeLabel);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // Convert a reading's class to the same color the sparkline line uses.
        private string LineColor(ChannelSnapshot c, string measurementColor)
        {
            // Maps the reading class to a stroke color. A LowAlarm channel yields class alarm and
            // therefore the red AlarmColor, a LowAlert channel yields amber, and a nominal one
            // keeps the series color passed in.
            return GetReadingClass(c) switch
            {
                "alarm" => AlarmColor,
                "alert" => AlertColor,
                "disconnected" => DisconnectedColor,
                _ => measurementColor
            };
        }

        // The sparkline line inherits its stroke from the svg's current
        // color. Colored only while the channel is nominal — at
        // alert/alarm/disconnected the line keeps its status color so it
        // never fights the reading's warning color.
        private string? SparkStyle(ChannelSnapshot c)
        {
            // MeasurementColors.For may return null for a channel type. In that case no style is
            // produced, and the line keeps whatever color its reading class gives it.
            var measurementColor = MeasurementColors.For(c.ChannelType);
            // Returning null leaves the style attribute off, because the renderer omits string
            // attributes whose value is null.
            if (measurementColor == null || GetReadingClass(c) != "nominal") return null;
            return $"color:{measurementColor};";
        }

        // Collapse per-channel alarm states into the card's border/header
        // class (red beats amber beats nominal).
        private string GetCardClass(ChannelSnapshot c) =>
            !c.IsConnected ? "card-disconnected" :
            c.AlarmState switch
            {
                ChannelAlarmState.HighAlarm or ChannelAlarmState.LowAlarm => "card-alarm",
                ChannelAlarmState.HighAlert or ChannelAlarmState.LowAlert => "card-alert",
                _ => "card-nominal"
            };

        /// <summary>
        /// Same buckets as GetCardClass, but over a state chosen in advance and one combined
        /// connection flag, so the combined card can pass in the result of WorseState.
        /// </summary>
        private string GetCardClassFromState(ChannelAlarmState s, bool bothConnected) =>
            !bothConnected ? "card-disconnected" :
            s switch
            {
                ChannelAlarmState.HighAlarm or ChannelAlarmState.LowAlarm => "card-alarm",
                ChannelAlarmState.HighAlert or ChannelAlarmState.LowAlert => "card-alert",
                _ => "card-nominal"
            };

        /// <summary>
        /// Picks the more severe of two states by score: HighAlarm and LowAlarm score 4, HighAlert
        /// and LowAlert 3, Disconnected 2, Nominal 1, and any other value 0.
        /// </summary>
        private static ChannelAlarmState WorseState(ChannelAlarmState a, ChannelAlarmState b)
        {
            // Severity: alarm > alert > disconnected > nominal
            int Score(ChannelAlarmState s) => s switch
            {
                ChannelAlarmState.HighAlarm or ChannelAlarmState.LowAlarm => 4,
                ChannelAlarmState.HighAlert or ChannelAlarmState.LowAlert => 3,
                ChannelAlarmState.Disconnected => 2,
                ChannelAlarmState.Nominal => 1,
                _ => 0
            };
            // On a tie the first argument wins. HighAlert against LowAlert returns HighAlert, LowAlert
            // against HighAlert returns LowAlert, and LowAlert against HighAlarm returns HighAlarm.
            return Score(a) >= Score(b) ? a : b;
        }

        /// <summary>
        /// Shared by the reading span, the sparkline wrapper, SparkStyle and LineColor.
        /// Disconnection wins over any alarm state, and every state outside the four named ones,
        /// Nominal included, maps to nominal.
        /// </summary>
        private string GetReadingClass(ChannelSnapshot c) =>
            !c.IsConnected ? "disconnected" :
            c.AlarmState switch
            {
                ChannelAlarmState.HighAlarm or ChannelAlarmState.LowAlarm => "alarm",
                ChannelAlarmState.HighAlert or ChannelAlarmState.LowAlert => "alert",
                _ => "nominal"
            };

        /// <summary>
        /// Same severity buckets as GetReadingClass, with names for the alarm bar.
        /// </summary>
        private string GetAlarmBarClass(ChannelSnapshot c) =>
            !c.IsConnected ? "alarm-bar-disconnected" :
            c.AlarmState switch
            {
                ChannelAlarmState.HighAlarm or ChannelAlarmState.LowAlarm => "alarm-bar-alarm",
                ChannelAlarmState.HighAlert or ChannelAlarmState.LowAlert => "alarm-bar-alert",
                _ => "alarm-bar-nominal"
            };

        /// <summary>
        /// Called only when alarms are configured. HighAlert and HighAlarm share the up arrow, and
        /// LowAlert and LowAlarm share the down arrow.
        /// </summary>
        private string GetAlarmIndicator(ChannelSnapshot c) =>
            c.AlarmState switch
            {
                ChannelAlarmState.HighAlert or ChannelAlarmState.HighAlarm => "▲",
                ChannelAlarmState.LowAlert or ChannelAlarmState.LowAlarm => "▼",
                ChannelAlarmState.Nominal => "◆",
                _ => "●"
            };

        private string GetAlarmIndicatorClass(ChannelSnapshot c) =>
            c.AlarmState switch
            {
                ChannelAlarmState.HighAlarm or ChannelAlarmState.LowAlarm => "indicator-alarm",
                ChannelAlarmState.HighAlert or ChannelAlarmState.LowAlert => "indicator-alert",
                ChannelAlarmState.Nominal => "indicator-nominal",
                _ => "indicator-init"
            };

        /// <summary>
        /// The five-minute max and min colors reuse the alarm state type as a flag, and only HighAlert
        /// and LowAlert produce a class.
        /// </summary>
        private string GetFiveMinClass(ChannelAlarmState color) =>
            color switch
            {
                ChannelAlarmState.HighAlert => "stat-high",
                ChannelAlarmState.LowAlert => "stat-low",
                _ => ""
            };

        private string GetChartUrl(ChannelSnapshot c, int days)
        {
            // Escaping stops serials containing spaces, slashes or ampersands from breaking the
            // path or the query; a space, for instance, becomes %20.
            var serial = Uri.EscapeDataString(c.DeviceSerial);
            var sensor = Uri.EscapeDataString(c.SensorSerial);
            return $"/chart/{serial}?sensors={sensor}&duration={days}d&from=dashboard";
        }

        // Fit a sparkline's vertical range to what actually happened: if both
        // alarm limits sit within a padded band around the data (data ±50% of
        // the data range) the y-axis spans the data and those limits;
        // otherwise the range stretches just far enough to keep each near
        // limit on the plot (near-flag), while a far limit falls back to a
        // distance arrow (far-flag). Reading spread is never distorted.
        private static (double Min, double Max, bool NearMin, bool NearMax) FitToReadings(
            double dataMin, double dataMax, bool limitsUsable, double minAlarm, double maxAlarm)
        {
            // A flat series gets a synthetic range of 5% of its value, floored at 0.001, so the
            // padding band still has width. Readings all at 20 give range 1 and a band of 19.5 to
            // 20.5.
            var range = dataMax - dataMin;
            if (range == 0) range = Math.Max(Math.Abs(dataMax) * 0.05, 0.001);
            var paddedMin = dataMin - range * 0.5;
            var paddedMax = dataMax + range * 0.5;

            // Worked case: data from 18 to 22 gives range 4 and a band of 16 to 24. A minimum
            // limit of 17 is near, and a maximum of 30 is far.
            var nearMin = limitsUsable && minAlarm >= paddedMin && minAlarm <= paddedMax;
            var nearMax = limitsUsable && maxAlarm >= paddedMin && maxAlarm <= paddedMax;

            double min = dataMin, max = dataMax;
            // A near limit widens the range to include it. Continuing the example, min becomes 17
            // and max stays 22, while the far 30 leaves the range alone. Both flags are false
            // whenever limitsUsable is false, so the fit is then the raw data range.
            if (nearMin) { min = Math.Min(min, minAlarm); max = Math.Max(max, minAlarm); }
            if (nearMax) { min = Math.Min(min, maxAlarm); max = Math.Max(max, maxAlarm); }
            return (min, max, nearMin, nearMax);
        }

        // y coordinate of a limit line, clamped so near-limits sit just
        // inside their plot band (caller supplies the band).
        private static double LimitY(double value, double min, double range,
            double plotTop, double plotBottom)
        {
            // Uses the same mapping as the reading points: a value equal to min lands 2 units
            // above plotBottom. With min 17, range 5 and a band of 4 to 48, a limit of 17 maps to
            // 46 and a limit of 30 maps to -58.
            var y = plotBottom - ((value - min) / range * (plotBottom - plotTop - 4) + 2);
            // Clamping pins a far limit to the band edge, so the -58 above draws at y 4, while
            // LimitLabel adds the arrow to its label.
            return Math.Clamp(y, plotTop, plotBottom);
        }

        // Far limits still show their distance via the arrow.
        private static string LimitLabel(string text, bool near, double value, double max) =>
            near ? text : text + (value > max ? " ↑" : " ↓");

        /// <summary>
        /// Builds the single-channel sparkline: a vertical scale from FitToReadings, points in SVG
        /// coordinates, three gridlines, and limit positions and labels when the channel's limits
        /// are plottable. All geometry stays in raw stored units, and only label text goes through
        /// DisplayVal.
        /// </summary>
        private SparklineData GetSparklineData(ChannelSnapshot ch)
        {
            var readings = ch.RecentReadings;
            // BuildRenderTree already requires two readings. Without that check, this returns an
            // empty result that draws nothing.
            if (readings == null || readings.Count < 2)
                return new SparklineData("", "", "", new List<SparklineGridline>());

            // The band of 4 to 48 and the plot x range of 30 to 230 match the hard-coded positions
            // BuildRenderTree uses for bands, gridlines, limit lines and markers.
            var plotTop = 4.0;
            var plotBottom = 48.0;
            var yRange = plotBottom - plotTop;
            var xLeft = 30.0;
            var plotWidth = 200.0;
            var fit = FitToReadings(readings.Min(), readings.Max(),
                ch.AlarmsPlottable, ch.MinAlarm, ch.MaxAlarm);
            var dataMin = fit.Min;
            var dataMax = fit.Max;
            var nearMinAlarm = fit.NearMin;
            var nearMaxAlarm = fit.NearMax;

            // Display-unit conversion: stored values are in the channel's
            // native firmware unit; the card may have been toggled into a
            // different unit than the firmware default.
            var resolvedTemp = UnitConversion.ResolveTempUnit(
                TempUnit, ch.DisplayUnitSuffix);
            var resolvedPress = UnitConversion.ResolvePressureUnit(
                PressureUnit, ch.DisplayUnitSuffix);
            // Converts a stored value for display only. Temperatures become Fahrenheit when the
            // resolved unit is F, pressures go through ConvertPressure, and other channel types
            // pass through unchanged.
            double DisplayVal(double native) => ch.ChannelType switch
            {
                TViewDeviceChannelType.TEMPERATURE =>
                    resolvedTemp == TempUnit.F ? UnitConversion.CToF(native) : native,
                TViewDeviceChannelType.PRESSURE =>
                    UnitConversion.ConvertPressure(native, resolvedPress),
                _ => native
            };

            // These labels use the fitted range, but they are rendered only when limits are not
            // plottable, and then the fit equals the raw data min and max.
            var minValue = DisplayVal(dataMin);
            var maxValue = DisplayVal(dataMax);

            // Flatness is tested after fitting. Flat readings next to a near limit are therefore
            // not flat: the limit supplies the range, and the line is drawn at its true height.
            var allSame = dataMin == dataMax;
            // Label precision by channel type: one decimal for temperature, three for pressure,
            // whole numbers otherwise.
            var fmt = ch.ChannelType switch
            {
                TViewDeviceChannelType.TEMPERATURE => "F1",
                TViewDeviceChannelType.PRESSURE => "F3",
                _ => "F0"
            };

            // Guards the division below. When it fires, allSame is true and y comes from flatY
            // instead.
            var yDataRange = dataMax - dataMin;
            if (yDataRange == 0) yDataRange = 1;

            var sb = new StringBuilder();
            var flatY = 26.0; // center when all values same

            // Compress time axis: map each reading to the actual fraction of the
            // sparkline bar corresponding to its DataTimestamp, so progressive
            // fetch gaps remain visible as horizontal spacing.
            List<DateTime>? timeStamps = ch.RecentReadingTimes;
            // Real times are used only when there is exactly one timestamp per reading. Otherwise
            // points are spaced evenly by index.
            bool useReal = timeStamps?.Count == readings.Count && timeStamps.Count >= 2;
            double barStartTicks = 0;
            double barSpanTicks = 1;
            if (useReal)
            {
                barStartTicks = timeStamps![0].Ticks;
                // The span runs to the current clock rather than to the last reading, so a stale
                // last reading leaves blank space on the right. A first stamp at or after now
                // would give a span of zero or less, which is replaced by 1 tick.
                barSpanTicks = DateTime.Now.Ticks - barStartTicks;
                if (barSpanTicks <= 0) barSpanTicks = 1;
            }

            for (int i = 0; i < readings.Count; i++)
            {
                // In the evenly spaced fallback, five readings land at x 30, 80, 130, 180 and 230.
                double x = useReal
                    ? xLeft + ((timeStamps![i].Ticks - barStartTicks) / barSpanTicks) * plotWidth
                    : xLeft + ((double)i / (readings.Count - 1)) * plotWidth;
                // The fitted minimum maps to y 46 and the maximum to 6, inverted because SVG y
                // grows downward. With a fitted range of 17 to 22, a reading of 19.5 lands at y
                // 26.
                var y = allSame ? flatY :
                    plotBottom - (((readings[i] - dataMin) / yDataRange) * (yRange - 4) + 2);

                if (i > 0) sb.Append(' ');
                // Each pair has one decimal, and pairs are space-separated, which is the form the
                // polyline points attribute takes.
                sb.Append($"{x:F1},{y:F1}");
            }

            // Horizontal gridlines
            var gridlines = new List<SparklineGridline>();
            // Fractions 0.25, 0.5 and 0.75 through the same mapping give y 36, 26 and 16, so the
            // middle gridline coincides with flatY.
            for (int i = 1; i <= 3; i++)
            {
                var frac = i / 4.0;
                var y = plotBottom - (frac * (yRange - 4) + 2);
                gridlines.Add(new SparklineGridline(y));
            }

            double? alarmHighY = null, alarmLowY = null;
            string? alarmHighLabel = null, alarmLowLabel = null;
            // Limits get positions and labels whenever they are plottable, near or far. Far ones
            // are clamped to the band edge by LimitY and marked with an arrow by LimitLabel.
            if (ch.AlarmsPlottable)
            {
                alarmHighY = LimitY(ch.MaxAlarm, dataMin, yDataRange, plotTop, plotBottom);
                alarmLowY = LimitY(ch.MinAlarm, dataMin, yDataRange, plotTop, plotBottom);
                // Far limits show their distance on the labels the card
                // already has; near limits show the arrow-free value.
                alarmHighLabel = LimitLabel(DisplayVal(ch.MaxAlarm).ToString(fmt),
                    nearMaxAlarm, ch.MaxAlarm, dataMax);
                // Both labels compare against the fitted max. A far minimum below the data
                // therefore gets a down arrow, and one above it gets an up arrow.
                alarmLowLabel = LimitLabel(DisplayVal(ch.MinAlarm).ToString(fmt),
                    nearMinAlarm, ch.MinAlarm, dataMax);
            }

            // A flat result drops the max label and the gridlines, and sets Flat so the axis
            // centers its single label.
            return new SparklineData(
                sb.ToString(),
                minValue.ToString(fmt),
                allSame ? "" : maxValue.ToString(fmt),
                allSame ? new List<SparklineGridline>() : gridlines,
                allSame,
                /* AlarmHighY */ alarmHighY,
                /* AlarmLowY */ alarmLowY,
                alarmHighLabel,
                alarmLowLabel);
        }

        /// <summary>
        /// Single-card markers use the same 30 to 230 x range as the reading points.
        /// </summary>
        private List<SparkAlarmMarker> GetSparkAlarmMarkers(ChannelSnapshot ch)
        {
            return GetSparkAlarmMarkersInPlot(ch, 30.0, 230.0);
        }

        /// <summary>
        /// Alarm-start and alarm-end markers across the channel's spark
        /// time range [first reading (or an estimated start), now], placed
        /// between pLeft and pRight.
        /// </summary>
        private List<SparkAlarmMarker> GetSparkAlarmMarkersInPlot(ChannelSnapshot ch, double pLeft, double pRight)
        {
            var markers = new List<SparkAlarmMarker>();
            var n = ch.RecentReadings?.Count ?? 0;
            if (n < 2)
                return markers;

            var now = DateTime.Now;
            // The window starts at the first reading time when there is one stamp per reading.
            // Otherwise it is estimated at five seconds per reading, so 60 readings reach back 300
            // seconds.
            var start = ch.RecentReadingTimes is { Count: > 0 } ts && ts.Count == n
                ? ts[0]
                : now.AddSeconds(-n * 5);

            // Pull the channel's curated alarms for this time range.
            var deviceInfo = TViewAlarmDatabase.Instance.GetDevice(ch.DeviceSerial);
            // A missing device, sensor or channel entry yields an empty list instead of an error.
            var sensorInfo = deviceInfo?.sensorList.FirstOrDefault(s => s.sensorSerial == ch.SensorSerial);
            if (sensorInfo == null) return markers;
            var chInfo = sensorInfo.channelList.FirstOrDefault(c => c.channelType == ch.ChannelType);
            if (chInfo == null) return markers;
            // CurateAlarms is given the same start-to-now window that the x mapping below uses.
            var curated = chInfo.CurateAlarms(start, now);

            var startTicks = (double)start.Ticks;
            var spanTicks = now.Ticks - startTicks;
            // A start at or after now leaves no usable span, so no markers are placed.
            if (spanTicks <= 0) return markers;

            foreach (var alarm in curated)
            {
                // Alarm starts (AlarmStart0, AlarmStart1) are drawn red and solid. Alarm ends
                // (AlarmEnd0, AlarmEnd1, UserEndedAlarm) are drawn green and dashed, and every other
                // alarm type is skipped.
                var isStart = alarm.alarmType == AlarmType.AlarmStart0 ||
                              alarm.alarmType == AlarmType.AlarmStart1;
                var isEnd = alarm.alarmType == AlarmType.AlarmEnd0 ||
                            alarm.alarmType == AlarmType.AlarmEnd1 ||
                            alarm.alarmType == AlarmType.UserEndedAlarm;
                if (!(isStart || isEnd)) continue;

                // Position is linear in time: an alarm halfway between start and now on the 30 to
                // 230 range lands at x 130.
                var x = pLeft + ((alarm.alarmTime.Ticks - startTicks) / spanTicks) * (pRight - pLeft);
                markers.Add(new SparkAlarmMarker(x.ToString("F1"), isStart ? AlarmColor : "#2e7d32", isStart));
            }
            return markers;
        }

        /// <summary>
        /// Builds both combined series on one shared time axis but with separate vertical scales,
        /// each fitted to its own readings and limits. It returns null only when neither series has
        /// two readings.
        /// </summary>
        private ComboSparklineData? GetComboSparklineData()
        {
            var t = Channel.RecentReadings;
            // Channel2 is non-null here because BuildRenderTree calls this only on the combined
            // path.
            var h = Channel2!.RecentReadings;
            var tCount = t?.Count ?? 0;
            var hCount = h?.Count ?? 0;

            if (tCount < 2 && hCount < 2) return null;

            var plotTop = ComboPlotTop;
            var plotBottom = ComboPlotBottom;
            var yRange = plotBottom - plotTop;
            var xLeft = ComboPlotLeft;
            var plotWidth = ComboPlotRight - ComboPlotLeft;

            // Shared time scale: both lines compress against the same
            // [earliest reading, now] window so a progressive-fetch gap shows
            // at the correct x on both lines.
            var tTimes = Channel.RecentReadingTimes;
            var hTimes = Channel2.RecentReadingTimes;
            DateTime? earliest = null;
            // The window starts at the earlier of the two first timestamps, whether or not each
            // list matches its readings count.
            if (tTimes is { Count: > 0 }) earliest = tTimes[0];
            if (hTimes is { Count: > 0 })
                earliest = earliest == null ? hTimes[0] : (earliest < hTimes[0] ? earliest : hTimes[0]);
            var now = DateTime.Now;
            // With no timestamps on either channel, the window falls back to the five minutes
            // before now.
            var windowStart = earliest ?? now.AddMinutes(-5);
            var startTicks = (double)windowStart.Ticks;
            var spanTicks = now.Ticks - startTicks;
            // Guards against a window that starts at or after now.
            if (spanTicks <= 0) spanTicks = 1;

            // Temperature line. Stored values are in the native firmware
            // unit; the card may have been toggled into the other unit.
            var resolvedTemp = UnitConversion.ResolveTempUnit(
                TempUnit, Channel.DisplayUnitSuffix);
            // Only temperature labels are unit-converted; humidity values are printed as stored.
            double TempDisplay(double native) =>
                resolvedTemp == TempUnit.F ? UnitConversion.CToF(native) : native;

            string tPoints = "", tMinLabel = "", tMaxLabel = "";
            double? tAlarmHighY = null, tAlarmLowY = null;
            string? tAlarmHighLabel = null, tAlarmLowLabel = null;
            if (tCount >= 2)
            {
                var t2 = Channel.RecentReadings!;
                // Fitting, limit placement and labels follow the single-channel rules, with labels
                // fixed at one decimal.
                var tFit = FitToReadings(t2.Min(), t2.Max(),
                    Channel.AlarmsPlottable, Channel.MinAlarm, Channel.MaxAlarm);
                var tMin = tFit.Min;
                var tMax = tFit.Max;
                var nearTMinAlarm = tFit.NearMin;
                var nearTMaxAlarm = tFit.NearMax;
                var tAllSame = tMin == tMax;
                var tRange = tMax - tMin;
                if (tRange == 0) tRange = 1;

                var sb = new StringBuilder();
                var flatY = 26.0;
                // Only a matching count is needed here, and x is measured from the shared window
                // start. A series whose readings begin later therefore starts to the right of the
                // plot's left edge.
                bool tUseReal = tTimes != null && tTimes.Count == tCount;
                for (int i = 0; i < tCount; i++)
                {
                    double x = tUseReal
                        ? xLeft + ((tTimes![i].Ticks - startTicks) / spanTicks) * plotWidth
                        : xLeft + ((double)i / (tCount - 1)) * plotWidth;
                    // Same vertical mapping as the single card, with flatY at the middle gridline.
                    var y = tAllSame ? flatY :
                        plotBottom - (((t2[i] - tMin) / tRange) * (yRange - 4) + 2);
                    if (i > 0) sb.Append(' ');
                    sb.Append($"{x:F1},{y:F1}");
                }
                tPoints = sb.ToString();
                tMinLabel = TempDisplay(tMin).ToString("F1");
                tMaxLabel = tAllSame ? "" : TempDisplay(tMax).ToString("F1");
                // Alarm limits clamp onto near-limit bands exactly like the
                // single-channel sparkline.
                if (Channel.AlarmsPlottable)
                {
                    // Limits use the temperature series' own fitted min and range, so they line up
                    // with the temperature line, not the humidity line.
                    tAlarmHighY = LimitY(Channel.MaxAlarm, tMin, tRange, plotTop, plotBottom);
                    tAlarmLowY = LimitY(Channel.MinAlarm, tMin, tRange, plotTop, plotBottom);
                    tAlarmHighLabel = LimitLabel(TempDisplay(Channel.MaxAlarm).ToString("F1"),
                        nearTMaxAlarm, Channel.MaxAlarm, tMax);
                    tAlarmLowLabel = LimitLabel(TempDisplay(Channel.MinAlarm).ToString("F1"),
                        nearTMinAlarm, Channel.MinAlarm, tMax);
                }
            }

            // Humidity line
            string hPoints = "", hMinLabel = "", hMaxLabel = "";
            double? hAlarmHighY = null, hAlarmLowY = null;
            string? hAlarmHighLabel = null, hAlarmLowLabel = null;
            if (hCount >= 2)
            {
                // Humidity repeats the temperature steps against its own readings and limits.
                var hFit = FitToReadings(h!.Min(), h.Max(),
                    Channel2.AlarmsPlottable, Channel2.MinAlarm, Channel2.MaxAlarm);
                var hMin = hFit.Min;
                var hMax = hFit.Max;
                var nearHMinAlarm = hFit.NearMin;
                var nearHMaxAlarm = hFit.NearMax;
                var hAllSame = hMin == hMax;
                var hRange = hMax - hMin;
                if (hRange == 0) hRange = 1;

                var sb = new StringBuilder();
                var flatY = 26.0;
                bool hUseReal = hTimes != null && hTimes.Count == hCount;
                for (int i = 0; i < hCount; i++)
                {
                    double x = hUseReal
                        ? xLeft + ((hTimes![i].Ticks - startTicks) / spanTicks) * plotWidth
                        : xLeft + ((double)i / (hCount - 1)) * plotWidth;
                    var y = hAllSame ? flatY :
                        plotBottom - (((h[i] - hMin) / hRange) * (yRange - 4) + 2);
                    if (i > 0) sb.Append(' ');
                    sb.Append($"{x:F1},{y:F1}");
                }
                hPoints = sb.ToString();
                // Humidity min, max and limit labels are whole numbers with no unit conversion.
                hMinLabel = hMin.ToString("F0");
                hMaxLabel = hAllSame ? "" : hMax.ToString("F0");
                if (Channel2.AlarmsPlottable)
                {
                    hAlarmHighY = LimitY(Channel2.MaxAlarm, hMin, hRange, plotTop, plotBottom);
                    hAlarmLowY = LimitY(Channel2.MinAlarm, hMin, hRange, plotTop, plotBottom);
                    hAlarmHighLabel = LimitLabel(Channel2.MaxAlarm.ToString("F0"),
                        nearHMaxAlarm, Channel2.MaxAlarm, hMax);
                    hAlarmLowLabel = LimitLabel(Channel2.MinAlarm.ToString("F0"),
                        nearHMinAlarm, Channel2.MinAlarm, hMax);
                }
            }

            // Shared horizontal gridlines
            var gridlines = new List<SparklineGridline>();
            // Gridlines are computed once for both series, at the same quarter fractions the
            // single card uses.
            for (int i = 1; i <= 3; i++)
            {
                var frac = i / 4.0;
                var y = plotBottom - (frac * (yRange - 4) + 2);
                gridlines.Add(new SparklineGridline(y));
            }

            // Markers for both channels
            var markers = GetSparkAlarmMarkersInPlot(Channel, xLeft, xLeft + plotWidth);
            // Both marker lists span the same plot x range, and each call returns a fresh list, so
            // extending the first one in place affects nothing else.
            markers.AddRange(GetSparkAlarmMarkersInPlot(Channel2!, xLeft, xLeft + plotWidth));

            // Both series' labels and limits are passed even when one series is empty. Its null
            // limit values make BuildRenderTree fall back to the plain max and min axis on that
            // side.
            return new ComboSparklineData(
                tPoints, tMinLabel, tMaxLabel,
                hPoints, hMinLabel, hMaxLabel,
                gridlines,
                markers,
                tAlarmHighY, tAlarmLowY, tAlarmHighLabel, tAlarmLowLabel,
                hAlarmHighY, hAlarmLowY, hAlarmHighLabel, hAlarmLowLabel);
        }
    }
}
