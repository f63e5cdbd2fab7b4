using System.Reflection;

namespace Briraria.Platform.Storage.Extensions;

public static class TypeExtensions
{
    /// <summary>
    /// Whether a variable of the type can hold null (a reference type or a Nullable&lt;T&gt;).
    /// </summary>
    public static bool AllowsNull(this Type type) => !type.IsValueType || Nullable.GetUnderlyingType(type) != null;

    /// <summary>
    /// The type itself if it can hold null, otherwise Nullable&lt;type&gt;.
    /// </summary>
    public static Type EnsureNullable(this Type type) =>
        type.AllowsNull() ? type : typeof(Nullable<>).MakeGenericType(type);

    /// <summary>
    /// The public instance property of that name, also searched in the interfaces an interface inherits;
    /// throws if there is none.
    /// </summary>
    public static PropertyInfo GetRequiredProperty(this Type type, string name) =>
        type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance)
        ?? (type.IsInterface
            ? type.GetInterfaces().Select(i => i.GetProperty(name, BindingFlags.Public | BindingFlags.Instance)).FirstOrDefault(p => p != null)
            : null)
        ?? throw new MissingMemberException(type.FullName, name);
}
