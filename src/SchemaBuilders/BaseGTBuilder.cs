/*
 * Builds the parts that GraphQL schema types share, for use by derived builders. Custom arguments
 * are filtered by owner interface name and field name, then attached to fields as input-typed
 * query arguments. Field resolvers find a public static method by reflection when the schema is
 * built and call it on each request with a fresh ResolverArgs. Paged or cursored connection fields
 * and list fields for linked entities get descriptions from per-entity resource managers. All
 * builds read the Schema, Registry and CustomArguments taken from BaseGTBuilderArgs. Interface and
 * input types are looked up by name in the schema's additional type instances, so they must be
 * added there before fields that refer to them are built.
 */
using System.Dynamic;
using System.Reflection;
using Briraria.Platform.GraphQL.Connections;
using Briraria.Platform.GraphQL.Exceptions;
using Briraria.Platform.GraphQL.Services.Common;
using Briraria.Platform.GraphQL.Services.CustomArgumentResolving;
using Briraria.Platform.GraphQL.Services.Extensions;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo.Abstractions;
using Briraria.Platform.GraphQL.Services.Properties;
using Briraria.Platform.GraphQL.Services.Resolvers;
using Briraria.Platform.GraphQL.TypeAdapters;
using Briraria.Platform.GraphQL.TypeAdapters.PropertyInfos;
using GraphQL;
using GraphQL.Resolvers;
using GraphQL.Types;

namespace Briraria.Platform.GraphQL.Services.SchemaBuilders;

/// <summary>
/// Holds the schema, registry and argument lists for one schema build and offers the field,
/// argument and resolver steps that concrete builders combine.
/// </summary>
public class BaseGTBuilder
{
    public BrirariaSchema Schema { get; set; }
    public GqlTypesRegistry Registry { get; set; }
    public List<CustomArgumentInfo> CustomArguments { get; set; }
    public Assembly ResolversAssembly { get; }
    public Dictionary<string, Assembly> DataContextInterfaceAssemblies { get; set; }
    /// <summary>
    /// Returns the resource manager used for field descriptions of an adapter and may return null
    /// when no resource type is found for it.
    /// </summary>
    protected Func<GqlBaseAdapter, System.Resources.ResourceManager> GetResourceManager { get; }

    public BaseGTBuilder(BaseGTBuilderArgs args)
    {
        Schema = args.Schema;
        Registry = args.Registry;
        CustomArguments = args.AllCustomArguments;
        ResolversAssembly = args.ResolversAssembly;
        DataContextInterfaceAssemblies = args.DataContextInterfaceAssemblies;
        GetResourceManager = args.GetResourceManager;
    }

    /// <summary>
    /// Only public static methods qualify, which is why resolvers are invoked with a null target. A
    /// missing method stops the schema build instead of failing later at query time.
    /// </summary>
    private MethodInfo FindRequiredResolverMethod(Type resolverType, string methodName)
    {
        var resolverMethod = resolverType.GetMethod(methodName, BindingFlags.Public | BindingFlags.Static);
        if (resolverMethod == null)
        {
            throw new BuildSchemaException(Resources.ResolverMethodNotFound.F(methodName));
        }

        return resolverMethod;
    }

    protected List<CustomArgumentInfo> GetCustomArgumentForField(FieldType field, IEnumerable<string> ownersGqlInterfaceNames)
    {
        // Returns null rather than an empty list when no custom arguments were supplied, and
        // AddCustomArgumentsToField accepts that. An argument applies only when both its owner and
        // this field's name match, for example owner "IOrder" with "items" in its Fields.
        return CustomArguments?
            .Where(a => ownersGqlInterfaceNames.Contains(a.Owner) && a.Fields.Contains(field.Name))
            .ToList();
    }

    protected List<CustomArgumentInfo> GetCustomArgumentForField(FieldType field, IEnumerable<IGqlInterfacedTypePartAdapter> owners)
    {
       // Turns the owning adapters into their interface names, so an argument declared on any of
       // them applies.
       return GetCustomArgumentForField(field, owners.Select(t => t.GqlInterfaceName));
    }

    protected List<CustomArgumentInfo> GetCustomArgumentForField(FieldType field, string ownerName)
    {
        return GetCustomArgumentForField(field, new[] { ownerName });
    }

    protected void AddCustomArgumentsToField(IList<CustomArgumentInfo> argumentsInfo, FieldType field)
    {
        // The name is checked before the empty-list return, so a nameless field fails even when it
        // has no custom arguments.
        if (!field.Name.HasValue())
        {
            throw new ArgumentNullException("field.Name");
        }

        if (argumentsInfo == null || argumentsInfo.Count == 0)
        {
            return;
        }

        // Creates the argument collection only when it is missing, so arguments added earlier are
        // kept.
        field.Arguments ??= new QueryArguments();
        foreach (var argInfo in argumentsInfo)
        {
            // Converts the CLR argument type into the input graph type the schema maps it to.
            var inputArgumentType = Schema.GetMappingInputType(argInfo.ArgumentType);
            field.Arguments.Add(new QueryArgument(inputArgumentType) { Name = argInfo.Name, Description = argInfo.Description });
        }
    }

    protected FuncFieldResolver<object> GetResolver(Type resolverType, string resolverMethodName, List<CustomArgumentInfo> customArgumentsInfo)
    {
        // The method is resolved once here and captured by the delegate, so reflection lookup does
        // not run per request.
        var resolverMethod = FindRequiredResolverMethod(resolverType, resolverMethodName);
        return new FuncFieldResolver<object>(resolveContext =>
        {
            // Each resolution gets its own ResolverArgs, filled with the values of this field's
            // custom arguments before the method runs.
            var args = new ResolverArgs(resolveContext);
            args.AddCustomArgumentsValues(customArgumentsInfo);
            resolveContext.SaveMiddlewareContextIfNeed(args.BaseContext);

            // The resolver's own exceptions pass unwrapped, so that client errors reach the client.
            var result = resolverMethod.Invoke(null, BindingFlags.DoNotWrapExceptions, null, new object[] { args }, null);
            return result;
        });
    }

    protected FuncFieldResolver<object> GetConnectionResolver(Type resolverType, string resolverMethodName, ConnectionTypeEnum connectionType, List<CustomArgumentInfo> customArgumentsInfo)
    {
        var resolverMethod = FindRequiredResolverMethod(resolverType, resolverMethodName);
        return new FuncFieldResolver<object>(resolveContext =>
        {
            var args = new ResolverArgs(resolveContext);
            args.AddCustomArgumentsValues(customArgumentsInfo);
            resolveContext.SaveMiddlewareContextIfNeed(args.BaseContext);

            // The argument array must match a resolver signature of ResolverArgs followed by
            // ConnectionTypeEnum. The connection type is fixed when the field is built, not read
            // from the request.
            var result = resolverMethod.Invoke(null, BindingFlags.DoNotWrapExceptions, null, new object[] { args, connectionType }, null);
            return result;
        });
    }

    protected Type GetResolverType(IGqlRawTypeAndNamespace type, string resolverTypeName, Assembly resolversAssembly)
    {
        // Resolver types live in the entity's namespace, so namespace "Shop.Api" with
        // "OrderResolvers" looks for "Shop.Api.OrderResolvers". Assembly.GetType returns null when
        // nothing matches, which becomes a build exception below.
        var resolvers = resolversAssembly.GetType($"{type.Namespace}.{resolverTypeName}");
        if (resolvers == null)
        {
            throw new BuildSchemaException(Resources.ResolverNotFoundForEntity.F(resolverTypeName, type.RawTypeWithProperties.FullName));
        }

        return resolvers;
    }

    protected virtual void AddPKFieldsToGT(GqlEntityAdapter entity, ComplexGraphType<object> entityGT, bool? isPKNullable = null)
    {
        // Adds one field per primary key property, passing isPKNullable through unchanged, and
        // describes it from the entity's resource manager.
        foreach (var pk in entity.GqlPK.Properties)
        {
            entityGT
                .AddField(pk, isPKNullable)
                .AddDescription(GetResourceManager(entity), entity, pk);
        }
    }

    protected GqlEntityAdapter GetRequiredEntity(string entityName, string @namespace)
    {
        var fullName = MetadataNaming.GetTypeFullName(@namespace, entityName);

        // Checked first so an unknown entity gives a build exception naming the full type name,
        // not a bare KeyNotFoundException.
        if (!Registry.FullNameToGqlEntity.ContainsKey(fullName))
        {
            throw new BuildSchemaException(Resources.EntityNotFoundOrNotBuilt.F(fullName));
        }

        return Registry.FullNameToGqlEntity[fullName];
    }

    protected void AddCustomQueryArgs(List<CustomArgumentInfo> customArgumentInfos, string parentName, IEnumerable<(string, Type)> arguments)
    {
        // Appends to the caller's list. Parent "orders" and argument "status" give the user data
        // key "HqlQueryArgument.orders.status".
        foreach (var (name, type) in arguments)
        {
            customArgumentInfos.Add(new CustomArgumentInfo
            {
                Name = name,
                ArgumentType = type,
                UserDataKey = $"HqlQueryArgument.{parentName}.{name}"
            });
        }
    }

    /// <summary>
    /// The template has no name or resolver yet. Callers set those. Paged arguments come first,
    /// then the primary key argument.
    /// </summary>
    private FieldType CreatePagedConnectionFieldTemplate(IGqlEntityTypeAdapter entity)
    {
        var field = new FieldType();

        field.ResolvedType = entity.PagedConnectionGT;
        List<QueryArgument> arguments = new();
        ConnectionArgumentsBuilder.AddPagedArguments(arguments, entity, ResolversAssembly);
        ConnectionArgumentsBuilder.AddPKArgument(arguments, entity);
        field.Arguments = new QueryArguments(arguments);
        // GetFinalInterfaceGT returns null when the entity's final interface type is not yet in
        // the schema, so it must be registered before this template is built.
        field.Description = Resources.ConnectionPagedField.F(GetFinalInterfaceGT(entity).Name);
        return field;
    }

    private FieldType CreateCursoredConnectionFieldTemplate(IGqlEntityTypeAdapter entity)
    {
        var field = new FieldType();

        field.ResolvedType = entity.CursoredConnectionGT;
        List<QueryArgument> arguments = new();
        ConnectionArgumentsBuilder.AddCursoredArguments(arguments, entity, ResolversAssembly);
        ConnectionArgumentsBuilder.AddPKArgument(arguments, entity);
        field.Arguments = new QueryArguments(arguments);
        field.Description = Resources.ConnectionCursoredField.F(GetFinalInterfaceGT(entity).Name);
        return field;
    }

    public FieldType CreateConnectionFieldTemplate(IGqlEntityTypeAdapter entity, ConnectionTypeEnum connectionType)
    {
        // Any value other than Paged produces a cursored connection field.
        return connectionType == ConnectionTypeEnum.Paged ? CreatePagedConnectionFieldTemplate(entity) : CreateCursoredConnectionFieldTemplate(entity);
    }

    [Obsolete("Метод устарел. Используйте AddConnectionField(GqlBaseAdapter, ConnectionTypeEnum, IComplexGraphType, GqlEntityAdapter, IGqlBasePropertyAdapter<EntityBasePropertyInfo>)")]
    public FieldType AddConnectionField(GqlBaseAdapter owner, ConnectionTypeEnum connectionType, IComplexGraphType whereToAdd,
        GqlEntityAdapter linkedEntity, EntityBasePropertyInfo propInfo)
    {
        // Takes the raw property info, whereas the overload below takes a property adapter and
        // reads BasePropertyInfo from it for naming.
        var field = CreateConnectionFieldTemplate(linkedEntity, connectionType);
        // The field name depends on both the property and the connection type, so paged and
        // cursored fields for one property get distinct names.
        field.Name = GqlFieldNames.GetLinkedEntitiesConnection(propInfo, connectionType);
        field.Description = owner.GetFieldDescription(GetResourceManager(linkedEntity), propInfo, field.Description);
        return whereToAdd.AddField(field);
    }

    [Obsolete("Метод устарел. Используйте AddListField(GqlBaseAdapter,IComplexGraphType, GqlEntityAdapter, GqlBasePropertyAdapter<EntityBasePropertyInfo>)")]
    public FieldType AddListField(GqlBaseAdapter owner, IComplexGraphType whereToAdd, GqlEntityAdapter linkedEntity, EntityBasePropertyInfo propInfo)
    {
        // Items are non-null entries typed by the linked entity's final interface, and the field
        // takes the property's own name.
        var field = whereToAdd.AddField(new ListGraphType(new NonNullGraphType(GetFinalInterfaceGT(linkedEntity))), propInfo.Name);
        field.Description =
            owner.GetFieldDescription(GetResourceManager(linkedEntity), propInfo,
                $@"{Resources.FullListPrefix.TrimEnd()} {GetFinalInterfaceGT(linkedEntity).Name}.");
        return field;
    }

    public FieldType AddConnectionField(GqlBaseAdapter owner, ConnectionTypeEnum connectionType, IComplexGraphType whereToAdd,
        GqlEntityAdapter linkedEntity, IGqlBasePropertyAdapter<EntityBasePropertyInfo> propInfo)
    {
        var field = CreateConnectionFieldTemplate(linkedEntity, connectionType);
        // The owner may replace the template description with one from the linked entity's
        // resource manager.
        field.Name = GqlFieldNames.GetLinkedEntitiesConnection(propInfo.BasePropertyInfo, connectionType);
        field.Description = owner.GetFieldDescription(GetResourceManager(linkedEntity), propInfo, field.Description);
        return whereToAdd.AddField(field);
    }

    public FieldType AddListField(GqlBaseAdapter owner, IComplexGraphType whereToAdd, GqlEntityAdapter linkedEntity, IGqlBasePropertyAdapter<EntityBasePropertyInfo> propInfo)
    {
        var field = whereToAdd.AddField(new ListGraphType(new NonNullGraphType(GetFinalInterfaceGT(linkedEntity))), propInfo.Name);
        field.Description =
            owner.GetFieldDescription(GetResourceManager(linkedEntity), propInfo,
                $@"{Resources.FullListPrefix.F(GetFinalInterfaceGT(linkedEntity).Name)}.");
        return field;
    }

    protected IInterfaceGraphType GetInterfaceGT(IGqlInterfacedTypePartAdapter entity)
    {
        // API query adapters are resolved to their underlying entity adapter, so their fields use
        // the entity's interface type.
        var entityAdapter = entity is GqlApiQueryAdapter apiQuery ? apiQuery.GqlEntityAdapter : entity;
        // Returns null when no interface with that name has been added to the schema.
        return Schema.AdditionalTypeInstances
            .OfType<IInterfaceGraphType>()
            .FirstOrDefault(g => g.Name == entityAdapter.GqlInterfaceName);

    }

    protected IInterfaceGraphType GetFinalInterfaceGT(IGqlInterfacedTypePartAdapter entity)
    {
        var entityAdapter = entity is GqlApiQueryAdapter apiQuery ? apiQuery.GqlEntityAdapter : entity;
        return Schema.AdditionalTypeInstances
            .OfType<IInterfaceGraphType>()
            .FirstOrDefault(g => g.Name == entityAdapter.GqlFinalInterfaceName);
    }

    protected IComplexGraphType GetInputGT(string name)
    {
        // Matches any complex graph type by name. TryGetInputGT narrows the match to input object
        // types.
        return Schema.AdditionalTypeInstances
            .OfType<IComplexGraphType>()
            .FirstOrDefault(g => g.Name == name);
    }

    protected bool TryGetInputGT(string name, out InputObjectGraphType graphType)
    {
        // Takes the first input object type with the name, and the return value reports whether
        // one was found.
        graphType = Schema.AdditionalTypeInstances
            .OfType<InputObjectGraphType>()
            .FirstOrDefault(g => g.Name == name);
        return graphType != null;
    }
}
