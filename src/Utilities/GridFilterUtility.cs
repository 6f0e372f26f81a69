/*
 * Translates Telerik grid filter descriptors into LINQ Where clauses over Checksheet and Document
 * queries, orders those queries by a field name, and tells whether a grid's filter list has
 * changed. A simple top-level descriptor goes through a switch that emits a fixed lambda for each
 * known member. A composite descriptor instead gets an expression tree built recursively from its
 * children, joined with OrElse or AndAlso and wrapped into one lambda. For sorting, ApplySort*
 * must come first and ApplyThenBy* after it, since the latter cast the query to IOrderedQueryable.
 * The only shared state is the cached string MethodInfo fields, which both the Checksheet and
 * Document tree builders use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Telerik.DataSource;
using LorraTix.Inspection.Manager.Models.Workpack;
    using LorraTix.Inspection.Manager.Models.Workpack.Misc;

namespace LorraTix.Utilities;

/// <summary>
/// Stateless apart from the static readonly MethodInfo fields, so every method only composes and
/// returns a new query and never runs it.
/// </summary>
public static class GridFilterUtility
{
    /// <summary>
    /// Each top-level descriptor narrows the result of the previous one, so the top-level filters
    /// are effectively ANDed; an empty list returns the query unchanged.
    /// </summary>
    public static IQueryable<Checksheet> ApplyFiltering(IQueryable<Checksheet> query, IEnumerable<IFilterDescriptor> filterDescriptors)
    {
        // Materialising once avoids enumerating the descriptors twice; a null sequence is not
        // accepted, because ToArray throws ArgumentNullException.
        var descriptors = filterDescriptors as IFilterDescriptor[] ?? filterDescriptors.ToArray();
        if (!descriptors.Any()) return query;
            
        // The query is threaded through Aggregate as the accumulator; a descriptor that is neither
        // simple nor composite leaves it as is.
        return descriptors.Aggregate(query, (current, filterDescriptor) => 
        {
            return filterDescriptor switch
            {
                FilterDescriptor simpleFilter => ApplySingleFilter(current, simpleFilter),
                CompositeFilterDescriptor compositeFilter => ApplyCompositeFilter(current, compositeFilter),
                _ => current
            };
        });
    }
        
    // Apply a single filter to the query
    private static IQueryable<Checksheet> ApplySingleFilter(IQueryable<Checksheet> query, FilterDescriptor filter)
    {
        // A filter with no member or a null value is ignored, so it widens nothing and narrows
        // nothing.
        if (string.IsNullOrEmpty(filter.Member) || filter.Value == null)
            return query;
            
        // Only Contains, IsEqualTo and IsNotEqualTo do anything here; every other operator, and
        // every member not named below, returns the query untouched.
        switch (filter.Operator)
        {
            case FilterOperator.Contains:
                // Apply contains filter for relevant fields
                var searchValue = filter.Value.ToString();
                // ToString may return null for some value types, in which case no condition is
                // added. For example, "ab" on DisplayedTagNo keeps a checksheet whose TagNo is
                // "XAB-1", because both sides are lowercased.
                if (searchValue == null) return query;
                    
                // Both sides are lowercased so the search ignores case. The DisplayedTagNo column
                // is searched on TagNo, the field sorting uses too.
                return filter.Member switch
                {
                    "DisplayedTagNo" => query.Where(cs => cs.TagNo.ToLower().Contains(searchValue.ToLower())),
                    "Description" => query.Where(cs => cs.Description.ToLower().Contains(searchValue.ToLower())),
                    "Area" => query.Where(cs => cs.Area.ToLower().Contains(searchValue.ToLower())),
                    "Location" => query.Where(cs => cs.Location.ToLower().Contains(searchValue.ToLower())),
                    _ => query
                };
                    
            // Each member gets its own typed lambda, so the comparison is between matching types
            // and no expression-type check can fail.
            case FilterOperator.IsEqualTo:
                // For status enums
                if (filter.Member == "Status")
                {
                    // Unboxing requires the value to be a boxed ChecksheetStatus (or its
                    // underlying integer type); a boxed string, for instance, throws
                    // InvalidCastException.
                    var statusValue = (ChecksheetStatus)filter.Value;
                    return query.Where(cs => cs.Status == statusValue);
                }
                    
                // For area or location
                if (filter.Member == "Area")
                {
                    // The value is converted to a string in a local before the lambda is built, so
                    // the lambda captures a string rather than the boxed object.
                    var areaValue = filter.Value.ToString();
                    return query.Where(cs => cs.Area == areaValue);
                }
                    
                if (filter.Member == "Location")
                {
                    var locationValue = filter.Value.ToString();
                    return query.Where(cs => cs.Location == locationValue);
                }
                
                // Bool properties
                if (filter.Member == "IsDeleted")
                {
                    // Convert.ToBoolean accepts a bool, a number (non-zero is true) or the strings
                    // "True"/"False" in any case; other strings throw FormatException.
                    var isDeleted = Convert.ToBoolean(filter.Value);
                    return query.Where(cs => cs.IsDeleted == isDeleted);
                }
                if (filter.Member == "IsTransferred")
                {
                    var isTransferred = Convert.ToBoolean(filter.Value);
                    return query.Where(cs => cs.IsTransferred == isTransferred);
                }
                
                // Falls through to return the unfiltered query for any other member.
                break;
            case FilterOperator.IsNotEqualTo:
                // For status enums
                if (filter.Member == "Status")
                {
                    // Same unboxing rule as the IsEqualTo case.
                    var statusValue = (ChecksheetStatus)filter.Value;
                    return query.Where(cs => cs.Status != statusValue);
                }
                break;
            // Operators such as StartsWith or IsGreaterThan are not handled on this path for
            // checksheets.
            default:
                // For other operators, return unfiltered query
                return query;
        }
            
        return query;
    }
        
    // Apply composite filter groups (for multi-select filters)
    public static IQueryable<Checksheet> ApplyCompositeFilter(IQueryable<Checksheet> query, CompositeFilterDescriptor compositeFilter)
    {
        // A null group or one with no children is a no-op.
        if (compositeFilter == null || !compositeFilter.FilterDescriptors.Any())
            return query;

        // Create a parameter expression for the Checksheet
        var parameter = Expression.Parameter(typeof(Checksheet), "c");
            
        // Build the complete expression tree for all filter conditions
        var expression = BuildFilterExpression(parameter, compositeFilter);
            
        // Null here means no child yielded a usable condition.
        if (expression == null)
            return query;
            
        // Create and apply the lambda expression
        var lambda = Expression.Lambda<Func<Checksheet, bool>>(expression, parameter);
        // The combined tree becomes a single Where, so the whole group is one predicate.
        return query.Where(lambda);
    }
        
    // Build an expression tree for a given filter descriptor
    private static Expression BuildFilterExpression(ParameterExpression parameter, CompositeFilterDescriptor compositeFilter)
    {
        // Base case of the recursion for empty or null nested groups.
        if (compositeFilter == null || !compositeFilter.FilterDescriptors.Any())
            return null;

        var expressions = new List<Expression>();

        foreach (var filter in compositeFilter.FilterDescriptors)
        {
            // Nested groups recurse with the same parameter, so a tree such as (Status = A OR
            // Status = B) AND Area contains "x" keeps its grouping.
            Expression expression = filter switch
            {
                FilterDescriptor simpleFilter => BuildSimpleFilterExpression(parameter, simpleFilter),
                CompositeFilterDescriptor nestedCompositeFilter => BuildFilterExpression(parameter, nestedCompositeFilter),
                _ => null
            };

            // Children that yield null (unsupported operator, bad member, type mismatch) are
            // dropped silently. For example, an OR of Status = A and a StartsWith child reduces to
            // just Status = A.
            if (expression != null)
                expressions.Add(expression);
        }

        // All children dropped means the group adds no condition at all.
        if (!expressions.Any())
            return null;

        // Combine expressions based on the filter's logical operator
        return compositeFilter.LogicalOperator switch
        {
            FilterCompositionLogicalOperator.Or => expressions.Aggregate(Expression.OrElse),
            _ => expressions.Aggregate(Expression.AndAlso)
        };
    }

    // Build an expression for a simple filter
    private static Expression BuildSimpleFilterExpression(ParameterExpression parameter, FilterDescriptor filter)
    {
        // Same skip rule as the single-filter path: no member or null value gives no condition.
        if (string.IsNullOrEmpty(filter.Member) || filter.Value == null)
            return null;

        // Building can throw. Expression.Property throws ArgumentException for an unknown member,
        // and Equal or GreaterThan throw InvalidOperationException when the property and constant
        // types differ. Every such failure is caught below and turned into null.
        try
        {
            // Create the member access expression
            var memberExpression = filter.Member == "DisplayedTagNo" 
                ? Expression.Property(parameter, "TagNo") 
                : Expression.Property(parameter, filter.Member);
                
            // The constant takes the value's runtime type, so comparisons only build when it
            // exactly matches the property type. A boxed int against the ChecksheetStatus
            // property, or a non-nullable value against a nullable property, fails here and is
            // dropped.
            var constantExpression = Expression.Constant(filter.Value, filter.Value.GetType());

            // Create filter expression based on the operator
            switch (filter.Operator)
            {
                case FilterOperator.Contains:
                    // Case-insensitive Contains is allowed only on these string members; on any
                    // other member this case produces no condition.
                    if (filter.Member is "DisplayedTagNo" or "TagNo" or "Description" or "Area" or "Location")
                    {
                        // Builds member.ToLower().Contains(value.ToLower()); if the value is not a
                        // string, calling ToLower on the constant throws and the condition is
                        // dropped.
                        var toLowerCall = Expression.Call(memberExpression, ToLowerMethod);
                        var searchLower = Expression.Call(constantExpression, ToLowerMethod);
                        return Expression.Call(toLowerCall, ContainsMethod, searchLower);
                    }
                    break;

                case FilterOperator.IsEqualTo:
                    // Equality uses the exact types described above, for example Status compared
                    // with a boxed ChecksheetStatus.
                    return Expression.Equal(memberExpression, constantExpression);
                    
                case FilterOperator.IsNotEqualTo:
                    return Expression.NotEqual(memberExpression, constantExpression);

                // Ordering operators only build for types that define them. A string property such
                // as Area has no GreaterThan operator, so it throws and is dropped.
                case FilterOperator.IsGreaterThan:
                    return Expression.GreaterThan(memberExpression, constantExpression);
                    
                case FilterOperator.IsGreaterThanOrEqualTo:
                    return Expression.GreaterThanOrEqual(memberExpression, constantExpression);
                    
                case FilterOperator.IsLessThan:
                    return Expression.LessThan(memberExpression, constantExpression);
                    
                case FilterOperator.IsLessThanOrEqualTo:
                    return Expression.LessThanOrEqual(memberExpression, constantExpression);

                // These operators are recognised but produce no condition, so within a group they
                // are ignored rather than failing.
                case FilterOperator.StartsWith:
                case FilterOperator.EndsWith:
                case FilterOperator.IsContainedIn:
                case FilterOperator.DoesNotContain:
                case FilterOperator.IsNull:
                case FilterOperator.IsNotNull:
                case FilterOperator.IsEmpty:
                case FilterOperator.IsNotEmpty:
                case FilterOperator.IsNullOrEmpty:
                case FilterOperator.IsNotNullOrEmpty:
                    break;

                default:
                    // Any operator not listed throws, but since this is inside the try it is
                    // caught, logged and ends as null like the other failures.
                    throw new ArgumentOutOfRangeException();
            }
        }
        catch (Exception ex)
        {
            // Failures are written to the console and reported to Sentry; the method then falls
            // through to return null.
            Console.WriteLine("Error building filter expression: " + ex.Message);
            Sentry.SentrySdk.CaptureException(ex);
        }

        // Reached by every path that built nothing, both break cases and caught exceptions.
        return null;
    }
        
    // Apply sorting to the query (first level - determines the dataset window)
    public static IQueryable<Checksheet> ApplySortAscending(this IQueryable<Checksheet> query, string field)
    {
        // Primary sort key chosen by column name; an unknown or null field falls back to
        // DossierId. Photos sorts by the number of photos, not by their content.
        return field switch
        {
            "TagNo" => query.OrderBy(cs => cs.TagNo),
            "Description" => query.OrderBy(cs => cs.Description),
            "DossierId" => query.OrderBy(cs => cs.DossierId),
            "Area" => query.OrderBy(cs => cs.Area),
            "Location" => query.OrderBy(cs => cs.Location),
            "Status" => query.OrderBy(cs => cs.Status),
            "Photos" => query.OrderBy(cs => cs.Photos.Count),
            "IsDeleted" => query.OrderBy(cs => cs.IsDeleted),
            "IsTransferred" => query.OrderBy(cs => cs.IsTransferred),
            _ => query.OrderBy(cs => cs.DossierId)
        };
    }
        
    /// <summary>
    /// Descending counterpart with the same field set and the same DossierId fallback.
    /// </summary>
    public static IQueryable<Checksheet> ApplySortDescending(this IQueryable<Checksheet> query, string field)
    {
        return field switch
        {
            "TagNo" => query.OrderByDescending(cs => cs.TagNo),
            "Description" => query.OrderByDescending(cs => cs.Description),
            "DossierId" => query.OrderByDescending(cs => cs.DossierId),
            "Area" => query.OrderByDescending(cs => cs.Area),
            "Location" => query.OrderByDescending(cs => cs.Location),
            "Status" => query.OrderByDescending(cs => cs.Status),
            "Photos" => query.OrderByDescending(cs => cs.Photos.Count),
            "IsDeleted" => query.OrderByDescending(cs => cs.IsDeleted),
            "IsTransferred" => query.OrderByDescending(cs => cs.IsTransferred),
            _ => query.OrderByDescending(cs => cs.DossierId)
        };
    }
        
    /// <summary>
    /// Adds a secondary ascending key. For example, ApplySortAscending("Area") then
    /// ApplyThenByAscending("TagNo") orders by Area and breaks ties by TagNo.
    /// </summary>
    public static IQueryable<Checksheet> ApplyThenByAscending(this IQueryable<Checksheet> query, string field)
    {
        // The cast expects the query returned by ApplySortAscending or ApplySortDescending; if the
        // query's runtime type does not implement IOrderedQueryable it throws
        // InvalidCastException.
        var orderedQuery = (IOrderedQueryable<Checksheet>)query;
        
        return field switch
        {
            "TagNo" => orderedQuery.ThenBy(cs => cs.TagNo),
            "Description" => orderedQuery.ThenBy(cs => cs.Description),
            "DossierId" => orderedQuery.ThenBy(cs => cs.DossierId),
            "Area" => orderedQuery.ThenBy(cs => cs.Area),
            "Location" => orderedQuery.ThenBy(cs => cs.Location),
            "Status" => orderedQuery.ThenBy(cs => cs.Status),
            "Photos" => orderedQuery.ThenBy(cs => cs.Photos.Count),
            "IsDeleted" => orderedQuery.ThenBy(cs => cs.IsDeleted),
            "IsTransferred" => orderedQuery.ThenBy(cs => cs.IsTransferred),
            _ => orderedQuery.ThenBy(cs => cs.DossierId)
        };
    }
        
    /// <summary>
    /// Secondary descending key; same ordering precondition and DossierId fallback as the ascending
    /// version.
    /// </summary>
    public static IQueryable<Checksheet> ApplyThenByDescending(this IQueryable<Checksheet> query, string field)
    {
        // Same cast and precondition as ApplyThenByAscending.
        var orderedQuery = (IOrderedQueryable<Checksheet>)query;
        
        return field switch
        {
            "TagNo" => orderedQuery.ThenByDescending(cs => cs.TagNo),
            "Description" => orderedQuery.ThenByDescending(cs => cs.Description),
            "DossierId" => orderedQuery.ThenByDescending(cs => cs.DossierId),
            "Area" => orderedQuery.ThenByDescending(cs => cs.Area),
            "Location" => orderedQuery.ThenByDescending(cs => cs.Location),
            "Status" => orderedQuery.ThenByDescending(cs => cs.Status),
            "Photos" => orderedQuery.ThenByDescending(cs => cs.Photos.Count),
            "IsDeleted" => orderedQuery.ThenByDescending(cs => cs.IsDeleted),
            "IsTransferred" => orderedQuery.ThenByDescending(cs => cs.IsTransferred),
            _ => orderedQuery.ThenByDescending(cs => cs.DossierId)
        };
    }
        
    // Enhanced method to check if filters have meaningfully changed
    public static bool IsFilterChanged(IEnumerable<IFilterDescriptor> lastFilters, IEnumerable<IFilterDescriptor> currentFilters)
    {
        // No previous filters, such as on the first request, always counts as a change.
        if (lastFilters == null)
            return true;
                
        // Convert to lists for easier comparison
        var lastFiltersList = lastFilters.ToList();
        // A null current list is treated as empty, so an empty previous list and a null current
        // list count as unchanged.
        var currentFiltersList = currentFilters?.ToList() ?? new List<IFilterDescriptor>();
            
        // Check if filter count is different
        if (lastFiltersList.Count != currentFiltersList.Count)
            return true;
                
        // Deep compare each filter descriptor
        for (int i = 0; i < lastFiltersList.Count; i++)
        {
            // Comparison is positional: the same filters in a different order are reported as
            // changed.
            if (!AreFiltersEqual(lastFiltersList[i], currentFiltersList[i]))
                return true;
        }
            
        return false;
    }
    
    // Deep comparison of filter descriptors
    private static bool AreFiltersEqual(IFilterDescriptor filter1, IFilterDescriptor filter2)
    {
        // Handle null cases
        if (filter1 == null && filter2 != null || filter1 != null && filter2 == null)
            return false;
            
        // After the mismatch check above, filter1 being null means both are null.
        if (filter1 == null)
            return true; // Both are null
            
        // Check for type mismatch
        if (filter1.GetType() != filter2.GetType())
            return false;
            
        // Compare based on the specific types
        switch (filter1)
        {
            // Member and Operator must match exactly, with Member compared case-sensitively;
            // values go through AreFilterValuesEqual, which may ignore case.
            case FilterDescriptor fd1 when filter2 is FilterDescriptor fd2:
                // Compare simple filter properties
                return fd1.Member == fd2.Member && 
                       fd1.Operator == fd2.Operator && 
                       AreFilterValuesEqual(fd1.Value, fd2.Value);
                
            // Groups differing only in AND versus OR are unequal even with identical children.
            case CompositeFilterDescriptor cfd1 when filter2 is CompositeFilterDescriptor cfd2:
                // Check if both are AND or both are OR
                if (cfd1.LogicalOperator != cfd2.LogicalOperator)
                    return false;
                    
                // Compare the child filter descriptors
                var filters1 = cfd1.FilterDescriptors.ToList();
                // Child lists are materialised so they can be indexed in parallel.
                var filters2 = cfd2.FilterDescriptors.ToList();
                
                // A different child count is unequal before any child is compared.
                if (filters1.Count != filters2.Count)
                    return false;
                    
                // Indexed Where pairs each child with the one at the same position in the other
                // group and recurses; any mismatching pair makes the groups unequal.
                return !filters1.Where((child, i) => !AreFiltersEqual(child, filters2[i])).Any();
                
            default:
                // A descriptor of any other type compares unequal even to itself, so
                // IsFilterChanged reports a change for it.
                return false; // Different filter types
        }
    }
    
    // Helper method to compare filter values, handles different types
    private static bool AreFilterValuesEqual(object value1, object value2)
    {
        // Two null values are equal, for example two filters both cleared.
        if (value1 == null && value2 == null)
            return true;
            
        // Exactly one null value means the filters are unequal.
        if (value1 == null || value2 == null)
            return false;
            
        // Handle different types of values
        if (value1.GetType() != value2.GetType())
            return false;
            
        // Values must share a runtime type to be equal, so 5 (int) and 5L (long) are unequal.
        switch (value1)
        {
            case string str1 when value2 is string str2:
                // String values ignore case, so changing "Abc" to "abc" is not reported as a
                // change.
                return string.Equals(str1, str2, StringComparison.OrdinalIgnoreCase);
                
            case ChecksheetStatus status1 when value2 is ChecksheetStatus status2:
                return status1 == status2;
                
            case DateTime dt1 when value2 is DateTime dt2:
                return dt1 == dt2;
                
            case bool b1 when value2 is bool b2:
                return b1 == b2;
                
            // IComparable values, and everything else below, fall back to Equals.
            case IComparable comp1 when value2 is IComparable:
                return comp1.Equals(value2);
                
            default:
                // For any other types, fall back to Equals method
                return value1.Equals(value2);
        }
    }

    #region Document Filtering Methods

    /// <summary>
    /// Reflected once and reused by both the Checksheet and Document expression builders; this is
    /// the parameterless ToLower overload.
    /// </summary>
    private static readonly System.Reflection.MethodInfo ToLowerMethod = typeof(string).GetMethod("ToLower", Type.EmptyTypes);
    /// <summary>
    /// The single-string Contains overload, called on the lowercased member.
    /// </summary>
    private static readonly System.Reflection.MethodInfo ContainsMethod = typeof(string).GetMethod("Contains", [typeof(string)]);
    /// <summary>
    /// Used only by the Document builder for StartsWith.
    /// </summary>
    private static readonly System.Reflection.MethodInfo StartsWithMethod = typeof(string).GetMethod("StartsWith", [typeof(string)]);
    /// <summary>
    /// Used only by the Document builder for EndsWith.
    /// </summary>
    private static readonly System.Reflection.MethodInfo EndsWithMethod = typeof(string).GetMethod("EndsWith", [typeof(string)]);

    /// <summary>
    /// Document counterpart of ApplyFiltering: each top-level descriptor narrows the previous
    /// result, and an empty list returns the query unchanged.
    /// </summary>
    public static IQueryable<Document> ApplyDocumentFiltering(IQueryable<Document> query, IEnumerable<IFilterDescriptor> filterDescriptors)
    {
        // Same single enumeration as the checksheet path; a null sequence makes ToArray throw.
        var descriptors = filterDescriptors as IFilterDescriptor[] ?? filterDescriptors.ToArray();
        if (!descriptors.Any()) return query;
            
        return descriptors.Aggregate(query, (current, filterDescriptor) => 
        {
            return filterDescriptor switch
            {
                FilterDescriptor simpleFilter => ApplyDocumentSingleFilter(current, simpleFilter),
                CompositeFilterDescriptor compositeFilter => ApplyDocumentCompositeFilter(current, compositeFilter),
                _ => current
            };
        });
    }
        
    // Apply a single filter to the query
    private static IQueryable<Document> ApplyDocumentSingleFilter(IQueryable<Document> query, FilterDescriptor filter)
    {
        // No member or a null value means no condition.
        if (string.IsNullOrEmpty(filter.Member) || filter.Value == null)
            return query;
            
        switch (filter.Operator)
        {
            case FilterOperator.Contains:
                // Apply contains filter for relevant fields
                var searchValue = filter.Value.ToString();
                    
                // Case-insensitive Contains applies only to Type, NoIssued and Description; any
                // other member leaves the query as is.
                return filter.Member switch
                {
                    "Type" => query.Where(doc => doc.Type.ToLower().Contains(searchValue.ToLower())),
                    "NoIssued" => query.Where(doc => doc.NoIssued.ToLower().Contains(searchValue.ToLower())),
                    "Description" => query.Where(doc => doc.Description.ToLower().Contains(searchValue.ToLower())),
                    _ => query
                };
                    
            // Exact match on the string form of the value; members other than the three below fall
            // through unfiltered.
            case FilterOperator.IsEqualTo:
                // For exact matches
                if (filter.Member == "Type")
                {
                    var typeValue = filter.Value.ToString();
                    return query.Where(doc => doc.Type == typeValue);
                }
                    
                if (filter.Member == "NoIssued")
                {
                    var noIssuedValue = filter.Value.ToString();
                    return query.Where(doc => doc.NoIssued == noIssuedValue);
                }
                    
                if (filter.Member == "Description")
                {
                    var descriptionValue = filter.Value.ToString();
                    return query.Where(doc => doc.Description == descriptionValue);
                }
                
                // Falls through to return the unfiltered query.
                break;
            // Other operators, StartsWith and EndsWith included, are not handled on this top-level
            // path.
            default:
                // For other operators, return unfiltered query
                return query;
        }
            
        return query;
    }
        
    // Apply composite filter groups (for multi-select filters)
    public static IQueryable<Document> ApplyDocumentCompositeFilter(IQueryable<Document> query, CompositeFilterDescriptor compositeFilter)
    {
        // A null or empty group is a no-op.
        if (compositeFilter == null || !compositeFilter.FilterDescriptors.Any())
            return query;

        // Create a parameter expression for the Document
        var parameter = Expression.Parameter(typeof(Document), "d");
            
        // Build the complete expression tree for all filter conditions
        var expression = BuildDocumentFilterExpression(parameter, compositeFilter);
            
        // Null means every child was dropped.
        if (expression == null)
            return query;
            
        // Create and apply the lambda expression
        var lambda = Expression.Lambda<Func<Document, bool>>(expression, parameter);
        // The whole group becomes a single Where predicate.
        return query.Where(lambda);
    }
        
    // Build an expression tree for a given filter descriptor
    private static Expression BuildDocumentFilterExpression(ParameterExpression parameter, CompositeFilterDescriptor compositeFilter)
    {
        // Base case for empty nested groups.
        if (compositeFilter == null || !compositeFilter.FilterDescriptors.Any())
            return null;

        var expressions = new List<Expression>();

        foreach (var filter in compositeFilter.FilterDescriptors)
        {
            // Nested groups recurse with the same parameter, keeping their grouping.
            Expression expression = filter switch
            {
                FilterDescriptor simpleFilter => BuildDocumentSimpleFilterExpression(parameter, simpleFilter),
                CompositeFilterDescriptor nestedCompositeFilter => BuildDocumentFilterExpression(parameter, nestedCompositeFilter),
                _ => null
            };

            // Children that yield null are dropped silently, which widens the group's result.
            if (expression != null)
                expressions.Add(expression);
        }

        // An empty list adds no condition.
        if (!expressions.Any())
            return null;

        // Combine expressions based on the filter's logical operator
        return compositeFilter.LogicalOperator switch
        {
            FilterCompositionLogicalOperator.Or => expressions.Aggregate(Expression.OrElse),
            _ => expressions.Aggregate(Expression.AndAlso)
        };
    }

    // Build an expression for a simple filter
    private static Expression BuildDocumentSimpleFilterExpression(ParameterExpression parameter, FilterDescriptor filter)
    {
        // Same skip rule for no member or a null value.
        if (string.IsNullOrEmpty(filter.Member) || filter.Value == null)
            return null;

        // Unknown members and type mismatches throw inside this block and end as null.
        try
        {
            // Create the member access expression
            var memberExpression = Expression.Property(parameter, filter.Member);
                
            // The constant's runtime type must match the property type for Equal and NotEqual to
            // build.
            var constantExpression = Expression.Constant(filter.Value, filter.Value.GetType());

            // Create filter expression based on the operator
            switch (filter.Operator)
            {
                case FilterOperator.Contains:
                    // Only the three string columns support case-insensitive Contains.
                    if (filter.Member is "Type" or "NoIssued" or "Description")
                    {
                        var toLowerCall = Expression.Call(memberExpression, ToLowerMethod);
                        var searchLower = Expression.Call(constantExpression, ToLowerMethod);
                        // Builds member.ToLower().Contains(value.ToLower()); a non-string value
                        // makes the ToLower call throw and the condition is dropped.
                        return Expression.Call(toLowerCall, ContainsMethod, searchLower);
                    }
                    break;

                // Exact equality with the types matched as above.
                case FilterOperator.IsEqualTo:
                    return Expression.Equal(memberExpression, constantExpression);
                    
                case FilterOperator.IsNotEqualTo:
                    return Expression.NotEqual(memberExpression, constantExpression);

                // Documents support StartsWith, unlike the checksheet builder; both sides are
                // lowercased. For example, "rev" matches a Type of "Revision".
                case FilterOperator.StartsWith:
                    if (filter.Member is "Type" or "NoIssued" or "Description")
                    {
                        var toLowerCall = Expression.Call(memberExpression, ToLowerMethod);
                        var searchLower = Expression.Call(constantExpression, ToLowerMethod);
                        return Expression.Call(toLowerCall, StartsWithMethod, searchLower);
                    }
                    break;
                    
                // Same pattern with EndsWith, also case-insensitive.
                case FilterOperator.EndsWith:
                    if (filter.Member is "Type" or "NoIssued" or "Description")
                    {
                        var toLowerCall = Expression.Call(memberExpression, ToLowerMethod);
                        var searchLower = Expression.Call(constantExpression, ToLowerMethod);
                        return Expression.Call(toLowerCall, EndsWithMethod, searchLower);
                    }
                    break;

                // Ordering and null or empty checks are recognised but build nothing for
                // documents.
                case FilterOperator.IsLessThan:
                case FilterOperator.IsLessThanOrEqualTo:
                case FilterOperator.IsGreaterThanOrEqualTo:
                case FilterOperator.IsGreaterThan:
                case FilterOperator.IsContainedIn:
                case FilterOperator.DoesNotContain:
                case FilterOperator.IsNull:
                case FilterOperator.IsNotNull:
                case FilterOperator.IsEmpty:
                case FilterOperator.IsNotEmpty:
                case FilterOperator.IsNullOrEmpty:
                case FilterOperator.IsNotNullOrEmpty:
                    break;

                default:
                    // Thrown inside the try, so it is caught and ends as a dropped condition.
                    throw new ArgumentOutOfRangeException();
            }
        }
        catch (Exception ex)
        {
            // Logged to the console and Sentry, then falls through to null.
            Console.WriteLine("Error building document filter expression: " + ex.Message);
            Sentry.SentrySdk.CaptureException(ex);
        }

        // Every path that built nothing ends here.
        return null;
    }
        
    // Apply sorting to the document query (first level - determines the dataset window)
    public static IQueryable<Document> ApplyDocumentSortAscending(IQueryable<Document> query, string field)
    {
        // Primary document sort; an unknown or null field falls back to NoIssued.
        return field switch
        {
            "Type" => query.OrderBy(doc => doc.Type),
            "NoIssued" => query.OrderBy(doc => doc.NoIssued),
            "Description" => query.OrderBy(doc => doc.Description),
            _ => query.OrderBy(doc => doc.NoIssued)
        };
    }
        
    /// <summary>
    /// Descending counterpart with the same NoIssued fallback.
    /// </summary>
    public static IQueryable<Document> ApplyDocumentSortDescending(IQueryable<Document> query, string field)
    {
        return field switch
        {
            "Type" => query.OrderByDescending(doc => doc.Type),
            "NoIssued" => query.OrderByDescending(doc => doc.NoIssued),
            "Description" => query.OrderByDescending(doc => doc.Description),
            _ => query.OrderByDescending(doc => doc.NoIssued)
        };
    }
        
    /// <summary>
    /// Secondary ascending key; meant to follow ApplyDocumentSortAscending or
    /// ApplyDocumentSortDescending.
    /// </summary>
    public static IQueryable<Document> ApplyDocumentThenByAscending(IQueryable<Document> query, string field)
    {
        // Throws InvalidCastException if the query's runtime type does not implement
        // IOrderedQueryable.
        var orderedQuery = (IOrderedQueryable<Document>)query;
        
        return field switch
        {
            "Type" => orderedQuery.ThenBy(doc => doc.Type),
            "NoIssued" => orderedQuery.ThenBy(doc => doc.NoIssued),
            "Description" => orderedQuery.ThenBy(doc => doc.Description),
            _ => orderedQuery.ThenBy(doc => doc.NoIssued)
        };
    }
        
    /// <summary>
    /// Secondary descending key; same precondition and NoIssued fallback.
    /// </summary>
    public static IQueryable<Document> ApplyDocumentThenByDescending(IQueryable<Document> query, string field)
    {
        // Same cast requirement as the ascending ThenBy.
        var orderedQuery = (IOrderedQueryable<Document>)query;
        
        return field switch
        {
            "Type" => orderedQuery.ThenByDescending(doc => doc.Type),
            "NoIssued" => orderedQuery.ThenByDescending(doc => doc.NoIssued),
            "Description" => orderedQuery.ThenByDescending(doc => doc.Description),
            _ => orderedQuery.ThenByDescending(doc => doc.NoIssued)
        };
    }
    #endregion
}
