/*
 * Builds greater-than and less-than expression nodes. Guid comparisons, and comparisons of the
 * types listed by EFCompare, are routed through the EFCompare static methods of the same name. All
 * other operands fall back to the standard Expression operators, with enum operands converted to
 * their underlying numbers.
 */
using Briraria.Platform.Storage.Comparision;

namespace System.Linq.Expressions;


public static class ComparisonExpressionExtensions
{
    private static readonly Type[] _efCompareTypes = EFCompare.SupportedTypes;


    /// <summary>
    /// Returns null when neither rule applies, which tells callers to build the plain operator.
    /// Guid and Guid? both pass the Guid? test, and a plain Guid is converted to Guid?, so the
    /// single (Guid?, Guid?) overload serves every mix of the two.
    /// </summary>
    private static Expression CallEfComparisonIfApplicable(string efCompareMethodName, Expression left, Expression right)
    {
        if (typeof(Guid?).IsAssignableFrom(left.Type) && typeof(Guid?).IsAssignableFrom(right.Type))
        {
            var methodInfo = typeof(EFCompare).GetMethod(efCompareMethodName, [typeof(Guid?), typeof(Guid?)])!;

            if (left.Type == typeof(Guid)) // wrap into Nullable
                left = Expression.Convert(left, typeof(Guid?));
            if (right.Type == typeof(Guid))
                right = Expression.Convert(right, typeof(Guid?));

            return Expression.Call(methodInfo, left, right);
        }

        // Only the left type is checked, but the call is resolved by name against both operand
        // types, so Expression.Call throws if no overload matches the right operand.
        if (_efCompareTypes.Contains(left.Type))
            return Expression.Call(typeof(EFCompare), efCompareMethodName, [], left, right);

        return null;
    }

    // The comparison operators are not defined for enums: an enum operand is compared as its underlying number.
    private static Expression EnumAsNumber(this Expression e) => (Nullable.GetUnderlyingType(e.Type) ?? e.Type) is { IsEnum: true } t
        ? Expression.Convert(e, t == e.Type ? Enum.GetUnderlyingType(t) : typeof(Nullable<>).MakeGenericType(Enum.GetUnderlyingType(t)))
        : e;

    public static Expression GreaterThanOptimized(this Expression left, Expression right)
    {
        var expression = CallEfComparisonIfApplicable(nameof(EFCompare.GreaterThan), left, right);

        if (expression != null)
            return expression;

        return Expression.GreaterThan(left.EnumAsNumber(), right.EnumAsNumber());
    }

    public static Expression LessThanOptimized(this Expression left, Expression right)
    {
        var expression = CallEfComparisonIfApplicable(nameof(EFCompare.LessThan), left, right);

        if (expression != null)
            return expression;

        return Expression.LessThan(left.EnumAsNumber(), right.EnumAsNumber());
    }
}
