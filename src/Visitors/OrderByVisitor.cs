/*
 * Adds a configured ordering key to a LINQ query expression. SetOrderBy visits from the outermost
 * call. If an ordering call sits at the query's own level, the key is appended right after it as
 * ThenBy; otherwise the whole visited query is wrapped in OrderBy. Skip and Take are rebuilt over
 * the visited source. A SelectMany producing JoinResult makes the key be rebased onto that join
 * type. _rootLevel stops orderings inside lambda arguments or subqueries from counting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Briraria.Platform.GraphQL.Services.Extensions;
using Briraria.Platform.Storage.Ordering;

#nullable disable
namespace Briraria.Platform.GraphQL.Services.Visitors;

internal class OrderByVisitor<TEntity> : BaseOrderByExpressionVisitor
{
    private readonly LambdaExpression _orderByExpression;
    private readonly SortDirection _sortDirection;
    /// <summary>
    /// Set when a join SelectMany is found; from then on calls are only copied and the key is
    /// rebased onto this type.
    /// </summary>
    private Type _selectManyType;
    private bool _findOrderBy;
    /// <summary>
    /// False while any argument other than the source is visited, so orderings in selectors or
    /// subqueries get no key.
    /// </summary>
    private bool _rootLevel = true;

    public OrderByVisitor(LambdaExpression orderByExpression, SortDirection sortDirection)
    {
        _orderByExpression = orderByExpression;
        _sortDirection = sortDirection;
    }

    public Expression SetOrderBy(Expression baseExpression)
    {
        var source = Visit(baseExpression);
        if (_findOrderBy)
        {
            return source;
        }

        return AddNewOrderBy(source);
    }

    protected override Expression VisitMethodCall(MethodCallExpression node)
    {
        if (_selectManyType is not null)
        {
            return VisitByArguments(node);
        }

        switch (node.Method.Name)
        {
            case "Skip" when node.Method.DeclaringType == typeof(Queryable):
            case "Take" when node.Method.DeclaringType == typeof(Queryable):
                {
                    var source = Visit(node.Arguments[0]);
                    var arguments = node.Arguments.ToArray();
                    arguments[0] = source;

                    return Expression.Call(typeof(Queryable), node.Method.Name, new[] { source.Type.GetGenericArguments()[0] }, arguments);
                }

            case "OrderBy":
            case "OrderByDescending":
            case "ThenBy":
            case "ThenByDescending":
                if (_findOrderBy == false)
                {
                    // Nested orderings leave the flag false and return without the key. Example:
                    // Take(ThenBy(OrderBy(src, a), b), n) becomes Take(ThenBy(ThenBy(OrderBy(src,
                    // a), b), key), n), and the inner OrderBy is only copied.
                    _findOrderBy = _rootLevel;
                    var source = VisitByArguments(node);

                    return _rootLevel ? AddNewOrderBy(source) : source;
                }

                break;
            case "SelectMany":
                if (node.Type.GenericTypeArguments[0].IsJoinResult())
                {
                    _selectManyType = node.Type.GetGenericArguments()[0];

                    return VisitByArguments(node);
                }

                break;
        }

        return VisitByArguments(node);
    }

    private Expression VisitByArguments(MethodCallExpression node)
    {
        // The source is visited first, so a join found beneath sets _selectManyType before any
        // ordering above it builds its key.
        var arguments = node.Arguments.Take(1).Select(Visit).ToList();

        var oldRootLevel = _rootLevel;
        _rootLevel = false;
        foreach (var argument in node.Arguments.Skip(1))
        {
            arguments.Add(Visit(argument));
        }

        _rootLevel = oldRootLevel;

        return Expression.Call(node.Object, node.Method, arguments.ToArray());
    }

    private Expression AddNewOrderBy(Expression sourceExpression)
    {
        string orderByMethod;
        switch (_sortDirection)
        {
            case SortDirection.Ascending when _findOrderBy == false:
                orderByMethod = "OrderBy";
                break;
            case SortDirection.Descending when _findOrderBy == false:
                orderByMethod = "OrderByDescending";
                break;
            case SortDirection.Ascending:
                orderByMethod = "ThenBy";
                break;
            case SortDirection.Descending:
                orderByMethod = "ThenByDescending";
                break;
            default:
                orderByMethod = "OrderBy";
                break;
        }

        // Without a join the key lambda is used as given over TEntity; with one it is rebased onto
        // the join type.
        return _selectManyType is null
            ? Expression.Call(typeof(Queryable), orderByMethod, new[] { typeof(TEntity), _orderByExpression.Body.Type },
                sourceExpression, _orderByExpression)
            : AddOrderBy(sourceExpression, _orderByExpression, _selectManyType, orderByMethod);
    }
}
