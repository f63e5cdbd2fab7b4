using Briraria.Platform.Storage.Middleware;
using Microsoft.EntityFrameworkCore;

namespace Briraria.Platform.Storage.Blob;

/// <summary>
/// Calls the registered blob store.
/// </summary>
public static class BusinessBlobApiExtensions
{
    /// <summary>
    /// True when no store is registered or it keeps no file for the handle at <paramref name="path"/> of
    /// <paramref name="entity"/>.
    /// </summary>
    public static bool IsNullHandle(this IEnumerable<IBusinessBlobApi> apis, object entity, string root, string path)
    {
        var api = apis.FirstOrDefault();
        if (api == null)
            return true;

        var value = path.Split('.').Aggregate<string, object?>(entity, (owner, name) => owner?.GetType().GetProperty(name)?.GetValue(owner));
        return value is not Handle handle || !api.Exists(root, path, handle.KeyValues);
    }

    public static Task<BlobInfo> GetBlobInfoAsync(this IEnumerable<IBusinessBlobApi> apis, BlobLoadClientHandle clientHandle,
        IMiddlewareContext context) =>
        Registered(apis).GetBlobInfoAsync(clientHandle, context.CancellationToken);

    /// <summary>
    /// Writes the changes of the handles that got a source in this context (see <see cref="Handle.SetSource"/>)
    /// to the store. Call it after the entities were saved, so that new entities have their keys. The handles of
    /// entities that the context's data context no longer tracks are dropped: a failed mutation's records left it.
    /// </summary>
    public static async Task SaveHandlesAsync(this IEnumerable<IBusinessBlobApi> apis, IMiddlewareContext context)
    {
        if (!context.UserData.TryGetValue(Handle.PendingHandlesKey, out var value) || value is not List<Handle> pending)
            return;

        var handles = pending.ToList();
        pending.Clear();
        foreach (var handle in handles.Where(h => context.Db?.Entry(h.Entity).State != EntityState.Detached))
        {
            await Registered(apis).SaveAsync(handle, context.CancellationToken);
            handle.SetEntityState(EntityState.Unchanged);
        }
    }

    private static IBusinessBlobApi Registered(IEnumerable<IBusinessBlobApi> apis) =>
        apis.FirstOrDefault() ?? throw new InvalidOperationException($"No {nameof(IBusinessBlobApi)} is registered.");
}
