/*
 * Extends the base property adapter for foreign-key link properties by exposing the linked entity
 * as a read-only property.
 */
using Briraria.Platform.GraphQL.TypeAdapters;
using Briraria.Platform.GraphQL.TypeAdapters.PropertyInfos;

namespace Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo.Abstractions;

public interface IGqlFKPropertyAdapter<out TProperty> : IGqlBasePropertyAdapter<TProperty>
    where TProperty : EntityFKLinkInfo
{
    EntityAdapter LinkedEntity { get; }
}
