namespace Briraria.Platform.GraphQL.TypeAdapters.Interfaces;

// The GraphQL layer's adapter of a mapped type; each raw adapter holds it (GqlEntity, ...).

public interface IGqlEntityAdapter;

public interface IGqlComponentClassAdapter;

public interface IGqlEnumAdapter;

public interface IGqlExtensionAdapter;

/// <summary>
/// A type that declares properties: the Owner of a property.
/// </summary>
public interface IHasApiProperties
{
    string Name { get; }
}

/// <summary>
/// A type with properties, named for its per-model classes.
/// </summary>
public interface ITypeWithPropertiesAdapter
{
    string Name { get; }

    string Namespace { get; }
}
