/*
 * Rewrites a LINQ query so that each configured collection selector is joined onto its source with
 * Queryable.SelectMany, giving nested JoinResult rows, then orders those rows and projects them
 * back to TOwner. Visiting walks down from the outermost call. Select calls are dropped and
 * Skip/Take are rebuilt for the new element type. The first Where, Include, join SelectMany or
 * query root met gets the SelectMany chain wrapped around it. Orderings met on the way are rebased
 * onto the join type, and the configured key is added as OrderBy or ThenBy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Briraria.Platform.GraphQL.Services.Extensions;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.Extensions;
using Briraria.Platform.Storage.Ordering;
using Briraria.Platform.Storage.Predicates;
using Microsoft.EntityFrameworkCore.Query;

#nullable disable
namespace Briraria.Platform.GraphQL.Services.Visitors;

internal class JoinAndOrderByVisitor<TOwner>: BaseOrderByExpressionVisitor
{
    /// <summary>
    /// Applied in list order, one SelectMany each. By position, the first lambda picks, from the
    /// current source, the value that the second lambda (the collection selector) starts from.
    /// </summary>
    private readonly List<(LambdaExpression selectManyExpression, LambdaExpression parentSelectionExpression)> _selectManyExpressions;
    private readonly LambdaExpression _orderByExpression;
    private readonly SortDirection _sortDirection;
    /// <summary>
    /// Element type of the outermost SelectMany built so far; it stays null until AddSelectMany
    /// runs, so Visit must run before AddNewOrderBy or AddSelect.
    /// </summary>
    private Type _selectManyType;
    private bool _findSelectManyOrWhere;
    /// <summary>
    /// Set once an ordering call is met, so the configured key then goes in as ThenBy after the
    /// existing keys rather than as a new OrderBy.
    /// </summary>
    private bool _findOrderBy;

    public JoinAndOrderByVisitor(LambdaExpression selectManyExpression, LambdaExpression orderByExpression,
        SortDirection sortDirection)
    {
        var parameterExpression = selectManyExpression.Parameters[0];
        // An identity lambda over the selector's own parameter, so the collection selector is
        // applied to the source element unchanged.
        var baseSelectorExpression = Expression.Lambda(parameterExpression, parameterExpression);

        _selectManyExpressions = new List<(LambdaExpression, LambdaExpression)> { (baseSelectorExpression, selectManyExpression) };
        _orderByExpression = orderByExpression;
        _sortDirection = sortDirection;
    }

    public JoinAndOrderByVisitor(
        List<(LambdaExpression selectManyExpression, LambdaExpression parentSelectionExpression)> selectManyExpressions,
        LambdaExpression orderByExpression, SortDirection sortDirection)
    {
        _selectManyExpressions = selectManyExpressions;
        _orderByExpression = orderByExpression;
        _sortDirection = sortDirection;
    }

    /// <summary>
    /// Adds no primary ordering, though an ordering already in the query still gets the configured
    /// key appended as ThenBy during the visit.
    /// </summary>
    public Expression AddJoin(Expression sourceExpression)
    {
        var newSourceExpression = Visit(sourceExpression);
        return AddSelect(newSourceExpression);
    }

    public Expression AddJoinAndOrderBy(Expression sourceExpression)
    {
        var newSourceExpression = Visit(sourceExpression);

        // With no ordering in the query, the configured key becomes the primary OrderBy over the
        // join type.
        if (_findOrderBy == false)
        {
            newSourceExpression = AddNewOrderBy(newSourceExpression);
        }

        return AddSelect(newSourceExpression);
    }

    protected override Expression VisitExtension(Expression node)
    {
        // Reached only when no Where, Include or join SelectMany lies above the EF Core query
        // root, so the joins start from TOwner itself.
        if (_findSelectManyOrWhere == false && node is QueryRootExpression)
        {
            return AddSelectMany(node, typeof(TOwner));
        }

        return base.VisitExtension(node);
    }

    protected override Expression VisitMethodCall(MethodCallExpression node)
    {
        if (_findSelectManyOrWhere)
        {
            return base.VisitMethodCall(node);
        }

        switch (node.Method.Name)
        {
            case "Select":
                // The projection is discarded; AddSelect later projects the joined rows back to
                // TOwner instead.
                return Visit(node.Arguments[0]);
            case "Skip":
            case "Take":
                {
                    var source = Visit(node.Arguments[0]);
                    var arguments = node.Arguments.ToArray();
                    arguments[0] = source;

                    // Rebuilt with the source's new element type, which is the JoinResult type
                    // once the joins are beneath; the count argument is reused.
                    return Expression.Call(typeof(Queryable), node.Method.Name, new[] { source.Type.GetGenericArguments()[0] }, arguments);
                }
            case "ThenBy":
            case "OrderBy":
            case "OrderByDescending":
            case "ThenByDescending":
                {
                    // True only for ordering calls nested under another ordering, so only the
                    // outermost one appends the key. Example: ThenBy(OrderBy(src, a), b) becomes
                    // ThenBy(ThenBy(OrderBy(join, a), b), key).
                    var isOrderBy = _findOrderBy;

                    _findOrderBy = true;
                    var source = Visit(node.Arguments[0]);
                    // Queryable ordering calls carry their key selector quoted, so the lambda is
                    // unwrapped from the Quote node.
                    var orderByExpression = ((UnaryExpression)node.Arguments[1]).Operand;

                    source = AddCurrentOrderBy(source, (LambdaExpression)orderByExpression, node.Method.Name);

                    return isOrderBy ? source : AddNewOrderBy(source);
                }
            case "SelectMany" when node.Type.GenericTypeArguments[0].IsJoinResult():
            case "Where":
            case "Include":
                // Joins are attached above the first Where, Include or join SelectMany. Everything
                // beneath it is left untouched, because the flag makes later visits fall through to
                // the base visitor.
                _findSelectManyOrWhere = true;
                // The matched call's element type becomes the left side of the first join.
                return AddSelectMany(node, node.Type.GenericTypeArguments[0]);
        }

        return base.VisitMethodCall(node);
    }

    /// <summary>
    /// Hook applied to each collection selector before it is joined; here it returns the selector
    /// unchanged.
    /// </summary>
    protected virtual LambdaExpression ModifyIfNeeded(LambdaExpression selectManyExpression) => selectManyExpression;

    private Expression ReplaceSelectManyIfNeeded(ParameterExpression ownerParameter, LambdaExpression selectManyExpression,
        LambdaExpression lambdaProperty)
    {
        selectManyExpression = ModifyIfNeeded(selectManyExpression);
        var body = selectManyExpression.Body;
        // Queryable.SelectMany expects the collection selector to return IEnumerable<T>, so
        // IQueryable-returning calls are cast to let the call be built; AddSelectMany removes the
        // casts again afterwards.
        body = new AddConvertToEnumerableVisitor().Visit(body);

        var oldParameter = selectManyExpression.Parameters[0];
        // First join: the source element is a plain entity, so the selector is rebased through the
        // pair's first lambda onto a fresh parameter of that type, keeping the old parameter name.
        if (ownerParameter.Type.IsJoinResult() == false)
        {
            var newLinkedParameter = Expression.Parameter(ownerParameter.Type, oldParameter.Name);
            body = new ReplaceParameterToLambdaWithNewParameterVisitor(lambdaProperty, newLinkedParameter)
                .ReplaceParameter(oldParameter, body);

            return Expression.Lambda(body, newLinkedParameter);
        }

        #region if filtered join then modify lambda expression

        var parameterTypeToReplace = lambdaProperty.Parameters[0].Type;
        // Later joins: the value the first lambda starts from is located inside the JoinResult
        // parameter, e.g. left.Left for a lambda over X on JoinResult<JoinResult<X,Y>,Z>.
        var propertyRightOfBaseParameter = GetPropertyByType(ownerParameter, parameterTypeToReplace);

        if (propertyRightOfBaseParameter == null)
        {
            // Thrown when no member of the join has the lambda's parameter type.
            throw new ArgumentException($"No {parameterTypeToReplace.Name} parameter into {ownerParameter}");
        }

        body = new ReplaceParameterToLambdaWithNewParameterVisitor(lambdaProperty, propertyRightOfBaseParameter).ReplaceParameter(oldParameter, body);
        body = ParameterReplacer.ReplaceParameterRaw(body, selectManyExpression.Parameters[0], propertyRightOfBaseParameter);

        #endregion

        return Expression.Lambda(body, ownerParameter);
    }

    /// <summary>
    /// Follows Left down to the first non-join type, the element the first join started from;
    /// result.Left of type JoinResult&lt;T,Y&gt; resolves to result.Left.Left.
    /// </summary>
    private static Expression GetBaseLeftProperty(Expression parameter)
    {
        var property = parameter.Type.GetProperty("Left");
        var leftProperty = parameter.Property(property);

        if (leftProperty.Type.IsJoinResult() == false)
        {
            return leftProperty;
        }

        return GetBaseLeftProperty(leftProperty);
    }

    private Expression AddSelectMany(Expression sourceExpression, Type sourceType)
    {
        var newSourceExpression = sourceExpression;

        foreach (var tuple in _selectManyExpressions)
        {
            var (parentLambdaExpression, selectManyLambdaExpression) = tuple;

            var rightType = selectManyLambdaExpression.Body.Type.GenericTypeArguments[0];
            // Each pass nests the previous result as Left. Example: with source T and selectors
            // over Y then Z, the types are JoinResult<T,Y> then JoinResult<JoinResult<T,Y>,Z>, and
            // _selectManyType ends as the latter.
            var joinResultType = _selectManyType = typeof(JoinResult<,>).MakeGenericType(sourceType, rightType);

            var leftProperty = joinResultType.GetProperty("Left");
            var rightProperty = joinResultType.GetProperty("Right");

            var rightParameter = Expression.Parameter(rightType, "right");
            var leftParameter = Expression.Parameter(sourceType, "left");

            var newExpression = Expression.New(joinResultType);
            var leftBind = Expression.Bind(leftProperty, leftParameter);
            var rightBind = Expression.Bind(rightProperty, rightParameter);
            // Result selector (left, right) => new JoinResult { Left = left, Right = right }.
            var resultLambda = Expression.Lambda(
                Expression.MemberInit(newExpression, leftBind, rightBind),
                leftParameter, rightParameter);

            var selectManyExpression = ReplaceSelectManyIfNeeded(leftParameter, selectManyLambdaExpression, parentLambdaExpression);
            newSourceExpression = Expression.Call(typeof(Queryable), "SelectMany",
                new[] { sourceType, rightType, joinResultType },
                newSourceExpression, selectManyExpression, resultLambda);

            newSourceExpression = new DeleteConvertToEnumerableVisitor().Visit(newSourceExpression);
            sourceType = joinResultType;
        }

        return newSourceExpression;
    }

    private Expression AddNewOrderBy(Expression sourceExpression)
    {
        string orderByMethod;
        switch (_sortDirection)
        {
            // The key is primary only if no ordering was found; otherwise it follows the existing
            // keys. Any other direction value falls back to OrderBy.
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

        return AddOrderBy(sourceExpression, _orderByExpression, _selectManyType, orderByMethod);
    }

    private Expression AddCurrentOrderBy(Expression sourceExpression, LambdaExpression orderByExpression,
        string orderByMethodName) =>
            AddOrderBy(sourceExpression, orderByExpression, _selectManyType, orderByMethodName);

    private Expression AddSelect(Expression sourceExpression)
    {
        var lambdaParameter = Expression.Parameter(_selectManyType, "result");
        var leftProperty = _selectManyType.GetProperty("Left");
        var property = lambdaParameter.Property(leftProperty);

        // With several joins Left is itself a join, so it is unwound to the base element before
        // selecting TOwner.
        if (property.Type.IsJoinResult())
        {
            property = GetBaseLeftProperty(property);
        }

        return Expression.Call(typeof(Queryable), "Select",
            typeArguments: new[] { _selectManyType, typeof(TOwner) },
            arguments: new[] { sourceExpression, Expression.Lambda(property, lambdaParameter) });
    }
}
