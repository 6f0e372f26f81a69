// Stand-in for Telerik UI for Blazor (internal): a part of a component that re-renders on its own.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Telerik.Blazor.Components;

/// <summary>
/// Renders Content and re-renders alone when asked. A grid, chart, panel bar or root draws its
/// visible part in a Region, so the column, series and binding children it configures from can ask
/// for a redraw without re-rendering themselves in a loop, and event handlers redraw only it.
/// </summary>
internal sealed class Region : ComponentBase
{
    [Parameter] public RenderFragment? Content { get; set; }

    private bool _ready;

    public void Refresh()
    {
        // Before its first parameters it has no renderer yet, and it renders then anyway.
        if (_ready) _ = InvokeAsync(StateHasChanged);
    }

    protected override void OnInitialized() => _ready = true;

    public EventCallback Callback(Func<Task> handler) => EventCallback.Factory.Create(this, handler);

    public EventCallback<T> Callback<T>(Func<T, Task> handler) => EventCallback.Factory.Create(this, handler);

    protected override void BuildRenderTree(RenderTreeBuilder builder) => builder.AddContent(0, Content);
}
