/*
 * Centralizes names used in the GraphQL schema, plus a small type-mapping record. GqlFieldNames
 * keeps literal field and argument names and derives entry-point and mutation field names from
 * entity adapters, composing a string from adapter properties and then passing it through
 * ToGqlFieldName or ToFLLC. GqlHbmTypeInfo pairs an HbmTypeInfo with its graph type and, when that
 * info carries an operation set type, builds the closed OperationSetGraphType for it.
 */
using Briraria.Platform.GraphQL.Common;
using Briraria.Platform.GraphQL.Connections;
using Briraria.Platform.GraphQL.Exceptions;
using Briraria.Platform.GraphQL.Extensions;
using Briraria.Platform.GraphQL.Mutations;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters;
using Briraria.Platform.GraphQL.TypeAdapters.PropertyInfos;
using Briraria.Platform.GraphQL.TypeAdapters.Interfaces;
using Briraria.Platform.Storage.Middleware;
using GraphQL;
using GraphQL.Builders;
using GraphQL.DataLoader;
using GraphQL.Execution;
using GraphQL.Types;
using Briraria.Platform.Storage;
using Briraria.Platform.GraphQL.Services.Extensions;

namespace Briraria.Platform.GraphQL.Services.Common;

/// <summary>
/// Static readonly names are computed once at type initialization, so the conversions they call run
/// a single time and every caller reads the same strings.
/// </summary>
public static class GqlFieldNames
{
    public const string FILTERED_COUNT_MATCHES = "matches";

    public const string FILTER_AND = "and";

    public const string FILTER_OR = "or";

    public const string FILTER = "filter";

    public const string ORDER_BY = "orderby";
    /// <summary>
    /// Unlike the neighbouring constants, this name starts with an underscore and is kept exactly
    /// as written.
    /// </summary>
    public const string FullTextScore = "_ftScore";
    
    /// <summary>
    /// Full entities as collection GraphQL entry point.
    /// </summary>
    /// <param name="entity"></param>
    /// <returns></returns>
    public static string GetEntities(IGqlEntityTypeAdapter entity) => (entity.PluralName ?? "").ToGqlFieldName();

    /// <summary>
    /// Cursored entities as collection GraphQL entry point.
    /// </summary>
    /// <param name="entity"></param>
    /// <returns></returns>
    public static string GetEntitiesCursored(IGqlEntityTypeAdapter entity) =>
        (entity.PluralName + GqlRules.CursoredFieldEnding).ToGqlFieldName();
    
    /// <summary>
    /// Paged entities as collection GraphQL entry point.
    /// </summary>
    /// <param name="entity"></param>
    /// <returns></returns>
    public static string GetEntitiesPaged(IGqlEntityTypeAdapter entity) => (entity.PluralName + GqlRules.PagedFieldEnding).ToGqlFieldName();
    
    /// <summary>
    /// Only Paged selects the paged name; any other ConnectionTypeEnum value falls back to the
    /// cursored name.
    /// </summary>
    public static string GetEntitiesConnection(IGqlEntityTypeAdapter entity, ConnectionTypeEnum connectionType)
    {
        return connectionType == ConnectionTypeEnum.Paged ? GetEntitiesPaged(entity) : GetEntitiesCursored(entity);
    }
    
    /// <summary>
    /// Cursor argument names, kept as plain literals rather than converted.
    /// </summary>
    public static readonly string Filter_After = "after";

    public static readonly string Filter_Before = "before";

    public static string GetLinkedEntitiesConnection(EntityBasePropertyInfo propInfo, ConnectionTypeEnum connectionType)
    {
        // Makes the same Paged-or-cursored choice as GetEntitiesConnection, but the prefix is the
        // linked property's name, so a linked collection field is named after the property rather
        // than after the related entity's plural name.
        return (connectionType == ConnectionTypeEnum.Paged ? propInfo.Name + GqlRules.PagedFieldEnding : propInfo.Name + GqlRules.CursoredFieldEnding).ToGqlFieldName(); 
    }

    /// <summary>
    /// For an entity whose Name is Order, the string before conversion is GetOrder; CreateEntity,
    /// UpdateEntity and DeleteEntity build their names the same way with Create, Update and Delete
    /// prefixes.
    /// </summary>
    public static string GetEntityByPK(IGqlInterfacedTypeAdapter entity) => ("Get" + entity.Name).ToGqlFieldName();

    public static string CreateEntity(IGqlInterfacedTypeAdapter entity) => ("Create" + entity.Name).ToGqlFieldName();

    /// <summary>
    /// Mutation field that add a new entity child to the node of the entity defined as parameter.
    /// </summary>
    /// <param name="entity"></param>
    /// <param name="propertyInfo"></param>
    /// <returns></returns>
    public static string CreateEntity(IGqlInterfacedTypeAdapter entity, EntityBasePropertyInfo propertyInfo) =>
        ($"{GqlRules.Create}{(propertyInfo is EntityManyToAnyInfo ? entity.Name : "")}{propertyInfo.Name}Of{propertyInfo.Owner.Name}").ToGqlFieldName();

    public static string UpdateEntity(IGqlInterfacedTypeAdapter entity) => ("Update" + entity.Name).ToGqlFieldName();

    /// <summary>
    /// Mutation field that update the entity node child of the defined as parameter.
    /// </summary>
    /// <param name="entity"></param>
    /// <param name="propertyInfo"></param>
    /// <returns></returns>
    public static string MutateEntity(IGqlInterfacedTypeAdapter entity, EntityBasePropertyInfo propertyInfo) =>
        ($"{GqlRules.Mutate}{(propertyInfo is EntityManyToAnyInfo ? entity.Name : "")}{propertyInfo.Name}Of{propertyInfo.Owner.Name}").ToGqlFieldName();

    public static string DeleteEntity(IGqlInterfacedTypeAdapter entity) => ("Delete" + entity.Name).ToGqlFieldName();

    public static readonly string PrimaryKeyInput = "pk";
    
    /// <summary>
    /// Connection, edge and page info names go through ToFLLC, while the mutation names further
    /// down go through ToGqlFieldName.
    /// </summary>
    public static readonly string ConnectionType_TotalCount = "TotalCount".ToFLLC();
    
    public static readonly string ConnectionType_RelationLoadedCountToTotal = "RelationLoadedCountToTotal".ToFLLC();
    
    public static readonly string ConnectionType_Any = "Any".ToFLLC();
    
    public static readonly string ConnectionType_Edges = "Edges".ToFLLC();
    
    public static readonly string ConnectionType_PageInfo = "PageInfo".ToFLLC();
    
    public static readonly string ConnectionType_Items = "Items".ToFLLC();

    public static readonly string Edge_FullTextHit = "FullTextHit".ToFLLC();
    
    
    public static readonly string FullTextHit_Highlights = "Highlights".ToFLLC();
    
    
    //GraphQL Connection Specification
    //https://relay.dev/graphql/connections.htm#sec-undefined.PageInfo.Fields
    public static readonly string PageInfo_HasNextPage = "HasNextPage".ToFLLC();

    public static readonly string PageInfo_HasPreviousPage = "HasPreviousPage".ToFLLC();

    public static readonly string PageInfo_StartCursor = "StartCursor".ToFLLC();

    public static readonly string PageInfo_EndCursor = "EndCursor".ToFLLC();
    
    //Extension to support identifing possible PageSizeExceeded fields
    public static readonly string CursoredPageInfo_SomeRelevantRowsMayBeMissing = "SomeRelevantRowsMayBeMissing".ToFLLC();

    /// <summary>
    /// The top-level mutation argument name is a plain literal; the names of its inner fields below
    /// are converted.
    /// </summary>
    public static readonly string MutationArgument = "input";

    public static readonly string MutationArgument_ClientId = "ClientMutationId".ToGqlFieldName();

    public static readonly string MutationArgument_DataProperty = "Data".ToGqlFieldName();

    public static readonly string MutationDeleteArgument_PK = "Pk".ToGqlFieldName();

    public static readonly string MutationDeleteArgument_PKs = "Pks".ToGqlFieldName();

    /// <summary>
    /// Payload names for data and client id are converted from the same literals as the input names
    /// above, so a client sees matching names on both sides.
    /// </summary>
    public static readonly string MutationPayload_DataProperty = "Data".ToGqlFieldName();
    public static readonly string MutationPayload_ClientId = "ClientMutationId".ToGqlFieldName();
    public static readonly string MutationPayload_Success = "Success".ToGqlFieldName();
    public static readonly string MutationPayload_Message = "Message".ToGqlFieldName();

    /// <summary>
    /// A more concise expression of the error <see cref="MutationPayload_Message"/>, normally defined in code.
    /// </summary>
    public static readonly string MutationPayload_MessageCode = "MessageCode".ToGqlFieldName();

    /// <summary>
    /// A raw message from the system, to be used by the client only in special situations.
    /// </summary>
    public static readonly string MutationPayload_SystemMessage = "SystemMessage".ToGqlFieldName();

    public static readonly string MutationPayload_MessageData = "MessageData".ToGqlFieldName();

    /// <summary>
    /// CSNames supplies the name of the entity data property in the entity's mutation container for
    /// the given action, and that name is then converted to a field name.
    /// </summary>
    public static string InputContainer_EntityData(GqlEntityAdapter entity, MutationActionType action) => Briraria.Platform.GraphQL.Common.CSNames
        .MutationEntityContainer_EntityDataProperty(entity.Entity, action).ToGqlFieldName();
}

/// <summary>
/// Couples a raw HbmTypeInfo with the graph type chosen for it and, optionally, with the graph type
/// for its operation set.
/// </summary>
public class GqlHbmTypeInfo
{
    public HbmTypeInfo RawInfo { get; set; }
    public Type GraphType { get; set; }
    public Type? OperationSetGT { get; set; }

    public GqlHbmTypeInfo(HbmTypeInfo rawInfo, Type graphType)
    {
        Init(rawInfo, graphType);

        // OperationSetGT stays null when there is no operation set type; if one exists but its
        // TypeIfStandard is null, construction throws a BuildSchemaException that names the CLR
        // type.
        if (rawInfo.OperationSetType != null)
            OperationSetGT = typeof(Types.AutoTypes.OperationSetGraphType<>).MakeGenericType(rawInfo.OperationSetType
                .TypeIfStandard ?? throw new BuildSchemaException(Properties.Resources.OperationSetTypeNotSet.F(rawInfo.CSType.Name)));
    }

    private void Init(HbmTypeInfo rawInfo, Type graphType)
    {
        GraphType = graphType;
        RawInfo = rawInfo;
    }
}
