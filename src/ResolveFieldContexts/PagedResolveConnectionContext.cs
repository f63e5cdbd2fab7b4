/*
 * Paged connection context whose cursors carry plain row indexes. The constructor decodes after
 * and before into row indexes, then derives a start offset and an adjusted last count from them.
 * Those two values drive both the loader key and the page window.
 */
using Briraria.Platform.GraphQL.Services.CursorConverters;
using Briraria.Platform.GraphQL.Services.Queries.QueryStrategies;
using Briraria.Platform.GraphQL.Services.Resolvers;
using Briraria.Platform.Storage;

namespace Briraria.Platform.GraphQL.Services.ResolveFieldContexts
{
    public class PagedResolveConnectionContext : BaseResolveConnectionContext
    {
        private TransparentCursorConverter _cursorConverter;
        private int? _last;

        public int? AfterRowIndex { get; private set; }

        public int? BeforeRowIndex { get; private set; }

        public int? Offset { get; private set; }

        public override int? Last => _last;

        public override CursorConverter CursorConverter => _cursorConverter;

        public PagedResolveConnectionContext(ResolverArgs resolverArgs, ResolveConnectionContextArgs connectionArgs = null) : base(resolverArgs, connectionArgs)
        {
            _cursorConverter = new TransparentCursorConverter();

            // An absent or empty cursor gives a null index.
            AfterRowIndex = GetRowIndex(After);
            BeforeRowIndex = GetRowIndex(Before);

            CalcLastAndOffset();
        }

        private int? GetRowIndex(string cursor)
        {
            if (cursor.HasValue())
            {
                return _cursorConverter.ToOffset(cursor);
            }

            return null;
        }

        /// <summary>
        /// Based on the passed in parameters, calculate the value of the offset and last values.
        /// </summary>
        private void CalcLastAndOffset()
        {
            var after = AfterRowIndex;
            var before = BeforeRowIndex;
            // Must be set first: PageSize reads the overridden Last, which returns _last.
            _last = LastInner;

            if (after != null)
            {
                // The page starts on the row after the cursor, so after at index 4 gives offset 5.
                // An after cursor wins over a before cursor.
                Offset = after.Value + 1;

                return;
            }
            else if (before != null)
            {
                // Example: before at index 3 with last 10 gives offset -7. The block below cuts
                // last to 3 and starts at 0, so only rows 0 to 2 come back. With last absent,
                // _last stays null after the addition.
                Offset = before.Value - PageSize;

                if (Offset < 0)
                {
                    _last += Offset;
                    Offset = 0;
                }

                return;
            }

            if (Last != null)
            {
                // With no cursor and last given, a null offset marks tail paging.
                Offset = null;
            }
            else
            {
                Offset = 0;
            }
        }

        public override string GetUniqueLoaderKey()
        {
            if (Filter is not null)
            {
                // A filtered request gets this instance's Guid, so it never shares a loader key
                // with another request.
                return UniqueId.Value.ToString();
            }
            else
            {
                // A null offset means tail paging, so last goes in the key instead; the key of a
                // page of a record keeps it apart from other pages.
                return $"{(Offset != null ? $"Off:{Offset}" : $"Last:{Last}")}|Sz:{PageSize}|Sort:{OrderBy.GetUniqueKey()}|Pk:{GetPkKey()}";
            }
        }

        public override ConnectionQueryStrategy<TEntity> CreateQueryStrategy<TEntity>()
        {
            if (Pk != null)
            {
                return new RowNumberPagedConnectionStrategy<TEntity>(this);
            }
            else
            {
                return new PagedConnectionStrategy<TEntity>(this);
            }
        }
    }
}
