using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace LorraTix.Shared;

/// <summary>
/// Every page fills the window: the body sits in a full-height flex container.
/// </summary>
public class MainLayout : LayoutComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tw-flex tw-flex-col tw-h-screen tw-w-full tw-overflow-hidden");
        builder.AddContent(2, Body);
        builder.CloseElement();
    }
}
