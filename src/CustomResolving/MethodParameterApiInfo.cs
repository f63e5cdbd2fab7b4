/*
 * Wraps one parameter of an API method and searches its type, and recursively the types of its
 * class and interface properties, for query filter and order item types over entities. For each
 * one found, it finds the entity whose interface full name matches the generic argument and
 * resolves the generated filter or order item class by full name in the resolvers assembly. Each
 * found pair is recorded in MappedTypes. The visited list stops the walk on cycles and on repeated
 * types.
 */
using Briraria.Platform.GraphQL.Common;
using Briraria.Platform.GraphQL.Extensions;
using Briraria.Platform.GraphQL.Services.Common;
using Briraria.Platform.GraphQL.Services.Extensions;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters;
using Briraria.Platform.GraphQL.TypeAdapters.Interfaces;
using System.Reflection;

namespace Briraria.Platform.GraphQL.Services.CustomResolving;

public class MethodParameterApiInfo
{
    private List<GqlEntityAdapter> allEntities;
    private Assembly resolversAssembly;

    public ParameterInfo ParameterInfo { get; }
    public Type ParameterType => ParameterInfo.ParameterType;
    public string GqlName => ParameterInfo.Name.ToGqlFieldName();
    private List<Type> visitedTypes = [];

    /// <summary>
    /// Keys are the types found while walking the parameter, or the element type for an order item
    /// collection, and values are the resolved classes; TryAdd keeps the first mapping for a key.
    /// </summary>
    public Dictionary<Type, Type> MappedTypes { get; } = new Dictionary<Type, Type>();

    public MethodParameterApiInfo(
        ParameterInfo parameter,
        List<GqlEntityAdapter> allEntities,
        Assembly resolversAssembly)
    {
        this.allEntities = allEntities;
        this.resolversAssembly = resolversAssembly;
        ParameterInfo = parameter;
        SetMappedTypes(parameter.ParameterType);
    }

    #region logic
    private void SetMappedTypes(Type type)
    {
        if(visitedTypes.Contains(type))
            return;
        visitedTypes.Add(type);
        if (IsQueryFilterType(type, out var filterType))
        {
            MappedTypes.TryAdd(type, filterType);
        }
        else if (IsOrderItemType(type, out var orderType, out var elementType))
        {
            if (elementType == null)
                MappedTypes.TryAdd(type, orderType);
            else
                MappedTypes.TryAdd(elementType, orderType);
        }
        
        // Recursion follows every public property whose type is a class or interface, including
        // string, so properties of value types are never walked.
        foreach(var property in type.GetProperties().Where(p => p.PropertyType.IsInterface || p.PropertyType.IsClass))
        {
            SetMappedTypes(property.PropertyType);
        }
    }

    private bool IsQueryFilterType(Type type, out Type resultType)
    {
        if (type.IsQueryFilter())
        {
            // When no resolver class is found, false leaves the type unmapped, but its properties
            // are still walked.
            resultType = GetFilterType(type.GetGenericArguments()[0]);
            return resultType != null;
        }
        resultType = null!;
        return false;
    }

    private bool IsOrderItemType(Type type, out Type resultType, out Type elementType)
    {
        if (type.IsOrderItem())
        {
            resultType = GetOrderType(type.GetGenericArguments()[0]);
            elementType = null!;
            return resultType != null;
        }
        // For a collection of order items, the mapping key is the element order item type rather
        // than the collection type.
        if(type.IsOrderItemCollection())
        {
            (elementType, resultType) = GetOrderTypeFromCollectionType(type);
            return resultType != null;
        }
        elementType = null!;
        resultType = null!;
        return false;
    }

    private GqlEntityAdapter? GetEntity(Type entityInterfaceType)
    {
        // Matching compares full names, so the entity must describe the same namespace-qualified
        // interface; the first match wins and no match yields null.
        return allEntities.FirstOrDefault(e => e.Entity.CSInterfaceFullName == entityInterfaceType.FullName);
    }

    private Type? GetFilterType(Type entityInterfaceType)
    {
        var entity = GetEntity(entityInterfaceType);
        if (entity == null)
            return null;
        // Assembly.GetType returns null when no class has that name, which the callers treat as no
        // mapping.
        return resolversAssembly.GetType(CSNames.FilterClassFullName(entity.Entity));
    }
    
    private Type? GetOrderType(Type entityInterfaceType)
    {
        var entity = GetEntity(entityInterfaceType);
        if (entity == null)
            return null;
        return resolversAssembly.GetType(CSNames.OrderItemClassFullName(entity.Entity));
    }

    private (Type InputType, Type OrderType) GetOrderTypeFromCollectionType(Type parameterType)
    {
        // The order item type is the first type argument of a generic collection or the element
        // type of an array, and the entity interface is that item type's own first generic
        // argument.
        var inputType = parameterType.IsGenericType ? parameterType.GenericTypeArguments[0] : parameterType.GetElementType();
        // When neither applies, both results are null and IsOrderItemType reports no mapping.
        if (inputType == null)
            return (null, null)!;
        Type entityInterfaceType = inputType.GetGenericArguments()[0];
        return (inputType, GetOrderType(entityInterfaceType))!;
    }
    
    private Type? GetOrderTypeCollection(Type parameterType)
    {
        Type entityInterfaceType = null;
        if (parameterType.IsGenericType)
        {
            entityInterfaceType = parameterType.GenericTypeArguments[0].GenericTypeArguments[0];
        }
        else
        {
            entityInterfaceType = parameterType.GetElementType()!.GenericTypeArguments[0];
        }
        if (entityInterfaceType == null)
            return null;
        var orderType = GetOrderType(entityInterfaceType);
        if (orderType == null)
            return null;
        Type resultType;
        if(parameterType.IsGenericType)
            resultType = typeof(IEnumerable<>).MakeGenericType(orderType);
        else
            resultType = orderType.MakeArrayType();
        return resultType;
    }

    #endregion
}
