/*
 * Base for property adapters whose wrapped info is a foreign-key link, adding the linked entity
 * read from that info to the common property wrapper.
 */
using Briraria.Platform.GraphQL.TypeAdapters;
using Briraria.Platform.GraphQL.TypeAdapters.PropertyInfos;

namespace Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo.Abstractions;

public abstract class GqlFKPropertyAdapter<TProperty> : GqlBasePropertyAdapter<TProperty>, IGqlFKPropertyAdapter<TProperty> where TProperty : EntityFKLinkInfo
{
  public EntityAdapter LinkedEntity => BasePropertyInfo.LinkedEntity;
  
  public GqlFKPropertyAdapter(TProperty basePropertyInfo) : base(basePropertyInfo)  {
  }
}
