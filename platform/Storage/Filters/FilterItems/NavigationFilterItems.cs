/*
 * Each filter item turns its part of a query filter into a Boolean LINQ expression over a target
 * expression, or into null when it adds no condition. It hands nested QueryFilterItems a new
 * target: either a property of the current target or a lambda parameter for the elements of a set.
 * Children exposes the nested items so the filter tree can be walked without building predicates.
 * ProviderArgs travels unchanged through the whole recursion. The conditions of one item are
 * collected into a list, nulls included, and joined by the And and Or helpers.
 */
using System.Linq.Expressions;
using System.Reflection;
using Briraria.Platform.Storage.Middleware;
using static Briraria.Platform.Storage.Filters.FilterItems.FilterExpressions;

namespace Briraria.Platform.Storage.Filters.FilterItems;

/// <summary>AND or OR of filters of the same entity.</summary>
internal sealed class LogicalFilterItem(bool isOr, List<QueryFilterItem> items) : FilterItem
{
    internal override IEnumerable<FilterItem> Children => items;

    internal override Expression? GetPredicate(Expression target, ProviderArgs args)
    {
        // Every child builds its predicate against the same target, so all conditions test the
        // same entity; a child's predicate may be null.
        var conditions = items.Select(i => i.GetPredicate(target, args)).ToList();
        return isOr ? Or(conditions) : And(conditions);
    }
}

/// <summary>Filter of a component, applied to the member holding it.</summary>
internal sealed class MemberFilterItem(PropertyInfo member, QueryFilterItem filter) : FilterItem
{
    internal override IEnumerable<FilterItem> Children => [filter];

    internal override Expression? GetPredicate(Expression target, ProviderArgs args)
        => filter.GetPredicate(Expression.Property(target, member), args);
}

/// <summary>Matches (link set and matching) / IsNull of a many-to-one or one-to-one link.</summary>
internal sealed class ToOneFilterItem(PropertyInfo member, QueryFilterItem? matches, bool? isNull) : FilterItem
{
    internal override IEnumerable<FilterItem> Children => matches == null ? [] : [matches];

    internal override Expression? GetPredicate(Expression target, ProviderArgs args)
    {
        var link = Expression.Property(target, member);
        // The null constant gets the link's type, so both operands of Equal and NotEqual have the
        // same type.
        var none = Expression.Constant(null, link.Type);
        // IsNull true gives link == null, and false gives link != null. Matches puts link != null
        // in front of the nested predicate, which is built with the link itself as its target, so
        // an entity whose link is unset never satisfies Matches.
        return And([
            isNull == null ? null : isNull.Value ? Expression.Equal(link, none) : Expression.NotEqual(link, none),
            matches == null ? null : And([Expression.NotEqual(link, none), matches.GetPredicate(link, args)])
        ]);
    }
}

/// <summary>Exists (Any) / All / NotExist (!Any) with a filter of the elements, and Count comparisons, of a set.</summary>
internal sealed class CollectionFilterItem(Func<Expression, ProviderArgs, Expression> getSet, Type elementType,
    QueryFilterItem? exists, QueryFilterItem? all, QueryFilterItem? notExist, object? count) : FilterItem
{
    internal override IEnumerable<FilterItem> Children => new[] { exists, all, notExist }.OfType<FilterItem>();

    internal override Expression? GetPredicate(Expression target, ProviderArgs args)
    {
        var set = getSet(target, args);
        var conditions = new List<Expression?>
        {
            exists == null ? null : Call(set, "Any", exists, args),
            all == null ? null : Call(set, "All", all, args),
            notExist == null ? null : Expression.Not(Call(set, "Any", notExist, args)!)
        };
        // count is an object whose non-null public properties each add one comparison named by the
        // property, e.g. a property Greater set to 2 adds Compare("Greater", set.Count(), 2 as an
        // int parameter); Count gets no element filter, so it counts all elements.
        if (count != null)
            conditions.AddRange(count.GetType().GetProperties()
                .Select(p => (p.Name, Value: p.GetValue(count)))
                .Where(c => c.Value != null)
                .Select(c => Compare(c.Name, Call(set, "Count", null, args)!, Parameter(c.Value, typeof(int)))));
        return And(conditions);
    }

    /// <summary>Any/All/Count over the set, with the element predicate when the filter sets one (All without one is no condition).</summary>
    private Expression? Call(Expression set, string method, QueryFilterItem? filter, ProviderArgs args)
    {
        // A new parameter per call, so the element predicate built against it belongs to exactly
        // this lambda.
        var element = Expression.Parameter(elementType, "e");
        var predicate = filter?.GetPredicate(element, args);
        // Without an element predicate, Any becomes Any(set), which is true for a non-empty set,
        // and Count counts all elements; All has no overload without a predicate, so it yields
        // null instead of a call.
        if (predicate == null && method == "All")
            return null;
        // Queryable methods take an Expression<Func<,>>, so the lambda is quoted to stay a tree
        // for the query provider; Enumerable methods take a delegate, so the lambda is passed
        // bare.
        var queryable = typeof(IQueryable<>).MakeGenericType(elementType).IsAssignableFrom(set.Type);
        Expression[] arguments = predicate == null ? [set]
            : [set, queryable ? Expression.Quote(Expression.Lambda(predicate, element)) : Expression.Lambda(predicate, element)];
        // The type argument elementType and the one or two arguments select, e.g.,
        // Queryable.Any<TElement>(source) or Enumerable.All<TElement>(source, predicate).
        return Expression.Call(queryable ? typeof(Queryable) : typeof(Enumerable), method, [elementType], arguments);
    }
}
