using Briraria.Platform.GraphQL.Services.CursorConverters;
using Briraria.Platform.GraphQL.Services.Queries.QueryStrategies;
using Briraria.Platform.GraphQL.Services.Resolvers;
using Briraria.Platform.Storage;
using System;

namespace Briraria.Platform.GraphQL.Services.ResolveFieldContexts
{
    /// <summary>
    /// Context for connections whose cursors are opaque encodings of the ordering values of a row.
    /// </summary>
    public class CursoredResolveConnectionContext : BaseResolveConnectionContext
    {
        private OpaqueCursorConverter _cursorConverter;
        public object[] AfterValues { get; private set; }

        public object[] BeforeValues { get; private set; }

        public bool IsForwardDirection { get; private set; }

        public override CursorConverter CursorConverter => _cursorConverter;

        public CursoredResolveConnectionContext(ResolverArgs resolverArgs, ResolveConnectionContextArgs connectionArgs = null) : base(resolverArgs, connectionArgs)
        {
            _cursorConverter = new OpaqueCursorConverter();

            // When both after and before are given, only after is decoded.
            if (After.HasValue())
            {
                AfterValues = _cursorConverter.FromCursor(After);
            }
            else if (Before.HasValue())
            {
                BeforeValues = _cursorConverter.FromCursor(Before);
            }

            // Forward unless a before cursor is present, or last is given without any cursor.
            IsForwardDirection = After.HasValue() || (!Before.HasValue() && !LastRecordsRequested);
        }

        public override string GetUniqueLoaderKey()
        {
            if (Filter is not null)
            {
                return UniqueId.Value.ToString();
            }
            else
            {
                // Pipes inside cursors are doubled so a cursor value cannot produce the same key
                // as a different after/before pair. The direction keeps first N apart from last N,
                // and the key of a page of a record keeps it apart from other pages.
                return $"{After?.Replace("|", "||")}|Before|:{Before?.Replace("|", "||")}|Fwd:{IsForwardDirection}|Sz:{PageSize}|Sort:{OrderBy.GetUniqueKey()}|Pk:{GetPkKey()}";
            }
        }

        public override ConnectionQueryStrategy<TEntity> CreateQueryStrategy<TEntity>()
        {
            // Paging from a primary key uses a row-number strategy instead of comparing cursor
            // values.
            if (Pk != null)
            {
                return new RowNumberCursoredConnectionStrategy<TEntity>(this);
            }
            else
            {
                return new CursoredConnectionStrategy<TEntity>(this);
            }
        }
    }
}
