/*
 * Type tests for mapping CLR types onto GraphQL types: a flags enum becomes a list of non-null
 * BrirariaEnumerationGraphType values for that enum, and JoinResult<,> is recognized by its open
 * generic definition.
 */
using Briraria.Platform.GraphQL.Services.Types.Scalars;
using Briraria.Platform.Storage;
using GraphQL.Types;

namespace Briraria.Platform.GraphQL.Services.Extensions;

internal static class TypeExtensions
{
    public static bool IsEnumFlag(this Type type) => type.IsEnum && type.IsDefined(typeof(FlagsAttribute), false);

    /// <summary>
    /// A flags enum is shown as the list of its set values.
    /// </summary>
    public static Type MakeEnumFlagGraphType(this Type type) =>
        typeof(ListGraphType<>).MakeGenericType(
            typeof(NonNullGraphType<>).MakeGenericType(typeof(BrirariaEnumerationGraphType<>).MakeGenericType(type)));

    /// <summary>
    /// IsGenericType is tested first because GetGenericTypeDefinition throws on a non-generic type.
    /// </summary>
    public static bool IsJoinResult(this Type type) =>
        type.IsGenericType && type.GetGenericTypeDefinition() == typeof(JoinResult<,>);
}
