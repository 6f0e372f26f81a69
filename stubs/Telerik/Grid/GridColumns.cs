// Stand-in for Telerik UI for Blazor: the grid's column components. They render nothing; each
// registers with its grid through the grid's cascading value, so a column also works inside
// wrapper components and regions.
using Microsoft.AspNetCore.Components;
using Telerik.DataSource;

namespace Telerik.Blazor.Components;

internal interface IGridOwner
{
    void Add(IComponent column);
    void Remove(IComponent column);
    void Refresh();
}

public class GridColumn : ComponentBase, IDisposable
{
    [CascadingParameter] internal IGridOwner? Grid { get; set; }
    /// <summary>A property name or dotted path of the row.</summary>
    [Parameter] public string? Field { get; set; }
    [Parameter] public string? Title { get; set; }
    [Parameter] public string? Width { get; set; }
    /// <summary>The filter row's operator; else Contains for text and IsEqualTo for the rest.</summary>
    [Parameter] public FilterOperator? DefaultFilterOperator { get; set; }
    [Parameter] public string? HeaderClass { get; set; }
    [Parameter] public bool Locked { get; set; }
    [Parameter] public Action<GridCellRenderEventArgs>? OnCellRender { get; set; }
    /// <summary>The cell's content; the context is the row.</summary>
    [Parameter] public RenderFragment<object>? Template { get; set; }
    [Parameter] public RenderFragment? HeaderTemplate { get; set; }
    [Parameter] public RenderFragment<FilterCellTemplateContext>? FilterCellTemplate { get; set; }

    protected override void OnInitialized() => Grid?.Add(this);
    protected override void OnParametersSet() => Grid?.Refresh();
    public void Dispose() => Grid?.Remove(this);
}

/// <summary>A column of row checkboxes that select rows.</summary>
public class GridCheckboxColumn : ComponentBase, IDisposable
{
    [CascadingParameter] internal IGridOwner? Grid { get; set; }
    [Parameter] public bool SelectAll { get; set; }
    [Parameter] public string? Width { get; set; }
    [Parameter] public bool Resizable { get; set; }
    /// <summary>Only the checkbox selects; row clicks do not.</summary>
    [Parameter] public bool CheckBoxOnlySelection { get; set; }

    protected override void OnInitialized() => Grid?.Add(this);
    protected override void OnParametersSet() => Grid?.Refresh();
    public void Dispose() => Grid?.Remove(this);
}

/// <summary>A column whose cells show ChildContent for the row.</summary>
public class GridCommandColumn : ComponentBase, IDisposable
{
    [CascadingParameter] internal IGridOwner? Grid { get; set; }
    [Parameter] public string? Width { get; set; }
    [Parameter] public string? Title { get; set; }
    [Parameter] public bool Resizable { get; set; }
    [Parameter] public RenderFragment<object>? ChildContent { get; set; }

    protected override void OnInitialized() => Grid?.Add(this);
    protected override void OnParametersSet() => Grid?.Refresh();
    public void Dispose() => Grid?.Remove(this);
}
