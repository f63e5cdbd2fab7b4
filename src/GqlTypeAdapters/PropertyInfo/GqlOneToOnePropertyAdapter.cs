/*
 * Wraps a one-to-one link for GraphQL, exposing its mapping element and the key description in
 * UsedKey, both read from the wrapped info; access rules are the base defaults.
 */
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo.Abstractions;
using Briraria.Platform.GraphQL.TypeAdapters.PrimaryKey;
using Briraria.Platform.GraphQL.TypeAdapters.PropertyInfos;
using Briraria.Platform.Metadata;

namespace Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo;

public class GqlOneToOnePropertyAdapter : GqlFKPropertyAdapter<EntityOneToOneInfo>
{
  public HbmOneToOne Oto => BasePropertyInfo.Oto;
  public BasePKInfo UsedKey => BasePropertyInfo.UsedKey;

  public GqlOneToOnePropertyAdapter(EntityOneToOneInfo basePropertyInfo) : base(basePropertyInfo)
  {
  }
}
