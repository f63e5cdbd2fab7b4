using System.Linq.Expressions;

namespace Briraria.Platform.Storage.Filters.FilterItems;

/// <summary>
/// Expression helpers of the filter translation.
/// </summary>
internal static class FilterExpressions
{
    /// <summary>AND of the conditions; null ones set no condition, so all null gives null.</summary>
    public static Expression? And(IEnumerable<Expression?> conditions)
        => Combine(conditions.OfType<Expression>().ToList(), Expression.AndAlso);

    /// <summary>OR of the conditions; one without condition (null) makes the whole OR none; no items give none.</summary>
    public static Expression? Or(IReadOnlyCollection<Expression?> conditions)
        => conditions.Any(c => c == null) ? null : Combine(conditions.OfType<Expression>().ToList(), Expression.OrElse);

    /// <summary>Balanced tree, so that long lists (e.g. full-text keys) stay shallow.</summary>
    public static Expression? Combine(IReadOnlyList<Expression> items, Func<Expression, Expression, Expression> combine)
    {
        if (items.Count == 0) return null;
        if (items.Count == 1) return items[0];
        var half = items.Count / 2;
        return combine(Combine(items.Take(half).ToList(), combine)!, Combine(items.Skip(half).ToList(), combine)!);
    }

    /// <summary>A value of <paramref name="type"/> that the query provider sends as a parameter, not as a literal.</summary>
    public static Expression Parameter(object? value, Type type)
    {
        var box = Activator.CreateInstance(typeof(ValueBox<>).MakeGenericType(type), value)!;
        return Expression.Field(Expression.Constant(box), nameof(ValueBox<object>.Value));
    }

    /// <summary>Converts a value (an operation value, a key stored in an index) to <paramref name="type"/> or its Nullable.</summary>
    public static object? ConvertValue(object? value, Type type)
    {
        var target = Nullable.GetUnderlyingType(type) ?? type;
        if (value == null || target.IsInstanceOfType(value))
            return value;
        if (target.IsEnum)
            return value is string s ? Enum.Parse(target, s) : Enum.ToObject(target, value);
        return target == typeof(Guid) ? Guid.Parse(value.ToString()!)
            : Convert.ChangeType(value, target, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Binary comparison named like the operation-set property (Equal, NotEqual, Greater, ...).</summary>
    public static Expression Compare(string operation, Expression left, Expression right) => operation switch
    {
        "Equal" => Expression.Equal(left, right),
        "NotEqual" => Expression.NotEqual(left, right),
        "Greater" => Expression.GreaterThan(left, right),
        "GreaterOrEqual" => Expression.GreaterThanOrEqual(left, right),
        "Less" => Expression.LessThan(left, right),
        "LessOrEqual" => Expression.LessThanOrEqual(left, right),
        _ => throw new NotSupportedException($"Unknown comparison '{operation}'.")
    };

    /// <summary>Element type of a set member (IEnumerable&lt;T&gt;), null for other types.</summary>
    public static Type? GetElementType(Type type)
        => type == typeof(string) ? null
            : (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>) ? type
                : type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>)))
            ?.GenericTypeArguments[0];

    /// <summary>Public property of a class or interface, searched in the inherited interfaces too.</summary>
    public static System.Reflection.PropertyInfo? FindProperty(Type type, string name)
        => type.GetProperties().FirstOrDefault(p => p.Name == name)
           ?? (type.IsInterface ? type.GetInterfaces().SelectMany(i => i.GetProperties()).FirstOrDefault(p => p.Name == name) : null);

    /// <summary>Body of <paramref name="lambda"/> with its parameter replaced by <paramref name="argument"/>.</summary>
    public static Expression Apply(LambdaExpression lambda, Expression argument)
        => new Replacer(lambda.Parameters[0], argument.Type == lambda.Parameters[0].Type
            ? argument : Expression.Convert(argument, lambda.Parameters[0].Type)).Visit(lambda.Body);

    private sealed class ValueBox<T>(T value)
    {
        public readonly T Value = value;
    }

    private sealed class Replacer(ParameterExpression parameter, Expression replacement) : ExpressionVisitor
    {
        protected override Expression VisitParameter(ParameterExpression node) => node == parameter ? replacement : node;
    }
}
