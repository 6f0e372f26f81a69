// Stand-in for Telerik UI for Blazor: TelerikStackLayout, TelerikLoader and TelerikLoaderContainer.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Telerik.Blazor.Components;

public class TelerikStackLayout : ComponentBase
{
    [Parameter] public StackLayoutOrientation Orientation { get; set; }
    [Parameter] public string? Spacing { get; set; }
    [Parameter] public string? Class { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // Orientation is never read: the class is always k-hstack, so Vertical stays a row, unlike
        // Telerik.
        builder.AddAttribute(1, "class", "k-stack-layout k-hstack " + Class);
        builder.AddAttribute(2, "style", Spacing is null ? null : "gap: " + Spacing);
        builder.AddContent(3, ChildContent);
        builder.CloseElement();
    }
}

public class TelerikLoader : ComponentBase
{
    [Parameter] public LoaderType Type { get; set; }
    [Parameter] public string? Size { get; set; }

    /// <summary>
    /// Type is ignored: this stub always draws the converging spinner, unlike Telerik.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder) => Render(builder, 0, Size);

    /// <summary>The converging spinner: four dots that CSS moves.</summary>
    internal static void Render(RenderTreeBuilder builder, int sequence, string? size)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", $"k-loader k-loader-{size ?? "md"} k-loader-converging-spinner");
        builder.AddAttribute(2, "role", "progressbar");
        for (var i = 0; i < 4; i++)
        {
            builder.OpenElement(3, "span");
            builder.AddAttribute(4, "class", "k-loader-segment");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }
}

public class TelerikLoaderContainer : ComponentBase
{
    [Parameter] public bool Visible { get; set; } = true;
    [Parameter] public string? Text { get; set; } = "Loading...";
    [Parameter] public LoaderPosition LoaderPosition { get; set; }
    [Parameter] public LoaderType LoaderType { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!Visible) return;
        builder.OpenElement(0, "div");
        // LoaderPosition and LoaderType are ignored: the position classes and the spinner are
        // fixed in this stub, unlike Telerik.
        builder.AddAttribute(1, "class", "k-loader-container k-loader-container-md k-loader-top");
        builder.AddMarkupContent(2, "<div class=\"k-loader-container-overlay k-overlay-light\"></div>");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "k-loader-container-inner k-loader-start");
        TelerikLoader.Render(builder, 5, "lg");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "k-loader-container-label");
        builder.AddContent(8, Text);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
