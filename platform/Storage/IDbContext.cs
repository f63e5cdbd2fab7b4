using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Briraria.Platform.Storage;

/// <summary>
/// A data context over an EF Core <see cref="DbContext"/>. Every member is a member of DbContext, so an app's
/// DbContext class implements it (and its typed data-context interfaces, e.g. <c>IMain : IDbContext</c>, which
/// are resolved from DI) without code of its own.
/// </summary>
public interface IDbContext
{
    ChangeTracker ChangeTracker { get; }

    IModel Model { get; }

    DatabaseFacade Database { get; }

    EntityEntry<TEntity> Entry<TEntity>(TEntity entity) where TEntity : class;

    EntityEntry Add(object entity);

    EntityEntry Remove(object entity);

    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}
