/*
 * Invariant-culture formatting and first-letter case helpers, declared in namespace System so they
 * are in scope wherever System is imported; ToFLLC and ToFLUC only forward to the long-named
 * methods.
 */
using System.Globalization;

namespace System;

public static class StringExtenions
{
    public static string F(this string format, params object?[] args) => string.Format(CultureInfo.InvariantCulture, format, args);

    public static bool HasValue(this string? value) => !string.IsNullOrEmpty(value);

    /// <summary>
    /// Only the first character changes, e.g. "OrderDate" becomes "orderDate"; an empty string is
    /// returned as is, and null throws on Length.
    /// </summary>
    public static string ToFirstLetterLowerCase(this string value) =>
        value.Length == 0 ? value : char.ToLowerInvariant(value[0]) + value[1..];

    public static string ToFirstLetterUpperCase(this string value) =>
        value.Length == 0 ? value : char.ToUpperInvariant(value[0]) + value[1..];

    public static string ToFLLC(this string value) => value.ToFirstLetterLowerCase();

    public static string ToFLUC(this string value) => value.ToFirstLetterUpperCase();
}

public static class TypeExtensions
{
    /// <summary>
    /// True only for Nullable&lt;T&gt; value types, never for reference types such as string.
    /// </summary>
    public static bool IsNullable(this Type type) => Nullable.GetUnderlyingType(type) != null;

    public static Type UnwrapNullableType(this Type type) => Nullable.GetUnderlyingType(type) ?? type;
}
