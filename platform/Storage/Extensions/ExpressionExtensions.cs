using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Briraria.Platform.Storage.Extensions;

public static class ExpressionExtensions
{
    /// <summary>
    /// Member access of the property on the expression (EF Core also translates a property of an entity interface
    /// read on the entity class). A property of another interface (an extension's, which the entity's interface does
    /// not inherit) is read on the expression converted to that interface.
    /// </summary>
    public static Expression Property(this Expression expression, PropertyInfo property) =>
        Expression.Property(property.DeclaringType!.IsAssignableFrom(expression.Type) || !property.DeclaringType.IsInterface
            ? expression : Expression.Convert(expression, property.DeclaringType), property);

    /// <summary>
    /// The value as an expression of the type of <paramref name="expression"/> (to compare the two), converted to
    /// that type (e.g. an int or a string to a long, an enum or a Guid). Null gives a null constant; any other
    /// value is read from a holder, so EF Core sends it as a query parameter.
    /// </summary>
    public static Expression ConvertedConstant(this Expression expression, object? value)
    {
        var type = expression.Type;
        if (value is null)
            return Expression.Constant(null, type);

        var holder = Activator.CreateInstance(typeof(StrongBox<>).MakeGenericType(type), ConvertValue(value, type))!;
        return Expression.Field(Expression.Constant(holder), nameof(StrongBox<object>.Value));
    }

    /// <summary>
    /// The member reached from the parameter by following the properties in order.
    /// </summary>
    public static Expression GetMember(this ParameterExpression parameter, IEnumerable<PropertyInfo> path) =>
        path.Aggregate((Expression)parameter, (expression, property) => expression.Property(property));

    /// <summary>
    /// All conditions joined with AND; null when there are none.
    /// </summary>
    public static Expression? And(this IEnumerable<Expression> expressions) =>
        expressions.Aggregate((Expression?)null, (result, e) => result == null ? e : Expression.AndAlso(result, e));

    /// <summary>
    /// All conditions joined with OR; null when there are none.
    /// </summary>
    public static Expression? Or(this IEnumerable<Expression> expressions) =>
        expressions.Aggregate((Expression?)null, (result, e) => result == null ? e : Expression.OrElse(result, e));

    private static object ConvertValue(object value, Type type)
    {
        var target = Nullable.GetUnderlyingType(type) ?? type;
        if (target.IsInstanceOfType(value))
            return value;
        if (target.IsEnum)
            return value is string name ? Enum.Parse(target, name) : Enum.ToObject(target, value);
        if (target == typeof(Guid))
            return Guid.Parse(Convert.ToString(value, CultureInfo.InvariantCulture)!);

        return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
    }
}
