/*
 * Rewrites the first SelectMany from TSource to elements assignable to TCollection into the
 * result-selector overload, so each row becomes a JoinResult<TSource, TCollection>. Calls above it
 * are rebuilt for the new element type: orderings get their key lambdas rebased through
 * AddOrderBy, and AsTracking, AsNoTracking, Skip and Take are remade with the new generic
 * argument.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.Ordering;

#nullable disable
namespace Briraria.Platform.GraphQL.Services.Visitors;

internal class SelectManyForJoinVisitor<TSource,TCollection>: BaseOrderByExpressionVisitor
{
    private static readonly Type JoinType = typeof(JoinResult<TSource, TCollection>);
    private bool _findSelectManyForTuple;

    protected override Expression VisitMethodCall(MethodCallExpression node)
    {
        Expression source;

        switch (node.Method.Name)
        {
            case "OrderBy":
            case "OrderByDescending":
            case "ThenBy":
            case "ThenByDescending":
                source = Visit(node.Arguments[0]);

                // An unchanged source type means nothing was rewritten beneath, so the ordering
                // goes to the base visitor.
                if (node.Arguments[0].Type == source.Type)
                {
                    return base.VisitMethodCall(node);
                }

                return AddCurrentOrderBy(source, (LambdaExpression)((UnaryExpression)node.Arguments[1]).Operand,
                    node.Method.Name);
            case "SelectMany":
                // The flag limits the rewrite to the first matching SelectMany met in the visit.
                if (_findSelectManyForTuple == false && typeof(TCollection).IsAssignableFrom(node.Type.GenericTypeArguments[0])
                                                     && node.Arguments[0].Type.GenericTypeArguments[0] == typeof(TSource))
                {
                    _findSelectManyForTuple = true;
                    return AddSelectMany(node);
                }
                break;

            case "AsTracking":
            case "AsNoTracking":
            case "Skip":
            case "Take":
                var nodeArguments = node.Arguments.ToArray();
                nodeArguments[0] = Visit(node.Arguments[0]);
                // The declaring type is kept, so Queryable calls and the tracking extensions are
                // each remade on their own class.
                return Expression.Call(node.Method.DeclaringType, node.Method.Name, new[] { nodeArguments[0].Type.GetGenericArguments()[0] }, nodeArguments);
        }

        return base.VisitMethodCall(node);
    }

    private Expression AddCurrentOrderBy(Expression sourceExpression, LambdaExpression orderByExpression, string methodName) =>
        AddOrderBy(sourceExpression, orderByExpression, JoinType, methodName);

    private Expression AddSelectMany(MethodCallExpression node)
    {
        var leftProperty = JoinType.GetProperty("Left");
        var rightProperty = JoinType.GetProperty("Right");
        // Right is bound with the actual element type, which may be a subtype of TCollection.
        var rightType = node.Type.GenericTypeArguments[0];

        var rightParameter = Expression.Parameter(rightType, "right");
        var leftParameter = Expression.Parameter(typeof(TSource), "left");

        var newExpression = Expression.New(JoinType);
        var leftBind = Expression.Bind(leftProperty, leftParameter);
        var rightBind = Expression.Bind(rightProperty, rightParameter);
        var resultLambda = Expression.Lambda(Expression.MemberInit(newExpression, leftBind, rightBind), leftParameter,
            rightParameter);

        // The original source and collection selector are reused unvisited, so nothing beneath
        // this call is rewritten.
        return Expression.Call(typeof(Queryable), "SelectMany",
            new[] { typeof(TSource), rightType, JoinType }, node.Arguments[0], node.Arguments[1], resultLambda);
    }
}
