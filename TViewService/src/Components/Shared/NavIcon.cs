/*
 * Draws an 18-pixel SVG with one stroked path whose shape comes from a fixed name table; the
 * stroke takes the surrounding text color, so the icon matches its link.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace TViewService.Components.Shared;

/// <summary>
/// A small inline SVG icon for the sidebar, chosen by name; an unknown name draws a dot.
/// </summary>
public class NavIcon : ComponentBase
{
    /// <summary>
    /// Keys are matched case-sensitively by the dictionary's default comparer, so "Dashboard" gets
    /// the fallback shape.
    /// </summary>
    [Parameter] public string Name { get; set; } = "";

    /// <summary>
    /// Each value is SVG path data drawn on the 24 by 24 viewBox set below.
    /// </summary>
    private static readonly Dictionary<string, string> Paths = new()
    {
        ["dashboard"]   = "M3 3h8v8H3zM13 3h8v5h-8zM13 10h8v11h-8zM3 13h8v8H3z",
        ["devices"]     = "M4 5h16v11H4zM9 20h6M12 16v4",
        ["alarms"]      = "M6 17V11a6 6 0 0 1 12 0v6l2 2H4zM10 21h4",
        ["export"]      = "M12 3v12M7 10l5 5 5-5M4 19h16",
        ["maintenance"] = "M4 6h16M4 12h16M4 18h16M8 4v4M16 10v4M10 16v4",
        ["users"]       = "M12 11a4 4 0 1 0 0-8 4 4 0 0 0 0 8zM4 21a8 8 0 0 1 16 0",
        ["settings"]    = "M12 15a3 3 0 1 0 0-6 3 3 0 0 0 0 6zM12 2v3M12 19v3M2 12h3M19 12h3M5 5l2 2M17 17l2 2M5 19l2-2M17 7l2-2",
        ["audit"]       = "M6 3h12v18H6zM9 8h6M9 12h6M9 16h4",
        ["status"]      = "M3 12h4l3-7 4 14 3-7h4",
        ["events"]      = "M5 21V4h12l-2 4 2 4H5",
        ["logout"]      = "M10 4H5v16h5M14 8l4 4-4 4M18 12H9",
    };

    /// <summary>
    /// The sequence numbers are fixed constants that the renderer diffs by, so keep them unique and
    /// ascending when adding attributes.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "svg");
        builder.AddAttribute(1, "class", "nav-icon");
        builder.AddAttribute(2, "viewBox", "0 0 24 24");
        builder.AddAttribute(3, "width", "18");
        builder.AddAttribute(4, "height", "18");
        builder.AddAttribute(5, "fill", "none");
        builder.AddAttribute(6, "stroke", "currentColor");
        builder.AddAttribute(7, "stroke-width", "2");
        builder.AddAttribute(8, "aria-hidden", "true");
        builder.OpenElement(9, "path");
        // A null Name becomes "", which is not a key, so the lookup does not throw and the
        // fallback square is drawn.
        builder.AddAttribute(10, "d", Paths.TryGetValue(Name ?? "", out var d) ? d : "M11 11h2v2h-2z");
        builder.CloseElement();
        builder.CloseElement();
    }
}
