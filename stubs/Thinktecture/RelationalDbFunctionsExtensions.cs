// Stands in for Thinktecture.EntityFrameworkCore.Relational's row-number API
// (Thinktecture.RelationalDbFunctionsExtensions): ROW_NUMBER() OVER(ORDER BY ...) in LINQ queries.
// The methods only mark the query; RowNumberTranslator turns them into SQL
// (DbContextOptionsBuilder.AddRowNumberSupport() installs it).
using Microsoft.EntityFrameworkCore;
using Thinktecture.EntityFrameworkCore;

namespace Thinktecture;

public static class RelationalDbFunctionsExtensions
{
    /// <summary>ROW_NUMBER() OVER(ORDER BY ...), numbered from 1.</summary>
    public static long RowNumber(this DbFunctions _, WindowFunctionOrderByClause orderBy) => throw ClientSide();

    public static WindowFunctionOrderByClause OrderBy<T>(this DbFunctions _, T column) => throw ClientSide();

    public static WindowFunctionOrderByClause OrderByDescending<T>(this DbFunctions _, T column) => throw ClientSide();

    public static WindowFunctionOrderByClause ThenBy<T>(this WindowFunctionOrderByClause clause, T column) => throw ClientSide();

    public static WindowFunctionOrderByClause ThenByDescending<T>(this WindowFunctionOrderByClause clause, T column) => throw ClientSide();

    private static InvalidOperationException ClientSide() =>
        new("This method is for use in LINQ queries of EF Core only; call AddRowNumberSupport() on the DbContext options.");
}
