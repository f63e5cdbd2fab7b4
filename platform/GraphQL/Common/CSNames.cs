using Briraria.Platform.GraphQL.Mutations;
using Briraria.Platform.GraphQL.TypeAdapters;
using Briraria.Platform.GraphQL.TypeAdapters.Interfaces;
using Briraria.Platform.GraphQL.TypeAdapters.PropertyInfos;

namespace Briraria.Platform.GraphQL.Common;

/// <summary>
/// Names of the per-model C# types and members that the library looks up in the model's
/// assemblies. Names without a namespace are looked up in the namespace of the mapped type.
/// </summary>
public static class CSNames
{
    /// <summary>
    /// Public static field of an order item class: Func&lt;OrderItem[]&gt; giving the primary key sort terms.
    /// </summary>
    public const string OrderItem_OrderByDefaultItems = "OrderByDefaultItems";

    /// <summary>
    /// Order → IOrder.
    /// </summary>
    public static string GetCSInterfaceName(string name) => "I" + name;

    /// <summary>
    /// Shop.Order → Shop._OrderQueryFilter.
    /// </summary>
    public static string FilterClassFullName(ITypeWithPropertiesAdapter type) => $"{type.Namespace}._{type.Name}QueryFilter";

    /// <summary>
    /// Shop.Order → Shop._OrderOrderItem.
    /// </summary>
    public static string OrderItemClassFullName(ITypeWithPropertiesAdapter type) => $"{type.Namespace}._{type.Name}OrderItem";

    /// <summary>
    /// Order → _MutateOrderArgument: the argument class of createOrder and updateOrder.
    /// </summary>
    public static string MutateEntityArgumentTypeName(EntityAdapter entity) => $"_Mutate{entity.Name}Argument";

    /// <summary>
    /// Order → _DeleteOrderArgument.
    /// </summary>
    public static string DeleteEntityArgumentTypeName(EntityAdapter entity) => $"_Delete{entity.Name}Argument";

    /// <summary>
    /// Order → _OrderLinkedEntitiesResolvers: the resolvers of the links declared on Order.
    /// </summary>
    public static string GetLinkedEntitiesResolversClassName(string typeName) => $"_{typeName}LinkedEntitiesResolvers";

    /// <summary>
    /// The property of a data container class that holds one action on one entity:
    /// (Order, Create) → CreateOrder, and likewise UpdateOrder, AttachOrder, DeleteOrder.
    /// </summary>
    public static string MutationEntityContainer_EntityDataProperty(EntityAdapter entity, MutationActionType action) => action switch
    {
        MutationActionType.Create => "Create",
        MutationActionType.Update => "Update",
        MutationActionType.Attach => "Attach",
        MutationActionType.Delete => "Delete",
        _ => throw new ArgumentOutOfRangeException(nameof(action), action, null),
    } + entity.Name;

    /// <summary>
    /// Targets → TargetsPolymorphicCollection.
    /// </summary>
    public static string MutationEntityData_LinkedPolymorphicCollection_PropertyName(string entityPropertyName) =>
        entityPropertyName + "PolymorphicCollection";
}

/// <summary>
/// Names of the public static resolver methods.
/// </summary>
public static class CSMethodNames
{
    /// <summary>
    /// Order → ResolveOrderByPK, in {ns}._EntityByPKResolvers.
    /// </summary>
    public static string ResolveEntityByPK(EntityAdapter entity) => $"Resolve{entity.Name}ByPK";

    /// <summary>
    /// Plural name Orders → ResolveOrders, in {ns}._EntityListResolvers (entities and saved queries).
    /// </summary>
    public static string ResolveEntities(TypeWithPropertiesAdapter type) => $"Resolve{type.PluralName}";

    /// <summary>
    /// Plural name Orders → ResolveOrdersConnection.
    /// </summary>
    public static string ResolveEntitiesConnection(TypeWithPropertiesAdapter type) => $"Resolve{type.PluralName}Connection";

    /// <summary>
    /// Property Lines → ResolveLines, in the linked entities resolvers class of the declaring type.
    /// </summary>
    public static string ResolveLinkedEntity(EntityBasePropertyInfo property) => $"Resolve{property.Name}";

    /// <summary>
    /// Property Lines → ResolveLinesConnection.
    /// </summary>
    public static string ResolveLinkedEntitiesConnection(EntityBasePropertyInfo property) => $"Resolve{property.Name}Connection";
}
