/*
 * Offset paging over a connection: sort the rows, skip Offset, and take one page. When the last
 * records are requested, the order is inverted and the offset from the context is ignored, so the
 * page is read from the end. Cursors encode the offset and the row index, not sort values.
 */
using System.Linq;
using Briraria.Platform.GraphQL.Services.CursorConverters;
using Briraria.Platform.GraphQL.Services.ResolveFieldContexts;
using Briraria.Platform.GraphQL.Services.Types.PagingTypes.DataObjects;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.FullText;

namespace Briraria.Platform.GraphQL.Services.Queries.QueryStrategies;

public class PagedConnectionStrategy<TEntity> : ConnectionQueryStrategy<TEntity>
    where TEntity : class, IKeyedEntity
{
    private readonly PagedResolveConnectionContext _context;
    protected int Offset;
    private TransparentCursorConverter CursorConverter => (TransparentCursorConverter)_context.CursorConverter;

    public PagedConnectionStrategy(PagedResolveConnectionContext context) : base(context)
    {
        _context = context;
        // A null offset counts as 0.
        Offset = !_context.LastRecordsRequested ? _context.Offset ?? 0 : 0;
    }

    public override bool InvertSorting => _context.LastRecordsRequested;


    public override IQueryable<T> ApplySorting<T>(IQueryable<T> query)
    {
        return OrderBy.AddOrderBy(query, InvertSorting);
    }

    public override IQueryable<T> ApplyPaging<T>(IQueryable<T> query)
    {
        return query.Skip(Offset).Take(PageSize);
    }

    protected override void SetPageInfo<T>(PlatformConnection<T> platformConnection)
    {
        var hasMore = platformConnection.Edges.Count == PageSize;

        // An inverted query reads from the end, so it never reports a next page. A forward query
        // reports a previous page when it skipped rows.
        var hasNextPage = !InvertSorting && hasMore;
        var hasPreviousPage = InvertSorting ? hasMore : (Offset > 0);

        platformConnection.PageInfo = new PlatformPageInfo()
        {
            StartCursor = platformConnection.Edges.FirstOrDefault()?.Cursor,
            EndCursor = platformConnection.Edges.LastOrDefault()?.Cursor,
            HasNextPage = hasNextPage,
            HasPreviousPage = hasPreviousPage
        };
    }

    protected override string GetCursor<T>(T entity, int rowIndex)
    {
        return CursorConverter.ToCursor(Offset, rowIndex);
    }

    protected override string GetCursor(FullTextResultHit resultHit, int rowIndex)
    {
        return CursorConverter.ToCursor(Offset, rowIndex);
    }
}
