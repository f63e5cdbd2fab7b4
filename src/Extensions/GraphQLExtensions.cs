/*
 * Adds fields to GraphQL graph types, built either from entity property descriptions or from ready
 * graph types, and registers value conversions used when mapping dto values onto entities. The
 * public AddField overloads that take a property adapter turn an optional nullability flag into a
 * not-null flag. They then pick the output or input builder depending on whether the owner is an
 * input type. The builders add nothing and return null for properties not supported in the GraphQL
 * API. The overloads taking a graph type or a CLR type return null when that type is null.
 */
using System.Diagnostics.CodeAnalysis;
using Briraria.Platform.GraphQL.Services.Common;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo.Abstractions;
using Briraria.Platform.GraphQL.Services.Resolvers;
using Briraria.Platform.GraphQL.TypeAdapters;
using Briraria.Platform.GraphQL.TypeAdapters.PropertyInfos;
using GraphQL;
using GraphQL.Resolvers;
using GraphQL.Types;
using Microsoft.Extensions.Caching.Memory;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.Extensions;
using Briraria.Platform.Storage.Middleware;

namespace Briraria.Platform.GraphQL.Services.Extensions;

/// <summary>
/// Вспомогательные методы для работы с GraphQL-схемой.
/// </summary>
[SuppressMessage("Maintainability", "CA1510:Используйте ArgumentNullException.ThrowIfNull", Justification = "Для совместимости с .net 6")]
public static class GraphQLExtensions
{
    private static FieldType AddField(this IComplexGraphType ownerType, IGqlSimplePropertyAdapter<EntitySimplePropertyInfo> propInfo, bool notNull)
    {
        // Unsupported properties add no field and give null, which the public AddField overload
        // returns unchanged, so callers must check the result.
        if (!propInfo.IsSupportedInGraphQLAPI)
        {
            return null;
        }

        Type gqlType = propInfo.ToGqlType(notNull);
        FieldType fieldType = new()
        {
            Type = gqlType,
            Name = propInfo.Name.ToGqlFieldName(),
        };

        // A custom resolver is attached only when all three hold: the adapter is a
        // GqlSimplePropertyAdapter, its base property is an EntityHbmPropertyInfo, and that
        // property's enum adapter is a flags enum.
        if (propInfo is GqlSimplePropertyAdapter property
            && property.BasePropertyInfo is EntityHbmPropertyInfo entityProperty
            && entityProperty.EnumAdapter?.IsFlags == true)
        {
            // Closes EnumFlagResolver over the CLR enum behind the adapter; the cast throws
            // InvalidCastException if GqlEnum is not a GqlEnumAdapter.
            Type type = typeof(EnumFlagResolver<>).MakeGenericType(((GqlEnumAdapter)entityProperty.EnumAdapter.GqlEnum).BaseEnum);

            // The resolver is constructed with the entity property name, not the converted GraphQL
            // field name.
            fieldType.Resolver = (IFieldResolver)Activator.CreateInstance(type, [propInfo.Name]);
        }

        ownerType.AddField(fieldType);

        return fieldType;
    }

    [Obsolete("Метод устарел. Используйте AddInputField(this IComplexGraphType, IGqlSimplePropertyAdapter<EntitySimplePropertyInfo>,bool)")]
    private static FieldType AddInputField(this IComplexGraphType ownerType, EntitySimplePropertyInfo propInfo, bool notNull)
    {
        if (!propInfo.IsSupportedInGraphQLAPI)
        {
            return null;
        }

        // Unlike the adapter-based output builder, this path never attaches a flag enum resolver.
        Type gqlType = propInfo.ToGqlType(notNull);
        FieldType fieldType = new()
        {
            Type = gqlType,
            Name = propInfo.Name.ToGqlFieldName(),
        };

        ownerType.AddField(fieldType);

        return fieldType;
    }

    private static FieldType AddInputField(this IComplexGraphType ownerType, IGqlSimplePropertyAdapter<EntitySimplePropertyInfo> propInfo, bool notNull)
    {
        if (!propInfo.IsSupportedInGraphQLAPI)
        {
            return null;
        }

        // No resolver is set here, flag enums included.
        Type gqlType = propInfo.ToGqlType(notNull);
        FieldType fieldType = new()
        {
            Type = gqlType,
            Name = propInfo.Name.ToGqlFieldName(),
        };

        ownerType.AddField(fieldType);

        return fieldType;
    }

    [Obsolete("Метод устарел. Используйте AddField(this IComplexGraphType, IGraphType,IGqlBasePropertyAdapter<EntityBasePropertyInfo>, string)")]
    public static FieldType AddField(this IComplexGraphType ownerType, IGraphType type, EntityBasePropertyInfo propInfoToGetName, string description = null)
    {
        // Delegates to the name-based overload, so only the property's Name is taken from the
        // description.
        return AddField(ownerType, type, propInfoToGetName.Name, description);
    }

    public static FieldType AddField(this IComplexGraphType ownerType, IGraphType type, IGqlBasePropertyAdapter<EntityBasePropertyInfo> propInfoToGetName, string description = null)
    {
        return AddField(ownerType, type, propInfoToGetName.Name, description);
    }

    public static FieldType AddField(this IComplexGraphType ownerType, IGraphType type, string propertyName, string description = null)
    {
        if (type != null)
        {
            // ResolvedType takes the graph type instance directly, while the CLR-type overload
            // below sets Type, which the schema resolves to an instance later.
            FieldType fieldType = new()
            {
                ResolvedType = type,
                Name = propertyName.ToGqlFieldName(),
                Description = description,
            };

            ownerType.AddField(fieldType);

            return fieldType;
        }

        return null;
    }

    public static FieldType AddField(this IComplexGraphType ownerType, Type type, string propertyName, string description = null)
    {
        // A null type adds no field and returns null.
        if (type != null)
        {
            FieldType fieldType = new()
            {
                Type = type,
                Name = propertyName.ToGqlFieldName(),
                Description = description,
            };

            ownerType.AddField(fieldType);

            return fieldType;
        }

        return null;
    }

    [Obsolete("Метод устарел. Используйте AddField(this IComplexGraphType, IGqlSimplePropertyAdapter<EntitySimplePropertyInfo>,bool?)")]
    public static FieldType AddField(this IComplexGraphType ownerType, EntitySimplePropertyInfo propInfo, bool? isNullable = null)
    {
        // Always uses the obsolete input builder, even for output owners, so flag enums get no
        // resolver here. An explicit isNullable overrides the property's own nullability:
        // isNullable false gives notNull true, and with isNullable null an API-nullable property
        // gives notNull false.
        return AddInputField(ownerType, propInfo, isNullable.HasValue ? !isNullable.Value : !propInfo.IsApiNullable);
    }

    public static FieldType AddField(this IComplexGraphType ownerType, IGqlSimplePropertyAdapter<EntitySimplePropertyInfo> propInfo, bool? isNullable = null)
    {
        // Input owners use the input builder; output owners use the builder that may attach a flag
        // enum resolver. Nullability is derived the same way for both.
        return !ownerType.IsInputType()
            ? AddField(ownerType, propInfo, isNullable.HasValue ? !isNullable.Value : !propInfo.IsApiNullable)
            : AddInputField(ownerType, propInfo, isNullable.HasValue ? !isNullable.Value : !propInfo.IsApiNullable);
    }

    /// <summary>
    /// Добавить возможность преобразовать тип1 в тип2 при маппинге с dto на entity.
    /// </summary>
    /// <typeparam name="TSource">Тип 1.</typeparam>
    /// <typeparam name="TTarget">Тип 2.</typeparam>
    /// <param name="conversion">Преобразование.</param>
    public static void RegisterConversion<TSource, TTarget>(Func<TSource, TTarget> conversion)
    {
        // The wrapper casts the boxed value to TSource, so a value of another type throws
        // InvalidCastException when the conversion runs; a null conversion is passed on as null.
        ValueConverter.Register(
            typeof(TSource),
            typeof(TTarget),
            conversion == null ? null : new Func<object, object>(v => conversion((TSource)v)));
    }
}
