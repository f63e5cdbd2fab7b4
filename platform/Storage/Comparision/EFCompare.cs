using System.Linq.Expressions;

namespace Briraria.Platform.Storage.Comparision;

/// <summary>
/// Greater/less comparisons for types that have no such operator in expression trees (string, bool, Guid), for use
/// in queries. The query operators of Storage.Middleware rewrite each call into <c>left.CompareTo(right) &gt; 0</c>
/// (or <c>&lt; 0</c>), which EF Core translates to SQL <c>left &gt; right</c>, so no model configuration is needed.
/// Evaluated in memory they compare the same way (strings ordinally, as SQLite does); a null operand gives false,
/// as the SQL comparison does.
/// </summary>
public static class EFCompare
{
    /// <summary>
    /// The operand types (besides Guid and Guid?) that have overloads of <see cref="GreaterThan(string?, string?)"/>
    /// and <see cref="LessThan(string?, string?)"/>.
    /// </summary>
    public static Type[] SupportedTypes { get; } = [typeof(string), typeof(bool), typeof(bool?)];

    public static bool GreaterThan(Guid? left, Guid? right) => Compare(left, right) > 0;

    public static bool LessThan(Guid? left, Guid? right) => Compare(left, right) < 0;

    public static bool GreaterThan(string? left, string? right) =>
        left != null && right != null && string.CompareOrdinal(left, right) > 0;

    public static bool LessThan(string? left, string? right) =>
        left != null && right != null && string.CompareOrdinal(left, right) < 0;

    public static bool GreaterThan(bool left, bool right) => left.CompareTo(right) > 0;

    public static bool LessThan(bool left, bool right) => left.CompareTo(right) < 0;

    public static bool GreaterThan(bool? left, bool? right) => Compare(left, right) > 0;

    public static bool LessThan(bool? left, bool? right) => Compare(left, right) < 0;

    /// <summary>
    /// Rewrites the calls of this class in the expression into CompareTo comparisons that EF Core translates.
    /// </summary>
    internal static Expression Expand(Expression expression) => new Expander().Visit(expression);

    // 0 when either is null: neither greater nor less, as in SQL.
    private static int Compare<T>(T? left, T? right) where T : struct, IComparable<T> =>
        left.HasValue && right.HasValue ? left.Value.CompareTo(right.Value) : 0;

    private sealed class Expander : ExpressionVisitor
    {
        protected override Expression VisitMethodCall(MethodCallExpression node)
        {
            if (node.Method.DeclaringType != typeof(EFCompare))
                return base.VisitMethodCall(node);

            var left = Unwrap(Visit(node.Arguments[0]));
            var right = Unwrap(Visit(node.Arguments[1]));
            var compare = Expression.Call(left, left.Type.GetMethod(nameof(IComparable<int>.CompareTo), [left.Type])!, right);
            var zero = Expression.Constant(0);

            return node.Method.Name == nameof(GreaterThan)
                ? Expression.GreaterThan(compare, zero)
                : Expression.LessThan(compare, zero);
        }

        private static Expression Unwrap(Expression operand) =>
            Nullable.GetUnderlyingType(operand.Type) != null ? Expression.Property(operand, "Value") : operand;
    }
}
