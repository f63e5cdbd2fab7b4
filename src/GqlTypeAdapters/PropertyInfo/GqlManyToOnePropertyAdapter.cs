/*
 * Wraps a many-to-one link for GraphQL, adding its mapping element and a GraphQL adapter for each
 * of the link's foreign-key columns.
 */
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo.Abstractions;
using Briraria.Platform.GraphQL.TypeAdapters;
using Briraria.Platform.GraphQL.TypeAdapters.PropertyInfos;
using Briraria.Platform.Metadata;

namespace Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo;

public class GqlManyToOnePropertyAdapter : GqlFKPropertyAdapter<EntityManyToOneInfo>
{
  public HbmManyToOne Mto => BasePropertyInfo.Mto;
  
  public IEnumerable<IGqlSimplePropertyAdapter<EntitySimplePropertyInfo>> FKProperties { get; private set; }

  public GqlManyToOnePropertyAdapter(EntityManyToOneInfo basePropertyInfo) : base(basePropertyInfo)
  {
    // Select is deferred, so each enumeration of FKProperties creates fresh adapter objects
    // instead of reusing earlier ones.
    FKProperties = BasePropertyInfo.FKProperties.Select(x => new GqlSimplePropertyAdapter(x));
  }
}
