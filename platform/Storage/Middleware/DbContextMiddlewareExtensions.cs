using Briraria.Platform.Storage.Blob;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Platform.Storage.Middleware;

public static class DbContextMiddlewareExtensions
{
    /// <summary>
    /// Saves the changes of a mutation, after the registered <see cref="IMutationMiddleware"/> steps, with the
    /// context's cancellation token and returns the number of state entries written.
    /// <para>
    /// When the mutation linked records through polymorphic links (the context's polymorphic parent-child map has
    /// (owner, linked record) pairs), an owner created by the mutation may get its key from the database only in
    /// this save, after its linked records took their link values from it. So, in one transaction, the linked
    /// records are written again after the first save, with the values they then give (a linked record computes
    /// its link values from the owner it refers to, read by EF Core through the properties), and the map is emptied.
    /// </para>
    /// <para>
    /// When the mutation gave handles new content (see <see cref="Handle.SetSource"/>), the registered blob stores
    /// write it after the save, when new records have their keys, in the same transaction, so that a file the
    /// stores refuse leaves the records unsaved too.
    /// </para>
    /// </summary>
    public static async Task<int> SaveChangesAsync(this IDbContext db, IServiceProvider serviceProvider, MutationContext mutationContext)
    {
        foreach (var middleware in serviceProvider.GetServices<IMutationMiddleware>())
            await middleware.InvokeAsync(db, mutationContext);
        var cancellationToken = mutationContext.CancellationToken;
        var map = mutationContext.UserData.TryGetValue(MiddlewareContextBase.PolymorphicParentChildMapKey, out var value)
            ? value as List<KeyValuePair<object, object>> : null;
        var hasHandles = mutationContext.UserData.TryGetValue(Handle.PendingHandlesKey, out var handles)
                         && handles is List<Handle> { Count: > 0 };
        if (map is not { Count: > 0 } && !hasHandles)
            return await db.SaveChangesAsync(cancellationToken);

        try
        {
            await using var transaction = db.Database.CurrentTransaction == null
                ? await db.Database.BeginTransactionAsync(cancellationToken)
                : null;
            var count = await db.SaveChangesAsync(cancellationToken);
            if (map is { Count: > 0 })
            {
                foreach (var entry in map.Select(pair => db.Entry(pair.Value)).Where(entry => entry.State == EntityState.Unchanged))
                    entry.State = EntityState.Modified;
                count += await db.SaveChangesAsync(cancellationToken);
            }
            await serviceProvider.GetServices<IBusinessBlobApi>().SaveHandlesAsync(mutationContext);
            if (transaction != null)
                await transaction.CommitAsync(cancellationToken);

            return count;
        }
        finally
        {
            map?.Clear();
        }
    }
}
