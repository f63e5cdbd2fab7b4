/*
 * Helpers for rebuilding ordering lambdas so they work over a JoinResult source. AddOrderBy takes
 * a key lambda written for one entity type and rewrites it onto a parameter of the join type. It
 * reaches that entity through the nested Left/Right path that GetPropertyByType finds, then wraps
 * the lambda in the named Queryable ordering call.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.Extensions;
using Briraria.Platform.Storage.Predicates;
using Briraria.Platform.GraphQL.Services.Extensions;

#nullable disable
namespace Briraria.Platform.GraphQL.Services.Visitors;

internal class BaseOrderByExpressionVisitor : ExpressionVisitor
{
    protected static Expression AddOrderBy(Expression sourceExpression, LambdaExpression orderByExpression,
        Type selectManyType, string orderByMethodName)
    {
        var lambdaParameter = Expression.Parameter(selectManyType, "result");
        // Example: for a key over X and a source of JoinResult<JoinResult<X,Y>,Z>, this resolves
        // to result.Left.Left; for a key over Z it is result.Right.
        var propertyAccess = GetPropertyByType(lambdaParameter, orderByExpression.Parameters[0].Type);
        var leftOrderByExpression = Expression.Lambda(
            ParameterReplacer.ReplaceParameterRaw(orderByExpression.Body, orderByExpression.Parameters[0], propertyAccess),
            lambdaParameter);

        return Expression.Call(typeof(Queryable), orderByMethodName,
            new[] { selectManyType, orderByExpression.Body.Type },
            sourceExpression, leftOrderByExpression);
    }

    /// <summary>
    /// Searches depth-first for the member of a (possibly nested) join whose type is lambdaType. At
    /// each level it checks Right by type only and recurses into Left, so a type nested under Right
    /// is never reached.
    /// </summary>
    protected static Expression GetPropertyByType(Expression expression, Type lambdaType)
    {
        var sourceType = expression.Type;
        if (sourceType == lambdaType)
        {
            return expression;
        }

        if (sourceType.IsJoinResult())
        {
            var rightAccessExpression = Expression.Property(expression, "Right");
            var leftAccessExpression = Expression.Property(expression, "Left");
            if (rightAccessExpression.Type == lambdaType)
            {
                return rightAccessExpression;
            }

            return GetPropertyByType(leftAccessExpression, lambdaType);
        }

        // Reached when the expression is neither the wanted type nor a join result.
        return null;
    }
}
