using System.Linq.Expressions;
using Briraria.Platform.Storage.Predicates;

namespace Briraria.Platform.Storage;

public static class QueryableInExtensions
{
    /// <summary>
    /// Keeps the rows that match any of the predicates (e.g. one primary-key comparison per requested record);
    /// no predicates keep no rows.
    /// </summary>
    public static IQueryable<T> In<T>(this IQueryable<T> source, IEnumerable<Expression<Func<T, bool>>> predicates)
    {
        var parameter = Expression.Parameter(typeof(T), "x");
        var body = predicates
            .Select(predicate => ParameterReplacer.ReplaceParameterRaw(predicate.Body, predicate.Parameters[0], parameter))
            .DefaultIfEmpty(Expression.Constant(false))
            .Aggregate(Expression.OrElse);

        return source.Where(Expression.Lambda<Func<T, bool>>(body, parameter));
    }
}
