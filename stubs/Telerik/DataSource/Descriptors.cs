// Stand-in for Telerik.DataSource: the filter, sort and group descriptors a grid request carries.
namespace Telerik.DataSource;

/// <summary>
/// Empty in this stub. Telerik's interface declares CreateFilterExpression, so these descriptors
/// cannot build their own predicate.
/// </summary>
public interface IFilterDescriptor
{
}

public enum FilterOperator
{
    IsLessThan,
    IsLessThanOrEqualTo,
    IsEqualTo,
    IsNotEqualTo,
    IsGreaterThanOrEqualTo,
    IsGreaterThan,
    StartsWith,
    EndsWith,
    Contains,
    IsContainedIn,
    DoesNotContain,
    IsNull,
    IsNotNull,
    IsEmpty,
    IsNotEmpty,
    IsNullOrEmpty,
    IsNotNullOrEmpty
}

public enum FilterCompositionLogicalOperator
{
    And,
    Or
}

public enum ListSortDirection
{
    Ascending,
    Descending
}

/// <summary>
/// One condition: Member Operator Value.
/// </summary>
public class FilterDescriptor : IFilterDescriptor
{
    public string Member { get; set; } = "";
    public Type? MemberType { get; set; }
    public FilterOperator Operator { get; set; }
    public object? Value { get; set; }
}

/// <summary>
/// Conditions joined by And or Or.
/// </summary>
public class CompositeFilterDescriptor : IFilterDescriptor
{
    public FilterCompositionLogicalOperator LogicalOperator { get; set; }
    public FilterDescriptorCollection FilterDescriptors { get; set; } = new();
}

public class FilterDescriptorCollection : List<IFilterDescriptor>
{
}

public class SortDescriptor
{
    public string Member { get; set; } = "";
    public ListSortDirection SortDirection { get; set; }
}

public class GroupDescriptor
{
    public string Member { get; set; } = "";
    public Type? MemberType { get; set; }
    public ListSortDirection SortDirection { get; set; }
}
