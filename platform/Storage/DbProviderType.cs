namespace Briraria.Platform.Storage;

/// <summary>
/// The database server behind a data context, where query behaviour differs between servers (e.g. NULL ordering).
/// </summary>
public enum DbProviderType
{
    Sqlite,
    SqlServer,
    PostgreSql
}
