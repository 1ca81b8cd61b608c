using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;
using TViewService.Services;

namespace TViewService.Components.Shared
{
    /// <summary>
    /// Renders one channel card, or a combined temperature and humidity card when Channel2 is set.
    /// The markup is built by hand in BuildRenderTree. Every call site has its own constant
    /// sequence number, and Blazor's diff matches elements by these numbers. A new element needs a
    /// number not used anywhere else, and existing numbers should not be reshuffled between
    /// branches.
    /// </summary>
    public class ChannelCard : ComponentBase
    {
        [Parameter] [EditorRequired] public ChannelSnapshot Channel { get; set; } = null!;

        /// <summary>
        /// When set, this card renders a combined temperature+humidity layout
        /// for a TRH sensor: Channel = temperature, Channel2 = relative humidity.
        /// </summary>
        [Parameter] public ChannelSnapshot? Channel2 { get; set; }

        /// <summary>Temp display unit; resolved per channel so an explicit channel
        /// unit overrides this.</summary>
        [Parameter] public TempUnit TempUnit { get; set; } = TempUnit.F;
        [Parameter] public PressureUnit PressureUnit { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The single-channel layout returns early at the end of this block. Everything after
            // it is the combined layout, so Channel2 is non-null from that point on.
            if (Channel2 == null)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "channel-card " + GetCardClass(Channel));

                // ── Header: reading, sensor name, 5-minute max/min ──
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "card-header");
                builder.OpenElement(4, "div");
                builder.AddAttribute(5, "class", "card-reading-area");
                // A disconnected channel shows a fixed label instead of a reading. It also hides
                // the max/min block below, so the disconnected layout has fewer elements.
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
                    builder.AddMarkupContent(15, "<span class=\"card-minmax-label\">Max / Min</span>\n                    ");
                    builder.OpenElement(16, "span");
                    builder.AddAttribute(17, "class", "card-minmax-vals");
                    builder.OpenElement(18, "span");
                    // Only AlertHigh and AlertLow get a colour class for the 5-minute extremes.
                    // Every other state gets an empty class.
                    builder.AddAttribute(19, "class", GetFiveMinClass(Channel.FiveMinMaxColor));
                    builder.AddContent(20, Channel.GetFiveMinMax(TempUnit, PressureUnit));
                    builder.CloseElement();
                    builder.AddMarkupContent(21, "\n                        ");
                    builder.AddMarkupContent(22, "<span class=\"card-minmax-sep\">/</span>\n                        ");
                    builder.OpenElement(23, "span");
                    builder.AddAttribute(24, "class", GetFiveMinClass(Channel.FiveMinMinColor));
                    builder.AddContent(25, Channel.GetFiveMinMin(TempUnit, PressureUnit));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(26, "\n\n        ");

                // ── Alarm bar ──
                builder.OpenElement(27, "div");
                builder.AddAttribute(28, "class", "card-alarm-bar " + GetAlarmBarClass(Channel));
                if (Channel.AlarmsConfigured)
                {
                    builder.OpenElement(29, "span");
                    builder.AddAttribute(30, "class", "alarm-indicator " + GetAlarmIndicatorClass(Channel));
                    builder.AddContent(31, GetAlarmIndicator(Channel));
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(32, "<span class=\"alarm-indicator none\">--</span>");
                }
                builder.OpenElement(33, "span");
                builder.AddAttribute(34, "class", "alarm-text");
                builder.AddContent(35, Channel.GetAlarmStatus(TempUnit, PressureUnit));
                builder.CloseElement();
                builder.CloseElement();

                // ── Sparkline ──
                if (Channel.RecentReadings?.Count > 1)
                {
                    var spark = GetSparklineData(Channel);
                    builder.OpenElement(36, "div");
                    builder.AddAttribute(37, "class", "card-sparkline " + GetReadingClass(Channel));
                    builder.OpenElement(38, "svg");
                    builder.AddAttribute(39, "viewBox", "0 0 240 56");
                    builder.AddAttribute(40, "preserveAspectRatio", "none");

                    // AlarmHighY and AlarmLowY are always assigned together in GetSparklineData,
                    // so AlarmLowY can be dereferenced when AlarmHighY has a value.
                    if (spark.AlarmHighY.HasValue)
                    {
                        // Shaded zones above the high limit and below the low limit
                        builder.OpenElement(41, "rect");
                        builder.AddAttribute(42, "x", "30");
                        builder.AddAttribute(43, "y", "0");
                        builder.AddAttribute(44, "width", "200");
                        // The high zone runs from the top of the viewBox down to the high-limit
                        // line. Its height is therefore the line's Y value.
                        builder.AddAttribute(45, "height", spark.AlarmHighY.Value.ToString("F1"));
                        builder.AddAttribute(46, "fill", "#e53935");
                        builder.AddAttribute(47, "fill-opacity", "0.10");
                        builder.CloseElement();
                        builder.AddMarkupContent(48, "\n                        ");
                        builder.OpenElement(49, "rect");
                        builder.AddAttribute(50, "x", "30");
                        builder.AddAttribute(51, "y", spark.AlarmLowY!.Value.ToString("F1"));
                        builder.AddAttribute(52, "width", "200");
                        // The low zone runs from the low-limit line to the bottom of the 56-unit
                        // viewBox. For example, a line at Y 46 gives a 10-unit-high band.
                        builder.AddAttribute(53, "height", (56 - spark.AlarmLowY.Value).ToString("F1"));
                        builder.AddAttribute(54, "fill", "#e53935");
                        builder.AddAttribute(55, "fill-opacity", "0.10");
                        builder.CloseElement();
                    }

                    // All gridlines share the same sequence numbers. This is allowed because each
                    // loop iteration emits one element at the same source position.
                    foreach (var line in spark.Gridlines)
                    {
                        builder.OpenElement(56, "line");
                        builder.AddAttribute(57, "x1", "30");
                        builder.AddAttribute(58, "y1", line.Y.ToString("F1"));
                        builder.AddAttribute(59, "x2", "230");
                        builder.AddAttribute(60, "y2", line.Y.ToString("F1"));
                        builder.AddAttribute(61, "stroke", "#ddd");
                        builder.AddAttribute(62, "stroke-width", "0.5");
                        builder.CloseElement();
                    }

                    if (spark.AlarmHighY.HasValue)
                    {
                        builder.OpenElement(63, "line");
                        builder.AddAttribute(64, "x1", "30");
                        builder.AddAttribute(65, "y1", spark.AlarmHighY.Value.ToString("F1"));
                        builder.AddAttribute(66, "x2", "230");
                        builder.AddAttribute(67, "y2", spark.AlarmHighY.Value.ToString("F1"));
                        builder.AddAttribute(68, "stroke", "#e53935");
                        builder.AddAttribute(69, "stroke-width", "1");
                        builder.AddAttribute(70, "stroke-dasharray", "3,2");
                        builder.CloseElement();
                        builder.AddMarkupContent(71, "\n                        ");
                        builder.OpenElement(72, "line");
                        builder.AddAttribute(73, "x1", "30");
                        builder.AddAttribute(74, "y1", spark.AlarmLowY!.Value.ToString("F1"));
                        builder.AddAttribute(75, "x2", "230");
                        builder.AddAttribute(76, "y2", spark.AlarmLowY.Value.ToString("F1"));
                        builder.AddAttribute(77, "stroke", "#e53935");
                        builder.AddAttribute(78, "stroke-width", "1");
                        builder.AddAttribute(79, "stroke-dasharray", "3,2");
                        builder.CloseElement();
                    }

                    // Alarm markers are vertical lines from Y 4 to Y 48, which is the plot's top
                    // and bottom. High alarms are solid and low alarms are dashed, as set by
                    // IsStart.
                    foreach (var marker in GetSparkAlarmMarkers(Channel))
                    {
                        builder.OpenElement(80, "line");
                        builder.AddAttribute(81, "x1", marker.X);
                        builder.AddAttribute(82, "y1", "4");
                        builder.AddAttribute(83, "x2", marker.X);
                        builder.AddAttribute(84, "y2", "48");
                        builder.AddAttribute(85, "stroke", marker.Color);
                        builder.AddAttribute(86, "stroke-width", "1.5");
                        builder.AddAttribute(87, "stroke-opacity", "0.6");
                        builder.AddAttribute(88, "stroke-dasharray", marker.IsStart ? "none" : "4,2");
                        builder.CloseElement();
                    }

                    // The polyline is drawn after the zones, limits and markers so the reading
                    // line sits on top of them.
                    builder.OpenElement(89, "polyline");
                    builder.AddAttribute(90, "fill", "none");
                    builder.AddAttribute(91, "stroke", "currentColor");
                    builder.AddAttribute(92, "stroke-width", "1.5");
                    builder.AddAttribute(93, "points", spark.Points);
                    builder.CloseElement();
                    builder.CloseElement();

                    // When limits are drawn, the y-axis shows limit labels at the limit lines.
                    // Otherwise it shows the data min and max.
                    if (spark.AlarmHighLabel != null)
                    {
                        builder.OpenElement(94, "div");
                        builder.AddAttribute(95, "class", "sparkline-y-axis alarm-y-axis");
                        builder.OpenElement(96, "span");
                        builder.AddAttribute(97, "class", "alarm-threshold-label");
                        // This converts a viewBox Y into a CSS percentage of the 56-unit height.
                        // For example, Y 6 becomes 10.7%. Invariant culture keeps the decimal
                        // point, which CSS requires.
                        builder.AddAttribute(98, "style", "top:" + (spark.AlarmHighY!.Value / 56 * 100).ToString("F1", CultureInfo.InvariantCulture) + "%");
                        builder.AddContent(99, spark.AlarmHighLabel);
                        builder.CloseElement();
                        builder.AddMarkupContent(100, "\n                        ");
                        builder.OpenElement(101, "span");
                        builder.AddAttribute(102, "class", "alarm-threshold-label");
                        builder.AddAttribute(103, "style", "top:" + (spark.AlarmLowY!.Value / 56 * 100).ToString("F1", CultureInfo.InvariantCulture) + "%");
                        builder.AddContent(104, spark.AlarmLowLabel);
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(105, "div");
                        builder.AddAttribute(106, "class", "sparkline-y-axis");
                        // A flat series has no max label, so the single min label is centred.
                        builder.AddAttribute(107, "style", spark.Flat ? "justify-content:center;" : "");
                        if (!string.IsNullOrEmpty(spark.MaxLabel))
                        {
                            builder.OpenElement(108, "span");
                            builder.AddContent(109, spark.MaxLabel);
                            builder.CloseElement();
                        }
                        builder.OpenElement(110, "span");
                        builder.AddContent(111, spark.MinLabel);
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }

                // ── History links ──
                builder.OpenElement(112, "div");
                builder.AddAttribute(113, "class", "card-history-links");
                builder.AddMarkupContent(114, "<span class=\"history-label\">Most recent:</span>\n            ");
                builder.OpenElement(115, "a");
                builder.AddAttribute(116, "href", GetChartUrl(Channel, 1));
                builder.AddAttribute(117, "class", "history-btn");
                builder.AddContent(118, "1-Day");
                builder.CloseElement();
                builder.AddMarkupContent(119, "\n            ");
                builder.OpenElement(120, "a");
                builder.AddAttribute(121, "href", GetChartUrl(Channel, 7));
                builder.AddAttribute(122, "class", "history-btn");
                builder.AddContent(123, "7-Day");
                builder.CloseElement();
                builder.AddMarkupContent(124, "\n            ");
                builder.OpenElement(125, "a");
                builder.AddAttribute(126, "href", GetChartUrl(Channel, 30));
                builder.AddAttribute(127, "class", "history-btn");
                builder.AddContent(128, "30-Day");
                builder.CloseElement();
                if (Channel.IsConnected)
                {
                    builder.OpenElement(129, "span");
                    builder.AddAttribute(130, "class", "card-spark-window");
                    builder.AddContent(131, "past ");
                    builder.AddContent(132, Channel.DataTimeLabel);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                return;
            }

            // ── Combined temperature + humidity card ──
            var worst = WorseState(Channel.AlarmState, Channel2.AlarmState);
            builder.OpenElement(133, "div");
            // The card shows as disconnected if either of the two channels is disconnected.
            builder.AddAttribute(134, "class", "channel-card " + GetCardClassFromState(worst, Channel.IsConnected && Channel2.IsConnected));

            builder.OpenElement(135, "div");
            builder.AddAttribute(136, "class", "card-header combo-header");
            builder.OpenElement(137, "div");
            builder.AddAttribute(138, "class", "combo-reading-area");
            builder.OpenElement(139, "div");
            builder.AddAttribute(140, "class", "combo-readings-row");
            builder.OpenElement(141, "div");
            builder.AddAttribute(142, "class", "combo-reading-cell");
            builder.AddAttribute(143, "style", "color:#1976d2;");
            builder.OpenElement(144, "span");
            builder.AddAttribute(145, "class", "card-reading combo-reading-value " + GetReadingClass(Channel));
            builder.AddContent(146, Channel.IsConnected ? Channel.GetReading(TempUnit, PressureUnit) : "—");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(147, "\n                    ");
            builder.OpenElement(148, "div");
            builder.AddAttribute(149, "class", "combo-reading-cell");
            builder.AddAttribute(150, "style", "color:#388e3c;");
            builder.OpenElement(151, "span");
            builder.AddAttribute(152, "class", "card-reading combo-reading-value " + GetReadingClass(Channel2));
            builder.AddContent(153, Channel2.IsConnected ? Channel2.GetReading(TempUnit, PressureUnit) : "—");
            builder.CloseElement();
            builder.AddMarkupContent(154, "\n                        ");
            builder.AddMarkupContent(155, "<span class=\"combo-reading-label\">RH</span>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(156, "\n                ");
            builder.OpenElement(157, "span");
            builder.AddAttribute(158, "class", "card-sensor-name");
            builder.AddContent(159, Channel.SensorName);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(160, "\n\n        ");

            builder.OpenElement(161, "div");
            // The bar takes its class from the channel whose state is the worse one. When both
            // states are equal, WorseState returns the first argument, so Channel is used.
            builder.AddAttribute(162, "class", "card-alarm-bar combo-alarm-bar " + GetAlarmBarClass(WorseState(Channel.AlarmState, Channel2.AlarmState) == Channel.AlarmState ? Channel : Channel2));
            builder.OpenElement(163, "span");
            builder.AddAttribute(164, "class", "alarm-text");
            builder.AddAttribute(165, "style", "width:100%;");
            builder.OpenElement(166, "span");
            builder.AddAttribute(167, "style", "color:#1976d2; font-weight:600;");
            builder.AddContent(168, "T:");
            builder.CloseElement();
            builder.AddContent(169, " ");
            builder.AddContent(170, Channel.GetAlarmStatus(TempUnit, PressureUnit));
            builder.AddMarkupContent(171, "\n                ");
            builder.AddMarkupContent(172, "<span style=\"opacity:0.4; margin:0 0.5rem;\">|</span>\n                ");
            builder.OpenElement(173, "span");
            builder.AddAttribute(174, "style", "color:#388e3c; font-weight:600;");
            builder.AddContent(175, "RH:");
            builder.CloseElement();
            builder.AddContent(176, " ");
            builder.AddContent(177, Channel2.GetAlarmStatus(TempUnit, PressureUnit));
            builder.CloseElement();
            builder.CloseElement();

            // This is null only when neither series has two or more readings. When only one series
            // has enough readings, the chart is drawn and the other series' points are empty.
            var combo = GetComboSparklineData();
            if (combo != null)
            {
                builder.OpenElement(178, "div");
                builder.AddAttribute(179, "class", "card-sparkline combo-sparkline");
                builder.OpenElement(180, "svg");
                builder.AddAttribute(181, "viewBox", "0 0 240 56");
                builder.AddAttribute(182, "preserveAspectRatio", "none");

                foreach (var line in combo.Gridlines)
                {
                    builder.OpenElement(183, "line");
                    builder.AddAttribute(184, "x1", ComboPlotLeft);
                    builder.AddAttribute(185, "y1", line.Y.ToString("F1"));
                    builder.AddAttribute(186, "x2", ComboPlotRight);
                    builder.AddAttribute(187, "y2", line.Y.ToString("F1"));
                    builder.AddAttribute(188, "stroke", "#ddd");
                    builder.AddAttribute(189, "stroke-width", "0.5");
                    builder.CloseElement();
                }

                if (combo.TempAlarmHighY.HasValue)
                {
                    builder.OpenElement(190, "line");
                    builder.AddAttribute(191, "x1", ComboPlotLeft);
                    builder.AddAttribute(192, "y1", combo.TempAlarmHighY.Value.ToString("F1"));
                    builder.AddAttribute(193, "x2", ComboPlotRight);
                    builder.AddAttribute(194, "y2", combo.TempAlarmHighY.Value.ToString("F1"));
                    builder.AddAttribute(195, "stroke", TempColor);
                    builder.AddAttribute(196, "stroke-width", "1");
                    builder.AddAttribute(197, "stroke-dasharray", "3,2");
                    builder.AddAttribute(198, "stroke-opacity", "0.7");
                    builder.CloseElement();
                    builder.AddMarkupContent(199, "\n                        ");
                    builder.OpenElement(200, "line");
                    builder.AddAttribute(201, "x1", ComboPlotLeft);
                    builder.AddAttribute(202, "y1", combo.TempAlarmLowY!.Value.ToString("F1"));
                    builder.AddAttribute(203, "x2", ComboPlotRight);
                    builder.AddAttribute(204, "y2", combo.TempAlarmLowY.Value.ToString("F1"));
                    builder.AddAttribute(205, "stroke", TempColor);
                    builder.AddAttribute(206, "stroke-width", "1");
                    builder.AddAttribute(207, "stroke-dasharray", "3,2");
                    builder.AddAttribute(208, "stroke-opacity", "0.7");
                    builder.CloseElement();
                }

                if (combo.RhAlarmHighY.HasValue)
                {
                    builder.OpenElement(209, "line");
                    builder.AddAttribute(210, "x1", ComboPlotLeft);
                    builder.AddAttribute(211, "y1", combo.RhAlarmHighY.Value.ToString("F1"));
                    builder.AddAttribute(212, "x2", ComboPlotRight);
                    builder.AddAttribute(213, "y2", combo.RhAlarmHighY.Value.ToString("F1"));
                    builder.AddAttribute(214, "stroke", RhColor);
                    builder.AddAttribute(215, "stroke-width", "1");
                    builder.AddAttribute(216, "stroke-dasharray", "3,2");
                    builder.AddAttribute(217, "stroke-opacity", "0.7");
                    builder.CloseElement();
                    builder.AddMarkupContent(218, "\n                        ");
                    builder.OpenElement(219, "line");
                    builder.AddAttribute(220, "x1", ComboPlotLeft);
                    builder.AddAttribute(221, "y1", combo.RhAlarmLowY!.Value.ToString("F1"));
                    builder.AddAttribute(222, "x2", ComboPlotRight);
                    builder.AddAttribute(223, "y2", combo.RhAlarmLowY.Value.ToString("F1"));
                    builder.AddAttribute(224, "stroke", RhColor);
                    builder.AddAttribute(225, "stroke-width", "1");
                    builder.AddAttribute(226, "stroke-dasharray", "3,2");
                    builder.AddAttribute(227, "stroke-opacity", "0.7");
                    builder.CloseElement();
                }

                foreach (var marker in combo.Markers)
                {
                    builder.OpenElement(228, "line");
                    builder.AddAttribute(229, "x1", marker.X);
                    builder.AddAttribute(230, "y1", "4");
                    builder.AddAttribute(231, "x2", marker.X);
                    builder.AddAttribute(232, "y2", "48");
                    builder.AddAttribute(233, "stroke", marker.Color);
                    builder.AddAttribute(234, "stroke-width", "1.5");
                    builder.AddAttribute(235, "stroke-opacity", "0.6");
                    builder.AddAttribute(236, "stroke-dasharray", marker.IsStart ? "none" : "4,2");
                    builder.CloseElement();
                }

                // An empty point string means that series had fewer than two readings, so its
                // polyline is skipped.
                if (!string.IsNullOrEmpty(combo.TempPoints))
                {
                    builder.OpenElement(237, "polyline");
                    builder.AddAttribute(238, "fill", "none");
                    builder.AddAttribute(239, "stroke", TempColor);
                    builder.AddAttribute(240, "stroke-width", "1.5");
                    builder.AddAttribute(241, "points", combo.TempPoints);
                    builder.CloseElement();
                }
                if (!string.IsNullOrEmpty(combo.RhPoints))
                {
                    builder.OpenElement(242, "polyline");
                    builder.AddAttribute(243, "fill", "none");
                    builder.AddAttribute(244, "stroke", RhColor);
                    builder.AddAttribute(245, "stroke-width", "1.5");
                    builder.AddAttribute(246, "points", combo.RhPoints);
                    builder.CloseElement();
                }
                builder.CloseElement();

                // Left axis: temperature
                if (combo.TempAlarmHighY.HasValue)
                {
                    builder.OpenElement(247, "div");
                    builder.AddAttribute(248, "class", "sparkline-y-axis combo-y-axis-left alarm-y-axis");
                    builder.AddAttribute(249, "style", "color:#1976d2;");
                    builder.OpenElement(250, "span");
                    builder.AddAttribute(251, "class", "alarm-threshold-label");
                    builder.AddAttribute(252, "style", "color:#1976d2; top:" + (combo.TempAlarmHighY.Value / 56 * 100).ToString("F1", CultureInfo.InvariantCulture) + "%");
                    builder.AddContent(253, combo.TempAlarmHighLabel);
                    builder.CloseElement();
                    builder.AddMarkupContent(254, "\n                        ");
                    builder.OpenElement(255, "span");
                    builder.AddAttribute(256, "class", "alarm-threshold-label");
                    builder.AddAttribute(257, "style", "color:#1976d2; top:" + (combo.TempAlarmLowY!.Value / 56 * 100).ToString("F1", CultureInfo.InvariantCulture) + "%");
                    builder.AddContent(258, combo.TempAlarmLowLabel);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(259, "div");
                    builder.AddAttribute(260, "class", "sparkline-y-axis combo-y-axis-left");
                    builder.AddAttribute(261, "style", "color:#1976d2;");
                    if (!string.IsNullOrEmpty(combo.TempMaxLabel))
                    {
                        builder.OpenElement(262, "span");
                        builder.AddContent(263, combo.TempMaxLabel);
                        builder.CloseElement();
                    }
                    builder.OpenElement(264, "span");
                    builder.AddContent(265, combo.TempMinLabel);
                    builder.CloseElement();
                    builder.CloseElement();
                }

                // Right axis: relative humidity
                if (combo.RhAlarmHighY.HasValue)
                {
                    builder.OpenElement(266, "div");
                    builder.AddAttribute(267, "class", "sparkline-y-axis combo-y-axis-right alarm-y-axis");
                    builder.AddAttribute(268, "style", "color:#388e3c;");
                    builder.OpenElement(269, "span");
                    builder.AddAttribute(270, "class", "alarm-threshold-label combo-threshold-right");
                    builder.AddAttribute(271, "style", "color:#388e3c; top:" + (combo.RhAlarmHighY.Value / 56 * 100).ToString("F1", CultureInfo.InvariantCulture) + "%");
                    builder.AddContent(272, combo.RhAlarmHighLabel);
                    builder.CloseElement();
                    builder.AddMarkupContent(273, "\n                        ");
                    builder.OpenElement(274, "span");
                    builder.AddAttribute(275, "class", "alarm-threshold-label combo-threshold-right");
                    builder.AddAttribute(276, "style", "color:#388e3c; top:" + (combo.RhAlarmLowY!.Value / 56 * 100).ToString("F1", CultureInfo.InvariantCulture) + "%");
                    builder.AddContent(277, combo.RhAlarmLowLabel);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(278, "div");
                    builder.AddAttribute(279, "class", "sparkline-y-axis combo-y-axis-right");
                    builder.AddAttribute(280, "style", "color:#388e3c;");
                    if (!string.IsNullOrEmpty(combo.RhMaxLabel))
                    {
                        builder.OpenElement(281, "span");
                        builder.AddContent(282, combo.RhMaxLabel);
                        builder.CloseElement();
                    }
                    builder.OpenElement(283, "span");
                    builder.AddContent(284, combo.RhMinLabel);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.OpenElement(285, "div");
            builder.AddAttribute(286, "class", "card-history-links");
            builder.AddMarkupContent(287, "<span class=\"history-label\">Most recent:</span>\n            ");
            builder.OpenElement(288, "a");
            // The history links use the temperature channel only.
            builder.AddAttribute(289, "href", GetChartUrl(Channel, 1));
            builder.AddAttribute(290, "class", "history-btn");
            builder.AddContent(291, "1-Day");
            builder.CloseElement();
            builder.AddMarkupContent(292, "\n            ");
            builder.OpenElement(293, "a");
            builder.AddAttribute(294, "href", GetChartUrl(Channel, 7));
            builder.AddAttribute(295, "class", "history-btn");
            builder.AddContent(296, "7-Day");
            builder.CloseElement();
            builder.AddMarkupContent(297, "\n            ");
            builder.OpenElement(298, "a");
            builder.AddAttribute(299, "href", GetChartUrl(Channel, 30));
            builder.AddAttribute(300, "class", "history-btn");
            builder.AddContent(301, "30-Day");
            builder.CloseElement();
            if (Channel.IsConnected)
            {
                builder.OpenElement(302, "span");
                builder.AddAttribute(303, "class", "card-spark-window");
                builder.AddContent(304, "past ");
                builder.AddContent(305, Channel.DataTimeLabel);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        private string GetCardClass(ChannelSnapshot c)
        {
            if (!c.IsConnected) return "card-disconnected";
            return c.AlarmState switch
            {
                ChannelAlarmState.AlarmHigh or ChannelAlarmState.AlarmLow => "card-alarm",
                ChannelAlarmState.AlertHigh or ChannelAlarmState.AlertLow => "card-alert",
                _ => "card-nominal"
            };
        }

        /// <summary>
        /// This works like GetCardClass but takes a state that is already merged. A single
        /// connected flag stands for both channels.
        /// </summary>
        private string GetCardClassFromState(ChannelAlarmState s, bool bothConnected)
        {
            if (!bothConnected) return "card-disconnected";
            return s switch
            {
                ChannelAlarmState.AlarmHigh or ChannelAlarmState.AlarmLow => "card-alarm",
                ChannelAlarmState.AlertHigh or ChannelAlarmState.AlertLow => "card-alert",
                _ => "card-nominal"
            };
        }

        /// <summary>
        /// Returns the more severe of two states. Alarm ranks above alert, alert above
        /// disconnected, disconnected above normal, and any other state ranks lowest. Ties return
        /// a.
        /// </summary>
        private static ChannelAlarmState WorseState(ChannelAlarmState a, ChannelAlarmState b)
        {
            int Score(ChannelAlarmState s) => s switch
            {
                ChannelAlarmState.AlarmHigh or ChannelAlarmState.AlarmLow => 4,
                ChannelAlarmState.AlertHigh or ChannelAlarmState.AlertLow => 3,
                ChannelAlarmState.Disconnected => 2,
                ChannelAlarmState.Normal => 1,
                _ => 0
            };
            return Score(a) >= Score(b) ? a : b;
        }

        private string GetReadingClass(ChannelSnapshot c)
        {
            if (!c.IsConnected) return "disconnected";
            return c.AlarmState switch
            {
                ChannelAlarmState.AlarmHigh or ChannelAlarmState.AlarmLow => "alarm",
                ChannelAlarmState.AlertHigh or ChannelAlarmState.AlertLow => "alert",
                _ => "nominal"
            };
        }

        private string GetAlarmBarClass(ChannelSnapshot c)
        {
            if (!c.IsConnected) return "alarm-bar-disconnected";
            return c.AlarmState switch
            {
                ChannelAlarmState.AlarmHigh or ChannelAlarmState.AlarmLow => "alarm-bar-alarm",
                ChannelAlarmState.AlertHigh or ChannelAlarmState.AlertLow => "alarm-bar-alert",
                _ => "alarm-bar-nominal"
            };
        }

        /// <summary>
        /// High states show an up arrow, low states a down arrow, and Normal shows a diamond. Any
        /// other state, such as disconnected or not yet initialised, shows a dot.
        /// </summary>
        private string GetAlarmIndicator(ChannelSnapshot c) => c.AlarmState switch
        {
            ChannelAlarmState.AlertHigh or ChannelAlarmState.AlarmHigh => "▲",
            ChannelAlarmState.AlertLow or ChannelAlarmState.AlarmLow => "▼",
            ChannelAlarmState.Normal => "◆",
            _ => "●"
        };

        private string GetAlarmIndicatorClass(ChannelSnapshot c) => c.AlarmState switch
        {
            ChannelAlarmState.AlarmHigh or ChannelAlarmState.AlarmLow => "indicator-alarm",
            ChannelAlarmState.AlertHigh or ChannelAlarmState.AlertLow => "indicator-alert",
            ChannelAlarmState.Normal => "indicator-nominal",
            _ => "indicator-init"
        };

        private string GetFiveMinClass(ChannelAlarmState color) => color switch
        {
            ChannelAlarmState.AlertHigh => "stat-high",
            ChannelAlarmState.AlertLow => "stat-low",
            _ => ""
        };

        /// <summary>
        /// Both serials are escaped so that characters like '/', '&amp;' or '?' cannot break the
        /// path or the query.
        /// </summary>
        private string GetChartUrl(ChannelSnapshot c, int days) =>
            $"/chart/{Uri.EscapeDataString(c.DeviceSerial)}?sensors={Uri.EscapeDataString(c.SensorSerial)}&duration={days}d&from=dashboard";

        // ── Sparkline ────────────────────────────────────────────────────────

        private record SparklineGridline(double Y);
        private record SparkAlarmMarker(string X, string Color, bool IsStart);

        /// <summary>
        /// Computes Y-axis fit for a sparkline given data min/max and optional limits.
        /// Returns the (Min, Max) values to use as the axis range, plus whether each
        /// limit is "plottable" (within the data range padded by half its span on each
        /// side). Plottable limits widen the axis to include them; the others leave the
        /// axis fitted to the data and are drawn pinned to the plot edge.
        /// </summary>
        private static (double Min, double Max, bool MinPlottable, bool MaxPlottable)
            FitToReadings(double dataMin, double dataMax, bool limitsUsable, double minAlarm, double maxAlarm)
        {
            // Start with data fit
            double span = dataMax - dataMin;
            // Without this, a flat series would give a zero-width window, and only a limit exactly
            // equal to the reading would count as plottable.
            if (span == 0)
            {
                // Flat data: use a small span so the padding window is not empty.
                span = Math.Max(Math.Abs(dataMax) * 0.05, 0.001);
            }
            double pad = span * 0.5;
            double axisMin = dataMin - pad;
            double axisMax = dataMax + pad;

            // Determine whether each limit is within the limit-inclusion window
            bool minPlottable = limitsUsable && minAlarm >= axisMin && minAlarm <= axisMax;
            bool maxPlottable = limitsUsable && maxAlarm >= axisMin && maxAlarm <= axisMax;

            // Expand the axis to include each plottable limit
            double fitMin = dataMin;
            double fitMax = dataMax;
            // Both ends are updated because a limit can lie on either side of the data. A min
            // limit above every reading would raise the axis max.
            if (minPlottable)
            {
                fitMin = Math.Min(fitMin, minAlarm);
                fitMax = Math.Max(fitMax, minAlarm);
            }
            if (maxPlottable)
            {
                fitMin = Math.Min(fitMin, maxAlarm);
                fitMax = Math.Max(fitMax, maxAlarm);
            }

            return (fitMin, fitMax, minPlottable, maxPlottable);
        }

        /// <summary>
        /// Maps a value into the SVG plot area given the chosen axis, then clamps it
        /// to the plot area so values outside the axis sit on the top/bottom edge.
        /// Used for limit gridlines; readings always fit by construction.
        /// </summary>
        private static double LimitY(double value, double min, double range, double plotTop, double plotBottom)
        {
            double y = plotBottom - ((value - min) / range * (plotBottom - plotTop - 4) + 2);
            return Math.Clamp(y, plotTop, plotBottom);
        }

        /// <summary>
        /// Suffix appended to a limit label so off-chart thresholds remain readable
        /// (e.g. "60 ↑" = the limit lies above the plotted range).
        /// </summary>
        private static string LimitLabel(string text, bool near, double value, double max)
        {
            if (near) return text;
            return text + (value > max ? " ↑" : " ↓");
        }

        private SparklineData GetSparklineData(ChannelSnapshot ch)
        {
            var readings = ch.RecentReadings;
            // This guard matches the caller's check. It returns an empty chart rather than calling
            // Min or Max on fewer than two values.
            if (readings == null || readings.Count < 2) return new SparklineData("", "", "", new(), false);

            double dataMin = readings.Min();
            double dataMax = readings.Max();

            // ── Fit the axis around readings with limit-inclusion ──
            // Limits close to the readings widen the axis so they are on-chart; limits
            // further away leave the axis tight and are drawn pinned to the plot edge.
            var (sparkMin, sparkMax, minPlottable, maxPlottable) =
                FitToReadings(dataMin, dataMax, ch.AlarmsPlottable, ch.MinAlarm, ch.MaxAlarm);

            // Convert native values to the display unit
            var resolvedTemp = UnitConversion.ResolveTempUnit(TempUnit, ch.DisplayUnitSuffix);
            var resolvedPress = UnitConversion.ResolvePressureUnit(PressureUnit, ch.DisplayUnitSuffix);
            double DisplayVal(double native) => ch.ChannelType switch
            {
                TViewDeviceChannelType.TEMP => resolvedTemp == TempUnit.F ? UnitConversion.CToF(native, 1) : native,
                TViewDeviceChannelType.PRESSURE => UnitConversion.ConvertPressure(native, resolvedPress),
                _ => native
            };

            double displayMin = DisplayVal(sparkMin);
            double displayMax = DisplayVal(sparkMax);

            // The series is flat only when the readings are constant and no plottable limit
            // widened the axis.
            bool isFlat = sparkMin == sparkMax;
            string fmt = ch.ChannelType switch
            {
                TViewDeviceChannelType.TEMP => "F1",
                TViewDeviceChannelType.PRESSURE => "F3",
                _ => "F0",
            };

            // Build sparkline points (x spans 30–230)
            double range = sparkMax - sparkMin;
            // This avoids dividing by zero. On a flat series Y is not computed from range anyway;
            // it is still passed to LimitY.
            if (range == 0) range = 1;
            const double plotTop = 4;
            const double plotBottom = 48;
            const double plotX = 30;
            const double plotRange = 200;

            // Place points by timestamp when every reading carries one; otherwise space them evenly.
            var times = ch.RecentReadingTimes;
            // Timestamps are used only when there is one for every reading. A mismatched list
            // falls back to even spacing.
            bool hasTimes = times != null && times.Count == readings.Count && times.Count >= 2;
            double startTicks = 0;
            double spanTicks = 1;
            if (hasTimes)
            {
                startTicks = times![0].Ticks;
                // The time axis runs from the first reading to the current time, not to the last
                // reading. The newest point therefore lands left of X 230 by however old it is.
                // For example, a 5-minute window whose last reading is 30 s old puts that point at
                // X 210. This matches the alarm-marker projection.
                spanTicks = DateTime.Now.Ticks - startTicks;
                // This guards against a first timestamp at or after the current time, for example
                // through clock skew, which would otherwise divide by zero or flip the axis.
                if (spanTicks <= 0) spanTicks = 1;
            }

            var pts = new StringBuilder();
            // A flat line is drawn at mid-plot: (4 + 48) / 2 = 26.
            double flatY = (plotTop + plotBottom) / 2;
            for (int i = 0; i < readings.Count; i++)
            {
                double x = hasTimes
                    ? plotX + (times![i].Ticks - startTicks) / spanTicks * plotRange
                    : plotX + i / (double)(readings.Count - 1) * plotRange;
                double y = isFlat
                    ? flatY
                    : plotBottom - ((readings[i] - sparkMin) / range * (plotBottom - plotTop - 4) + 2);
                if (i > 0) pts.Append(' ');
                pts.Append($"{x:F1},{y:F1}");
            }

            // Build gridlines (3 subtle lines: 25%, 50%, 75%)
            var gridlines = new List<SparklineGridline>();
            // Gridlines sit at 25%, 50% and 75% of the inset plot height, which gives Y 36, 26 and
            // 16.
            for (int i = 1; i <= 3; i++)
            {
                double t = (double)i / 4;
                double y = plotBottom - (t * (plotBottom - plotTop - 4) + 2);
                gridlines.Add(new SparklineGridline(y));
            }

            // Alarm lines, clamped to the plot edge when a limit is off-chart
            double? alarmHighY = null;
            double? alarmLowY = null;
            string? alarmHighLabel = null;
            string? alarmLowLabel = null;

            // AlarmsPlottable alone controls whether limit lines are drawn. Limits outside the
            // inclusion window are still drawn, clamped to the plot edge, and their labels get an
            // arrow.
            if (ch.AlarmsPlottable)
            {
                alarmHighY = LimitY(ch.MaxAlarm, sparkMin, range, plotTop, plotBottom);
                alarmLowY = LimitY(ch.MinAlarm, sparkMin, range, plotTop, plotBottom);
                alarmHighLabel = LimitLabel(DisplayVal(ch.MaxAlarm).ToString(fmt), maxPlottable, ch.MaxAlarm, sparkMax);
                alarmLowLabel = LimitLabel(DisplayVal(ch.MinAlarm).ToString(fmt), minPlottable, ch.MinAlarm, sparkMax);
            }

            return new SparklineData(
                pts.ToString(),
                displayMin.ToString(fmt),
                isFlat ? "" : displayMax.ToString(fmt),
                isFlat ? new() : gridlines,
                isFlat,
                alarmHighY,
                alarmLowY,
                alarmHighLabel,
                alarmLowLabel);
        }

        private record SparklineData(
            string Points, string MinLabel, string MaxLabel,
            List<SparklineGridline> Gridlines, bool Flat = false,
            double? AlarmHighY = null, double? AlarmLowY = null,
            string? AlarmHighLabel = null, string? AlarmLowLabel = null);

        private List<SparkAlarmMarker> GetSparkAlarmMarkers(ChannelSnapshot ch)
        {
            return GetSparkAlarmMarkersInPlot(ch, 30, 230);
        }

        /// <summary>
        /// Builds vertical markers for the channel's high and low alarms in the window, projected
        /// onto the X span from pLeft to pRight. An empty list is returned when there are fewer
        /// than two readings, when the channel is not found in the alarm database, or when the
        /// window has no length.
        /// </summary>
        private List<SparkAlarmMarker> GetSparkAlarmMarkersInPlot(ChannelSnapshot ch, double pLeft, double pRight)
        {
            var markers = new List<SparkAlarmMarker>();
            int n = ch.RecentReadings?.Count ?? 0;
            if (n < 2) return markers;

            DateTime now = DateTime.Now;
            // Start of the trailing window. Without timestamps, fall back to the
            // sample cadence so the window start lines up with the data.
            var times = ch.RecentReadingTimes;
            // Without matching timestamps, the window start assumes one reading every 5 seconds.
            // For example, 60 readings give a window starting 5 minutes ago.
            DateTime start = times != null && times.Count == n && times.Count > 0
                ? times[0]
                : now.AddSeconds(-n * 5);

            // Look up this channel's alarm history in the alarm database.
            var device = TViewAlarmDatabase.Instance.GetDevice(ch.DeviceSerial);
            var sensor = device?.sensorList.FirstOrDefault(s => s.sensorSerial == ch.SensorSerial);
            var channel = sensor?.channelList.FirstOrDefault(c => c.channelType == ch.ChannelType);
            // A device, sensor or channel missing from the alarm database just means no markers
            // are drawn.
            if (channel == null) return markers;

            var alarms = channel.CurateAlarms(start, now);
            double startTicks = start.Ticks;
            double spanTicks = (now - start).Ticks;
            if (spanTicks <= 0) return markers;

            foreach (TViewDBChannelAlarmInstance alarm in alarms)
            {
                bool isHigh = alarm.alarmType == AlarmType.ALCodeHighAlert || alarm.alarmType == AlarmType.ALCodeHighAlarm;
                // ALCodeLow counts as a low marker, but there is no matching plain high code.
                // Alarm types outside these sets are skipped.
                bool isLow = alarm.alarmType == AlarmType.ALCodeLowAlert || alarm.alarmType == AlarmType.ALCodeLowAlarm
                             || alarm.alarmType == AlarmType.ALCodeLow;
                if (!isHigh && !isLow) continue;

                // Project the alarm's wall time onto the sparkline's x axis (pLeft…pRight),
                // matching the recentReadings windowing: oldest sample at pLeft, now at pRight.
                double x = pLeft + (alarm.alarmTime.Ticks - startTicks) / spanTicks * (pRight - pLeft);
                markers.Add(new SparkAlarmMarker(
                    X: $"{x:F1}",
                    Color: isHigh ? "#e53935" : "#2e7d32",
                    IsStart: isHigh));
            }

            return markers;
        }

        /// <summary>
        /// Builds both series of the combined chart. Each series has its own fitted axis:
        /// temperature is labelled on the left and humidity on the right. Both share one time axis.
        /// </summary>
        private ComboSparklineData? GetComboSparklineData()
        {
            int tn = Channel.RecentReadings?.Count ?? 0;
            int hn = Channel2!.RecentReadings?.Count ?? 0;
            // Each series needs two readings on its own to be drawn. The chart is left out only
            // when neither series has enough.
            if (tn < 2 && hn < 2) return null;

            const double plotTop = ComboPlotTop, plotBottom = ComboPlotBottom, plotX = ComboPlotLeft, plotRange = ComboPlotRight - ComboPlotLeft;

            // Shared wall-clock window so the two series (and their alarm markers)
            // align on a time axis. Falls back to the last five minutes when
            // timestamps are absent.
            var tTimes = Channel.RecentReadingTimes;
            var hTimes = Channel2.RecentReadingTimes;
            DateTime? firstTime = null;
            if (tTimes != null && tTimes.Count > 0) firstTime = tTimes[0];
            if (hTimes != null && hTimes.Count > 0)
                firstTime = (firstTime == null || hTimes[0] < firstTime) ? hTimes[0] : firstTime;
            DateTime now = DateTime.Now;
            DateTime start = firstTime ?? now.AddMinutes(-5);
            double startTicks = start.Ticks;
            double spanTicks = (now - start).Ticks;
            // This guards against a zero or negative window, like the single-channel case.
            if (spanTicks <= 0) spanTicks = 1;

            var resolvedTemp = UnitConversion.ResolveTempUnit(TempUnit, Channel.DisplayUnitSuffix);
            // Only temperature is converted for display. Humidity labels show the native value.
            double TempDisplay(double v) => resolvedTemp == TempUnit.F ? UnitConversion.CToF(v, 1) : v;

            // ── Temperature line + axis ──
            string tPoints = "", tMinLabel = "", tMaxLabel = "";
            double? tHighY = null, tLowY = null;
            string? tHighLabel = null, tLowLabel = null;
            if (tn >= 2)
            {
                var (tMin, tMax, tMinP, tMaxP) = FitToReadings(
                    Channel.RecentReadings!.Min(), Channel.RecentReadings!.Max(),
                    Channel.AlarmsPlottable, Channel.MinAlarm, Channel.MaxAlarm);
                bool tFlat = tMin == tMax;
                double tRange = tMax - tMin;
                if (tRange == 0) tRange = 1;

                var pts = new StringBuilder();
                // This is mid-plot, (ComboPlotTop + ComboPlotBottom) / 2. It needs to be updated
                // if those bounds change.
                double tFlatY = 26;
                // Unlike the single-channel path, timestamps here are placed against the shared
                // window start, so both lines use one time scale.
                bool tHasTimes = tTimes != null && tTimes.Count == tn;
                for (int i = 0; i < tn; i++)
                {
                    double x = tHasTimes
                        ? plotX + (tTimes![i].Ticks - startTicks) / spanTicks * plotRange
                        : plotX + i / (double)(tn - 1) * plotRange;
                    double y = tFlat
                        ? tFlatY
                        : plotBottom - ((Channel.RecentReadings![i] - tMin) / tRange * (plotBottom - plotTop - 4) + 2);
                    if (i > 0) pts.Append(' ');
                    pts.Append($"{x:F1},{y:F1}");
                }
                tPoints = pts.ToString();
                tMinLabel = TempDisplay(tMin).ToString("F1");
                tMaxLabel = tFlat ? "" : TempDisplay(tMax).ToString("F1");

                if (Channel.AlarmsPlottable)
                {
                    tHighY = LimitY(Channel.MaxAlarm, tMin, tRange, plotTop, plotBottom);
                    tLowY = LimitY(Channel.MinAlarm, tMin, tRange, plotTop, plotBottom);
                    tHighLabel = LimitLabel(TempDisplay(Channel.MaxAlarm).ToString("F1"), tMaxP, Channel.MaxAlarm, tMax);
                    tLowLabel = LimitLabel(TempDisplay(Channel.MinAlarm).ToString("F1"), tMinP, Channel.MinAlarm, tMax);
                }
            }

            // ── RH line + axis ──
            string rPoints = "", rMinLabel = "", rMaxLabel = "";
            double? rHighY = null, rLowY = null;
            string? rHighLabel = null, rLowLabel = null;
            if (hn >= 2)
            {
                var (rMin, rMax, rMinP, rMaxP) = FitToReadings(
                    Channel2.RecentReadings!.Min(), Channel2.RecentReadings!.Max(),
                    Channel2.AlarmsPlottable, Channel2.MinAlarm, Channel2.MaxAlarm);
                bool rFlat = rMin == rMax;
                double rRange = rMax - rMin;
                if (rRange == 0) rRange = 1;

                var pts = new StringBuilder();
                double rFlatY = 26;
                bool rHasTimes = hTimes != null && hTimes.Count == hn;
                for (int i = 0; i < hn; i++)
                {
                    double x = rHasTimes
                        ? plotX + (hTimes![i].Ticks - startTicks) / spanTicks * plotRange
                        : plotX + i / (double)(hn - 1) * plotRange;
                    double y = rFlat
                        ? rFlatY
                        : plotBottom - ((Channel2.RecentReadings![i] - rMin) / rRange * (plotBottom - plotTop - 4) + 2);
                    if (i > 0) pts.Append(' ');
                    pts.Append($"{x:F1},{y:F1}");
                }
                rPoints = pts.ToString();
                // Humidity is labelled with whole numbers in its native unit.
                rMinLabel = rMin.ToString("F0");
                rMaxLabel = rFlat ? "" : rMax.ToString("F0");

                if (Channel2.AlarmsPlottable)
                {
                    rHighY = LimitY(Channel2.MaxAlarm, rMin, rRange, plotTop, plotBottom);
                    rLowY = LimitY(Channel2.MinAlarm, rMin, rRange, plotTop, plotBottom);
                    rHighLabel = LimitLabel(Channel2.MaxAlarm.ToString("F0"), rMaxP, Channel2.MaxAlarm, rMax);
                    rLowLabel = LimitLabel(Channel2.MinAlarm.ToString("F0"), rMinP, Channel2.MinAlarm, rMax);
                }
            }

            var gridlines = new List<SparklineGridline>();
            for (int i = 1; i <= 3; i++)
            {
                double t = (double)i / 4;
                double y = plotBottom - (t * (plotBottom - plotTop - 4) + 2);
                gridlines.Add(new SparklineGridline(y));
            }

            // Merge both channels' alarm transitions onto one shared time axis.
            var markers = GetSparkAlarmMarkersInPlot(Channel, ComboPlotLeft, ComboPlotRight);
            markers.AddRange(GetSparkAlarmMarkersInPlot(Channel2, ComboPlotLeft, ComboPlotRight));

            return new ComboSparklineData(tPoints, tMinLabel, tMaxLabel, rPoints, rMinLabel, rMaxLabel,
                gridlines, markers,
                tHighY, tLowY, tHighLabel, tLowLabel,
                rHighY, rLowY, rHighLabel, rLowLabel);
        }

        private record ComboSparklineData(
            string TempPoints, string TempMinLabel, string TempMaxLabel,
            string RhPoints, string RhMinLabel, string RhMaxLabel,
            List<SparklineGridline> Gridlines, List<SparkAlarmMarker> Markers,
            double? TempAlarmHighY, double? TempAlarmLowY,
            string? TempAlarmHighLabel, string? TempAlarmLowLabel,
            double? RhAlarmHighY, double? RhAlarmLowY,
            string? RhAlarmHighLabel, string? RhAlarmLowLabel);

        // Series colours and plot bounds (SVG units) of the combined sparkline.
        private const string TempColor = "#1976d2";
        private const string RhColor = "#388e3c";
        private const double ComboPlotLeft = 25;
        private const double ComboPlotRight = 215;
        private const double ComboPlotTop = 4;
        private const double ComboPlotBottom = 48;
    }
}
