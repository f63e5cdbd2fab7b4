using Briraria.Platform.GraphQL.Services.GqlTypeAdapters;
using Briraria.Platform.GraphQL.TypeAdapters;

namespace Briraria.Platform.GraphQL.Services.Services;

/// <summary>
/// Defines a service for creating GraphQL-specific type adapters from platform type adapters.
/// </summary>
/// <remarks>
/// This service acts as a factory to convert platform-agnostic type representations (such as <see cref="EntityAdapter"/>, <see cref="EnumAdapter"/>, etc.)
/// into their GraphQL-specific equivalents (<see cref="GqlEntityAdapter"/>, <see cref="GqlEnumAdapter"/>, etc.).
/// 
/// Use this service when you need to generate GraphQL schema components dynamically from runtime definitions or platform metadata.
/// </remarks>
public interface IGqlFactoryService
{
    /// <summary>
    /// Creates a GraphQL adapter representing an entity type.
    /// </summary>
    /// <param name="source">The source entity definition.</param>
    /// <param name="gqlBase">Optional base GraphQL entity adapter for inheritance support.</param>
    /// <returns>The GraphQL entity adapter.</returns>
    GqlEntityAdapter CreateGqlEntityAdapter(EntityAdapter source, GqlEntityAdapter? gqlBase = null);

    /// <summary>
    /// Creates a GraphQL adapter for an entity extension (platform entity).
    /// </summary>
    /// <param name="source">The extension adapter.</param>
    /// <param name="registry">The cloned entity registry.</param>
    /// <returns>A <see cref="GqlExtensionAdapter"/> representing the extension type.</returns>

    GqlExtensionAdapter CreateGqlExtensionAdapter(ExtensionAdapter source, GqlTypesRegistry registry);

    /// <summary>
    /// Creates a GraphQL adapter for a component class.
    /// </summary>
    /// <param name="source">The source component class adapter.</param>
    /// <returns>The GraphQL component adapter.</returns>
    GqlComponentClassAdapter CreateGqlComponentAdapter(ComponentClassAdapter source);

    /// <summary>
    /// Creates a GraphQL enum adapter.
    /// </summary>
    /// <param name="source">The enum adapter.</param>
    /// <returns>The GraphQL enum adapter.</returns>
    GqlEnumAdapter CreateGqlEnumAdapter(EnumAdapter source);

    /// <summary>
    /// Creates a GraphQL adapter for an API query.
    /// </summary>
    /// <param name="source">The query adapter.</param>
    /// <param name="registry">The GraphQL type registry.</param>
    /// <returns>The GraphQL query adapter.</returns>

    GqlApiQueryAdapter CreateGqlApiQueryAdapter(HqlQueryAdapter source, GqlTypesRegistry registry);
}
