/*
 * Keyset paging over a connection. The after or before values taken from the context become
 * SortValues. ApplySorting adds includes, a where clause past those values, and the ordering,
 * which is inverted when paging backward. ApplyPaging then takes one page. Each row's cursor
 * encodes its sort values, read either from the loaded entity or from a full-text hit. Page info
 * depends on whether a full page came back and whether a cursor was given.
 */
using System.Linq;
using Briraria.Platform.GraphQL.Services.CursorConverters;
using Briraria.Platform.GraphQL.Services.Ordering;
using Briraria.Platform.GraphQL.Services.ResolveFieldContexts;
using Briraria.Platform.GraphQL.Services.Types.PagingTypes.DataObjects;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.Extensions;
using Briraria.Platform.Storage.FullText;

namespace Briraria.Platform.GraphQL.Services.Queries.QueryStrategies;

public class CursoredConnectionStrategy<TEntity> : ConnectionQueryStrategy<TEntity>
    where TEntity : class, IKeyedEntity
{
    private readonly CursoredResolveConnectionContext _context;

    public CursoredConnectionStrategy(CursoredResolveConnectionContext context) : base(context)
    {
        _context = context;
        // After values win when both are present. If neither is non-empty, ShouldSearchAfter stays
        // unset and no where clause is added, which yields the first page.
        SetSortValues(context);
    }

    public override bool InvertSorting => !_context.IsForwardDirection;
    private OpaqueCursorConverter CursorConverter => (OpaqueCursorConverter)_context.CursorConverter;

    public override IQueryable<T> ApplySorting<T>(IQueryable<T> query)
    {
        // Filtering on nested sort paths and the cursors of the page's rows need the related
        // entities loaded, so the includes are added before the where clause.
        query = OrderBy.IncludeUsedEntities(query);
        if (ShouldSearchAfter.HasValue)
        {
            // How nulls compare depends on the database provider, so the comparisons place null
            // values where that provider sorts them.
            var isNullConsideredLowestValue = _context.BaseContext.Db.GetDbProviderType().IsNullConsideredLowestValue();
            query = ShouldSearchAfter.Value
                ? OrderBy.AddWhereAfter(query, SortValues, isNullConsideredLowestValue)
                : OrderBy.AddWhereBefore(query, SortValues, isNullConsideredLowestValue);
        }

        return OrderBy.AddOrderBy(query, InvertSorting);
    }

    public override IQueryable<T> ApplyPaging<T>(IQueryable<T> query)
    {
        return query.Take(PageSize);
    }

    protected override void SetPageInfo<T>(PlatformConnection<T> platformConnection)
    {
        // A full page means more rows may follow. For example, with a page size of 10, ten edges
        // set hasMore to true.
        var hasMore = platformConnection.Edges.Count == PageSize;
        var shouldSearchAfter = ShouldSearchAfter.HasValue;

        platformConnection.PageInfo = new PlatformPageInfo()
        {
            StartCursor = platformConnection.Edges.FirstOrDefault()?.Cursor,
            EndCursor = platformConnection.Edges.LastOrDefault()?.Cursor,
            HasNextPage = InvertSorting ? shouldSearchAfter : hasMore,
            HasPreviousPage = InvertSorting ? hasMore : shouldSearchAfter
        };
    }

    protected override string GetCursor<T>(T entity, int rowIndex)
    {
        return CursorConverter.ToCursor(OrderBy.GetValues(entity));
    }

    protected override string GetCursor(FullTextResultHit resultHit, int rowIndex)
    {
        return CursorConverter.ToCursor(resultHit.SortValues);
    }

    private void SetSortValues(CursoredResolveConnectionContext context)
    {
        var afterValues = context.AfterValues;
        var beforeValues = context.BeforeValues;

        if (afterValues is { Length: > 0 })
        {
            SortValues = afterValues;
            ShouldSearchAfter = true;
        }
        else if (beforeValues is { Length: > 0 })
        {
            SortValues = beforeValues;
            ShouldSearchAfter = false;
        }
    }
}
