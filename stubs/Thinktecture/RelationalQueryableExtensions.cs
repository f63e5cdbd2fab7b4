// Stands in for Thinktecture.EntityFrameworkCore.Relational's AsSubQuery
// (Thinktecture.RelationalQueryableExtensions): the query so far becomes a sub-query, so that
// later operators (e.g. a Where on a row number) apply to its result instead of being merged into it.
// SubQueryTranslation turns it into SQL (DbContextOptionsBuilder.AddRowNumberSupport() installs it).
using System.Linq.Expressions;
using System.Reflection;

namespace Thinktecture;

public static class RelationalQueryableExtensions
{
    internal static readonly MethodInfo AsSubQueryMethod =
        typeof(RelationalQueryableExtensions).GetMethod(nameof(AsSubQuery))!;

    public static IQueryable<TEntity> AsSubQuery<TEntity>(this IQueryable<TEntity> source) =>
        source.Provider.CreateQuery<TEntity>(
            Expression.Call(null, AsSubQueryMethod.MakeGenericMethod(typeof(TEntity)), source.Expression));
}
