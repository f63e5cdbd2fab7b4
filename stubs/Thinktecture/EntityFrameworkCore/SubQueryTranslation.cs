// Stands in for the SQL translation of Thinktecture.EntityFrameworkCore.Relational's AsSubQuery:
// after EF's preprocessing, each AsSubQuery(source) call becomes a SubQueryExpression, which the
// queryable-method translator meets as an unknown node and lets it translate itself: it
// translates the source and pushes the resulting SELECT down into a sub-query.
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;

namespace Thinktecture.EntityFrameworkCore;

public sealed class SubQueryPreprocessorFactory(QueryTranslationPreprocessorDependencies dependencies,
    RelationalQueryTranslationPreprocessorDependencies relationalDependencies) : IQueryTranslationPreprocessorFactory
{
    public QueryTranslationPreprocessor Create(QueryCompilationContext queryCompilationContext) =>
        new SubQueryPreprocessor(dependencies, relationalDependencies, queryCompilationContext);
}

public sealed class SubQueryPreprocessor(QueryTranslationPreprocessorDependencies dependencies,
    RelationalQueryTranslationPreprocessorDependencies relationalDependencies, QueryCompilationContext queryCompilationContext)
    : RelationalQueryTranslationPreprocessor(dependencies, relationalDependencies, queryCompilationContext)
{
    public override Expression Process(Expression query) => new AsSubQueryRewriter().Visit(base.Process(query));

    private sealed class AsSubQueryRewriter : ExpressionVisitor
    {
        protected override Expression VisitMethodCall(MethodCallExpression node) =>
            node.Method.IsGenericMethod && node.Method.GetGenericMethodDefinition() == RelationalQueryableExtensions.AsSubQueryMethod
                ? new SubQueryExpression(Visit(node.Arguments[0]))
                : base.VisitMethodCall(node);
    }
}

public sealed class SubQueryExpression(Expression source) : Expression
{
    public Expression Source { get; } = source;
    public override ExpressionType NodeType => ExpressionType.Extension;
    public override Type Type => Source.Type;

    protected override Expression VisitChildren(ExpressionVisitor visitor)
    {
        var source = visitor.Visit(Source);
        if (visitor is QueryableMethodTranslatingExpressionVisitor
            && source is ShapedQueryExpression { QueryExpression: SelectExpression select } shaped)
        {
            select.PushdownIntoSubquery();
            return shaped;
        }

        return source == Source ? this : new SubQueryExpression(source);
    }
}
