// Stand-in for Telerik UI for Blazor: TelerikGrid<TItem>. Rows come from OnRead or, processed in
// memory, from Data. It has a filter row, header sorting, pages of PageSize rows for virtual
// scrolling (moved through by buttons), group header rows, row selection, row and cell hooks, and
// the grid state (OnStateInit, OnStateChanged, GetState, SetStateAsync, Rebind).
using System.Collections;
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Telerik.DataSource;
using Telerik.DataSource.Extensions;

namespace Telerik.Blazor.Components;

/// <summary>
/// Fields here hold the filters, sorts, groups and Skip. After each change the grid reads rows
/// through OnRead, or by running Data through ToDataSourceResult, then reports the state to
/// OnStateChanged and redraws through a Region that the column components also refresh. Unlike
/// Telerik, which draws groups as nested groups that collapse and expand, this stub sorts by the
/// group members and inserts flat header rows that cannot collapse.
/// </summary>
public class TelerikGrid<TItem> : ComponentBase, IGridOwner
{
    [Parameter] public IEnumerable<TItem>? Data { get; set; }
    [Parameter] public EventCallback<GridReadEventArgs> OnRead { get; set; }
    [Parameter] public string? Class { get; set; }
    [Parameter] public string? Height { get; set; }
    [Parameter] public string? Width { get; set; }
    [Parameter] public string? Size { get; set; }
    [Parameter] public decimal RowHeight { get; set; }
    [Parameter] public int PageSize { get; set; } = 10;
    /// <summary>Virtual shows PageSize rows at a time, from the state's Skip.</summary>
    [Parameter] public GridScrollMode? ScrollMode { get; set; }
    [Parameter] public bool Sortable { get; set; }
    /// <summary>
    /// Groupable is never read in this stub, so no group panel appears and groups come only from
    /// the state; in Telerik it shows the panel where column headers are dragged to group by them.
    /// </summary>
    [Parameter] public bool Groupable { get; set; }
    [Parameter] public GridFilterMode FilterMode { get; set; } = GridFilterMode.None;
    /// <summary>No selection when not set.</summary>
    [Parameter] public GridSelectionMode? SelectionMode { get; set; }
    /// <summary>Rows equal (Equals) to one of these show as selected.</summary>
    [Parameter] public IEnumerable<TItem>? SelectedItems { get; set; }
    /// <summary>Raised with the new selection among the loaded rows.</summary>
    [Parameter] public EventCallback<IEnumerable<TItem>> SelectedItemsChanged { get; set; }
    [Parameter] public EventCallback<GridRowClickEventArgs> OnRowClick { get; set; }
    [Parameter] public EventCallback<GridRowClickEventArgs> OnRowDoubleClick { get; set; }
    [Parameter] public Action<GridRowRenderEventArgs>? OnRowRender { get; set; }
    [Parameter] public EventCallback<GridStateEventArgs<TItem>> OnStateInit { get; set; }
    [Parameter] public EventCallback<GridStateEventArgs<TItem>> OnStateChanged { get; set; }
    [Parameter] public RenderFragment? GridColumns { get; set; }
    [Parameter] public RenderFragment? GridToolBarTemplate { get; set; }

    private readonly List<IComponent> _columns = new();
    private List<IFilterDescriptor> _filters = new();
    private List<SortDescriptor> _sorts = new();
    private List<GroupDescriptor> _groups = new();
    private int _skip;
    private List<TItem> _rows = new();
    private int _total;
    private List<TItem> _selection = new();
    private bool _stateReady;
    private int _readVersion;
    private Region? _region;
    private readonly Dictionary<string, CompositeFilterDescriptor> _prepared = new();
    private readonly Dictionary<string, string?> _filterTexts = new();
    private readonly Dictionary<string, CancellationTokenSource> _debounce = new();

    private bool Paged => ScrollMode == GridScrollMode.Virtual && PageSize > 0;

    void IGridOwner.Add(IComponent column)
    {
        _columns.Add(column);
        _region?.Refresh();
    }

    void IGridOwner.Remove(IComponent column)
    {
        _columns.Remove(column);
        _region?.Refresh();
    }

    void IGridOwner.Refresh() => _region?.Refresh();

    protected override async Task OnParametersSetAsync()
    {
        if (SelectedItems is not null) _selection = SelectedItems.ToList();
        if (!_stateReady)
        {
            // The state handler runs once, before the first read, and may replace the state.
            _stateReady = true;
            var args = new GridStateEventArgs<TItem> { GridState = GetState() };
            await OnStateInit.InvokeAsync(args);
            ApplyState(args.GridState);
            await ReadAsync();
        }
        else if (!OnRead.HasDelegate)
        {
            await ReadAsync();
        }
    }

    /// <summary>The current filters, sorts, groups and Skip, in new lists.</summary>
    public GridState<TItem> GetState() => new()
    {
        FilterDescriptors = _filters.ToList(),
        SortDescriptors = _sorts.ToList(),
        GroupDescriptors = _groups.ToList(),
        Skip = _skip,
    };

    /// <summary>Takes the state's filters, sorts, groups and Skip, then reads again.</summary>
    public async Task SetStateAsync(GridState<TItem> state)
    {
        ApplyState(state);
        await ChangedAsync();
    }

    /// <summary>Reads again: calls OnRead, or processes Data again.</summary>
    public void Rebind()
    {
        if (!_stateReady) return;
        _ = InvokeAsync(async () =>
        {
            await ReadAsync();
            _region?.Refresh();
        });
    }

    private void ApplyState(GridState<TItem>? state)
    {
        _filters = state?.FilterDescriptors?.ToList() ?? new();
        _sorts = state?.SortDescriptors?.ToList() ?? new();
        _groups = state?.GroupDescriptors?.ToList() ?? new();
        _skip = state?.Skip ?? 0;
        _filterTexts.Clear();
    }

    /// <summary>After a change of the state: read, tell OnStateChanged, redraw.</summary>
    private async Task ChangedAsync()
    {
        await ReadAsync();
        await OnStateChanged.InvokeAsync(new GridStateEventArgs<TItem> { GridState = GetState() });
        _region?.Refresh();
    }

    private async Task ReadAsync()
    {
        var version = ++_readVersion;
        var request = new DataSourceRequest
        {
            Filters = _filters.ToList(),
            Sorts = _sorts.ToList(),
            Groups = _groups.ToList(),
            Skip = _skip,
            PageSize = Paged ? PageSize : 0,
            Page = Paged ? _skip / PageSize + 1 : 1,
        };
        IEnumerable? data;
        int total;
        if (OnRead.HasDelegate)
        {
            var args = new GridReadEventArgs(request);
            await OnRead.InvokeAsync(args);
            (data, total) = (args.Data, args.Total);
        }
        else
        {
            // Groups show as header rows of the flat rows, which are ordered by the group members first.
            request.Sorts = _groups.Select(g => new SortDescriptor { Member = g.Member, SortDirection = g.SortDirection })
                .Concat(_sorts).ToList();
            request.Groups = new List<GroupDescriptor>();
            var result = (Data ?? []).ToDataSourceResult(request);
            (data, total) = (result.Data, result.Total);
        }
        // A later read has started meanwhile: its rows win.
        if (version != _readVersion) return;
        _rows = data?.OfType<TItem>().ToList() ?? new();
        _total = total;
    }

    // --- Filters ---

    private static bool IsColumnFilter(IFilterDescriptor descriptor, string field) => descriptor switch
    {
        FilterDescriptor f => f.Member == field,
        CompositeFilterDescriptor c => c.FilterDescriptors.Count > 0
            && c.FilterDescriptors.All(d => d is FilterDescriptor f && f.Member == field),
        _ => false,
    };

    private static FilterOperator DefaultOperator(GridColumn column, Type? type) =>
        column.DefaultFilterOperator ?? (type == typeof(string) ? FilterOperator.Contains : FilterOperator.IsEqualTo);

    /// <summary>The column's filter in force, else one prepared for it with the field as Member.</summary>
    private CompositeFilterDescriptor ColumnFilter(GridColumn column)
    {
        var field = column.Field!;
        if (_filters.FirstOrDefault(d => IsColumnFilter(d, field)) is CompositeFilterDescriptor active) return active;
        if (!_prepared.TryGetValue(field, out var prepared))
        {
            var type = Member.TypeOf(typeof(TItem), field);
            _prepared[field] = prepared = new CompositeFilterDescriptor
            {
                FilterDescriptors = { new FilterDescriptor { Member = field, MemberType = type, Operator = DefaultOperator(column, type) } },
            };
        }
        return prepared;
    }

    /// <summary>Puts the descriptor in place of the column's filter; the other filters stay.</summary>
    private async Task FilterAsync(string field, IFilterDescriptor? descriptor)
    {
        _filters.RemoveAll(d => IsColumnFilter(d, field));
        if (descriptor is not null) _filters.Add(descriptor);
        _skip = 0;
        await ChangedAsync();
    }

    /// <summary>Filters on what is typed, once typing pauses; text that is not a value of the field clears the filter.</summary>
    private async Task FilterInputAsync(GridColumn column, string? text)
    {
        var field = column.Field!;
        _filterTexts[field] = text;
        if (_debounce.TryGetValue(field, out var pending)) pending.Cancel();
        var debounce = _debounce[field] = new CancellationTokenSource();
        try { await Task.Delay(300, debounce.Token); }
        catch (OperationCanceledException) { return; }
        var type = Member.TypeOf(typeof(TItem), field);
        if (string.IsNullOrEmpty(text) || !TryConvert(text, type, out var value))
        {
            await FilterAsync(field, null);
            return;
        }
        await FilterAsync(field, new CompositeFilterDescriptor
        {
            FilterDescriptors = { new FilterDescriptor { Member = field, MemberType = type, Operator = DefaultOperator(column, type), Value = value } },
        });
    }

    private static bool TryConvert(string text, Type? type, out object? value)
    {
        var target = Nullable.GetUnderlyingType(type ?? typeof(string)) ?? type ?? typeof(string);
        try
        {
            value = target.IsEnum ? Enum.Parse(target, text, true) : Convert.ChangeType(text, target, CultureInfo.CurrentCulture);
            return true;
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or ArgumentException or OverflowException)
        {
            value = null;
            return false;
        }
    }

    private string? FilterText(string field) => _filterTexts.TryGetValue(field, out var text) ? text
        : (_filters.FirstOrDefault(d => IsColumnFilter(d, field)) switch
        {
            FilterDescriptor f => f,
            CompositeFilterDescriptor c => c.FilterDescriptors[0] as FilterDescriptor,
            _ => null,
        })?.Value?.ToString();

    // --- Sorting, pages, selection, clicks ---

    /// <summary>A header click sorts by the column: ascending, then descending, then not.</summary>
    private async Task SortAsync(GridColumn column)
    {
        if (!Sortable || column.Field is null) return;
        var current = _sorts.FirstOrDefault(s => s.Member == column.Field);
        _sorts = current is null ? [new SortDescriptor { Member = column.Field, SortDirection = ListSortDirection.Ascending }]
            : current.SortDirection == ListSortDirection.Ascending ? [new SortDescriptor { Member = column.Field, SortDirection = ListSortDirection.Descending }]
            : [];
        _skip = 0;
        await ChangedAsync();
    }

    private async Task PageAsync(int skip)
    {
        _skip = Math.Max(0, skip);
        await ChangedAsync();
    }

    private bool IsSelected(TItem row) => _selection.Any(s => Equals(s, row));

    private bool CheckBoxOnly => _columns.OfType<GridCheckboxColumn>().Any(c => c.CheckBoxOnlySelection);

    /// <summary>Toggle flips the row in the selection among the loaded rows; otherwise the row alone is selected.</summary>
    private async Task SelectAsync(TItem row, bool toggle)
    {
        List<TItem> selection = !toggle ? [row]
            : SelectionMode == GridSelectionMode.Single ? (IsSelected(row) ? [] : [row])
            : _rows.Where(r => IsSelected(r) != Equals(r, row)).ToList();
        _selection = selection;
        await SelectedItemsChanged.InvokeAsync(selection);
    }

    private async Task RowClickAsync(TItem row)
    {
        await OnRowClick.InvokeAsync(new GridRowClickEventArgs { Item = row! });
        // A row click here always selects that row alone, in Multiple mode as well; Telerik also
        // lets Ctrl and Shift clicks extend the selection in Multiple mode.
        if (SelectionMode is not null && !CheckBoxOnly) await SelectAsync(row, toggle: false);
    }

    // --- Rendering ---

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CascadingValue<IGridOwner>>(0);
        builder.AddComponentParameter(1, "Value", this);
        builder.AddComponentParameter(2, "IsFixed", true);
        builder.AddComponentParameter(3, "ChildContent", GridColumns);
        builder.CloseComponent();
        // The grid itself is drawn by a region, which the columns redraw when they change.
        builder.OpenComponent<Region>(4);
        builder.AddComponentParameter(5, "Content", (RenderFragment)RenderGrid);
        builder.AddComponentReferenceCapture(6, region => _region = (Region)region);
        builder.CloseComponent();
    }

    private void RenderGrid(RenderTreeBuilder builder)
    {
        var columns = _columns.ToList();
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "k-grid" + (Size is null ? "" : " k-grid-" + Size) + (Class is null ? "" : " " + Class));
        builder.AddAttribute(2, "style", (Height is null ? "" : $"height: {Height}; ") + (Width is null ? "" : $"width: {Width};"));
        if (GridToolBarTemplate is not null)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "k-toolbar k-grid-toolbar");
            builder.AddContent(5, GridToolBarTemplate);
            builder.CloseElement();
        }
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "k-grid-content");
        builder.OpenElement(8, "table");
        builder.AddAttribute(9, "class", "k-table k-grid-table");
        builder.OpenElement(10, "colgroup");
        foreach (var column in columns)
        {
            // Locked on a column is not read in this stub, so locked columns scroll with the rest;
            // in Telerik a locked column stays in place during horizontal scrolling.
            var width = column switch { GridColumn c => c.Width, GridCheckboxColumn c => c.Width, GridCommandColumn c => c.Width, _ => null };
            builder.OpenElement(11, "col");
            builder.AddAttribute(12, "style", width is null or "auto" ? null : "width: " + width);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.OpenElement(13, "thead");
        builder.AddAttribute(14, "class", "k-grid-header k-table-thead");
        builder.OpenElement(15, "tr");
        builder.AddAttribute(16, "class", "k-table-row");
        foreach (var column in columns)
        {
            builder.OpenRegion(17);
            RenderHeaderCell(builder, column);
            builder.CloseRegion();
        }
        builder.CloseElement();
        if (FilterMode == GridFilterMode.FilterRow)
        {
            builder.OpenElement(18, "tr");
            builder.AddAttribute(19, "class", "k-table-row k-filter-row");
            foreach (var column in columns)
            {
                builder.OpenRegion(20);
                RenderFilterCell(builder, column);
                builder.CloseRegion();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.OpenElement(21, "tbody");
        builder.AddAttribute(22, "class", "k-table-tbody");
        builder.OpenRegion(23);
        RenderRows(builder, columns);
        builder.CloseRegion();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        if (Paged)
        {
            builder.OpenRegion(24);
            RenderPager(builder);
            builder.CloseRegion();
        }
        builder.CloseElement();
    }

    private void RenderHeaderCell(RenderTreeBuilder builder, IComponent column)
    {
        builder.OpenElement(0, "th");
        if (column is not GridColumn c)
        {
            // A checkbox column's header stays empty in this stub even when SelectAll is set,
            // whereas Telerik puts a select-all checkbox in that header.
            builder.AddAttribute(1, "class", "k-header k-table-th" + (column is GridCheckboxColumn ? " k-checkbox-column" : ""));
            builder.AddContent(2, (column as GridCommandColumn)?.Title);
            builder.CloseElement();
            return;
        }
        var sort = _sorts.FirstOrDefault(s => s.Member == c.Field);
        builder.AddAttribute(3, "class", "k-header k-table-th" + (Sortable && c.Field is not null ? " k-sortable" : "")
            + (sort is null ? "" : " k-sorted") + (c.HeaderClass is null ? "" : " " + c.HeaderClass));
        builder.AddAttribute(4, "onclick", _region!.Callback<MouseEventArgs>(_ => SortAsync(c)));
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "k-link");
        if (c.HeaderTemplate is not null) builder.AddContent(7, c.HeaderTemplate);
        else
        {
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "k-column-title");
            builder.AddContent(10, c.Title ?? c.Field);
            builder.CloseElement();
        }
        if (sort is not null)
        {
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "k-sort-icon");
            builder.AddContent(13, sort.SortDirection == ListSortDirection.Ascending ? " ▲" : " ▼");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderFilterCell(RenderTreeBuilder builder, IComponent column)
    {
        builder.OpenElement(0, "td");
        builder.AddAttribute(1, "class", "k-table-td");
        if (column is GridColumn { Field: { } field } c)
        {
            if (c.FilterCellTemplate is not null)
            {
                var descriptor = ColumnFilter(c);
                builder.AddContent(2, c.FilterCellTemplate(new FilterCellTemplateContext(descriptor,
                    () => FilterAsync(field, descriptor), () => FilterAsync(field, null))));
            }
            else
            {
                // The default filter cell here is a bare textbox; Telerik's filter row also gives
                // each cell a button to pick the operator and a button to clear the filter.
                builder.OpenElement(3, "span");
                builder.AddAttribute(4, "class", "k-textbox k-input k-input-md k-rounded-md k-input-solid");
                builder.OpenElement(5, "input");
                builder.AddAttribute(6, "class", "k-input-inner");
                builder.AddAttribute(7, "aria-label", "Filter " + (c.Title ?? field));
                builder.AddAttribute(8, "value", FilterText(field));
                builder.AddAttribute(9, "oninput", _region!.Callback<ChangeEventArgs>(e => FilterInputAsync(c, e.Value as string)));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();
    }

    private void RenderRows(RenderTreeBuilder builder, List<IComponent> columns)
    {
        if (_rows.Count == 0)
        {
            builder.OpenElement(0, "tr");
            builder.AddAttribute(1, "class", "k-table-row k-grid-norecords");
            builder.OpenElement(2, "td");
            builder.AddAttribute(3, "colspan", Math.Max(1, columns.Count));
            builder.AddContent(4, "No records available.");
            builder.CloseElement();
            builder.CloseElement();
            return;
        }
        object?[]? lastKeys = null;
        for (var index = 0; index < _rows.Count; index++)
        {
            var row = _rows[index];
            if (_groups.Count > 0)
            {
                // A header row for each group level whose value changes at this row.
                var keys = _groups.Select(g => Member.Get(row, g.Member)).ToArray();
                var from = lastKeys is null ? 0 : Enumerable.Range(0, keys.Length).FirstOrDefault(i => !Equals(keys[i], lastKeys[i]), keys.Length);
                for (var level = from; level < keys.Length; level++)
                {
                    var member = _groups[level].Member;
                    var title = columns.OfType<GridColumn>().FirstOrDefault(c => c.Field == member)?.Title ?? member;
                    builder.OpenElement(5, "tr");
                    builder.AddAttribute(6, "class", "k-table-row k-table-group-row k-grouping-row");
                    builder.OpenElement(7, "td");
                    builder.AddAttribute(8, "colspan", columns.Count);
                    builder.AddAttribute(9, "style", $"padding-left: {0.5 + level}em");
                    builder.AddContent(10, $"{title}: {keys[level]}");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                lastKeys = keys;
            }
            var rowArgs = new GridRowRenderEventArgs { Item = row! };
            OnRowRender?.Invoke(rowArgs);
            builder.OpenElement(11, "tr");
            builder.AddAttribute(12, "class", "k-table-row k-master-row" + (index % 2 == 1 ? " k-table-alt-row k-alt" : "")
                + (IsSelected(row) ? " k-selected" : "") + (string.IsNullOrWhiteSpace(rowArgs.Class) ? "" : " " + rowArgs.Class.Trim()));
            builder.AddAttribute(13, "style", RowHeight > 0 ? $"height: {RowHeight.ToString(CultureInfo.InvariantCulture)}px" : null);
            builder.AddAttribute(14, "onclick", _region!.Callback<MouseEventArgs>(_ => RowClickAsync(row)));
            builder.AddAttribute(15, "ondblclick", _region.Callback<MouseEventArgs>(_ => OnRowDoubleClick.InvokeAsync(new GridRowClickEventArgs { Item = row! })));
            foreach (var column in columns)
            {
                builder.OpenRegion(16);
                RenderCell(builder, column, row);
                builder.CloseRegion();
            }
            builder.CloseElement();
        }
    }

    private void RenderCell(RenderTreeBuilder builder, IComponent column, TItem row)
    {
        builder.OpenElement(0, "td");
        switch (column)
        {
            case GridColumn c:
                var cellArgs = new GridCellRenderEventArgs();
                c.OnCellRender?.Invoke(cellArgs);
                builder.AddAttribute(1, "class", "k-table-td" + (cellArgs.Class is null ? "" : " " + cellArgs.Class));
                if (c.Template is not null) builder.AddContent(2, c.Template(row!));
                else if (c.Field is not null) builder.AddContent(3, Member.Get(row, c.Field)?.ToString());
                break;
            case GridCheckboxColumn:
                // The checkbox alone: its clicks do not reach the row.
                builder.AddAttribute(4, "class", "k-table-td k-checkbox-cell");
                builder.AddEventStopPropagationAttribute(5, "onclick", true);
                builder.AddEventStopPropagationAttribute(6, "ondblclick", true);
                builder.OpenElement(7, "input");
                builder.AddAttribute(8, "type", "checkbox");
                builder.AddAttribute(9, "class", "k-checkbox k-grid-checkbox k-checkbox-md k-rounded-md");
                builder.AddAttribute(10, "checked", IsSelected(row));
                builder.AddAttribute(11, "onchange", _region!.Callback<ChangeEventArgs>(_ => SelectAsync(row, toggle: true)));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                break;
            case GridCommandColumn c:
                builder.AddAttribute(12, "class", "k-table-td k-command-cell");
                if (c.ChildContent is not null) builder.AddContent(13, c.ChildContent(row!));
                break;
        }
        builder.CloseElement();
    }

    private void RenderPager(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "k-pager k-grid-pager");
        PagerButton(builder, 2, "‹ Previous", _skip - PageSize, _skip > 0);
        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "k-pager-info");
        builder.AddContent(5, $"{(_rows.Count == 0 ? 0 : _skip + 1)}–{_skip + _rows.Count} of {_total}");
        builder.CloseElement();
        PagerButton(builder, 6, "Next ›", _skip + PageSize, _skip + PageSize < _total);
        builder.CloseElement();
    }

    private void PagerButton(RenderTreeBuilder builder, int sequence, string text, int skip, bool enabled)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", TelerikButton.ButtonClass(null, "flat", null, enabled, "k-pager-nav"));
        builder.AddAttribute(3, "disabled", !enabled);
        builder.AddAttribute(4, "onclick", _region!.Callback<MouseEventArgs>(_ => PageAsync(skip)));
        builder.AddContent(5, text);
        builder.CloseElement();
        builder.CloseRegion();
    }
}
