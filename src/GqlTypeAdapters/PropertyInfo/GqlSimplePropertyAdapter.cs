/*
 * Wraps a scalar property for GraphQL, exposing from the wrapped info its mapping type and type
 * details, whether GraphQL supports it, and whether it can be ordered and full-text searched. It
 * is also the adapter built for primary-key properties and many-to-one foreign-key columns.
 */
using Briraria.Platform.GraphQL.Common;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo.Abstractions;
using Briraria.Platform.GraphQL.TypeAdapters.PropertyInfos;
using Briraria.Platform.Metadata;

namespace Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo;

public class GqlSimplePropertyAdapter : GqlBasePropertyAdapter<EntitySimplePropertyInfo>, IGqlSimplePropertyAdapter<EntitySimplePropertyInfo>
{
  public bool IsSupportedInGraphQLAPI => BasePropertyInfo.IsSupportedInGraphQLAPI;

  public HbmType HbmType => BasePropertyInfo.HbmType;

  public bool IsOrderingSupported => BasePropertyInfo.IsOrderingSupported;

  public HbmTypeInfo HbmTypeInfo => BasePropertyInfo.HbmTypeInfo;

  public bool SupportsFullText => BasePropertyInfo.SupportsFullText;

  public GqlSimplePropertyAdapter(EntitySimplePropertyInfo basePropertyInfo) : base(basePropertyInfo)
  {
  }
}
