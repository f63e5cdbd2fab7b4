using System.Linq.Expressions;

namespace Briraria.Platform.Storage.Predicates;

/// <summary>
/// Puts an expression in place of a parameter inside another expression.
/// </summary>
public static class ParameterReplacer
{
    /// <summary>
    /// Replaces every occurrence of <paramref name="source"/> with <paramref name="target"/> as it is, without a
    /// conversion, so the target must be of a type that has the members used on the parameter.
    /// </summary>
    public static Expression ReplaceParameterRaw(Expression expression, ParameterExpression source, Expression target) =>
        new Replacer(source, target).Visit(expression);

    private sealed class Replacer(ParameterExpression source, Expression target) : ExpressionVisitor
    {
        protected override Expression VisitParameter(ParameterExpression node) => node == source ? target : node;
    }
}
