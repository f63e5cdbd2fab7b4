/*
 * Replaces a parameter with a target lambda's body, after that body has been rebound to a given
 * expression. ReplaceParameter makes two passes with the same visitor. Example: target x =>
 * x.Child, given expression o and source parameter c in c.Items yield o.Child.Items.
 */
using System.Linq.Expressions;

#nullable disable
namespace Briraria.Platform.GraphQL.Services.Visitors;

internal class ReplaceParameterToLambdaWithNewParameterVisitor : ExpressionVisitor
{
    private LambdaExpression _targetLambda;
    private Expression _newLinkedLambdaParameter;
    private Expression _sourceParameter;

    public ReplaceParameterToLambdaWithNewParameterVisitor(LambdaExpression targetLambda,
        Expression newLinkedLambdaParameter)
    {
        _targetLambda = targetLambda;
        _newLinkedLambdaParameter = newLinkedLambdaParameter;
    }

    public Expression ReplaceParameter(ParameterExpression sourceParameter, Expression sourceExpression)
    {
        var expression = _targetLambda.Body;
        _sourceParameter = _targetLambda.Parameters[0];
        // The field is overwritten with the rebound body, so a second call on one instance would
        // rebind onto the previous result.
        _newLinkedLambdaParameter = Visit(expression);

        _sourceParameter = sourceParameter;
        return Visit(sourceExpression);
    }

    protected override Expression VisitParameter(ParameterExpression node)
    {
        if (ReferenceEquals(node, _sourceParameter) == false)
        {
            return base.VisitParameter(node);
        }

        // The replacement is visited too, so occurrences of the current source parameter inside it
        // are replaced as well.
        return Visit(_newLinkedLambdaParameter);
    }
}
