using System.Linq.Expressions;
using Briraria.Platform.Storage.Filters.Abstractions;
using Briraria.Platform.Storage.Filters.FilterItems;

namespace Briraria.Platform.Storage.Middleware;

public static partial class QueryableExtension
{
    /// <summary>
    /// Keeps the rows that match the filter object (see <see cref="QueryFilterItem"/>).
    /// </summary>
    public static IQueryable<TEntity> Where<TEntity>(this IQueryable<TEntity> source, QueryFilter filter,
        ProviderArgs providerArgs)
        => source.Where(new QueryFilterItem(filter, typeof(TEntity)), providerArgs);

    /// <summary>
    /// Keeps the rows that match the filter tree, as one predicate over <typeparamref name="TEntity"/>.
    /// </summary>
    public static IQueryable<TEntity> Where<TEntity>(this IQueryable<TEntity> source, QueryFilterItem filterItem,
        ProviderArgs providerArgs)
    {
        var parameter = Expression.Parameter(typeof(TEntity), "x");
        var predicate = filterItem.GetPredicate(parameter, providerArgs);
        return predicate == null
            ? source
            : Queryable.Where(source, Expression.Lambda<Func<TEntity, bool>>(predicate, parameter));
    }
}
