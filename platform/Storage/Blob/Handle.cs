using Briraria.Platform.Storage.Blob.HandleSources;
using Briraria.Platform.Storage.Middleware;
using Microsoft.EntityFrameworkCore;

namespace Briraria.Platform.Storage.Blob;

/// <summary>
/// A file property of an entity. The handle is not a column: the blob store keeps the file under
/// (<see cref="Root"/>, <see cref="Path"/>, <see cref="KeyValues"/>), so EF Core must not map it (a get-only
/// property, or <c>modelBuilder.Ignore&lt;Handle&gt;()</c>). The entity makes it, e.g.
/// <c>public Handle Photo { get; }</c> set to <c>new Handle(this, "ICustomer", nameof(Photo), () => [Id])</c>.
/// A mutation gives it a source and a state; <see cref="BusinessBlobApiExtensions.SaveHandlesAsync"/> writes
/// that change to the blob store after the entity is saved.
/// </summary>
public class Handle(object entity, string root, string path, Func<object[]> keyValues, IHandleSource? source = null)
{
    internal const string PendingHandlesKey = "Briraria.Platform:PendingHandles";

    private IHandleSource? _source = source;

    /// <summary>The entity that owns the handle.</summary>
    public object Entity { get; } = entity;

    /// <summary>The name of the entity interface that owns the handle (e.g. "ICustomer").</summary>
    public string Root { get; } = root;

    /// <summary>The property path of the handle in its entity (e.g. "Photo" or "Address.Plan").</summary>
    public string Path { get; } = path;

    /// <summary>The primary-key values of the entity (read when asked, so a new entity's key is there after its save).</summary>
    public object[] KeyValues => keyValues();

    /// <summary>The change to write to the blob store: Added or Modified store the source's content, Deleted removes the file.</summary>
    public EntityState State { get; private set; } = EntityState.Unchanged;

    public IHandleSource? GetSource() => _source;

    /// <summary>
    /// Gives the handle new content and queues it in the context (in UserData) for
    /// <see cref="BusinessBlobApiExtensions.SaveHandlesAsync"/>.
    /// </summary>
    public void SetSource(IHandleSource source, IMiddlewareContext context)
    {
        _source = source;
        if (!context.UserData.TryGetValue(PendingHandlesKey, out var value) || value is not List<Handle> pending)
            context.UserData[PendingHandlesKey] = pending = [];
        if (!pending.Contains(this))
            pending.Add(this);
    }

    public void SetEntityState(EntityState state) => State = state;
}
