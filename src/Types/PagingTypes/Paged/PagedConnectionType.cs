/*
 * Page-numbered edge and connection graph types. The edge is named after the entity with
 * "PagedEdge" appended. The connection name comes from GqlRules, and its description is formatted
 * with the node type name.
 */
using GraphQL.Types;

using Briraria.Platform.GraphQL.Services.Common;
using Briraria.Platform.GraphQL.Services.Properties;

namespace Briraria.Platform.GraphQL.Services.Types.PagingTypes.Paged;

public class PagedEdgeType : PlatformEdgeType
{
    public PagedEdgeType(string entityName, IGraphType nodeType)
        : base(entityName, nodeType, "Paged", Resources.PagedEdgeType)
    {
    }
}

public class PagedConnectionType : PlatformConnectionType
{
    public PagedConnectionType(string entityName, IGraphType nodeType, PagedPageInfoType pageInfoType)
     : base(nodeType, GqlRules.GetPagedConnectionTypeName(entityName), new PagedEdgeType(entityName, nodeType), pageInfoType,
         Resources.PagedConnectionType.F(nodeType.Name))
    {
    }
}
