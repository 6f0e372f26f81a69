// Stand-in for Telerik UI for Blazor: TelerikButton and TelerikToggleButton as plain HTML buttons.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Telerik.Blazor.Components;

public class TelerikButton : ComponentBase
{
    [Parameter] public EventCallback<MouseEventArgs> OnClick { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    /// <summary>A FontIcon, boxed or not.</summary>
    [Parameter] public object? Icon { get; set; }
    [Parameter] public string? ThemeColor { get; set; }
    [Parameter] public string? FillMode { get; set; }
    [Parameter] public string? Size { get; set; }
    [Parameter] public string? Class { get; set; }
    [Parameter] public bool Enabled { get; set; } = true;
    [Parameter] public string? Title { get; set; }
    /// <summary>Submit unless set, so a button in a form submits it.</summary>
    [Parameter] public ButtonType ButtonType { get; set; } = ButtonType.Submit;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        // Any ButtonType other than Submit renders type "button" in this stub, so Reset gives a
        // plain button, unlike Telerik, which renders type "reset" for it.
        builder.AddAttribute(1, "type", ButtonType == ButtonType.Submit ? "submit" : "button");
        builder.AddAttribute(2, "class", ButtonClass(Size, FillMode, ThemeColor, Enabled, Class, ChildContent is null && Icon is not null));
        builder.AddAttribute(3, "title", Title);
        builder.AddAttribute(4, "disabled", !Enabled);
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Click));
        Icons.Render(builder, 6, Icon, "k-button-icon");
        if (ChildContent is not null)
        {
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "k-button-text");
            builder.AddContent(9, ChildContent);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private Task Click(MouseEventArgs args) => Enabled ? OnClick.InvokeAsync(args) : Task.CompletedTask;

    internal static string ButtonClass(string? size, string? fill, string? theme, bool enabled, string? extra, bool iconOnly = false)
    {
        size = size switch { null or "" => "md", "small" => "sm", "medium" => "md", "large" => "lg", _ => size };
        fill = string.IsNullOrEmpty(fill) ? "solid" : fill;
        theme = string.IsNullOrEmpty(theme) ? "base" : theme;
        return $"k-button k-button-{size} k-rounded-md k-button-{fill} k-button-{fill}-{theme}"
            + (iconOnly ? " k-icon-button" : "") + (enabled ? "" : " k-disabled") + (extra is null ? "" : " " + extra);
    }
}

public class TelerikToggleButton : ComponentBase
{
    [Parameter] public bool Selected { get; set; }
    [Parameter] public EventCallback<bool> SelectedChanged { get; set; }
    [Parameter] public EventCallback<MouseEventArgs> OnClick { get; set; }
    [Parameter] public string? Title { get; set; }
    [Parameter] public string? Class { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", TelerikButton.ButtonClass(null, null, null, true, "k-toggle-button" + (Selected ? " k-selected" : "") + (Class is null ? "" : " " + Class)));
        builder.AddAttribute(3, "aria-pressed", Selected ? "true" : "false");
        builder.AddAttribute(4, "title", Title);
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Click));
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "k-button-text");
        builder.AddContent(8, ChildContent);
        builder.CloseElement();
        builder.CloseElement();
    }

    private async Task Click(MouseEventArgs args)
    {
        Selected = !Selected;
        await SelectedChanged.InvokeAsync(Selected);
        await OnClick.InvokeAsync(args);
    }
}
