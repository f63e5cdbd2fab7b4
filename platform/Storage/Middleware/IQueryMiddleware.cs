namespace Briraria.Platform.Storage.Middleware;

/// <summary>
/// A step that the query operators of <see cref="QueryableExtension"/> run on every query of
/// <typeparamref name="TEntity"/> records before it runs (e.g. a filter by the context's user), registered by
/// <see cref="MiddlewareServiceCollectionExtensions.AddMiddleware"/>.
/// </summary>
public interface IQueryMiddleware<TEntity>
{
    IQueryable<TEntity> Invoke(IQueryable<TEntity> query, QueryContext<TEntity> context);
}
