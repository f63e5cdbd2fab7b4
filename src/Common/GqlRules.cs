/*
 * Builds every schema type, field and interface name from entity, property or type names plus
 * fixed suffixes, so the schema builder and its clients agree on one naming scheme. Most methods
 * are plain concatenations with no state. Mutation input and payload names start from the
 * GqlFieldNames result passed through ToFLUC, so a change there renames the matching input and
 * payload types too. GetTargetSetName is the only method that validates its input, and it throws
 * BuildSchemaException when the name it would use is empty.
 */
using Briraria.Platform.GraphQL.Exceptions;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters;
using Briraria.Platform.GraphQL.TypeAdapters.PropertyInfos;
using GraphQL.Types;
using GraphQLParser;

namespace Briraria.Platform.GraphQL.Services.Common;

/// <summary>
/// Соглашения по наименованию имен полей и типов схемы.
/// Наименования меняем как согласуем с фронтом.
/// </summary>
public static class GqlRules
{
    /// <summary>
    /// Префикс для зарезервированных слов схемы: Query и Mutation
    /// </summary>
    public const string SafePrefix = "_";

    /// <summary>
    /// Constant interpolation with SafePrefix yields "_Query" and "_Mutation", so the root type
    /// names cannot clash with an entity named Query or Mutation.
    /// </summary>
    public const string Query = $"{SafePrefix}Query";
    public const string Mutation = $"{SafePrefix}Mutation";
    public const string IMutationPayload = nameof(IMutationPayload);
    /// <summary>
    /// These suffixes are inserted between the entity name and "Connection" by the two
    /// connection-name methods below.
    /// </summary>
    public const string CursoredTypeSuffix = "Cursored";
    public const string PagedTypeSuffix = "Paged";

    public const string CursoredFieldEnding = "Cr";
    public const string PagedFieldEnding = "Pg";

    /// <summary>
    /// Нижний регистр определяет аргументы мутации.<br/>
    /// Суффикс Input является обязательным, иначе вылетит эксепшн.
    /// </summary>
    public const string Input = nameof(Input);

    public const string PayloadTypeEnding = "Payload";

    /// <summary>
    /// The polymorphic container names join these parts in the order PolymorphicData, Container,
    /// Input.
    /// </summary>
    public const string Data = nameof(Data);
    public const string PolymorphicData = nameof(PolymorphicData);
    public const string Polymorphic = nameof(Polymorphic);
    public const string Container = nameof(Container);

    /// <summary>
    /// Префикс для свойства, которое мутирует ФК.
    /// </summary>
    public const string UpdateFieldPrefix = "UpdateField";

    /// <summary>
    /// Create and Mutate are the leading words of the polymorphic container input names.
    /// </summary>
    public const string Create = nameof(Create);
    public const string Update = nameof(Update);
    public const string Mutate = nameof(Mutate);
    public const string Delete = nameof(Delete);

    /// <summary>
    /// For example, "Order" gives "IOrder", while FinalInterfaceName gives "_IOrder".
    /// </summary>
    public static string InterfaceName(string entityOrExtensionName) => "I" + entityOrExtensionName;

    public static string FinalInterfaceName(string entityName) => "_I" + entityName;

    /// <summary>
    /// An owner named "Order" with a property named "Items" gives "IOrderItemsPolymorphic".
    /// </summary>
    public static string PolymorphicInterfaceName(EntityManyToAnyInfo property) =>
        "I" + property.Owner.Name + property.Name + Polymorphic;

    /// <summary>
    /// The wide class uses the entity name unchanged.
    /// </summary>
    public static string GetWideClassGqlName(string entityName)
    {
        return entityName;
    }

    /// <summary>
    /// WideClass завершается именем Cursored.
    /// </summary>
    public static string GetCursoredConnectionTypeName(string entityName)
    {
        // For example, "Order" becomes "OrderCursoredConnection".
        return entityName + CursoredTypeSuffix + "Connection";
    }

    /// <summary>
    /// WideClass завершается именем Paged.
    /// </summary>
    public static string GetPagedConnectionTypeName(string entityName)
    {
        // For example, "Order" becomes "OrderPagedConnection".
        return entityName + PagedTypeSuffix + "Connection";
    }

    public static string ToGqlFieldName(this string propertyName)
    {
        return propertyName.ToFLLC();
    }

    public static string OrderItemInputTypeName(this IGqlInterfacedTypeAdapter entity)
    {
        return entity.Name + "OrderItemInput";
    }

    /// <summary>
    /// Возвращает название операций простого набора
    /// </summary>
    public static string GetSimpleOperationSetName(Type type, bool supportsFullText, bool isFTGroup)
    {
        // The "FT" suffix is added only when full text is supported and the set is not an FT
        // group. A type named "Foo" gives "FooFT" for (true, false) and "Foo" for every other
        // combination.
        return supportsFullText && !isFTGroup ? type.Name + "FT" : type.Name;
    }

    /// <summary>
    /// Возвращает название типа graphql для установки значений в сущности
    /// </summary>
    public static string GetTargetSetName(IGraphType innerPropGT)
    {
        // A NonNullGraphType takes its name from ResolvedType, so the nullable and non-null forms
        // of one type share a single TargetSetInput name.
        if (innerPropGT is NonNullGraphType nonNullGraphType)
        {
            if (!nonNullGraphType.ResolvedType.Name.HasValue())
                throw new BuildSchemaException("Имя типа graphql ResolvedType пусто.");
            return nonNullGraphType.ResolvedType.Name + "TargetSetInput";
        }

        // Both branches throw BuildSchemaException when HasValue reports no name, instead of
        // producing a bare "TargetSetInput".
        if (!innerPropGT.Name.HasValue()) throw new BuildSchemaException("Имя типа graphql пусто.");
        return innerPropGT.Name + "TargetSetInput";
    }

    /// <summary>
    /// Возвращает тип graphql для Many2One и One2One полей
    /// </summary>
    public static string GetXToOneOperationSetName(this IGqlInterfacedTypeAdapter type)
    {
        return type.Name + "XToOneOperationSet";
    }

    /// <summary>
    /// Возвращает тип graphql для One2Many и Many2Many полей
    /// </summary>
    public static string GetCollectionOperationSetName(this IGqlInterfacedTypeAdapter type)
    {
        return type.Name + "CollectionOperationSet";
    }

    public static string GetEnumOperationSetName(string enumName, bool nullable)
    {
        // Enum "Status" gives "StatusNullableOperationSetInput" when nullable is true and
        // "StatusOperationSetInput" when it is false.
        return $"{enumName}{(nullable ? "Nullable" : "")}OperationSetInput";
    }

    public static string FilterInputTypeName(this IGqlInterfacedTypeAdapter entity)
    {
        return entity.Name + "QueryFilterInput";
    }

    public static string CountInputTypeName(this IGqlInterfacedTypeAdapter entity)
    {
        return entity.Name + "CountInput";
    }

    public static string CreateEntityDataInputTypeName(IGqlInterfacedTypeAdapter entity)
    {
        // The name follows whatever GqlFieldNames.CreateEntity returns, after ToFLUC, with
        // "DataInput" appended.
        return GqlFieldNames.CreateEntity(entity).ToFLUC() + "DataInput";
    }

    public static string UpdateEntityDataInputTypeName(IGqlInterfacedTypeAdapter entity)
    {
        return GqlFieldNames.UpdateEntity(entity).ToFLUC() + "DataInput";
    }

    public static string PKInputTypeName(IGqlInterfacedTypeAdapter entity)
    {
        // ToFLUC is applied to the whole concatenated name, not only to the entity name.
        return (entity.Name + "PrimaryKeyInput").ToFLUC();
    }

    public static string CreateEntityDataContainerInputTypeName(GqlEntityAdapter entity,
        EntityBasePropertyInfo propertyInfo)
    {
        return GqlFieldNames.CreateEntity(entity, propertyInfo).ToFLUC() + "DataContainerInput";
    }

    public static string MutateEntityDataContainerInputTypeName(GqlEntityAdapter entity,
        EntityBasePropertyInfo propertyInfo)
    {
        return GqlFieldNames.MutateEntity(entity, propertyInfo).ToFLUC() + "DataContainerInput";
    }

    public static string CreatePolymorphicDataContainerInputTypeName(this EntityManyToAnyInfo property)
    {
        // An owner named "Order" with a property named "Items" gives
        // "CreateOrderItemsPolymorphicDataContainerInput". The Mutate variant below differs only
        // in its first word.
        return $"{Create}{property.Owner.Name}{property.Name}{PolymorphicData}{Container}{Input}";
    }

    public static string MutatePolymorphicDataContainerInputTypeName(this EntityManyToAnyInfo property)
    {
        return $"{Mutate}{property.Owner.Name}{property.Name}{PolymorphicData}{Container}{Input}";
    }

    public static string CreateEntityArgumentInputTypeName(GqlEntityAdapter entity)
    {
        // The argument and payload names for one operation share the same GqlFieldNames base and
        // differ only by the Input or Payload suffix.
        return GqlFieldNames.CreateEntity(entity).ToFLUC() + Input;
    }

    public static string UpdateEntityArgumentInputTypeName(GqlEntityAdapter entity)
    {
        return GqlFieldNames.UpdateEntity(entity).ToFLUC() + Input;
    }

    public static string DeleteEntityArgumentInputTypeName(GqlEntityAdapter entity)
    {
        return GqlFieldNames.DeleteEntity(entity).ToFLUC() + Input;
    }

    public static string CreateEntityPayloadTypeName(GqlEntityAdapter entity)
    {
        return GqlFieldNames.CreateEntity(entity).ToFLUC() + PayloadTypeEnding;
    }

    public static string UpdateEntityPayloadTypeName(GqlEntityAdapter entity)
    {
        return GqlFieldNames.UpdateEntity(entity).ToFLUC() + PayloadTypeEnding;
    }

    public static string DeleteEntityPayloadTypeName(GqlEntityAdapter entity)
    {
        return GqlFieldNames.DeleteEntity(entity).ToFLUC() + PayloadTypeEnding;
    }

    public static IGraphType GetClientMutationIdType()
    {
        // Returns a new StringGraphType instance on every call.
        return new StringGraphType();
    }
}
