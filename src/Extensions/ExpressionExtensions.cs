using Briraria.Platform.Storage.Extensions;

using System;
using System.Linq.Expressions;

namespace Briraria.Platform.GraphQL.Services.Extensions;

public static class ExpressionExtensions
{
    /// <summary>
    /// Фильтр больше чем
    /// </summary>
    /// <param name="isNullConsideredLowestValue">Если true, то тогда null считается наименьшим возможным значением. 
    /// Т.е. значение окажется БОЛЬШЕ, чем null, то есть будет не пустое. Если false, то такое сравнение даст null (значит результат неопределенный - описанное выше</param>
    public static Expression GreaterThan(this Expression member, object value, bool isNullConsideredLowestValue)
    {
        // Comparing with null: if null counts as the lowest value, every non-null member is
        // greater. Otherwise null is returned and no expression is built.
        if (value is null)
        {
            return isNullConsideredLowestValue
                ? Expression.NotEqual(member, member.ConvertedConstant(null))
                : null!;
        }

        var binaryExpression = System.Linq.Expressions.ComparisonExpressionExtensions.GreaterThanOptimized(member, member.ConvertedConstant(value));
        // When null is not the lowest value, a nullable member that is null also passes the
        // filter. For a non-nullable type, the plain comparison is kept.
        return isNullConsideredLowestValue
            ? binaryExpression
            : (member.Type.AllowsNull()
                ? Expression.OrElse(binaryExpression, Expression.Equal(member, member.ConvertedConstant(null)))
                : binaryExpression);
    }



    /// <summary>
    /// Фильтр меньше чем
    /// </summary>
    /// <param name="isNullConsideredLowestValue">Если true, то тогда null считается наименьшим возможным значением. 
    /// Т.е. значение окажется БОЛЬШЕ, чем null, то есть будет пустое. Если false, то такое сравнение даст null (значит результат неопределенный - описанное выше</param>
    public static Expression LessThan(this Expression member, object value, bool isNullConsideredLowestValue)
    {
        // The null handling here mirrors GreaterThan with the flag reversed. Change both methods
        // together.
        bool skipNulls = !isNullConsideredLowestValue;

        if (value is null)
        {
            return skipNulls
                ? Expression.NotEqual(member, member.ConvertedConstant(null))
                : null!;
        }

        // When null counts as the lowest value, a nullable member that is null also passes "less
        // than". Otherwise only the plain comparison is used.
        var binaryExpression = System.Linq.Expressions.ComparisonExpressionExtensions.LessThanOptimized(member, member.ConvertedConstant(value));
        return skipNulls
            ? binaryExpression
            : (member.Type.AllowsNull()
                ? Expression.OrElse(binaryExpression, Expression.Equal(member, member.ConvertedConstant(null)))
                : binaryExpression);
    }
}
