// Stands in for Thinktecture.EntityFrameworkCore.Relational's WindowFunctionOrderByClause: the
// ORDER BY part of a window function, built in LINQ by EF.Functions.OrderBy(...).ThenBy(...).
namespace Thinktecture.EntityFrameworkCore;

public sealed class WindowFunctionOrderByClause
{
    private WindowFunctionOrderByClause()
    {
    }
}
