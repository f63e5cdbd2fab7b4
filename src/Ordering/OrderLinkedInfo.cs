/*
 * Describes a polymorphic link in a sort path: a factory for the lambda that queries linked
 * records, and the type of those records.
 */
using System;
using System.Linq.Expressions;

namespace Briraria.Platform.GraphQL.Services.Ordering;

public class OrderLinkedInfo
{
    public Func<IServiceProvider, LambdaExpression?> GetLambdaExpressionForLinkedQueryable { get; set; }
    public Type? RelationType { get; set; }
}
