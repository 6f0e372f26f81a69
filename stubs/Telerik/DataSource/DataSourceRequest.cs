// Stand-in for Telerik.DataSource: what a grid asks for, and what it gets back.
using System.Collections;

namespace Telerik.DataSource;

public class DataSourceRequest
{
    public ICollection<IFilterDescriptor> Filters { get; set; } = new List<IFilterDescriptor>();
    public ICollection<SortDescriptor> Sorts { get; set; } = new List<SortDescriptor>();
    public ICollection<GroupDescriptor> Groups { get; set; } = new List<GroupDescriptor>();

    /// <summary>
    /// Rows to leave out before the page; takes precedence over Page when set.
    /// </summary>
    public int Skip { get; set; }

    /// <summary>
    /// One-based page number, used when Skip is 0.
    /// </summary>
    public int Page { get; set; } = 1;

    /// <summary>
    /// Rows in a page; 0 means all rows.
    /// </summary>
    public int PageSize { get; set; }
}

public class DataSourceResult
{
    public IEnumerable Data { get; set; } = Array.Empty<object>();

    /// <summary>
    /// Rows that pass the filters, before paging.
    /// </summary>
    public int Total { get; set; }
}
