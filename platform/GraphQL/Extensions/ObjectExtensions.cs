namespace Briraria.Platform.GraphQL.Extensions;

public static class ObjectExtensions
{
    /// <summary>
    /// The value as the given type: unchanged if it already is one (a derived or implementing type
    /// included), an enum from its name or number, otherwise by the conversions of GraphQL.NET.
    /// </summary>
    public static object? ConvertTo(this object? value, Type type)
    {
        if (value == null || type.IsInstanceOfType(value))
            return value;

        var target = Nullable.GetUnderlyingType(type) ?? type;
        if (target.IsEnum)
            return value is string name ? Enum.Parse(target, name, true) : Enum.ToObject(target, value);

        return global::GraphQL.ValueConverter.ConvertTo(value, target);
    }
}
