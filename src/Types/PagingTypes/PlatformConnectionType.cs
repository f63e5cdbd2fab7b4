/*
 * Abstract GraphQL object types shared by both paging styles. The edge type exposes a non-null
 * cursor, the node and the full-text hit. The page info type exposes the next and previous page
 * flags, the boundary cursors and the missing-rows flag. The connection type exposes counts,
 * edges, page info and a flat items list, all built from the graph types passed in, so subclasses
 * only supply names and descriptions.
 */
using System;
using System.Linq.Expressions;

using GraphQL;
using GraphQL.Types;

using Briraria.Platform.Storage.Filters.Attributes;

using Briraria.Platform.GraphQL.Services.Common;
using Briraria.Platform.GraphQL.Services.Properties;
using Briraria.Platform.GraphQL.Services.Extensions;
using Briraria.Platform.GraphQL.Services.Types.Scalars;

namespace Briraria.Platform.GraphQL.Services.Types.PagingTypes;

public abstract class PlatformEdgeType : ObjectGraphType
{
    protected PlatformEdgeType(string entityName, IGraphType nodeType, string nameSuffix, string cursorDescription)
    {
        // Example: entity "Order" with suffix "Cursored" gives "OrderCursoredEdge".
        Name = entityName + nameSuffix + 
            "Edge";
        Description = Resources.ConnectionEdge.F(nodeType.Name);

        Field<NonNullGraphType<StringGraphType>>("cursor")
            .Description(cursorDescription);

        // The node field uses the given graph type instance through ResolvedType rather than a CLR
        // type, and it is nullable.
        this.AddField(new FieldType()
            {
                ResolvedType = nodeType,
                Name = "node",
                Description = Resources.ConnectionEdgeNode,
            });

        // Unlike node, the full-text hit is referenced by CLR type and is nullable.
        this.AddField(new FieldType()
        {
            Name = GqlFieldNames.Edge_FullTextHit,
            Description = Resources.FullTextHit,
            Type = typeof(FullTextHitType),
        });
    }
}

public abstract class PlatformPageInfoType : ObjectGraphType
{
    protected PlatformPageInfoType(string typeName)
    {
        Name = typeName;
        Description = Resources.ConnectionPageInfoType;

        // Both page flags are non-null Booleans, while the cursors and the missing-rows flag may
        // be null.
        Field<NonNullGraphType<BooleanGraphType>>(GqlFieldNames.PageInfo_HasNextPage)
            .Description(Resources.ConnectionHasNextPage);

        Field<NonNullGraphType<BooleanGraphType>>(GqlFieldNames.PageInfo_HasPreviousPage)
            .Description(Resources.ConnectionHasPreviousPage);

        Field<StringGraphType>(GqlFieldNames.PageInfo_StartCursor)
            .Description(Resources.ConnectionStartCursor);

        Field<StringGraphType>(GqlFieldNames.PageInfo_EndCursor)
            .Description(Resources.ConnectionEndCursor);

        Field<BooleanGraphType>(GqlFieldNames.CursoredPageInfo_SomeRelevantRowsMayBeMissing)
            .Description(Resources.PageInfoSomeRowsMissing);
    }
}

public abstract class PlatformConnectionType : ObjectGraphType
{
    /// <summary>
    /// These properties hold the edge and page info types passed to the constructor; the edges and
    /// pageInfo fields below use the same instances.
    /// </summary>
    public PlatformEdgeType EdgeType { get; set; }
    public PlatformPageInfoType PageInfoType { get; set; }

    protected PlatformConnectionType(IGraphType nodeType, string name, PlatformEdgeType edgeType, PlatformPageInfoType pageInfoType, string description)
    {
        Name = name;
        Description = description;
        EdgeType = edgeType;
        PageInfoType = pageInfoType;

        Field<IntGraphType>(GqlFieldNames.ConnectionType_TotalCount)
            .Description(Resources.ConnectionTotalCount);

        Field<BrirariaEnumerationGraphType<PlatformRelationLoadedCountToTotal>>(GqlFieldNames.ConnectionType_RelationLoadedCountToTotal)
            .Description(Resources.ConnectionRelationLoadedCountToTotal);

        Field<BooleanGraphType>(GqlFieldNames.ConnectionType_Any)
            .Description(Resources.ConnectionAny);

        // Edges is a non-null list of non-null edges, so a result must always supply a list, even
        // an empty one.
        this.AddField(new FieldType()
        {
            Name = GqlFieldNames.ConnectionType_Edges,
            Description = Resources.ConnectionEdgesField,
            ResolvedType = new NonNullGraphType(new ListGraphType(new NonNullGraphType(edgeType))),
        });

        this.AddField(new FieldType()
        {
            Name = GqlFieldNames.ConnectionType_PageInfo,
            Description = Resources.ConnectionPageInfoField,
            ResolvedType = new NonNullGraphType(pageInfoType),
        });

        // Items exposes the nodes without edge wrappers and has the same non-null list shape as
        // edges.
        this.AddField(new FieldType()
        {
            Name = GqlFieldNames.ConnectionType_Items,
            Description = Resources.ConnectionItemsField,
            ResolvedType = new NonNullGraphType(new ListGraphType(new NonNullGraphType(nodeType))),
        });
    }
}
