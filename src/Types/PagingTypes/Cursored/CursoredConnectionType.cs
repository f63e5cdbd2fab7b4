/*
 * Cursor-paged edge and connection graph types. The edge is named after the entity with
 * "CursoredEdge" appended. The connection takes its name from GqlRules, builds its own new edge
 * type, and formats its description with the node type name.
 */
using System.Linq.Expressions;

using GraphQL.Types;

using Briraria.Platform.GraphQL.Services.Common;
using Briraria.Platform.GraphQL.Services.Properties;
using Briraria.Platform.GraphQL.Services.Extensions;

namespace Briraria.Platform.GraphQL.Services.Types.PagingTypes.Cursored;

public class CursoredEdgeType: PlatformEdgeType
{
    public CursoredEdgeType(string entityName, IGraphType nodeType)
        :base(entityName, nodeType, "Cursored",  Resources.CursoredEdgeType)
    {
    }
}

public class CursoredConnectionType : PlatformConnectionType
{
    public CursoredConnectionType(string entityName, IGraphType nodeType, CursoredPageInfoType pageInfoType)
     :base(nodeType, GqlRules.GetCursoredConnectionTypeName(entityName), new CursoredEdgeType(entityName, nodeType), pageInfoType, 
         Resources.CursoredConnectionType.F(nodeType.Name))
    {
    }
}
