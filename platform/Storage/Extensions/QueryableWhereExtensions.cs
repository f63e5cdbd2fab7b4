using System.Linq.Expressions;

namespace Briraria.Platform.Storage.Extensions;

public static class QueryableWhereExtensions
{
    /// <summary>
    /// Filters by a condition given as a body over a parameter; a null body leaves the query as it is.
    /// </summary>
    public static IQueryable<T> Where<T>(this IQueryable<T> source, ParameterExpression parameter, Expression? body) =>
        body == null ? source : source.Where(Expression.Lambda<Func<T, bool>>(body, parameter));
}
