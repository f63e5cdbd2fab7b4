using System.Linq.Expressions;
using Briraria.Platform.Storage.Comparision;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Platform.Storage.Middleware;

/// <summary>
/// The query operators that run storage queries. Each runs the query, through the registered
/// <see cref="IQueryMiddleware{TEntity}"/> steps and then <c>modify</c>, if given, with the calls of
/// <see cref="EFCompare"/> rewritten for EF Core, asynchronously with the query context's cancellation token.
/// </summary>
public static partial class QueryableExtension
{
    public static Task<List<TEntity>> ToListAsync<TEntity>(this IQueryable<TEntity> source,
        IServiceProvider serviceProvider, QueryContext<TEntity> queryContext) =>
        Prepare(source, serviceProvider, queryContext).ToListAsync(queryContext.CancellationToken);

    public static Task<List<TResult>> ToListAsync<TEntity, TResult>(this IQueryable<TEntity> source,
        Func<IQueryable<TEntity>, IQueryable<TResult>> modify, IServiceProvider serviceProvider, QueryContext<TEntity> queryContext) =>
        Prepare(modify(Apply(source, serviceProvider, queryContext))).ToListAsync(queryContext.CancellationToken);

    public static Task<bool> AnyAsync<TEntity>(this IQueryable<TEntity> source,
        IServiceProvider serviceProvider, QueryContext<TEntity> queryContext) =>
        Prepare(source, serviceProvider, queryContext).AnyAsync(queryContext.CancellationToken);

    public static Task<int> CountAsync<TEntity>(this IQueryable<TEntity> source,
        IServiceProvider serviceProvider, QueryContext<TEntity> queryContext) =>
        Prepare(source, serviceProvider, queryContext).CountAsync(queryContext.CancellationToken);

    public static Task<TEntity?> FirstOrDefaultAsync<TEntity>(this IQueryable<TEntity> source,
        IServiceProvider serviceProvider, QueryContext<TEntity> queryContext) =>
        Prepare(source, serviceProvider, queryContext).FirstOrDefaultAsync(queryContext.CancellationToken);

    /// <summary>
    /// Runs a grouping query made by <paramref name="modify"/>, e.g. the count of records per key.
    /// </summary>
    public static Task<List<TResult>> GroupCountAsync<TEntity, TResult>(this IQueryable<TEntity> source,
        Func<IQueryable<TEntity>, IQueryable<TResult>> modify, IServiceProvider serviceProvider, QueryContext<TEntity> queryContext) =>
        source.ToListAsync(modify, serviceProvider, queryContext);

    /// <summary>
    /// Runs a query made by <paramref name="modify"/> that gives the key record of the group of each record.
    /// </summary>
    public static Task<List<TKeyRecord>> ToKeyRecordListForGroupAsync<TEntity, TKeyRecord>(this IQueryable<TEntity> source,
        Func<IQueryable<TEntity>, IQueryable<TKeyRecord>> modify, IServiceProvider serviceProvider, QueryContext<TEntity> queryContext) =>
        source.ToListAsync(modify, serviceProvider, queryContext);

    /// <summary>
    /// Applies <paramref name="modify"/> (filter, sort, skip/take) to the records of each parent separately: for a
    /// batched query <c>parents.SelectMany(p =&gt; p.Children)</c> it goes inside the collection selector, giving
    /// <c>parents.SelectMany(p =&gt; modify(p.Children.AsQueryable()))</c>, so every parent gets its own page. The
    /// SelectMany is the outermost one in the chain of operators whose result is of <typeparamref name="TEntity"/>;
    /// a query without one is modified as a whole.
    /// </summary>
    public static IQueryable<TEntity> ModifyQueryInsidePaging<TEntity>(this IQueryable<TEntity> source,
        Func<IQueryable<TEntity>, IQueryable<TEntity>> modify)
    {
        var selectMany = FindSelectMany<TEntity>(source.Expression);
        if (selectMany == null)
            return modify(source);

        var selector = (LambdaExpression)((UnaryExpression)selectMany.Arguments[1]).Operand;
        var children = typeof(IQueryable<TEntity>).IsAssignableFrom(selector.Body.Type)
            ? selector.Body
            : Expression.Call(typeof(Queryable), nameof(Queryable.AsQueryable), [typeof(TEntity)], selector.Body);
        var page = modify(source.Provider.CreateQuery<TEntity>(children)).Expression;
        var newSelectMany = selectMany.Update(null, [selectMany.Arguments[0], Expression.Quote(Expression.Lambda(selector.Type, page, selector.Parameters))]);

        return source.Provider.CreateQuery<TEntity>(new NodeReplacer(selectMany, newSelectMany).Visit(source.Expression)!);
    }

    private static IQueryable<T> Prepare<T>(IQueryable<T> query, IServiceProvider serviceProvider, QueryContext<T> queryContext) =>
        Prepare(Apply(query, serviceProvider, queryContext));

    private static IQueryable<T> Apply<T>(IQueryable<T> query, IServiceProvider serviceProvider, QueryContext<T> queryContext) =>
        serviceProvider.GetServices<IQueryMiddleware<T>>().Aggregate(query, (result, middleware) => middleware.Invoke(result, queryContext));

    private static IQueryable<T> Prepare<T>(IQueryable<T> query)
    {
        var expression = EFCompare.Expand(query.Expression);
        return expression == query.Expression ? query : query.Provider.CreateQuery<T>(expression);
    }

    // Walks down the source chain (first argument of each operator) to Queryable.SelectMany(source, p => children).
    private static MethodCallExpression? FindSelectMany<TEntity>(Expression expression)
    {
        while (expression is MethodCallExpression { Arguments.Count: > 0 } call)
        {
            if (call.Method.DeclaringType == typeof(Queryable) && call.Method.Name == nameof(Queryable.SelectMany)
                && call.Arguments.Count == 2 && call.Type == typeof(IQueryable<TEntity>)
                && call.Arguments[1] is UnaryExpression { Operand: LambdaExpression { Parameters.Count: 1 } })
                return call;

            expression = call.Arguments[0];
        }

        return null;
    }

    private sealed class NodeReplacer(Expression node, Expression replacement) : ExpressionVisitor
    {
        public override Expression? Visit(Expression? expression) => expression == node ? replacement : base.Visit(expression);
    }
}
