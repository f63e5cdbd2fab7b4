using System.Collections;
using System.Linq.Expressions;
using System.Reflection;
using GraphQL.Types;
using Briraria.Platform.GraphQL.Common;
using Briraria.Platform.GraphQL.Exceptions; 
using Briraria.Platform.GraphQL.Extensions;
using Briraria.Platform.GraphQL.TypeAdapters.Interfaces;
using Briraria.Platform.GraphQL.Services.Common;
using Briraria.Platform.GraphQL.Services.CustomResolving;
using Briraria.Platform.GraphQL.Services.Properties;
using Briraria.Platform.GraphQL.Connections;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters;
using Briraria.Platform.GraphQL.Services.ResolveFieldContexts;
using Briraria.Platform.GraphQL.Services.Extensions;
using Briraria.Platform.GraphQL.Services.Types;
using Briraria.Platform.GraphQL.Services.Types.Scalars;
using GraphQL;
   
namespace Briraria.Platform.GraphQL.Services.SchemaBuilders;

/// <summary>
/// Builds the Query root fields for custom query methods, plus fields attached to the interface and
/// wide types of an entity when a method takes an entity argument.
/// </summary>
public class CustomQueryGTBuilder:CustomGTBuilder
{
    /// <inheritdoc/>
    protected override IObjectGraphType BaseGraphType => QueryGT;

    public IObjectGraphType QueryGT => Schema.Query;

    // Constructors

    public CustomQueryGTBuilder(BrirariaSchema schema, List<GqlEntityAdapter> allEntities, Assembly resolversAssembly): base(schema, allEntities, resolversAssembly) { }

    // Methods

    private (IGraphType, GqlEntityAdapter) GetArgumentGqlType(System.Type type, MethodInfo methodForErrorInfo)
    {
        // Resolution order matters: scalar, then entity, then enumerable, then schema mapping,
        // then a generated input type; the first non-null result wins.
        IGraphType argGt = null;
        GqlEntityAdapter entity = null;

        if((argGt = GetScalarArgumentGT(type)) != null)
        {
        }
        else if((entity = GetEntity(type, false)) != null)
        {
            // The entity is returned alongside the type so callers can treat this parameter as the
            // field's source entity rather than a query argument.
            argGt = GetFinalInterfaceGraphType(entity);
        }

        if(argGt == null && typeof(IEnumerable).IsAssignableFrom(type))
        {
            // Inner type will have it's own sub arguments
            var elementType = type.GetArrayOrEnumerableElementType();
            // A collection of entities is reported as the single entity type with that entity, so
            // it counts toward the one-entity-argument limit like a plain entity.
            if((entity = GetEntity(elementType, false)) != null)
            {
                return (GetFinalInterfaceGraphType(entity), entity);
            }

            // Non-entity element types are resolved recursively, so nested collections become
            // nested non-null lists.
            argGt = new ListGraphType(
            new NonNullGraphType(GetArgumentGqlType(elementType, methodForErrorInfo).Item1));
        }

        // A non-configured class also can be used as arguments or return values. Auto-mapping by GraphQL.NET by names and types of properties equivalence will be made

        if(argGt == null)
        {
            // First GetMappingType() since e.Ant. IDictionary will be mapped to custom argument class if we have IDictionary argument
            argGt = Schema.GetMappingType(type, true);
        }

        if(argGt == null)
        {
            // Anonymous types can occur as Expression<Func<param>> types. GraphQLType will be created if arg type is class or array/collection of classes
            argGt = GetComplexInputType(type); // Returns also a wrapping ListGraphType if type is an array or collection of classes
        }

        if(argGt == null)
        {
            // Reached only when every mapping step yields null for the type.
            throw new CustomCodeException(Resources.CustomMethodArgumentTypeNotSupported.F(type, methodForErrorInfo.DeclaringType.Name, methodForErrorInfo.Name));
        }

        return (argGt, entity);
    }

    /// <summary>
    /// Returns the field for a custom query method with its non-entity arguments and the entity argument if the method has one
    /// </summary>
    /// <param name="apiInfo"></param>
    /// <param name="returnGqlType"></param>
    /// <returns>3 items:
    /// field: the field with its arguments
    /// paramEntity: the entity of the entity argument or null
    /// sourceArgName: the name of the entity argument or null
    /// </returns>
    private (FieldType field, GqlEntityAdapter paramEntity, string sourceArgName) GetGeneralField(MethodApiInfo apiInfo, IGraphType returnGqlType)
    {
        var method = apiInfo.Method;

        // Carries the method info so later lookups can recover the source method from the field.
        var field = new BrirariaFieldType(apiInfo);
        field.ResolvedType = returnGqlType;
        field.Name = apiInfo.FieldName;

        // Get entity arguments in standard way. It is important because Internal QueryGT resolver reads argument values from them

        var queryArgs = new List<QueryArgument>(); // We have to distinguish explicit arguments and patching batched query variavles from _context. So we use explicit argument list

        // Entity type acceptable only for one argument

        int entityArgCount = 0;
        GqlEntityAdapter paramEntity = null;
        string sourceArgName = null;

        // Technical parameters are excluded here, so they never become GraphQL arguments.
        foreach(var param in method.GetParameters().Where(p=>!MethodArgument.IsTechnical(p)).ToArray())
        {
            var (argGqlType, paramGqlEntityAdapter) = GetArgumentGqlType(param.ParameterType, method);
            // An entity parameter is not added as an argument; the field is instead attached to
            // that entity's types and the value comes from the parent object.
            if(paramGqlEntityAdapter != null)
            {
                ++entityArgCount;
                paramEntity = paramGqlEntityAdapter;
                sourceArgName = param.Name;
            }
            else
            {
                var queryArg = new QueryArgument(argGqlType) { Name = GqlRules.ToGqlFieldName(param.Name) };
                queryArgs.Add(queryArg);
            }
        }

        // With more than one entity parameter the source object would be ambiguous, so the build
        // fails.
        if(entityArgCount > 1)
        {
            throw new CustomCodeException(Resources.CustomMethodAllowsOnly1Entity);
        }

        field.Arguments = new QueryArguments(queryArgs);

        field.Description = apiInfo.Description;

        return (field, paramEntity, sourceArgName);
    }

    private (FieldType field, GqlEntityAdapter paramEntity, string sourceArgName) GetQueryableField(MethodApiInfo apiInfo, IGraphType returnGqlType, GqlEntityAdapter returnEntity, ConnectionTypeEnum connectionType)
    {
        var method = apiInfo.Method;

        // A plain FieldType is used here, unlike GetGeneralField, so connection fields do not
        // carry the method info.
        var field = new FieldType();
        field.ResolvedType = returnGqlType;
        // Name the same as ListGraphQL with "Cr" or "Pg" suffix
        var suffix = connectionType == ConnectionTypeEnum.Paged ? "Pg" : "Cr";
        // For example, a method field "orders" yields "ordersPg" for paged and "ordersCr" for
        // cursored connections.
        field.Name = apiInfo.FieldName + suffix;

        // Get entity arguments in standard way. It is important because Internal QueryGT resolver reads argument values from them

        var queryArgs = new List<QueryArgument>(); // We have to distinguish explicit arguments and patching batched query variavles from _context. So we use explicit argument list

        // Entity type acceptable only for one argument

        int entityArgCount = 0;
        GqlEntityAdapter paramEntity = null;
        string sourceArgName = null;

        foreach(var param in method.GetParameters().Where(p=>!MethodArgument.IsTechnical(p)).ToArray())
        {
            var (argGqlType, paramGqlEntityAdapter) = GetArgumentGqlType(param.ParameterType, method);
            if(paramGqlEntityAdapter != null)
            {
                ++entityArgCount;
                paramEntity = paramGqlEntityAdapter;
                sourceArgName = param.Name;
            }
            else
            {
                var queryArg = new QueryArgument(argGqlType) { Name = GqlRules.ToGqlFieldName(param.Name) };
                queryArgs.Add(queryArg);
            }
        }

        if(entityArgCount > 1)
        {
            // Same rule as GetGeneralField, but raised as a schema build error rather than a
            // custom code error.
            throw new BuildSchemaException(Resources.CustomMethodAllowsOnly1Entity);
        }

        if(connectionType == ConnectionTypeEnum.Paged)
        {
            // Connection arguments are appended after the method's own arguments.
            ConnectionArgumentsBuilder.AddPagedArguments(queryArgs, returnEntity, ResolversAssembly);
        }
        else
        {
            ConnectionArgumentsBuilder.AddCursoredArguments(queryArgs, returnEntity, ResolversAssembly);
        }

        field.Arguments = new QueryArguments(queryArgs);

        field.Description = apiInfo.Description;
        // An empty description gets no separator, so it becomes just the connection text.
        if(field.Description.HasValue())
        {
            if(!field.Description.EndsWith("."))
            {
                field.Description += ".";
            }
            field.Description += " "; // Simply Concatenation can merge end of Description and start of connection description
        }

        if(connectionType == ConnectionTypeEnum.Paged)
        {
            field.Description += Resources.ConnectionPagedFieldOnCustomQuery;
        }
        else
        {
            field.Description += Resources.ConnectionCursoredFieldOnCustomQuery;
        }
        return (field, paramEntity, sourceArgName);
    }

    private void AddListField<TEntity>(MethodApiInfo apiInfo, GqlEntityAdapter returnGqlEntity)
    {
        var returnGqlType = new ListGraphType(
        new NonNullGraphType(GetFinalInterfaceGraphType(returnGqlEntity)));

        var genInfo = GetGeneralField(apiInfo, returnGqlType);
        var field = genInfo.field;
        var paramEntity = genInfo.paramEntity;
        var paramName = genInfo.sourceArgName;
        // The order item class is looked up by name in the resolvers assembly; the result is null
        // if that class is absent.
        var orderItemType = ResolversAssembly.GetType(CSNames.OrderItemClassFullName(returnGqlEntity.Entity));

        // Resolvers and adding fields. The field with different arguments is placed in interface also 
        if(paramEntity == null)
        {
            field.Resolver = CustomQueryResolvers.CreateResolverToReturnList<TEntity>(apiInfo, orderItemType, paramName);

            AddFieldIfNotExists(field, apiInfo);
        }
        else
        {
            // The interface copy has no resolver; a fresh field instance with a resolver is built
            // for the wide types so the two are not shared.
            AddFieldToCurrentAndDerivedInterfaceGTs(paramEntity, field);

            field = GetGeneralField(apiInfo, returnGqlType).field;
            field.Resolver = CustomQueryResolvers.CreateResolverToReturnList<TEntity>(apiInfo, orderItemType, paramName);

            AddFieldToCurrentAndDerivedWideGTs(paramEntity, field);
        }
    }

    // No order arguments for an enumerable
    private void AddSimpleListField<TEntity>(MethodApiInfo apiInfo, GqlEntityAdapter returnGqlEntity)
    {
        var returnGqlType = new ListGraphType(
        new NonNullGraphType(GetFinalInterfaceGraphType(returnGqlEntity)));

        var genInfo = GetGeneralField(apiInfo, returnGqlType);
        var field = genInfo.field;
        var paramEntity = genInfo.paramEntity;
        var paramName = genInfo.sourceArgName;

        if(paramEntity == null)
        {
            field.Resolver = CustomQueryResolvers.CreateResolverToReturnSimpleList<TEntity>(apiInfo, paramName);

            AddFieldIfNotExists(field, apiInfo);
        }
        else
        {
            AddFieldToCurrentAndDerivedInterfaceGTs(paramEntity, field);

            field = GetGeneralField(apiInfo, returnGqlType).field;
            field.Resolver = CustomQueryResolvers.CreateResolverToReturnSimpleList<TEntity>(apiInfo, paramName);

            AddFieldToCurrentAndDerivedWideGTs(paramEntity, field);
        }
    }

    private void AddFieldToCurrentAndDerivedWideGTs(GqlTypeWithPropertiesAdapter type, FieldType field)
    {
        // The flag passed as true includes the type itself along with its derived types.
        foreach(var gt in type.GetDerivedTypesFlat(true))
        {
            // Include into wide GTs also for sharing saame schema between Data and Edit APIs
            gt.WideClassGT.AddField(field);
        }
    }

    private void AddFieldToCurrentAndDerivedInterfaceGTs(GqlTypeWithPropertiesAdapter type, FieldType field)
    {
        // and now finally we can add fields
        foreach(var gt in type.GetDerivedTypesFlat(true))
        {
            GetFinalInterfaceGraphType(gt).AddField(field);
        }
    }

    private void AddBatchingType<TKey, TEntity>(MethodApiInfo apiInfo)
    {
        var returnGqlType = GetReturnGqlType(typeof(TEntity), apiInfo.Method);

        var genInfo = GetGeneralField(apiInfo, returnGqlType);
        var field = genInfo.field;
        var paramEntity = genInfo.paramEntity;
        string paramName = genInfo.sourceArgName;
        // Batching methods are expected to take an entity argument; this path does not handle a
        // null paramEntity.
        AddFieldToCurrentAndDerivedInterfaceGTs(paramEntity, field);

        field = GetGeneralField(apiInfo, returnGqlType).field;
        field.Resolver = CustomQueryResolvers.CreateResolverToReturnBatching<TKey, TEntity>(apiInfo, paramName);

        AddFieldToCurrentAndDerivedWideGTs(paramEntity, field);
    }

    private void AddBatchingCollectionType<TKey, TEntity>(MethodApiInfo apiInfo)
    {
        var returnEntity = GetEntity(typeof(TEntity), true);
        var returnGqlType = new ListGraphType(
        new NonNullGraphType(GetFinalInterfaceGraphType(returnEntity)));

        var genInfo = GetGeneralField(apiInfo, returnGqlType);
        var field = genInfo.field;
        var paramEntity = genInfo.paramEntity;
        string paramName = genInfo.sourceArgName;
        AddFieldToCurrentAndDerivedInterfaceGTs(paramEntity, field);

        field = GetGeneralField(apiInfo, returnGqlType).field;
        field.Resolver = CustomQueryResolvers.CreateResolverToReturnBatchingCollection<TKey, TEntity>(apiInfo, paramName);

        AddFieldToCurrentAndDerivedWideGTs(paramEntity, field);
    }

    /// <summary>
    /// Just one type can be returned by custom query since otherwise we cannot determine a returning Gt in ListGT<GT>()
    /// </summary>
    /// <param name="apiInfo"></param>
    protected override void AddVoidMethod(MethodApiInfo apiInfo)
    {
        // Query fields must return a value, so void methods are rejected while the schema is
        // built.
        throw new BuildSchemaException(Resources.CustomQueryCannotBeVoid.F(apiInfo.Method.Name));
    }

    /// <summary>
    /// Briraria distincts entities and data objects in a different manner
    /// </summary>
    protected override void AddGeneralMethodTyped<TEntity>(MethodApiInfo apiInfo)
    {
        var returnGqlType = GetReturnGqlType(typeof(TEntity), apiInfo.Method);

        var genInfo = GetGeneralField(apiInfo, returnGqlType);
        var field = genInfo.field;
        var paramEntity = genInfo.paramEntity;
        var paramName = genInfo.sourceArgName;

        if(paramEntity == null)
        {
            field.Resolver = CustomQueryResolvers.CreateResolverToReturnObject<TEntity>(apiInfo, null);

            AddFieldIfNotExists(field, apiInfo);
        }
        else
        {
            AddFieldToCurrentAndDerivedInterfaceGTs(paramEntity, field);

            field = GetGeneralField(apiInfo, returnGqlType).field;
            field.Resolver = CustomQueryResolvers.CreateResolverToReturnObject<TEntity>(apiInfo, paramName);

            AddFieldToCurrentAndDerivedWideGTs(paramEntity, field);
        }
    }

    /// <summary>
    /// Briraria distincts entities and data objects in a different manner
    /// </summary>
    protected override void AddQueryableMethodTyped<TEntity>(MethodApiInfo apiInfo)
    {
        // ListGT<GT>() should be resolved first since it is a basic schema GT for client that can't support connctions

        var returnEntity = GetEntity(typeof(TEntity), true);

        // The plain list field is added before the connection fields, so clients without
        // connection support still get a field.
        AddListField<TEntity>(apiInfo, returnEntity);

        var queryConnCtx = CreateConnectionContextArgs(typeof(TEntity));

        foreach(var connectionType in ConnectionTypeEnumManager.GetValues())
        {
            var returnConnGqlType = returnEntity.GetConnectionGT(connectionType);
            if(returnConnGqlType == null)
            {
                // A null connection type means this connection kind is disabled for the entity.
                continue; // Denied by settings
            }
            var genInfo = GetQueryableField(apiInfo, returnConnGqlType, returnEntity, connectionType);
            var field = genInfo.field;
            var paramEntity = genInfo.paramEntity;
            string paramName = genInfo.sourceArgName;

            if(paramEntity == null)
            {
                field.Resolver = CustomQueryResolvers.CreateConnectionResolver<TEntity>(apiInfo, queryConnCtx, connectionType, null);

                AddFieldIfNotExists(field, apiInfo);
            }
            else
            {
                // Unlike the list fields, the same field instance is shared by interface and wide
                // types, so both end up with the resolver set on the next line.
                AddFieldToCurrentAndDerivedInterfaceGTs(paramEntity, field);
                field.Resolver = CustomQueryResolvers.CreateConnectionResolver<TEntity>(apiInfo, queryConnCtx, connectionType, paramName);
                AddFieldToCurrentAndDerivedWideGTs(paramEntity, field);
            }
        }
    }

    /// <summary>
    /// Briraria distincts entities and data objects in a different manner
    /// </summary>
    protected override void AddEnumerableMethodTyped<TEntity>(MethodApiInfo apiInfo)
    {
        // No connection fields supported since a generic IEnumerable<TEntity> has no GT for TEntity
        // The same as in AddListField() but with another method to create resoler

        var returnEntity = GetEntity(typeof(TEntity), true);

        AddSimpleListField<TEntity>(apiInfo, returnEntity);
    }

    /// <summary>
    /// Create a batched dictionary or a collection <see cref="FieldType"/> GT type, used to build a <see cref="QueryGT"/> GT
    /// </summary>
    protected override void AddBatchingField(MethodApiInfo apiInfo)
    {
        // Assumes a return type shaped as Task<X<TKey, TEntity>>, for example Task<Dictionary<int,
        // Order>> gives TKey int and TEntity Order.
        var keyType        = apiInfo.Method.ReturnType.GetGenericArguments()[0].GetGenericArguments()[0];
        var entityType     = apiInfo.Method.ReturnType.GetGenericArguments()[0].GetGenericArguments()[1];
        string createBatchMethod;
        if(apiInfo.Method.ReturnType.IsTaskDictionary())
        {
            createBatchMethod = nameof(AddBatchingType);
        }
        else
        {
            createBatchMethod = nameof(AddBatchingCollectionType);
        }

        // The generic helpers are private, so lookup needs NonPublic | Instance; renaming them
        // breaks the nameof-based lookup only if the nameof is not updated too.
        MethodInfo createBatchingMethodGen = GetType().GetMethod(createBatchMethod, BindingFlags.NonPublic | BindingFlags.Instance).MakeGenericMethod(keyType, entityType);
        createBatchingMethodGen.Invoke(this, new[] { apiInfo });
    }
}
