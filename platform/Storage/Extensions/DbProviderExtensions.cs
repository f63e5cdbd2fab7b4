namespace Briraria.Platform.Storage.Extensions;

public static class DbProviderExtensions
{
    /// <summary>
    /// The server of the data context, from the name of its EF Core provider.
    /// </summary>
    public static DbProviderType GetDbProviderType(this IDbContext db) =>
        db.Database.ProviderName switch
        {
            "Microsoft.EntityFrameworkCore.Sqlite" => DbProviderType.Sqlite,
            "Microsoft.EntityFrameworkCore.SqlServer" => DbProviderType.SqlServer,
            "Npgsql.EntityFrameworkCore.PostgreSQL" => DbProviderType.PostgreSql,
            var name => throw new NotSupportedException($"Database provider '{name}' is not supported.")
        };

    /// <summary>
    /// Whether the server sorts NULL before every other value in ascending order (SQLite and SQL Server do,
    /// PostgreSQL sorts it last).
    /// </summary>
    public static bool IsNullConsideredLowestValue(this DbProviderType providerType) =>
        providerType != DbProviderType.PostgreSql;
}
