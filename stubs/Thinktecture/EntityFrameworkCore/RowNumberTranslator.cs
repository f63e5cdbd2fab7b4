// Stands in for the SQL translation of Thinktecture.EntityFrameworkCore.Relational's row-number
// API: RowNumber(EF.Functions, EF.Functions.OrderBy(a).ThenBy(b)) becomes
// ROW_NUMBER() OVER(ORDER BY a, b) (EF Core's own RowNumberExpression).
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.Storage;

namespace Thinktecture.EntityFrameworkCore;

public sealed class RowNumberTranslatorPlugin(ISqlExpressionFactory sqlExpressionFactory,
    IRelationalTypeMappingSource typeMappingSource) : IMethodCallTranslatorPlugin
{
    public IEnumerable<IMethodCallTranslator> Translators { get; } =
        [new RowNumberTranslator(sqlExpressionFactory, typeMappingSource)];
}

public sealed class RowNumberTranslator(ISqlExpressionFactory sqlExpressionFactory,
    IRelationalTypeMappingSource typeMappingSource) : IMethodCallTranslator
{
    public SqlExpression? Translate(SqlExpression? instance, MethodInfo method, IReadOnlyList<SqlExpression> arguments,
        IDiagnosticsLogger<DbLoggerCategory.Query> logger)
    {
        if (method.DeclaringType != typeof(RelationalDbFunctionsExtensions))
            return null;

        // Only the ORDER BY form exists here, so the row number is never partitioned (its
        // partition argument is null), whereas Thinktecture also offers RowNumber overloads that
        // take PARTITION BY columns before the clause.
        if (method.Name == nameof(RelationalDbFunctionsExtensions.RowNumber))
            return arguments[1] is WindowFunctionOrderingsExpression orderBy
                ? new RowNumberExpression(null, orderBy.Orderings, typeMappingSource.FindMapping(typeof(long)))
                : null;

        // OrderBy(EF.Functions, column), ThenBy(clause, column): the column is the second argument.
        var column = sqlExpressionFactory.ApplyDefaultTypeMapping(arguments[1]);
        var clause = arguments[0] as WindowFunctionOrderingsExpression;
        return method.Name switch
        {
            nameof(RelationalDbFunctionsExtensions.OrderBy) => new WindowFunctionOrderingsExpression([new(column, true)]),
            nameof(RelationalDbFunctionsExtensions.OrderByDescending) => new WindowFunctionOrderingsExpression([new(column, false)]),
            nameof(RelationalDbFunctionsExtensions.ThenBy) when clause != null =>
                new WindowFunctionOrderingsExpression([.. clause.Orderings, new(column, true)]),
            nameof(RelationalDbFunctionsExtensions.ThenByDescending) when clause != null =>
                new WindowFunctionOrderingsExpression([.. clause.Orderings, new(column, false)]),
            _ => null
        };
    }
}

/// <summary>
/// The translated ORDER BY terms of a window function while the call chain is being translated;
/// RowNumber consumes it, so it never reaches the SQL.
/// </summary>
public sealed class WindowFunctionOrderingsExpression(IReadOnlyList<OrderingExpression> orderings)
    : SqlExpression(typeof(WindowFunctionOrderByClause), null)
{
    public IReadOnlyList<OrderingExpression> Orderings { get; } = orderings;

    protected override Expression VisitChildren(ExpressionVisitor visitor)
    {
        var orderings = Orderings.Select(o => (OrderingExpression)visitor.Visit(o)).ToList();
        return orderings.SequenceEqual(Orderings) ? this : new WindowFunctionOrderingsExpression(orderings);
    }

    public override Expression Quote() => throw new NotSupportedException();

    protected override void Print(ExpressionPrinter expressionPrinter)
    {
        expressionPrinter.Append("ORDER BY ");
        expressionPrinter.VisitCollection(Orderings);
    }

    public override bool Equals(object? obj) =>
        obj is WindowFunctionOrderingsExpression other && Orderings.SequenceEqual(other.Orderings);

    public override int GetHashCode() => Orderings.Aggregate(0, (hash, o) => HashCode.Combine(hash, o));
}
