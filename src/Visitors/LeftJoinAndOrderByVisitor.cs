/*
 * Join visitor variant that makes each added SelectMany act as a left join. It appends
 * Queryable.DefaultIfEmpty to the collection selector, so a source element with no matches still
 * yields one row whose Right is the default value.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Briraria.Platform.Storage.Ordering;

#nullable disable
namespace Briraria.Platform.GraphQL.Services.Visitors;

internal class LeftJoinAndOrderByVisitor<TOwner> : JoinAndOrderByVisitor<TOwner>
{
    public LeftJoinAndOrderByVisitor(LambdaExpression selectManyExpression, LambdaExpression orderByExpression, SortDirection sortDirection) : base(selectManyExpression, orderByExpression, sortDirection)
    {
    }

    public LeftJoinAndOrderByVisitor(List<(LambdaExpression selectManyExpression, LambdaExpression parentSelectionExpression)> selectManyExpressions, LambdaExpression orderByExpression, SortDirection sortDirection) : base(selectManyExpressions, orderByExpression, sortDirection)
    {
    }

    protected override LambdaExpression ModifyIfNeeded(LambdaExpression selectManyExpression)
        => AddDefaultIfEmptyIfNeeded(selectManyExpression);

    private static LambdaExpression AddDefaultIfEmptyIfNeeded(LambdaExpression lambdaExpression)
    {
        // Only a method-call body gets DefaultIfEmpty, and only if it is not already one; a plain
        // member-access body is joined unchanged.
        if (lambdaExpression.Body is MethodCallExpression methodCallExpression && methodCallExpression.Method.Name != "DefaultIfEmpty")
        {
            // The result returns IQueryable<T>, so the later cast to IEnumerable<T> in
            // ReplaceSelectManyIfNeeded covers it; the element type is the call's first generic
            // argument.
            var resultExpression = Expression.Call(typeof(Queryable), "DefaultIfEmpty",
                new[] { methodCallExpression.Type.GetGenericArguments()[0] }, methodCallExpression);

            return Expression.Lambda(resultExpression, lambdaExpression.Parameters);
        }

        return lambdaExpression;
    }
}
