// Stands in for Thinktecture.EntityFrameworkCore.Relational's AddRowNumberSupport option: installs the
// translation of RowNumber/OrderBy/ThenBy and AsSubQuery into an app's DbContext
// (call it in OnConfiguring or AddDbContext, after UseSqlite).
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Thinktecture.EntityFrameworkCore;

namespace Thinktecture;

public static class DbContextOptionsBuilderExtensions
{
    public static DbContextOptionsBuilder AddRowNumberSupport(this DbContextOptionsBuilder builder)
    {
        ((IDbContextOptionsBuilderInfrastructure)builder).AddOrUpdateExtension(
            builder.Options.FindExtension<RowNumberOptionsExtension>() ?? new RowNumberOptionsExtension());
        return builder;
    }
}
