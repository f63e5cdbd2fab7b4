using Briraria.Platform.Storage.Middleware;
using Microsoft.EntityFrameworkCore;

namespace Briraria.Platform.Storage.Blob;

/// <summary>
/// Picks, among the registered blob stores, the one that serves a handle's root.
/// </summary>
public static class BusinessBlobApiExtensions
{
    /// <summary>
    /// True when no store keeps a file for the handle at <paramref name="path"/> of <paramref name="entity"/>.
    /// </summary>
    public static bool IsNullHandle(this IEnumerable<IBusinessBlobApi> apis, object entity, string root, string path)
    {
        var api = apis.FirstOrDefault(a => a.Serves(root));
        if (api == null)
            return true;

        var value = path.Split('.').Aggregate<string, object?>(entity, (owner, name) => owner?.GetType().GetProperty(name)?.GetValue(owner));
        return value is not Handle handle || !api.Exists(root, path, handle.KeyValues);
    }

    public static Task<BlobInfo> GetBlobInfoAsync(this IEnumerable<IBusinessBlobApi> apis, BlobLoadClientHandle clientHandle,
        IMiddlewareContext context) =>
        Serving(apis, clientHandle.InterfaceName).GetBlobInfoAsync(clientHandle, context.CancellationToken);

    /// <summary>
    /// Writes the changes of the handles that got a source in this context (see <see cref="Handle.SetSource"/>)
    /// to their stores. Call it after the entities were saved, so that new entities have their keys. The handles of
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
            await Serving(apis, handle.Root).SaveAsync(handle, context.CancellationToken);
            handle.SetEntityState(EntityState.Unchanged);
        }
    }

    private static IBusinessBlobApi Serving(IEnumerable<IBusinessBlobApi> apis, string root) =>
        apis.FirstOrDefault(a => a.Serves(root))
        ?? throw new InvalidOperationException($"No {nameof(IBusinessBlobApi)} serves the files of {root}.");
}
