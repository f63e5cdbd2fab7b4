/*
 * Result objects for paged queries: a connection holds counts, page info and edges. Each edge
 * pairs a node with its cursor and an optional full-text hit.
 */
using System.Linq;
using System.Collections.Generic;

namespace Briraria.Platform.GraphQL.Services.Types.PagingTypes.DataObjects;

public class PlatformConnection<TEntity>
{
    public int TotalCount { get; set; }
    public PlatformRelationLoadedCountToTotal RelationLoadedCountToTotal { get; set; }
    public bool Any { get; set; }
    public PlatformPageInfo PageInfo { get; set; }
    public List<PlatformEdge<TEntity>> Edges { get; set; }

    /// <summary>
    /// Items is rebuilt from Edges on every read and is null when Edges is null.
    /// </summary>
    public List<TEntity> Items => Edges?.Select(edge => edge.Node).ToList();
}

public class PlatformEdge<TEntity>
{
    public string Cursor { get; set; }
    public TEntity Node { get; set; }
    public FullTextHit FullTextHit { get; set; }

    public PlatformEdge() { }

    public PlatformEdge(TEntity node, string cursor)
    {
        Node = node;
        Cursor = cursor;
    }
}
