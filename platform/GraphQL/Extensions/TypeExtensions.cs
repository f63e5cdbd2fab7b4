using System.Collections;
using System.Reflection;

namespace Briraria.Platform.GraphQL.Extensions;

public static class TypeExtensions
{
    // The library's own interfaces that the model's filter and order item classes implement.
    private const string QueryFilterInterface = "Briraria.Platform.GraphQL.Services.Interfaces.IQueryFilter`1";
    private const string OrderItemInterface = "Briraria.Platform.GraphQL.Services.Interfaces.IOrderItem`1";

    /// <summary>
    /// A sequence other than a string.
    /// </summary>
    public static bool IsEnumerable(this Type type) => type != typeof(string) && typeof(IEnumerable).IsAssignableFrom(type);

    public static bool IsEnumerable(this TypeInfo type) => IsEnumerable(type.AsType());

    /// <summary>
    /// T of T[] or of a type implementing IEnumerable&lt;T&gt;; null otherwise.
    /// </summary>
    public static Type? GetArrayOrEnumerableElementType(this Type type)
    {
        if (type.IsArray)
            return type.GetElementType();

        var enumerable = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>)
            ? type
            : type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
        return enumerable?.GenericTypeArguments[0];
    }

    /// <summary>
    /// The first type argument of the type's first type argument: IOrder of Task&lt;IDictionary&lt;IOrder, X&gt;&gt;.
    /// </summary>
    public static Type GetInnerGenericFirstArgumentType(this Type type) => type.GenericTypeArguments[0].GenericTypeArguments[0];

    /// <summary>
    /// Task&lt;D&gt; where D is a dictionary (IDictionary&lt;K, V&gt; or a type implementing it).
    /// </summary>
    public static bool IsTaskDictionary(this Type type) =>
        IsTaskOf(type, out var result) && Implements(result, typeof(IDictionary<,>));

    /// <summary>
    /// Task&lt;L&gt; where L is a lookup (ILookup&lt;K, V&gt;) or a dictionary.
    /// </summary>
    public static bool IsTaskLookupOrDictionary(this Type type) =>
        IsTaskOf(type, out var result) && (Implements(result, typeof(ILookup<,>)) || Implements(result, typeof(IDictionary<,>)));

    /// <summary>
    /// IQueryFilter&lt;TEntity&gt;.
    /// </summary>
    public static bool IsQueryFilter(this Type type) => IsGenericOf(type, QueryFilterInterface);

    /// <summary>
    /// IOrderItem&lt;TEntity&gt;.
    /// </summary>
    public static bool IsOrderItem(this Type type) => IsGenericOf(type, OrderItemInterface);

    /// <summary>
    /// An array or a generic sequence of IOrderItem&lt;TEntity&gt;.
    /// </summary>
    public static bool IsOrderItemCollection(this Type type) =>
        type.IsEnumerable() && (type.IsArray ? type.GetElementType() : type.IsGenericType ? type.GenericTypeArguments[0] : null) is { } element
        && element.IsOrderItem();

    private static bool IsGenericOf(Type type, string genericDefinitionFullName) =>
        type.IsGenericType && type.GetGenericTypeDefinition().FullName == genericDefinitionFullName;

    private static bool IsTaskOf(Type type, out Type result)
    {
        result = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>) ? type.GenericTypeArguments[0] : null!;
        return result != null;
    }

    private static bool Implements(Type type, Type genericInterface) =>
        type.IsGenericType && type.GetGenericTypeDefinition() == genericInterface
        || type.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == genericInterface);
}
