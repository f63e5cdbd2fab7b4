/*
 * Wraps a component property for GraphQL and exposes its component class from the wrapped info;
 * access and naming rules come unchanged from the common base adapter.
 */
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo.Abstractions;
using Briraria.Platform.GraphQL.TypeAdapters;
using Briraria.Platform.GraphQL.TypeAdapters.PropertyInfos;

namespace Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo;

public class GqlComponentPropertyAdapter : GqlBasePropertyAdapter<ComponentPropertyInfo>
{
  public ComponentClassAdapter ComponentClass => BasePropertyInfo.ComponentClass;

  public GqlComponentPropertyAdapter(ComponentPropertyInfo basePropertyInfo) : base(basePropertyInfo)
  {
  }
}
