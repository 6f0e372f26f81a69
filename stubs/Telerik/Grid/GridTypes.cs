// Stand-in for Telerik UI for Blazor: the grid's state and event-argument types.
using System.Collections;
using Telerik.DataSource;

namespace Telerik.Blazor.Components;

/// <summary>Filters, sorts, groups and the first row shown; null collections count as empty.</summary>
public class GridState<TItem>
{
    public ICollection<IFilterDescriptor> FilterDescriptors { get; set; } = new List<IFilterDescriptor>();
    public ICollection<SortDescriptor> SortDescriptors { get; set; } = new List<SortDescriptor>();
    public ICollection<GroupDescriptor> GroupDescriptors { get; set; } = new List<GroupDescriptor>();
    public int? Skip { get; set; }
}

public class GridStateEventArgs<TItem>
{
    public GridState<TItem> GridState { get; set; } = new();
}

/// <summary>The grid's request for a page; the handler sets Data and Total.</summary>
public class GridReadEventArgs
{
    public GridReadEventArgs(DataSourceRequest request) => Request = request;

    public DataSourceRequest Request { get; }
    public IEnumerable? Data { get; set; }
    public int Total { get; set; }
}

public class GridRowClickEventArgs
{
    public object Item { get; set; } = null!;
}

public class GridRowRenderEventArgs
{
    public object Item { get; set; } = null!;
    /// <summary>Classes to add to the row.</summary>
    public string? Class { get; set; }
}

public class GridCellRenderEventArgs
{
    /// <summary>Classes to add to the cell.</summary>
    public string? Class { get; set; }
}

/// <summary>
/// Given to a column's FilterCellTemplate: the column's filter, whose first descriptor has the
/// column's field as Member, and the calls that apply it or remove it.
/// </summary>
public class FilterCellTemplateContext
{
    private readonly Func<Task> _filter;
    private readonly Func<Task> _clear;

    internal FilterCellTemplateContext(CompositeFilterDescriptor descriptor, Func<Task> filter, Func<Task> clear)
    {
        FilterDescriptor = descriptor;
        _filter = filter;
        _clear = clear;
    }

    public CompositeFilterDescriptor FilterDescriptor { get; }
    public Task FilterAsync() => _filter();
    public Task ClearFilterAsync() => _clear();
}
