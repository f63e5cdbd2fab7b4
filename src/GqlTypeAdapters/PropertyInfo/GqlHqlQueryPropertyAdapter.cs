/*
 * Wraps a query-backed property for GraphQL, passing through the linked class name, the linked
 * entity, the single-row flag and the named, typed arguments from the wrapped info. Access rules
 * are the base defaults.
 */
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo.Abstractions;
using Briraria.Platform.GraphQL.TypeAdapters;
using Briraria.Platform.GraphQL.TypeAdapters.PropertyInfos;

namespace Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo;

public class GqlHqlQueryPropertyAdapter : GqlBasePropertyAdapter<EntityHqlQueryInfo>
{
  public string LinkedClass => BasePropertyInfo.LinkedClass;
  public bool SingleRow => BasePropertyInfo.SingleRow;
  public IEnumerable<(string Name, Type Type)> Arguments => BasePropertyInfo.Arguments;
  public EntityAdapter LinkedEntity => BasePropertyInfo.LinkedEntity;

  public GqlHqlQueryPropertyAdapter(EntityHqlQueryInfo basePropertyInfo) : base(basePropertyInfo)
  {
  }
}
