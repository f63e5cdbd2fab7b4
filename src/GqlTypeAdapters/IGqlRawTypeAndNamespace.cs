/*
 * Exposes two read-only properties: a type's unadapted properties wrapper and its namespace.
 */
using Briraria.Platform.GraphQL.TypeAdapters;

namespace Briraria.Platform.GraphQL.Services.GqlTypeAdapters
{
    /// <summary>
    /// Имя не адаптированного типа.
    /// </summary>
    public interface IGqlRawTypeAndNamespace
    {
        TypeWithPropertiesAdapter RawTypeWithProperties { get; }

        string Namespace { get; }
    }
}
