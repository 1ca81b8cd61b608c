/*
 * Wraps the routed page's Body in a single minimal-page div, with no sidebar, navigation,
 * authentication checks or monitor subscription.
 */
using Microsoft.AspNetCore.Components;

using Microsoft.AspNetCore.Components.Rendering;



namespace TViewService.Components.Layout;

public class MinimalLayout : LayoutComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "minimal-page");
        builder.AddContent(2, Body);
        builder.CloseElement();
    }
}
