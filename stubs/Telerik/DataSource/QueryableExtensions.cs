// Stand-in for Telerik.DataSource.Extensions: filters, sorts and pages a query as a DataSourceRequest asks.
using System.Collections;
using System.Globalization;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;

namespace Telerik.DataSource.Extensions;

public static class QueryableExtensions
{
    public static DataSourceResult ToDataSourceResult<T>(this IQueryable<T> source, DataSourceRequest request)
    {
        // Neither this nor the async overload reads request.Groups. Rows come back flat, while
        // Telerik's ToDataSourceResult returns them grouped when the request has groups.
        var (filtered, page) = Prepare(source, request);
        return new DataSourceResult { Total = filtered.Count(), Data = page.ToList() };
    }

    public static DataSourceResult ToDataSourceResult<T>(this IEnumerable<T> source, DataSourceRequest request) =>
        source.AsQueryable().ToDataSourceResult(request);

    public static async Task<DataSourceResult> ToDataSourceResultAsync<T>(this IQueryable<T> source, DataSourceRequest request)
    {
        if (source.Provider is not IAsyncQueryProvider)
            return source.ToDataSourceResult(request);
        var (filtered, page) = Prepare(source, request);
        return new DataSourceResult { Total = await filtered.CountAsync(), Data = await page.ToListAsync() };
    }

    /// <summary>
    /// Returns the filtered query (for Total) and the sorted, paged one (for Data).
    /// </summary>
    private static (IQueryable<T> Filtered, IQueryable<T> Page) Prepare<T>(IQueryable<T> query, DataSourceRequest request)
    {
        var item = Expression.Parameter(typeof(T), "item");
        foreach (var descriptor in request.Filters ?? [])
            if (Condition(item, descriptor) is { } condition)
                query = query.Where(Expression.Lambda<Func<T, bool>>(condition, item));

        var page = query;
        foreach (var (sort, i) in (request.Sorts ?? []).Select((sort, i) => (sort, i)))
        {
            var key = Member(item, sort.Member);
            var method = (i == 0 ? "OrderBy" : "ThenBy") + (sort.SortDirection == ListSortDirection.Descending ? "Descending" : "");
            page = page.Provider.CreateQuery<T>(Expression.Call(typeof(Queryable), method, [typeof(T), key.Type],
                page.Expression, Expression.Quote(Expression.Lambda(key, item))));
        }

        var skip = request.Skip > 0 ? request.Skip : Math.Max(request.Page - 1, 0) * request.PageSize;
        if (skip > 0) page = page.Skip(skip);
        if (request.PageSize > 0) page = page.Take(request.PageSize);
        return (query, page);
    }

    /// <summary>
    /// The condition of one descriptor; null when it restricts nothing (a group with no conditions).
    /// </summary>
    private static Expression? Condition(Expression item, IFilterDescriptor descriptor) => descriptor switch
    {
        FilterDescriptor filter => Compare(Member(item, filter.Member), filter.Operator, filter.Value),
        CompositeFilterDescriptor group => group.FilterDescriptors.Select(d => Condition(item, d)).OfType<Expression>()
            .Aggregate((Expression?)null, (all, next) => all == null ? next
                : group.LogicalOperator == FilterCompositionLogicalOperator.Or ? Expression.OrElse(all, next) : Expression.AndAlso(all, next)),
        _ => null
    };

    private static Expression Member(Expression item, string path) =>
        path.Split('.').Aggregate(item, Expression.PropertyOrField);

    private static Expression Compare(Expression member, FilterOperator op, object? value)
    {
        var type = member.Type;
        var isString = type == typeof(string);
        Expression isNull = type.IsValueType && Nullable.GetUnderlyingType(type) == null
            ? Expression.Constant(false) : Expression.Equal(member, Expression.Constant(null, type));
        Expression empty = Expression.Constant("");
        var text = Lower(isString ? Expression.Coalesce(member, empty) : Expression.Call(member, nameof(ToString), null));

        switch (op)
        {
            case FilterOperator.IsNull: return isNull;
            case FilterOperator.IsNotNull: return Expression.Not(isNull);
            case FilterOperator.IsEmpty: return isString ? Expression.Equal(member, empty) : Expression.Constant(false);
            case FilterOperator.IsNotEmpty: return isString ? Expression.NotEqual(member, empty) : Expression.Constant(true);
            case FilterOperator.IsNullOrEmpty: return isString ? Expression.Equal(Expression.Coalesce(member, empty), empty) : isNull;
            case FilterOperator.IsNotNullOrEmpty: return Expression.Not(Compare(member, FilterOperator.IsNullOrEmpty, null));
            case FilterOperator.IsContainedIn:
                return (value is IEnumerable values and not string ? values.Cast<object?>() : [value])
                    .Select(v => Compare(member, FilterOperator.IsEqualTo, v))
                    .Aggregate((Expression)Expression.Constant(false), Expression.OrElse);
            case FilterOperator.Contains or FilterOperator.DoesNotContain or FilterOperator.StartsWith or FilterOperator.EndsWith:
                var call = Expression.Call(text, op == FilterOperator.DoesNotContain ? "Contains" : op.ToString(), null,
                    Lower(Parameter(value?.ToString() ?? "", typeof(string))));
                return op == FilterOperator.DoesNotContain ? Expression.Not(call) : call;
        }

        if (value == null && op is FilterOperator.IsEqualTo or FilterOperator.IsNotEqualTo)
            return op == FilterOperator.IsEqualTo ? isNull : Expression.Not(isNull);

        Expression left = member, right;
        if (isString)
        {
            left = text;
            right = Lower(Parameter(Convert.ToString(value, CultureInfo.InvariantCulture), type));
            if (op is not (FilterOperator.IsEqualTo or FilterOperator.IsNotEqualTo))
            {
                left = Expression.Call(typeof(string), nameof(string.Compare), null, left, right);
                right = Expression.Constant(0);
            }
        }
        else
        {
            right = Parameter(ConvertTo(value, type), type);
            if (type.IsEnum && op is not (FilterOperator.IsEqualTo or FilterOperator.IsNotEqualTo))
            {
                left = Expression.Convert(left, Enum.GetUnderlyingType(type));
                right = Expression.Convert(right, left.Type);
            }
        }

        return op switch
        {
            FilterOperator.IsEqualTo => Expression.Equal(left, right),
            FilterOperator.IsNotEqualTo => Expression.NotEqual(left, right),
            FilterOperator.IsLessThan => Expression.LessThan(left, right),
            FilterOperator.IsLessThanOrEqualTo => Expression.LessThanOrEqual(left, right),
            FilterOperator.IsGreaterThan => Expression.GreaterThan(left, right),
            FilterOperator.IsGreaterThanOrEqualTo => Expression.GreaterThanOrEqual(left, right),
            _ => throw new ArgumentOutOfRangeException(nameof(op), op, null)
        };
    }

    private static Expression Lower(Expression text) => Expression.Call(text, nameof(string.ToLower), null);

    /// <summary>
    /// A value read from an object rather than a constant, so EF sends it as an SQL parameter.
    /// </summary>
    private static Expression Parameter(object? value, Type type) =>
        Expression.Convert(Expression.Field(Expression.Constant(new Box { Value = value }), nameof(Box.Value)), type);

    private sealed class Box
    {
        public object? Value;
    }

    /// <summary>
    /// The value as the member's type: an enum from its value, number or name; others by conversion.
    /// </summary>
    private static object? ConvertTo(object? value, Type type)
    {
        var target = Nullable.GetUnderlyingType(type) ?? type;
        if (value == null || target.IsInstanceOfType(value)) return value;
        if (target.IsEnum) return value is string name ? Enum.Parse(target, name, true) : Enum.ToObject(target, value);
        if (target == typeof(Guid)) return Guid.Parse(value.ToString()!);
        return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
    }
}
