namespace Briraria.Platform.Storage.Middleware;

/// <summary>
/// A step that <see cref="DbContextMiddlewareExtensions.SaveChangesAsync"/> runs before it saves the changes of a
/// mutation (it may change them, or refuse them by throwing), registered by
/// <see cref="MiddlewareServiceCollectionExtensions.AddMiddleware"/>.
/// </summary>
public interface IMutationMiddleware
{
    Task InvokeAsync(IDbContext db, MutationContext context);
}
