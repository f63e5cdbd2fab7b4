/*
 * Strips Convert nodes that cast an IQueryable<T> to IEnumerable<T> of the same T, so the inner
 * query call is used directly.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

#nullable disable
namespace Briraria.Platform.GraphQL.Services.Visitors;

internal class DeleteConvertToEnumerableVisitor : ExpressionVisitor
{
    protected override Expression VisitUnary(UnaryExpression node)
    {
        if (node.NodeType == ExpressionType.Convert && node.Type.IsGenericType
            && node.Type.GetGenericTypeDefinition() == typeof(IEnumerable<>)
            && node.Operand.Type.IsGenericType
            && node.Operand.Type.GetGenericTypeDefinition() == typeof(IQueryable<>)
            && node.Type.GetGenericArguments()[0] == node.Operand.Type.GetGenericArguments()[0])
        {
            // The operand is visited as well, so such casts nested inside it are removed too.
            return Visit(node.Operand);
        }

        return base.VisitUnary(node);
    }
}
