/*
 * Rewrites a queryable expression so that its projection yields JoinResult pairs of TSource and
 * TRecordType. Take, Skip and tracking calls are rebuilt around their rewritten source. A Select
 * whose source already has the pair type is dropped, and a Select over another join result becomes
 * a projection that follows Left links down to the innermost TSource and takes the outer Right as
 * TRecordType. Other calls go to the base visitor.
 */
using System.Linq.Expressions;

using Briraria.Platform.GraphQL.Services.Extensions;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.Extensions;

using Microsoft.EntityFrameworkCore;

namespace Briraria.Platform.GraphQL.Services.Visitors;

internal class SelectManyRightRecordTypeVisitor<TSource, TRecordType> : BaseOrderByExpressionVisitor
{
    private static readonly Type JoinType = typeof(JoinResult<TSource, TRecordType>);

    protected override Expression VisitMethodCall(MethodCallExpression node)
    {
        switch (node.Method.Name)
        {
            case nameof(Queryable.Take):
            case nameof(Queryable.Skip):
            case nameof(EntityFrameworkQueryableExtensions.AsTracking):
            case nameof(EntityFrameworkQueryableExtensions.AsNoTracking):
                var arguments = node.Arguments.ToArray();
                arguments[0] = Visit(node.Arguments[0]);
                // Resolving the method again by name with the new element type keeps the generic
                // call valid after the source changes type, while the remaining arguments are kept
                // as they are.
                return Expression.Call(node.Method.DeclaringType!, node.Method.Name,
                    [arguments[0].Type.GetGenericArguments()[0]], arguments);
            case nameof(Queryable.Select):
                if ((node.Arguments[0].Type.IsGenericType) && (node.Arguments[0].Type.GenericTypeArguments[0] == JoinType))
                {
                    // The source already yields the target pair type, so its projection is
                    // discarded and the source is returned as it is.
                    return node.Arguments[0];
                }
                else if ((node.Arguments[0].Type.IsGenericType) && (node.Arguments[0].Type.GenericTypeArguments[0].IsJoinResult()))
                {
                    var joinPropertySelectorParamExpr =
                    Expression.Parameter(node.Arguments[0].Type.GenericTypeArguments[0]);

                    // For a source of JoinResult<JoinResult<TSource, X>, TRecordType>, left
                    // becomes p.Left.Left and right becomes p.Right.
                    var leftExpr = GetBaseLeftProperty(joinPropertySelectorParamExpr);
                    var rightExpr = GetBaseRightProperty(joinPropertySelectorParamExpr);

                    // join result selector
                    var resultPropertyInfoLeft = JoinType.GetProperty(nameof(JoinResult<object, object>.Left))!;
                    var resultPropertyInfoRight = JoinType.GetProperty(nameof(JoinResult<object, object>.Right))!;

                    var newJoinResultExpr = Expression.New(JoinType);
                    var leftBindExpr = Expression.Bind(resultPropertyInfoLeft, leftExpr);
                    var rightBindExpr = Expression.Bind(resultPropertyInfoRight, rightExpr);
                    var memberInitExpr = Expression.MemberInit(newJoinResultExpr, leftBindExpr, rightBindExpr);

                    var joinExpr = Expression.Call(typeof(Queryable), nameof(Queryable.Select),
                        [node.Arguments[0].Type.GenericTypeArguments[0], JoinType],
                        node.Arguments[0], Expression.Lambda(memberInitExpr, joinPropertySelectorParamExpr));

                    return joinExpr;

                }
                // A Select over any other element type falls to the base visitor.
                break;
        }
        return base.VisitMethodCall(node);
    }

    private static Expression GetBaseLeftProperty(Expression parameter)
    {
        var memberInfo = parameter.Type.GetProperty(nameof(JoinResult<object, object>.Left));
        Expression expr = parameter.Property(memberInfo);

        // A non-join Left that is not TSource, or a Right that is not TRecordType, throws
        // ArgumentException.
        if (expr.Type.IsJoinResult())
        {
            expr = GetBaseLeftProperty(expr);
        }
        else
        {
            if (expr.Type != typeof(TSource))
                throw new ArgumentException($"{expr.Type.Name} {expr} is not {typeof(TSource).Name}");
        }
        return expr;
    }

    private static Expression GetBaseRightProperty(Expression parameter)
    {
        var memberInfo = parameter.Type.GetProperty(nameof(JoinResult<object, object>.Right));
        var expr = parameter.Property(memberInfo);

        if (expr.Type != typeof(TRecordType))
            throw new ArgumentException($"{expr.Type.Name} {expr} is not {typeof(TRecordType).Name}");

        return expr;
    }
}
