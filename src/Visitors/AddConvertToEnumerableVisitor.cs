using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

#nullable disable
namespace Briraria.Platform.GraphQL.Services.Visitors;

/// <summary>
/// Wraps each IQueryable-returning call in a Convert to IEnumerable of the same element type. This
/// lets the body serve as a SelectMany collection selector.
/// </summary>
internal class AddConvertToEnumerableVisitor : ExpressionVisitor
{
    protected override Expression VisitMethodCall(MethodCallExpression node)
    {
        // A method whose return type is not generic is no IQueryable call and is visited on.
        if (node.Method.ReturnType.IsGenericType && node.Method.ReturnType.GetGenericTypeDefinition() == typeof(IQueryable<>))
        {
            var enumerableClassType = typeof(IEnumerable<>).MakeGenericType(node.Method.ReturnType.GenericTypeArguments[0]);
            return Expression.Convert(node, enumerableClassType);
        }

        return base.VisitMethodCall(node);
    }
}
