namespace Briraria.Platform.Storage.Middleware;

/// <summary>
/// The context of one query of <typeparamref name="TEntity"/> records, passed to the query operators of
/// <see cref="QueryableExtension"/>.
/// </summary>
public class QueryContext<TEntity> : MiddlewareContextBase
{
    /// <summary>
    /// A context with no user, no data context, empty user data and no cancellation.
    /// </summary>
    public QueryContext() : base(null, null, null, null, CancellationToken.None)
    {
    }

    /// <summary>
    /// A context for a query of <paramref name="context"/>'s request, with its own copy of the user data.
    /// </summary>
    public QueryContext(IMiddlewareContext context) : base(context)
    {
    }
}
