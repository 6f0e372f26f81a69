// Stand-in for Telerik.DataSource.Extensions, TEMPORARY: a minimal in-memory ToDataSourceResult so
// that the grid compiles until the real stand-in of the DataSource extensions is merged. Delete
// this file then (the two would make the grid's call ambiguous).
using System.Collections;
using Telerik.Blazor.Components;

namespace Telerik.DataSource.Extensions;

internal static class DataSourceFallback
{
    internal static DataSourceResult ToDataSourceResult<T>(this IEnumerable<T> source, DataSourceRequest request)
    {
        var rows = source.Where(row => request.Filters.All(f => Matches(row, f)));
        IOrderedEnumerable<T>? ordered = null;
        foreach (var sort in request.Sorts)
        {
            Func<T, object?> key = row => Member.Get(row, sort.Member);
            var descending = sort.SortDirection == ListSortDirection.Descending;
            ordered = ordered is null
                ? descending ? rows.OrderByDescending(key, Comparer<object?>.Default) : rows.OrderBy(key, Comparer<object?>.Default)
                : descending ? ordered.ThenByDescending(key, Comparer<object?>.Default) : ordered.ThenBy(key, Comparer<object?>.Default);
        }
        var list = (ordered ?? rows).ToList();
        var skip = request.Skip > 0 ? request.Skip : Math.Max(0, request.Page - 1) * request.PageSize;
        IEnumerable<T> page = request.PageSize > 0 ? list.Skip(skip).Take(request.PageSize) : list;
        return new DataSourceResult { Data = page.ToList(), Total = list.Count };
    }

    private static bool Matches(object? row, IFilterDescriptor filter)
    {
        if (filter is CompositeFilterDescriptor composite)
            return composite.LogicalOperator == FilterCompositionLogicalOperator.Or
                ? composite.FilterDescriptors.Count == 0 || composite.FilterDescriptors.Any(f => Matches(row, f))
                : composite.FilterDescriptors.All(f => Matches(row, f));
        if (filter is not FilterDescriptor f) return true;
        var value = Member.Get(row, f.Member);
        var (text, wanted) = (value?.ToString() ?? "", f.Value?.ToString() ?? "");
        var same = Equals(value, f.Value) || string.Equals(text, wanted, StringComparison.OrdinalIgnoreCase);
        int Compare() => Comparer<object?>.Default.Compare(value, f.Value);
        return f.Operator switch
        {
            FilterOperator.IsEqualTo => same,
            FilterOperator.IsNotEqualTo => !same,
            FilterOperator.Contains => text.Contains(wanted, StringComparison.OrdinalIgnoreCase),
            FilterOperator.DoesNotContain => !text.Contains(wanted, StringComparison.OrdinalIgnoreCase),
            FilterOperator.StartsWith => text.StartsWith(wanted, StringComparison.OrdinalIgnoreCase),
            FilterOperator.EndsWith => text.EndsWith(wanted, StringComparison.OrdinalIgnoreCase),
            FilterOperator.IsLessThan => Compare() < 0,
            FilterOperator.IsLessThanOrEqualTo => Compare() <= 0,
            FilterOperator.IsGreaterThan => Compare() > 0,
            FilterOperator.IsGreaterThanOrEqualTo => Compare() >= 0,
            FilterOperator.IsContainedIn => f.Value is IEnumerable values && values.Cast<object?>().Contains(value),
            FilterOperator.IsNull => value is null,
            FilterOperator.IsNotNull => value is not null,
            FilterOperator.IsEmpty => value is string { Length: 0 },
            FilterOperator.IsNotEmpty => value is not string { Length: 0 },
            FilterOperator.IsNullOrEmpty => text.Length == 0,
            FilterOperator.IsNotNullOrEmpty => text.Length > 0,
            _ => true,
        };
    }
}
