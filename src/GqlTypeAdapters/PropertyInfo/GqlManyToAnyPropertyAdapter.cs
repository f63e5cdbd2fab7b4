/*
 * Wraps a many-to-any property, which can link to several entity types, for GraphQL. Every member
 * reads straight from the wrapped info on each access: the mapping element, the FK property, the
 * single-row flag, and the full, mutation-capable and unique sets of linked entities. Access rules
 * are the base defaults.
 */
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo.Abstractions;
using Briraria.Platform.GraphQL.TypeAdapters;
using Briraria.Platform.GraphQL.TypeAdapters.PropertyInfos;
using Briraria.Platform.Metadata;

namespace Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo;

public class GqlManyToAnyPropertyAdapter : GqlBasePropertyAdapter<EntityManyToAnyInfo>
{
  public HbmAny Any => BasePropertyInfo.Any;
  public IEnumerable<EntityAdapter> LinkedEntities => BasePropertyInfo.LinkedEntities;
  public EntitySimplePropertyInfo FKProperty => BasePropertyInfo.FKProperty;
  public IEnumerable<EntityAdapter> LinkedEntitiesWithMutationSupport => BasePropertyInfo.LinkedEntitiesWithMutationSupport;
  public IEnumerable<EntityAdapter> UniqueLinkedEntities => BasePropertyInfo.UniqueLinkedEntities;
  public bool SingleRow => BasePropertyInfo.SingleRow;

  public GqlManyToAnyPropertyAdapter(EntityManyToAnyInfo basePropertyInfo) : base(basePropertyInfo)
  {
  }
}
