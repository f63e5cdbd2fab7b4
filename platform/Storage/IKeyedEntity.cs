namespace Briraria.Platform.Storage;

/// <summary>
/// Marks an entity (or entity interface) that has a primary key, so it can be paged and loaded in batches.
/// </summary>
public interface IKeyedEntity
{
}

/// <summary>
/// Gives the model's entity name of an object whose CLR type name differs from it (e.g. an EF proxy).
/// </summary>
public interface IEntityMetaInfo
{
    string EntityName { get; }
}
