// Stand-in for Telerik UI for Blazor: TelerikSignature. The pointer draws on a canvas through the
// stand-in's small JS module (wwwroot/signature.js); the Value is the drawing as a PNG data URL.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Telerik.Blazor.Components;

public class TelerikSignature : TelerikInputBase<string>, IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Parameter] public string? Width { get; set; }
    [Parameter] public string? Height { get; set; }
    [Parameter] public string? BackgroundColor { get; set; }
    /// <summary>
    /// PopupScale is never read: this stub has no enlarged popup to sign in, unlike Telerik.
    /// </summary>
    [Parameter] public double? PopupScale { get; set; }
    [Parameter] public double? StrokeWidth { get; set; }
    [Parameter] public bool? Smooth { get; set; }
    /// <summary>False shows the stored image, read-only.</summary>
    [Parameter] public bool Enabled { get; set; } = true;

    private ElementReference _canvas;
    private IJSObjectReference? _module;
    private DotNetObjectReference<TelerikSignature>? _self;
    private bool _canvasReady;
    private string? _drawn;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "k-signature " + WrapperClass("", null, Enabled));
        builder.AddAttribute(2, "style", $"width: {Width ?? "250px"}; height: {Height ?? "100px"}; background: {BackgroundColor}");
        if (Enabled)
        {
            builder.OpenElement(3, "canvas");
            builder.AddAttribute(4, "class", "k-signature-canvas");
            builder.AddElementReferenceCapture(5, canvas => _canvas = canvas);
            builder.CloseElement();
            builder.OpenElement(6, "button");
            builder.AddAttribute(7, "type", "button");
            builder.AddAttribute(8, "class", "k-button k-button-flat k-signature-clear");
            builder.AddAttribute(9, "title", "Clear");
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetValue("")));
            builder.AddContent(11, "✕");
            builder.CloseElement();
        }
        else if (!string.IsNullOrEmpty(Value))
        {
            builder.OpenElement(12, "img");
            builder.AddAttribute(13, "class", "k-signature-image");
            builder.AddAttribute(14, "src", Value);
            builder.AddAttribute(15, "alt", "signature");
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!Enabled)
        {
            _canvasReady = false;
            return;
        }
        if (!_canvasReady)
        {
            _module ??= await JS.InvokeAsync<IJSObjectReference>("import", "./_content/Telerik.UI.for.Blazor/signature.js");
            _self ??= DotNetObjectReference.Create(this);
            _canvasReady = true;
            _drawn = Value;
            await _module.InvokeVoidAsync("init", _canvas, _self,
                new { strokeWidth = StrokeWidth ?? 1, smooth = Smooth ?? false, background = BackgroundColor, value = Value });
        }
        else if (Value != _drawn && _module is not null)
        {
            // The value was changed from outside (e.g. cleared for a new signature): redraw it.
            _drawn = Value;
            await _module.InvokeVoidAsync("setValue", _canvas, Value);
        }
    }

    /// <summary>Called by the module when a stroke ends, with the canvas as a PNG data URL.</summary>
    [JSInvokable]
    public async Task SetValue(string dataUrl)
    {
        if (dataUrl == "" && _module is not null && _canvasReady) await _module.InvokeVoidAsync("setValue", _canvas, "");
        _drawn = dataUrl;
        await SetValueAsync(dataUrl);
        StateHasChanged();
    }

    public async ValueTask DisposeAsync()
    {
        _self?.Dispose();
        if (_module is not null)
        {
            try { await _module.DisposeAsync(); } catch (JSDisconnectedException) { }
        }
    }
}
