using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Telerik.Blazor.Components;

namespace LorraTix.Shared;

/// <summary>
/// The bar at the top of every page: a left icon button, the title and the page's extras on the
/// right. Attributes the header does not know, such as data-tutorial, go on the left button.
/// </summary>
public class AppHeader : ComponentBase
{
    [Parameter] public string? Title { get; set; }
    [Parameter] public object? LeftButtonIcon { get; set; }
    [Parameter] public EventCallback<MouseEventArgs> OnLeftButtonClicked { get; set; }
    [Parameter] public RenderFragment? Extras { get; set; }

    [Parameter(CaptureUnmatchedValues = true)]
    public Dictionary<string, object>? AdditionalAttributes { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "header");
        builder.AddAttribute(1, "class", "tw-flex tw-items-center tw-gap-2 tw-px-2 tw-py-1 tw-min-h-12 tw-border-b tw-bg-white");

        builder.OpenElement(2, "div");
        builder.AddMultipleAttributes(3, AdditionalAttributes);
        builder.OpenComponent<TelerikButton>(4);
        builder.AddComponentParameter(5, "Icon", LeftButtonIcon);
        builder.AddComponentParameter(6, "FillMode", "flat");
        builder.AddComponentParameter(7, "Class", "header-button");
        builder.AddComponentParameter(8, "OnClick", OnLeftButtonClicked);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(9, "h1");
        builder.AddAttribute(10, "class", "tw-flex-1 tw-min-w-0 tw-truncate tw-text-lg tw-font-semibold tw-m-0 focus:tw-outline-none");
        builder.AddContent(11, Title);
        builder.CloseElement();

        builder.AddContent(12, Extras);
        builder.CloseElement();
    }
}
