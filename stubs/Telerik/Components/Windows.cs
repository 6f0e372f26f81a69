// Stand-in for Telerik UI for Blazor: TelerikWindow with WindowAction, and TelerikDialog. They
// render in place, as fixed boxes over a modal overlay, while visible.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Telerik.Blazor.Components;

public class TelerikWindow : ComponentBase
{
    [Parameter] public bool Visible { get; set; }
    [Parameter] public EventCallback<bool> VisibleChanged { get; set; }
    [Parameter] public string? Width { get; set; }
    [Parameter] public EventCallback<string> WidthChanged { get; set; }
    [Parameter] public string? Height { get; set; }
    [Parameter] public EventCallback<string> HeightChanged { get; set; }
    [Parameter] public string? Top { get; set; }
    [Parameter] public EventCallback<string> TopChanged { get; set; }
    [Parameter] public string? Left { get; set; }
    [Parameter] public EventCallback<string> LeftChanged { get; set; }
    [Parameter] public bool Centered { get; set; }
    [Parameter] public bool Modal { get; set; }
    /// <summary>
    /// Draggable and Resizable are never read, and the Width, Height, Top and Left changed
    /// callbacks are never raised. In this stub the window cannot be moved or resized, unlike
    /// Telerik's.
    /// </summary>
    [Parameter] public bool Draggable { get; set; }
    [Parameter] public bool Resizable { get; set; }
    [Parameter] public string? Class { get; set; }
    [Parameter] public RenderFragment? WindowTitle { get; set; }
    [Parameter] public RenderFragment? WindowActions { get; set; }
    [Parameter] public RenderFragment? WindowContent { get; set; }
    [Parameter] public RenderFragment? WindowFooter { get; set; }

    private bool _maximized;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!Visible) return;
        // Sizes and places apply unless maximized; a window not centered and not placed is centered too.
        var style = _maximized ? null
            : (Width is null ? "" : $"width: {Width}; ") + (Height is null ? "" : $"height: {Height}; ")
              + (Centered || (Top is null && Left is null) ? "" : $"top: {Top}; left: {Left}; position: fixed; transform: none;");
        var actions = (RenderFragment)(b =>
        {
            b.OpenComponent<CascadingValue<TelerikWindow>>(0);
            b.AddComponentParameter(1, "Value", this);
            b.AddComponentParameter(2, "IsFixed", true);
            b.AddComponentParameter(3, "ChildContent", WindowActions);
            b.CloseComponent();
        });
        PopupFrame.Open(builder, WindowTitle, (_maximized ? "k-window-maximized " : "") + Class, style, actions, null, Modal);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "k-window-content");
        builder.AddContent(2, WindowContent);
        builder.CloseElement();
        if (WindowFooter is not null)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "k-window-actions k-actions");
            builder.AddContent(5, WindowFooter);
            builder.CloseElement();
        }
        PopupFrame.Close(builder);
    }

    internal async Task RunActionAsync(string? name)
    {
        // Only Maximize and Close act here. Minimize does nothing beyond the action's OnClick,
        // while Telerik's minimizes the window.
        if (name == "Maximize")
        {
            _maximized = !_maximized;
            StateHasChanged();
        }
        else if (name == "Close")
        {
            if (!VisibleChanged.HasDelegate) Visible = false;
            await VisibleChanged.InvokeAsync(false);
            StateHasChanged();
        }
    }
}

/// <summary>A title-bar button of its TelerikWindow: Close runs OnClick, then closes; Maximize toggles the size.</summary>
public class WindowAction : ComponentBase
{
    [CascadingParameter] internal TelerikWindow? Window { get; set; }
    [Parameter] public string? Name { get; set; }
    [Parameter] public EventCallback<MouseEventArgs> OnClick { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "k-button k-button-flat k-window-titlebar-action");
        builder.AddAttribute(3, "title", Name);
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Click));
        builder.AddContent(5, Name switch { "Close" => "✕", "Maximize" => "□", "Minimize" => "_", _ => Name });
        builder.CloseElement();
    }

    private async Task Click(MouseEventArgs args)
    {
        await OnClick.InvokeAsync(args);
        if (Window is not null) await Window.RunActionAsync(Name);
    }
}

public class TelerikDialog : ComponentBase
{
    [Parameter] public string? Title { get; set; }
    [Parameter] public string? Width { get; set; }
    [Parameter] public bool Visible { get; set; }
    [Parameter] public EventCallback<bool> VisibleChanged { get; set; }
    [Parameter] public RenderFragment? DialogContent { get; set; }
    [Parameter] public RenderFragment? DialogButtons { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!Visible) return;
        PopupFrame.Open(builder, Title, "k-dialog", Width is null ? null : $"width: {Width}", null,
            EventCallback.Factory.Create(this, CloseAsync));
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "k-window-content k-dialog-content");
        builder.AddContent(2, DialogContent);
        builder.CloseElement();
        if (DialogButtons is not null)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "k-dialog-actions k-actions k-actions-end");
            builder.AddContent(5, DialogButtons);
            builder.CloseElement();
        }
        PopupFrame.Close(builder);
    }

    private async Task CloseAsync()
    {
        if (!VisibleChanged.HasDelegate) Visible = false;
        await VisibleChanged.InvokeAsync(false);
    }
}
