/*
 * Offset paging that jumps to the page containing a row found by primary key. CalculateOffsetAsync
 * must run before ApplyPaging, because it replaces Offset. The row number is computed under the
 * same inversion as the sorting.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Briraria.Platform.GraphQL.Services.ResolveFieldContexts;
using Briraria.Platform.Storage;

namespace Briraria.Platform.GraphQL.Services.Queries.QueryStrategies;

public class RowNumberPagedConnectionStrategy<TEntity> : PagedConnectionStrategy<TEntity>
    where TEntity : class, IKeyedEntity
{
    private BaseResolveConnectionContext _context;

    public RowNumberPagedConnectionStrategy(PagedResolveConnectionContext context) : base(context)
    {
        _context = context;
    }

    public override async Task CalculateOffsetAsync(IQueryable<TEntity> query)
    {
        var rowNumber = await query.GetRowNumberByPKAsync(ServiceProvider, _context, OrderBy, InvertSorting);
        if (rowNumber is not null)
        {
            // Whole pages before the row. Example: with a page size of 10, row 25 gives (24)/10 =
            // 2 and offset 20, so the page holds rows 21–30. Row 10 gives offset 0.
            var page = (int)(rowNumber - 1) / PageSize;
            Offset = page * PageSize;
        }
        else
        {
            throw new InvalidOperationException("Item not exists: " + string.Join(", ",
                _context.Pk.Select(x => $"{x.Key}:{x.Value}")));
        }
    }
}
