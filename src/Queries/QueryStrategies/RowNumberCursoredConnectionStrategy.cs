/*
 * Cursored paging that positions a page around a row found by primary key. CalculateOffsetAsync
 * gets the row's number under the current ordering, and ApplyPaging skips to the page that ends at
 * that row. ShouldSearchAfter is cleared so no keyset where clause is added, and sorting is never
 * inverted.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Briraria.Platform.GraphQL.Services.ResolveFieldContexts;
using Briraria.Platform.Storage;

namespace Briraria.Platform.GraphQL.Services.Queries.QueryStrategies;

public class RowNumberCursoredConnectionStrategy<TEntity> : CursoredConnectionStrategy<TEntity>
    where TEntity : class, IKeyedEntity
{
    private int _offset;
    private BaseResolveConnectionContext _context;

    public RowNumberCursoredConnectionStrategy(CursoredResolveConnectionContext context) : base(context)
    {
        _context = context;
        ShouldSearchAfter = null;
    }

    public override bool InvertSorting => false;

    public override IQueryable<T> ApplyPaging<T>(IQueryable<T> query)
    {
        return query.Skip(_offset).Take(PageSize);
    }


    public override async Task CalculateOffsetAsync(IQueryable<TEntity> query)
    {
        var rowNumber = await query.GetRowNumberByPKAsync(ServiceProvider, _context, OrderBy);
        if (rowNumber is not null)
        {
            // Example: with a page size of 10 and row 25, the offset is 15, so the page holds rows
            // 16–25 and the row is the page's last. Rows up to 10 give offset 0.
            _offset = rowNumber.Value <= PageSize ? 0 : (rowNumber.Value - PageSize);
        }
        else
        {
            // The message lists each key pair of the missing row as key:value.
            throw new InvalidOperationException("Item not exists: " + string.Join(", ",
                _context.Pk.Select(x => $"{x.Key}:{x.Value}")));
        }
    }
}
